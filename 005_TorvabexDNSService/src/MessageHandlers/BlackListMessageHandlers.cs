/*
 * Routes the three blacklist messages to the DNS environment's blocklist manager. Add and remove
 * share one callback that picks the direction from the message type, and clear needs no payload.
 * On success no reply message is built, so Continue gets null. A missing payload or a thrown
 * exception produces an error reply instead.
 */
using LanraVik.One.MessageLib.Messaging;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.SDK.Messages;

namespace Torvabex.DNS.Service.MessageHandlers
{
  internal class BlackListMessageHandlers : DnsServiceMessageHandler 
  {
    /// <summary>
    /// A static constructor runs once, before the type is first used, so this class is registered
    /// with AddFactory at most once.
    /// </summary>
    static BlackListMessageHandlers()
    {
      AddFactory<BlackListMessageHandlers>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN, OnAddRemoveDomainWhiteList);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN, OnAddRemoveDomainWhiteList);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLACKLIST_CLEAR_DOMAINS, OnClearDomainWhiteList);
    }
    private MessageCallbackResult OnAddRemoveDomainWhiteList(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        DomainWhiteListMessagePayload? payload = message.GetPayload<DomainWhiteListMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // If Blocks is null, the ?. call skips the update and the sender still gets a null reply
          // rather than an error. Any other message type that reaches this callback changes
          // nothing.
          if (message.MessageType == WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN)
            MessageEnvironment.DNS.Blocks?.UpdateDomainBlackList(payload.DomainName, true);
          else if (message.MessageType == WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN)
            MessageEnvironment.DNS.Blocks?.UpdateDomainBlackList(payload.DomainName, false);
        }
      }
      catch (Exception ex)
      {
        // The exception becomes an error reply directly, without the extra error log line that
        // ReportExceptionAndGetResponse writes.
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response); 
    }
    private MessageCallbackResult OnClearDomainWhiteList(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // The clear message has no payload, so there is no missing-payload case here.
        MessageEnvironment.DNS.Blocks?.ClearDomainBlackList();
      }
      catch (Exception ex)
      {
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }
  }
}

/*
 * Handles adding to, clearing and reading the domain trace held by the DNS environment's blocklist
 * manager. On success, every callback replies with a DomainTraceMessage holding the trace as it
 * stands after the operation. The ! operators on Blocks only silence nullable warnings. If Blocks
 * is null, a NullReferenceException is thrown, caught, and answered with an error reply.
 */
using LanraVik.One.MessageLib.Messaging;
using Torvabex.DNS.Service.SDK.Messages;

namespace Torvabex.DNS.Service.MessageHandlers
{
  public class DomainTraceMessageHandler : DnsServiceMessageHandler
  {
    /// <summary>
    /// Runs once, before the type is first used, so the handler is registered with AddFactory only
    /// one time.
    /// </summary>
    static DomainTraceMessageHandler()
    {
      AddFactory<DomainTraceMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DOMAIN_TRACE_ADD, OnDomainTraceAdd);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DOMAIN_TRACE_CLEAR, OnDomainTraceClear);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_DOMAIN_TRACE_GET, OnDomainTraceGet);
    }
    private MessageCallbackResult OnDomainTraceAdd(WSMessage message, object? arg2)
    { 
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        AddDomainTraceMessagePayload? payload = message.GetPayload<AddDomainTraceMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // The domain is added before the trace is read back, so the reply already includes the
          // new entry.
          MessageEnvironment.DNS.Blocks!.AddDomainTrace(payload.DomainName);
          response = new DomainTraceMessage(MessageEnvironment.DNS.Blocks!.DomainTrace);
        }
      }
      catch (Exception ex)
      {
        // Errors are turned into a reply without the extra log line that
        // ReportExceptionAndGetResponse writes.
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnDomainTraceClear(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // Needs no payload. The reply carries the trace as read right after clearing.
        MessageEnvironment.DNS.Blocks!.ClearDomainTrace();
        response = new DomainTraceMessage(MessageEnvironment.DNS.Blocks!.DomainTrace);
      }
      catch (Exception ex)
      {
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnDomainTraceGet(WSMessage message, object? arg2)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // Read-only: nothing changes, and the current trace is sent back as it is.
        response = new DomainTraceMessage(MessageEnvironment.DNS.Blocks!.DomainTrace);
      }
      catch (Exception ex)
      {
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }
  }
}

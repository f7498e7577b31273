/*
 * Maps start, stop, settings-update, state queries and local DNS switch and restore messages onto
 * the DNS environment. Start, stop and settings update reply with null on success, and the state
 * queries wrap the current state in a reply. Switch and restore share one callback that builds an
 * OperationResponseMessage from the operation's result and the state after it ran. Errors are
 * answered through GetExceptionErrorMessageResponse, without the extra log line that
 * ReportExceptionAndGetResponse adds.
 */
using LanraVik.One.MessageLib.Messaging;
using Torvabex.DNS.Service.DNS;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;

namespace Torvabex.DNS.Service.MessageHandlers
{
  //**********************
  //This message handler is responsible for messages regarding specific operations
  //related to DNS service.
  //**********************
  internal class DnsOperationsMessageHandler : DnsServiceMessageHandler
  {
    /// <summary>
    /// Runs once, before the type is first used, so the handler is registered with AddFactory only
    /// one time.
    /// </summary>
    static DnsOperationsMessageHandler()
    {
      AddFactory<DnsOperationsMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_START, OnDnsServiceStart);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_STOP, OnDnsServiceStop);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SETTINGS_UPDATE, OnUpdateDnsSettings);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_STATE_GET, OnGetStateMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SWITCH_STATE_GET, OnGetSwitchStateMessage);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_LOCALDNS_SWITCH, OnSwitchLocalDNS);
      registrar.MessageSubscribe(WSMessageType.DNSSERVICE_LOCALDNS_RESTORE, OnSwitchLocalDNS);
    }
    private MessageCallbackResult OnDnsServiceStart(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received. Starting service...");
        // Start needs no payload, and a successful start sends no reply message.
        MessageEnvironment.DNS.Start();
      }
      catch (Exception ex)
      {
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }

    private MessageCallbackResult OnDnsServiceStop(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        DnsStopMessagePayload? stopPayload = message.GetPayload<DnsStopMessagePayload>();
        if (stopPayload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // ShutdownApplication chooses between shutting down the whole message environment and
          // stopping only the DNS service with Stop(false).
          if (stopPayload.ShutdownApplication)
          {
            Logger.LogInfo(this, $"{message.MessageType} handler is shutting down the environment...");
            MessageEnvironment.Shutdown();
          }
          else
          {
            Logger.LogInfo(this, $"{message.MessageType} handler is stopping the DNS service...");
            MessageEnvironment.DNS.Stop(false);
          }
        }
      }
      catch (Exception ex)
      {
        response = GetExceptionErrorMessageResponse(message, ex);
      }
      return Continue(response);
    }
    private MessageCallbackResult OnUpdateDnsSettings(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        // The payload is read before anything is logged, so a settings message with no payload
        // gets its error reply without a receipt log line.
        UpdateSettingsMessagePayload? payload = message.GetPayload<UpdateSettingsMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          // payload.RestartIfNeeded is passed on to UpdateSettings together with the new settings.
          Logger.LogInfo(this, $"{message.MessageType} message received. Updating settings...");
          MessageEnvironment.DNS.GetDnsSettings();
          //Now we update the settings with the provided updates:
          MessageEnvironment.DNS.UpdateSettings(payload.Settings, payload.RestartIfNeeded);
        }
      }
      catch (Exception ex)
      {
        // Returning from the catch block has the same effect as assigning the error to response
        // and falling through.
        return Continue(GetExceptionErrorMessageResponse(message, ex));
      }
      return Continue(response);
    }

    private MessageCallbackResult OnGetStateMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        response = new DnsStateMessage(MessageEnvironment.DNS.GetServiceState());
      }
      catch (Exception ex)
      {
        return Continue(GetExceptionErrorMessageResponse(message, ex));
      }
      return Continue(response);
    }
    private MessageCallbackResult OnGetSwitchStateMessage(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        Logger.LogInfo(this, $"{message.MessageType} message received.");
        // The switch state is wrapped in its own message type, separate from the DnsStateMessage
        // used for the service state.
        response = new DnsSwitchStateMessage(MessageEnvironment.DNS.GetSwitchState(true));
      }
      catch (Exception ex)
      {
        return Continue(GetExceptionErrorMessageResponse(message, ex));
      }
      return Continue(response);
    }
    private MessageCallbackResult OnSwitchLocalDNS(WSMessage message, object? context)
    {
      WSMessage? response = null;
      try
      {
        // As in the settings handler, the payload is read before the receipt log line, so a
        // missing payload is answered without that log entry.
        SwitchLocalMessagePayload? payload = message.GetPayload<SwitchLocalMessagePayload>();
        if (payload == null)
        {
          response = GetNoPayloadFoundMessageResponse(message);
        }
        else
        {
          Logger.LogInfo(this, $"{message.MessageType} message received.");
          ServiceOperationResult? operationResult = null;
          // Both local-DNS message types are routed here. The message type selects SwitchLocalDNS
          // or RestoreLocalDNS, and each is given payload.UpdateSettings.
          if (message.MessageType == WSMessageType.DNSSERVICE_LOCALDNS_SWITCH)
          {
            operationResult = MessageEnvironment.DNS.SwitchLocalDNS(payload.UpdateSettings);
          }
          else if(message.MessageType == WSMessageType.DNSSERVICE_LOCALDNS_RESTORE)
          {
            operationResult = MessageEnvironment.DNS.RestoreLocalDNS(payload.UpdateSettings);
          }
          // The reply echoes the request type as text and reads the service state after the
          // operation ran. The caller therefore sees the effect alongside the operation's Result
          // and Message.
          OperationResponseMessage operationResponse =
            new OperationResponseMessage()
            {
              Payload = new OperationResponse()
              {
                OriginalRequest = message.MessageType.ToString(),
                DnsState = MessageEnvironment.DNS.GetServiceState(),
                Result = operationResult.Result,
                Message = operationResult.Message
              }
            };
          response = operationResponse;         
        }
      }
      catch (Exception ex)
      {
        return Continue(GetExceptionErrorMessageResponse(message, ex));
      }
      return Continue(response);
    }
  }
}

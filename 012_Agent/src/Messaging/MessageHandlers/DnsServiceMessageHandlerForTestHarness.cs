/*
 * Relays DNS service traffic for a test harness. Incoming requests are sent on to the DNS side
 * through the CommController, and DNS replies are sent on to clients. The static constructor
 * registers the handler type. MessageSubscribe binds each listed request type to
 * ForwardDnsServiceMessage and each reply type to ForwardDnsServiceResponse. Requests are
 * forwarded only when MessageFrom equals "TestHarness", while replies are forwarded with no origin
 * check. Both paths send a clone of the received message and then clear the token on the received
 * one.
 */
using LanraVik.One.MessageLib.Messaging;

// ReSharper disable once CheckNamespace
namespace Agent.Messaging.MessageHandlers;

/// <summary>
/// Supports messages for testing of the DnsService
/// </summary>
internal class DnsServiceMessageHandlerForTestHarness : ElsavexAgentMessageHandler
{
    /// <summary>
    /// Runs once before the type is first used, so the AddFactory registration happens without any
    /// instance being created.
    /// </summary>
    static DnsServiceMessageHandlerForTestHarness()
    {
        AddFactory<DnsServiceMessageHandlerForTestHarness>();
    }

    /// <summary>
    /// Looked up through MessageEnvironment on each access rather than stored, so both forwarding
    /// paths use whatever CommController the AppController holds at the time of the call.
    /// </summary>
    private Controllers.CommController CommController => MessageEnvironment.AppController.CommController;

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        // Request types: each of these goes through the TestHarness origin check and is then sent
        // on to the DNS side with SendDnsMessage.
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCK_RECORD_SEARCH, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_DNS_RECORDS_FLUSH, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_SEARCH, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_DATA_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_SEARCH_JOB_REPORT_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_RECORD_TABLE_SEARCH_ACTIVATE, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_CRITERIA_PUBLISH, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_FILTER_APPLY, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_INITIALIZE, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_CACHE_REIMPORT, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_PAUSE, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RESUME, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_STOP, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_STATE_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_TIME_EVENTS_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_LIST_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_REPORT_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_LIST_REPORT_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_COMPLETE_REPORT_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APPLICATION_ISOLATE, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_TIME_RECORDS_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_CATEGORY_STATISTICS_TASK_ACTIVATE, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_CATEGORY_STATISTICS_REPORT_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_AGENT_LOGGING_REQUEST, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_SEARCH_JOB_CANCEL, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_SEARCH_JOB_STATUS_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_INFO_GET, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_CLEAR, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_EXPORT, ForwardDnsServiceMessage);

        // Reply types: these skip the origin check and are sent to clients with SendToClients.
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_BLOCK_RECORD_SEARCH_REPORT, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_MODEL_READY, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_SEARCH_COMPLETE, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_RECORD_TABLE_DATA, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_SEARCH_JOB_REPORT, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_LOCAL_SEARCH_COMPLETE, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_SEARCH_ENGINE_NOT_READY, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_LIST, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.DNSSERVICE_APP_INSPECTION_REPORT, ForwardDnsServiceResponse);
    }

    private MessageCallbackResult ForwardDnsServiceMessage(WSMessage message, object caller)
    {
        try
        {
            // This is an exact, case-sensitive string comparison, so a null MessageFrom is
            // rejected, and so is a sender name that differs only in letter case.
            if (message.MessageFrom != "TestHarness")
            {
             
                var msg = $"DnsServiceMessageHandler - The message {message.MessageType} is restricted.";
                Logger.LogError(this, msg);
                // The exception is thrown inside the try, so the catch below turns it into the
                // error response handed to Continue. A failure in SendDnsMessage takes the same
                // path.
                throw new Exception(msg);
            }
            Logger.LogVerbose(this, $"DnsServiceMessageHandler - {message.MessageType} message received. " +
                                    $"Forwarding to DNS Server.");
            // The clone is made before the token is cleared on the next line, so the forwarded
            // message is built while the received message still carries its token.
            CommController.SendDnsMessage(message.Clone());
            message.MessageToken = null;
        }
        catch (Exception e)
        {
            return Continue(GetExceptionErrorMessageResponse(message, e));
        }

        return Continue(null);
    }

    private MessageCallbackResult? ForwardDnsServiceResponse(WSMessage message, object? context)
    {
        try
        {
            Logger.LogVerbose(this, $"DnsServiceMessageHandler - {message.MessageType} message received.");
            // Uses the same clone-then-clear order as the request path, but sends to clients
            // instead of the DNS side.
            CommController.SendToClients(message.Clone());
            message.MessageToken = null;
        }
        catch (Exception e)
        {
            // Failures are only logged here. Unlike the request path, no error response is built,
            // and the method still returns Continue(null) below.
            Logger.LogException(this, $"DnsServiceMessageHandler - " +
                                      $"Exception caught in handler for WSMessage '{message.MessageType}'.", e);
          
        }

        return Continue(null);
    }
}

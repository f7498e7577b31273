using LanraVik.One.MessageLib.Messaging;

// ReSharper disable once CheckNamespace
namespace Agent.Messaging.MessageHandlers;

/// <summary>
/// Supports messages for testing of the DnsService
/// </summary>
internal class DnsServiceMessageHandlerForTestHarness : ElsavexAgentMessageHandler
{
    static DnsServiceMessageHandlerForTestHarness()
    {
        AddFactory<DnsServiceMessageHandlerForTestHarness>();
    }

    private Controllers.CommController CommController => MessageEnvironment.AppController.CommController;

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.BlockRecordSearchRequest, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_FlushDnsRecords, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_SearchRecordTable, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_GetRecordTableData, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_GetLocalSearchJobReport, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_ActivateLocalRecordTableSearch, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_PublishRecordTableCriteria, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_ApplyRecordTableFilter, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_InitializeSearchEngine, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestReimportCache, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestPauseLocalSearchEngine, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestResumeLocalSearchEngine, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestStopLocalSearchEngine, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestSearchEngineState, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestAppTimeEvents, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_GetAppInspectionList, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_GetAppInspectionReport, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_GetAppInspectionListReport, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_GetAppInspectionCompleteReport, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_IsolateApplication, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_GetAppTimeRecords, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_ActivateCategoryStatistcisTask, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_GetCategoryStatisticsReport, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestAgentLogging, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestLocalSearchJobCancel, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.Agent_RequestLocalSearchJobStatus, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_GetRecordTableInfo, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_ClearRecordTable, ForwardDnsServiceMessage);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_ExportRecordTable, ForwardDnsServiceMessage);

        registrar.MessageSubscribe(WSMessageType.BlockRecordSearchReport, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.ModelReady, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_RecordTableSearchComplete, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_RecordTableData, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_LocalSearchJobReport, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_LocalSearchEngineComplete, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_NotCurrentlyReady, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_AppInspectionList, ForwardDnsServiceResponse);
        registrar.MessageSubscribe(WSMessageType.SearchEngineService_AppInspectionReport, ForwardDnsServiceResponse);
    }

    private MessageCallbackResult ForwardDnsServiceMessage(WSMessage message, object caller)
    {
        try
        {
            if (message.MessageFrom != "TestHarness")
            {
             
                var msg = $"DnsServiceMessageHandler - The message {message.MessageType} is restricted.";
                Logger.LogError(this, msg);
                throw new Exception(msg);
            }
            Logger.LogVerbose(this, $"DnsServiceMessageHandler - {message.MessageType} message received. " +
                                    $"Forwarding to DNS Server.");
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
            CommController.SendToClients(message.Clone());
            message.MessageToken = null;
        }
        catch (Exception e)
        {
            Logger.LogException(this, $"DnsServiceMessageHandler - " +
                                      $"Exception caught in handler for WSMessage '{message.MessageType}'.", e);
          
        }

        return Continue(null);
    }
}

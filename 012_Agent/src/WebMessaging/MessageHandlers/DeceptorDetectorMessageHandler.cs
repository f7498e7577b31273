/*
 * Serves the deceptor detector's remote commands: blocked-process history, deceptor scans, added
 * targets, local DSO deceptors, lookup of a single file, target violations, and showing or
 * refreshing deceptor settings. Every callback follows one shape: log the message, read and check
 * its payload, call into DeceptorDetector, and build a typed reply. Plain commands reply with a
 * JitDriverBlockedProcsPayload status text instead. Any exception raised on the handler thread
 * becomes an error response. Two settings callbacks do their work in background tasks and return
 * at once, so failures there are logged rather than sent back.
 */
using Agent.Deceptors;
using Agent.Deceptors.BlockedProcesses;
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using Agent.WebMessaging.Messages.MessagePayloads;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.Model.Deceptors;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;

namespace Agent.WebMessaging.MessageHandlers 
{
    internal class DeceptorDetectorMessageHandler : ElsavexAgentMessageHandler
    {
        /// <summary>
        /// A static constructor runs once, before the type is first used, so the factory is added
        /// to WSMessageHandler&lt;App&gt; only once.
        /// </summary>
        static DeceptorDetectorMessageHandler()
        {
            // Add the factory to the MessageHandler
            WSMessageHandler<App>.AddFactory<DeceptorDetectorMessageHandler>();
        }

        /// <summary>
        /// Binds each of the seventeen message types to its callback. A type with no line here is
        /// never routed to this handler.
        /// </summary>
        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_GET, OnGetBlockedProcHistory);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLOCKED_PROC_RECORD_GET, OnGetBlockedProcRecord);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_CLEAR, OnClearBlockedProcHistory);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_SCAN_GET, OnGetDeceptorScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_SCAN_START, OnStartDeceptorScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_TARGET_ADD, OnAddDeceptorTarget);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_TARGETS_ADDED_CLEAR, OnClearAddedDeceptors);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_SCAN_CLEAR, OnClearDeceptorScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FIND_DECEPTOR, OnFindDeceptorMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTORS_FOUND_GET, OnGetFoundDeceptorsMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTOR_ADD, OnAddLocalDsoDeceptor);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTORS_CLEAR, OnClearLocalDsoDeceptors);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_DETECTOR_RESET_ALL, OnDeceptorResetAll);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_SHOW, OnShowDeceptorSettings);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_UPDATE, OnUpdateDeceptorSettings);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_PUBLIC_SETTINGS_SHOW, OnShowPublicDeceptorSettings);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_TARGET_VIOLATIONS_GET, OnGetDeceptorTargetViolations);
        }

        private MessageCallbackResult OnGetBlockedProcHistory(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The ?. short-circuits the whole chain. With no detector the reply carries an
                // empty dictionary instead of null.
                var blockedProcesses = DeceptorDetector?.BlockedProcesses.GetBlockedProcHistory();

                messageResponse = new WSPayloadMessage<Dictionary<string, List<BlockedProcessRecord>>>(
                    WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY,
                    blockedProcesses ?? new()
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnGetBlockedProcRecord(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                var payload = message.GetPayload<string>();
                // A missing payload gets the standard no-payload response. The early return inside
                // the try still goes out through Continue, like the normal path.
                if (payload == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // Guid.Parse throws FormatException on text that is not a GUID, for example "abc",
                // and the catch turns that into an error response. With no detector, recordHistory
                // is null and the reply carries a null payload.
                var recordHistory = DeceptorDetector?.BlockedProcesses?.GetBlockedProcessRecord(Guid.Parse(payload));

                messageResponse = new WSPayloadMessage<BlockedProcessRecordHistory>(
                    WSMessageType.ELSAVEX_BLOCKED_PROC_RECORD,
                    recordHistory
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnClearBlockedProcHistory(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                DeceptorDetector?.BlockedProcesses.ClearBlockedProcHistory();

                // Plain commands confirm with a JIT_DRIVER_BLOCKED_PROCS message holding a status
                // text, the request message and the detector. The handlers below reuse this same
                // shape.
                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload("BlockedProcessHistory has been cleared.", message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);

        }

        private MessageCallbackResult OnGetDeceptorScan(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);

                // With no detector, scan is null and the reply goes out with a null DeceptorScan
                // payload rather than an error.
                var scan = DeceptorDetector?.GetDeceptorScan();

                messageResponse = new WSPayloadMessage<DeceptorScan>(
                    WSMessageType.ELSAVEX_DECEPTOR_SCAN,
                    scan
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnStartDeceptorScan(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The reply only reports that a global scan was requested. Scan data is returned
                // separately through the ELSAVEX_DECEPTOR_SCAN_GET message.
                DeceptorDetector?.StartGlobalDeceptorScan();

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload("A global DeceptorScan has been started", message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnAddDeceptorTarget(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The payload's FilePathName and Tag give the target's path and label.
                var pathName = message.GetPayload<JitDriverBlockProcPayload>();
                if (pathName == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // Targets added through this message are recorded with the type
                // DeceptorTargetType.LocalAdd.
                var hasAddedTarget = DeceptorDetector?.AddDeceptorTarget(pathName.FilePathName, pathName.Tag, DeceptorTargetType.LocalAdd);

                // ?? binds tighter than ?:, so this reads (hasAddedTarget ?? false) ? added :
                // not-added. A false result, or a null one from a missing detector, picks the
                // not-added text.
                var responseText = hasAddedTarget ?? false?
                    "Deceptor has been added." : "Deceptor was not added, and may already exist in the deceptpor scan)";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnClearAddedDeceptors(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The confirmation text is fixed and does not depend on what, if anything, was
                // cleared.
                DeceptorDetector?.ClearAddedDeceptorTargets();

                var responseText = "Added DeceptorTargets have been cleared.";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }        

        private MessageCallbackResult OnClearDeceptorScan(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // Clears stored scan results. The reply uses the shared confirmation shape with a
                // fixed text.
                DeceptorDetector?.ClearDeceptorScan();

                var responseText = "DeceptorScan results have been cleared.";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnFindDeceptorMessage(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The payload carries the local file path to look up and a ShowExternal flag.
                var findPayload = message.GetPayload<FindDeceptorMessagePayload>();
                if (findPayload == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // File.Exists also returns false for null, empty or inaccessible paths. All of
                // these end as an error response before the detector is called.
                if (!File.Exists(findPayload.LocalFilePathName))
                {
                    throw new Exception($"The file path name '{findPayload}' is not valid or does not exist.");
                }

                // Unlike most callbacks here, the detector is dereferenced directly. Any exception
                // from the lookup is caught below and reported as an error response.
                var results = DeceptorDetector!.FindDeceptor(findPayload.LocalFilePathName);

                // The results reply is built first. If serializing or showing the external copy
                // then throws, the catch replaces it with an error response.
                messageResponse = new WSPayloadMessage<FindDeceptorResults>(
                    WSMessageType.ELSAVEX_FIND_DECEPTOR_RESULTS,
                    results
                );

                // Show the results externally
                if (findPayload.ShowExternal)
                {
                    // Indented JSON of the same results object that goes into the reply.
                    string findResults = Newtonsoft.Json.JsonConvert.SerializeObject(results, Newtonsoft.Json.Formatting.Indented);
                    if (!string.IsNullOrEmpty(findResults)) { findResults.ShowExternal(); }
                }
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnGetFoundDeceptorsMessage(WSMessage message, object arg2)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);

                // With no detector, the reply carries a null FoundDeceptors payload.
                messageResponse = new WSPayloadMessage<FoundDeceptors>(
                    WSMessageType.ELSAVEX_DECEPTORS_FOUND,
                    DeceptorDetector?.GetFoundDeceptors()
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnAddLocalDsoDeceptor(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // Reuses JitDriverBlockProcPayload, so a local DSO deceptor is described by the
                // same path and tag pair as an added target.
                var pathName = message.GetPayload<JitDriverBlockProcPayload>();
                if (pathName == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // Unlike AddDeceptorTarget, no success flag is read back, so the reply text does
                // not vary.
                DeceptorDetector?.AddLocalDsoDeceptor(pathName.FilePathName, pathName.Tag);

                var responseText = "Local DsoDeceptor has been added.";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnClearLocalDsoDeceptors(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // Fixed confirmation text, built after the clear call returns.
                DeceptorDetector?.ClearLocalDsoDeceptors();

                string responseText = "Local DsoDeceptors have been cleared.";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }        

        private MessageCallbackResult OnDeceptorResetAll(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // Runs the detector's ResetAll before the confirmation is built. If it throws, the
                // error response replaces the confirmation.
                DeceptorDetector?.ResetAll();

                string responseText = "All DeceptorDetector settings and scan results have been cleared.";

                messageResponse = new WSPayloadMessage<JitDriverBlockedProcsPayload>(
                    WSMessageType.JIT_DRIVER_BLOCKED_PROCS,
                    new JitDriverBlockedProcsPayload(responseText, message, DeceptorDetector)
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }        

        private MessageCallbackResult OnShowDeceptorSettings(WSMessage message, object context)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived("DeceptorDetectorMessageHandler", message);
                // On success no reply is built, so Continue gets null. Any exception while
                // reading, serializing or showing the settings becomes an error response.
                DeceptorDetector.DeceptorSettings.ToJson().ShowExternal();
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnUpdateDeceptorSettings(WSMessage message, object context)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived("DeceptorDetectorMessageHandler", message);
                // A missing payload is answered immediately. Only a present payload starts the
                // background update.
                var updatePayload = message.GetPayload<UpdateDeceptorSettingsPayload>();
                if (updatePayload == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // Fire-and-forget: the handler returns at once with no reply. Exceptions inside
                // the task are only logged here and never reach the outer catch.
                Task.Run( async () =>
                {
                    try
                    {
                        // An empty Url refreshes the settings using AppController.AppSettings;
                        // otherwise they come from the given Url. ForceUpdate is passed either
                        // way.
                        if (string.IsNullOrEmpty(updatePayload.Url))
                        {
                            await DeceptorDetector.UpdateDeceptorSettings(AppController.AppSettings, updatePayload.ForceUpdate);
                        }
                        else
                        {
                            await DeceptorDetector.UpdateDeceptorSettings(updatePayload.Url, updatePayload.ForceUpdate);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // This log entry is the only trace of a failed background update, because
                        // the request has already been answered.
                        Logger.LogError(this, $"DeceptorDetectorMessageHandler - Exception caught updating deceptor settings.", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnShowPublicDeceptorSettings(WSMessage message, object arg2)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The payload names a public settings URL to fetch and display.
                var showPaylod = message.GetPayload<ShowPublicSettingsPayload>();
                // The ?. covers a null payload. A null payload, a null URL or an empty URL all get
                // the no-payload response before any task starts.
                if (string.IsNullOrEmpty(showPaylod?.PublicSettingUrl))
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                // Runs in the background like the update above. The handler replies with nothing
                // on success, and the fetched settings appear only in the external view.
                Task.Run(async () =>
                {
                    try
                    {
                        // The key parameters are built from two values read through PropertyExport
                        // and passed to the public-settings fetch.
                        var remoteAccessKey = new AESKeyParams(PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16),
                                                       PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32)
                                                 );

                        // The fetch receives the URL, the key, the shared logger and the value 3.
                        // Because it runs inside the task, a failure only reaches the log below.
                        DeceptorDetectorSettings publicDeceptorSettings = 
                            await Torvabex.Client.Cloud.PublicSettingsFile.GetPublicSettings<DeceptorDetectorSettings>(showPaylod.PublicSettingUrl,
                                                                                                                remoteAccessKey, 
                                                                                                                MessageEnvironment.Logger,
                                                                                                                3);
                        // UrlSource records the URL the settings came from. DeceptorsJSON is set
                        // to an empty string, so the displayed JSON carries no deceptor list
                        // content.
                        publicDeceptorSettings.UrlSource = showPaylod.PublicSettingUrl;
                        publicDeceptorSettings.DeceptorsJSON = string.Empty;

                        // Shown with the "json" argument, unlike OnShowDeceptorSettings, which
                        // calls ShowExternal with no argument.
                        publicDeceptorSettings.ToJson().ShowExternal("json");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(this, $"DeceptorDetectorMessageHandler - Exception caught showing public settings '{showPaylod.PublicSettingUrl}'", ex);
                    }

                });

            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        private MessageCallbackResult OnGetDeceptorTargetViolations(WSMessage message, object arg2)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived(message);
                // The payload's FilePathName selects the deceptor target whose violations are
                // returned.
                var violationPayload = message.GetPayload<GetDeceptorViolationsMessagePayload>();
                if (violationPayload == null)
                {
                    messageResponse = GetNoPayloadFoundMessageResponse(message);
                    return Continue(messageResponse);
                }

                var violations = DeceptorDetector?.GetDeceptorTargetViolations(violationPayload.FilePathName);

                // A null result, whether from no matching target or from no detector, is answered
                // with a generic error naming the file instead of a reply with an empty payload.
                if(violations == null)
                {
                    var errorText = $"No deceptor target found for file '{violationPayload.FilePathName}'";
                    messageResponse = GetErrorMessageResponse(WSErrorType.GenericErrorResponse, errorText, message);
                }
                else
                {
                    // Only a non-null violations object reaches this typed reply.
                    messageResponse = new WSPayloadMessage<DeceptorTargetViolations>(
                        WSMessageType.ELSAVEX_DECEPTOR_TARGET_VIOLATIONS,
                        violations
                    );
                }
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }
    }
}

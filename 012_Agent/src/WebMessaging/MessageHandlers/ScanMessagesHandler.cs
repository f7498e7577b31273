/*
 * Routes scan-related web-socket requests to the app's scan manager: a system-info refresh,
 * software scans, and the file clean-up flow of starting a scan, reading its document, details and
 * removal results, listing open browsers and deleting chosen files. Requests that start longer
 * work (all software scans, the clean-up scan, deletion) hand it to the thread pool with Task.Run
 * and return at once without a reply, so errors inside that work are only logged. Getter requests
 * build a payload message from the current scan state and reply with it. In each handler an
 * exception on the message thread becomes an error response passed to Continue.
 */
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Scans;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.FileCleanUp;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class ScanMessagesHandler : ElsavexAgentMessageHandler
    {
        static ScanMessagesHandler()
        {
            // Registers the handler type with the App factory once, when the static constructor
            // runs.
            WSMessageHandler<App>.AddFactory<ScanMessagesHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SYSTEM_INFO_SCAN_UPDATE, OnUpdateSystemInfoScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SOFTWARE_SCAN_START_ALL, OnStartAllSoftwareScans);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SOFTWARE_SCAN_SHOW, OnShowSoftwareScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_START, OnStartFileCleanUpScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_RESULTS_GET, OnGetFileCleanUpResults);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_DETAILS_GET, OnGetFileCleanUpDetails);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_GET, OnGetFileCleanUpScan);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_OPEN_APPS_GET, OnGetFileCleanUpOpenApps);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE, OnDeleteCleanUpFiles);
        }

        private MessageCallbackResult OnUpdateSystemInfoScan(WSMessage message, object? arg2)
        {
            WSMessage? res = null;
            try
            {
                LogMessageReceived(nameof(ScanMessagesHandler), message);
                // Runs the system-info update synchronously on the message thread; if
                // AppController or ScanMan is null the call is skipped and no reply is sent.
                AppController?.ScanMan?.UpdateSystemInfoScan();
            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnStartAllSoftwareScans(WSMessage message, object? arg2)
        {
            WSMessage? res = null;
            try
            {
                LogMessageReceived(nameof(ScanMessagesHandler), message);
                // Fire-and-forget: the handler returns before the scans finish, so a failure
                // inside them cannot become a response and is only logged.
                Task.Run(async () =>
                {
                    try
                    {
                        // If AppController or ScanMan is null the conditional chain yields null,
                        // and awaiting it throws a NullReferenceException that the catch below
                        // logs.
                        await AppController?.ScanMan?.StartAllSoftwareScansAsync(ScanReason.UserRequest)!;
                    }
                    catch (Exception ex)
                    {
                        LogException("ScanMessageHandler", message, ex);
                    }
                });

            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnShowSoftwareScan(WSMessage message, object? arg2)
        {
            WSMessage? res = null;
            try
            {
                LogMessageReceived(nameof(ScanMessagesHandler), message);
                // Reads the software scan, serializes it with ToJson and passes the text to
                // ShowExternal, all synchronously on the message thread.
                ScanMan.SoftwareScans.GetSoftwareScan().ToJson().ShowExternal();

            }
            catch (Exception ex)
            {
                res = WSMessageHandler.GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnStartFileCleanUpScan(WSMessage rawMessage, object? caller)
        {
            WSMessage? response = null;
            try
            {
                var msg = rawMessage.GetPayload<FileCleanUpScanMessagePayload>();
                // If GetPayload returns null, reading ScanReason throws and the catch below
                // answers with an error response before any scan starts.
                var scanReason = msg.ScanReason;
                Task.Run(() =>
                {
                    try
                    {
                        // The scan is started with a default FCUScanParams and the UserRequest
                        // reason on a thread-pool thread.
                        var uis = new FCUScanParams();
                        // Nothing here waits on the call's result, so this catch sees only
                        // exceptions raised while the call itself runs.
                        AppController?.ScanMan?.StartFileCleanUpScanAsync(ScanReason.UserRequest, uis);
                    }
                    catch (Exception ex)
                    {
                        LogException("ScanMessageHandler", rawMessage, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                response = ReportExceptionAndGetResponse(rawMessage, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnGetFileCleanUpScan(WSMessage message, object? caller)
        {
            WSMessage? response = null;
            try
            {
                // The reply carries the scan manager's current clean-up document; with no
                // reachable scan manager the payload is null but the reply is still sent.
                response = new WSPayloadMessage<IFileCleanUpScanDocument>(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN)
                {
                    Payload = AppController?.ScanMan?.FileCleanUpScanDocument
                };
            }
            catch (Exception ex)
            {
                response = ReportExceptionAndGetResponse(message, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnGetFileCleanUpDetails(WSMessage message, object? caller)
        { 
            WSMessage? response = null;
            try
            {
                // The raw details are converted into a summary object before sending; when
                // AppController or ScanMan is null the converter receives null.
                var details = CleanUpFileSummaryResults.GetCleanUpFileSummaryResults(AppController?.ScanMan?.GetFileCleanUpDetails());
                response = new WSPayloadMessage<CleanUpFileSummaryResults>(WSMessageType.ELSAVEX_FILE_CLEANUP_DETAILS)
                {
                    Payload = details
                };
            }
            catch (Exception ex)
            {
                response = ReportExceptionAndGetResponse(message, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnGetFileCleanUpResults(WSMessage rawMessage, object? caller)
        {
            WSMessage? response = null;
            try
            {
                // Removal results are read on the message thread and returned directly as the
                // payload.
                response = new WSPayloadMessage<FileCleanUpRemovalResults>(WSMessageType.ELSAVEX_FILE_CLEANUP_RESULTS)
                {
                    Payload = AppController?.ScanMan?.GetFileCleanUpRemovalResults()
                };
            }
            catch (Exception ex)
            {
                response = ReportExceptionAndGetResponse(rawMessage, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnGetFileCleanUpOpenApps(WSMessage message, object? caller)
        {
            WSMessage? response = null;
            try
            {
                // Open apps come from the browser extension scanner's active-browser list, not
                // from AppController, so this reply does not depend on the scan manager.
                var results = BrowserExtensionScanner.GetActiveBrowsers();
                response = new WSPayloadMessage<List<OpenAppInfo>>(WSMessageType.ELSAVEX_FILE_CLEANUP_OPEN_APPS)
                {
                    Payload = results
                };
            }
            catch (Exception ex)
            {
                response = ReportExceptionAndGetResponse(message, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnDeleteCleanUpFiles(WSMessage message, object? caller)
        {
            WSMessage? res = null;
            try
            {
                var payload = message.GetPayload<FileScanCleanUpParams>();
                // A missing payload is answered with the no-payload response and no deletion is
                // started.
                if (payload is null)
                {
                    res = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // Deletion runs on the thread pool with the captured payload; the handler
                    // returns at once with a null response, and deletion errors are only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            AppController?.ScanMan?.DeleteCleanUpFiles(payload);
                        }
                        catch (Exception ex)
                        {
                            LogException("ScanMessageHandler", message, ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                res = ReportExceptionAndGetResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }
    }
}

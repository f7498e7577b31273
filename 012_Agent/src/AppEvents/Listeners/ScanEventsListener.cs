/*
 * Relays scan lifecycle events to connected clients as websocket payload messages, and for
 * deceptor scans and file clean-up scans also uploads the finished scan to Front.
 * RegisterEventHandlers ties seven event types to private handlers. Each handler logs the event,
 * pulls its typed payload with GetEventData and calls CommController.SendToClients. Slow work or
 * work that may throw is pushed onto Task.Run, so the handlers return at once. Those tasks
 * therefore need their own exception handling. Scan results are read from the shared Deceptors and
 * Scans objects, and identity fields come from EventEnvironment.StateManager.
 */
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Scans;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.FileCleanUp;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.SystemScans;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Agent.AppEvents.Listeners
{
    internal class ScanEventsListener : ElsavexAppEventListener
    {
        /// <summary>
        /// The static constructor runs once, before the type is first used, and passes this
        /// listener type to AddFactory.
        /// </summary>
        static ScanEventsListener()
        {
            AddFactory<ScanEventsListener>();
        }

        /// <summary>
        /// Base registration runs first, then each scan event type is mapped to one handler.
        /// ScanStateEventListener also subscribes to the deceptor and file clean-up types.
        /// </summary>
        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            events.Subscribe(AppEventType.SystemInfoScanUpdated, OnSystemInfoScanUpdated);
            events.Subscribe(AppEventType.DeceptorDetectorScanStarting, OnDeceptorDetectorScanStarting);
            events.Subscribe(AppEventType.DeceptorDetectorScanComplete, OnDeceptorDetectorScanComplete);
            events.Subscribe(AppEventType.FileCleanUpScanStarted, OnFileCleanUpScanStarted);
            events.Subscribe(AppEventType.FileCleanUpScanComplete, OnFileCleanUpScanComplete);
            events.Subscribe(AppEventType.DeleteCleanUpFilesStarting, OnDeleteCleanUpFilesStarting);
            events.Subscribe(AppEventType.DeleteCleanUpFilesComplete, OnDeleteCleanUpFilesComplete);
        }

        /// <summary>
        /// Tells clients that a deceptor scan began, forwarding the DeceptorScanInfo payload as it
        /// arrived.
        /// </summary>
        private void OnDeceptorDetectorScanStarting(object caller, IAppEvent appEvent)
        {
            try
            {
                /* At a minimum, log that the event was received... */
                LogEvent(appEvent, "OnDeceptorDetectorScanStarting");

                var eventData = appEvent?.GetEventData<DeceptorScanInfo>();

                // A missing payload is only logged. The started message below is still sent, with
                // a null payload.
                if (eventData == null)
                {
                    LogNullEventData(appEvent, "OnDeceptorDetectorScanStarting");
                }

                // Sending runs on the thread pool so the dispatching thread is not held. The outer
                // catch cannot see failures raised inside the task, which is why the task has its
                // own try.
                Task.Run(() =>
                {
                    try
                    {
                        // Because this is called on an unknown thread, we capture and deal with any exceptions
                        CommController.SendToClients(
                            new WSPayloadMessage<DeceptorScanInfo>(WSMessageType.ELSAVEX_DECEPTOR_SCAN_STARTED, eventData));
                    }
                    catch (Exception ex)
                    {
                        LogUnexpectedException("ScanEventsListener - Error caught notifying scan started", appEvent, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(ScanEventsListener), appEvent, ex);
            }
        }

        /// <summary>
        /// Uploads the finished deceptor scan to Front and then tells clients, all inside one
        /// background task.
        /// </summary>
        private void OnDeceptorDetectorScanComplete(object caller, IAppEvent appEvent)
        {
            try
            {
                /* At a minimum, log that the event was received... */
                LogEvent(appEvent, "OnDeceptorDetectorScanComplete");

                var eventData = appEvent?.GetEventData<DeceptorScanInfo>();

                // A null payload is logged but the handler does not return. Inside the task,
                // reading eventData.ScanReason then throws and the task's catch logs it, so
                // neither the upload nor the client message happens.
                if (eventData == null)
                {
                    LogNullEventData(appEvent, "OnDeceptorDetectorScanComplete");
                }

                Task.Run(async () =>
               {
                   try
                   {
                        // Because this is called on an unknown thread, we capture and deal with any exceptions
                        LogMessage(LogMessageType.Debug,"ScanEventListener - Uploading Deceptor scan to Front...");

                       // Scan results are read from the shared Deceptors object when the task
                       // runs, not taken from the event. The event payload supplies only the
                       // reason and the summary data.
                       var scanResults = Deceptors.GetDeceptorScan();

                       // Identity fields come from the state manager. The registration is
                       // formatted by string interpolation, so a null registration becomes an
                       // empty string.
                       var scanDoc = new DeceptorScanDocument()
                       {
                           Reason = eventData.ScanReason,
                           AppVersion = EventEnvironment.StateManager.AppVersion,
                           DHQCulture = System.Globalization.CultureInfo.CurrentUICulture.Name,
                           RegistrationKey = $"{EventEnvironment.StateManager.Registration}",
                           UUID = EventEnvironment.StateManager.UUID,
                           Deceptors = scanResults.DeceptorTargets,
                           BrowserExtensions = scanResults.BrowserExtensions,
                           AppEsteemViolations = Deceptors?.GetAppEsteemViolations()
                       };

                       // Each upload gets a fresh GUID as its local ID, and the event payload
                       // fills both ScanInfo and SummaryData.
                       scanDoc.ScanSummary = new ScanSummary<DeceptorScanInfo>()
                       {
                           LocalID = $"{Guid.NewGuid()}",
                           ScanInfo = eventData,
                           ScanType = ScanType.DeceptorScan.ToString(),
                           SummaryData = eventData
                       };

                       // upload to front
                       await Front.ScanService.PostDeceptorScan(new PostScanRequest
                       {
                           Scan = JObject.FromObject(scanDoc),
                           ScanSummary = JObject.FromObject(scanDoc.ScanSummary)
                       });

                        // Reached only when the post to Front completed without throwing. A failed
                        // upload skips this log and the client message and goes straight to the
                        // catch.
                        LogMessage(LogMessageType.Debug, "ScanEventListener - Deceptor scan has been uploaded.");

                       // Clients receive the same summary object that was uploaded, so its local
                       // ID matches what Front received.
                       CommController.SendToClients(
                            new WSPayloadMessage<ScanSummary<DeceptorScanInfo>>(WSMessageType.ELSAVEX_DECEPTOR_SCAN_COMPLETE,
                                scanDoc.ScanSummary
                            ));
                   }
                   catch (Exception ex)
                   {
                       LogUnexpectedException($"ScanEventsListener - Error processing event {appEvent.EventType}", appEvent, ex);
                   }
               });
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(ScanEventsListener), appEvent, ex);
            }
        }

        /// <summary>
        /// Forwards a system info scan payload to clients on the calling thread. Unlike the
        /// deceptor handlers, it returns early when the payload is missing, so clients never get a
        /// null system scan.
        /// </summary>
        private void OnSystemInfoScanUpdated(object arg1, IAppEvent appEvent)
        {
            try
            {
                LogEvent(nameof(ScanEventsListener), appEvent);

                var scanData = appEvent?.GetEventData<SystemInfoScan>();

                if (scanData == null)
                {
                    LogNullEventData(nameof(ScanEventsListener), appEvent);
                    return;
                }

                CommController.SendToClients(
                    new WSPayloadMessage<SystemInfoScan>(WSMessageType.ELSAVEX_SYSTEM_INFO_SCAN, scanData));
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(ScanEventsListener), appEvent, ex);
            }
        }

        /// <summary>
        /// Passes the whole event object as the message payload rather than extracting typed data
        /// from it.
        /// </summary>
        private void OnFileCleanUpScanStarted(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(nameof(ScanEventsListener), appEvent);

                CommController.SendToClients(
                        new WSPayloadMessage<IAppEvent>(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_STARTED,
                            appEvent
                        ));
            }
            catch (Exception ex)
            {
                LogUnexpectedException("ScanEventListener - exception caught in OnFileCleanUpScanStarted.", appEvent, ex);
            }
        }
        // pushing scan results to front from the agent
        private void OnFileCleanUpScanComplete(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(nameof(ScanEventsListener), appEvent);

                // The payload type must match exactly, including both generic arguments. Otherwise
                // GetEventData returns null and the handler stops after logging.
                var eventData = appEvent?.GetEventData<ScanCompleteEventData<ScanSummary<IFileCleanUpScanSummary>, IFileCleanUpScanDocument>>();

                if (eventData == null)
                {
                    LogNullEventData(nameof(ScanEventsListener), appEvent);
                    return;
                }

                // we don't want to block sending the message to the DA after the scan, so we send to Front liek it was a heartbeat does it
                Task.Run(async () =>
                {
                    // The document posted to Front is read from the shared Scans object when the
                    // task runs, while the summary comes from the event payload.
                    var document = Scans?.FileCleanUpScanDocument;

                    await Front.ScanService.PostFileCleanUpScan(new PostScanRequest()
                    {
                        Scan = JObject.FromObject(document),
                        ScanSummary = JObject.FromObject(eventData.ScanSummary)
                    });


                });

                // This client message is sent right away without waiting for the Front upload, so
                // clients may learn of completion before the upload finishes.
                CommController.SendToClients(
                        new WSPayloadMessage<ScanCompleteEventData<ScanSummary<IFileCleanUpScanSummary>, IFileCleanUpScanDocument>>(WSMessageType.ELSAVEX_FILE_CLEANUP_SCAN_COMPLETE, eventData)
                        );
            }
            catch (Exception ex)
            {
                LogUnexpectedException("ScanEventListener - exception caught in OnFileCleanUpScanComplete.", appEvent, ex);
            }

        }
        /// <summary>
        /// Forwards the clean-up deletion parameters with no null check and no event logging. A
        /// payload of another type is sent as null, and a null event ends in the catch.
        /// </summary>
        private void OnDeleteCleanUpFilesStarting(object sender, IAppEvent appEvent)
        {
            try
            {
                var eventData = appEvent.GetEventData<FileScanCleanUpParams>();

                CommController.SendToClients(
                        new WSPayloadMessage<FileScanCleanUpParams>(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_STARTED, eventData)
                        );
            }
            catch (Exception ex)
            {
                LogUnexpectedException("ScanEventListener - exception caught in OnDeleteCleanUpFilesStarting.", appEvent, ex);
            }
        }
        /// <summary>
        /// Follows the same pattern as the deletion-start handler, but carries the removal results.
        /// </summary>
        private void OnDeleteCleanUpFilesComplete(object sender, IAppEvent appEvent)
        {
            try
            {
                var eventData = appEvent.GetEventData<FileCleanUpRemovalResults>();

                CommController.SendToClients(
                        new WSPayloadMessage<FileCleanUpRemovalResults>(WSMessageType.ELSAVEX_FILE_CLEANUP_DELETE_COMPLETED, eventData)
                        );
            }
            catch (Exception ex)
            {
                LogUnexpectedException("ScanEventListener - exception caught in OnDeleteCleanUpFilesComplete.", appEvent, ex);
            }
        }
    }
}

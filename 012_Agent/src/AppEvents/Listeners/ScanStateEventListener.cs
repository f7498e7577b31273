/*
 * Keeps the scan flags and scan times in ElsavexAgentRegState.Current up to date and pushes a
 * snapshot of them to clients. A single handler, OnScanStartStop, is subscribed to fourteen start
 * and complete event types. It recomputes the active flags from live scanner state, records start
 * or stop times for some types, then sends the snapshot from a background task. The flags are read
 * from the scanners rather than inferred from the event, so they do not depend on which event
 * arrived or in what order.
 */
using Agent.State.Registry;
using Agent.State.Registry.Snapshots;
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib.Messaging;
using System;
using System.Threading.Tasks;

namespace Agent.AppEvents.Listeners
{

    internal class ScanStateEventListener : ElsavexAppEventListener
    {
        static ScanStateEventListener()
        {
            AddFactory<ScanStateEventListener>();
        }

        /// <summary>
        /// Every subscription points to the same handler. Adding a scan type means subscribing both
        /// its starting and its complete event here, and adding cases to UpdateRegScanInfo if its
        /// times should be recorded.
        /// </summary>
        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            events.Subscribe(AppEventType.AllSoftwareScansStarting, OnScanStartStop);
            events.Subscribe(AppEventType.AllSoftwareScansComplete, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwarePackageScanStarting, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwarePackageScanComplete, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareQuickScanStarting, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareQuickScanComplete, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareFullScanStarting, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareFullScanComplete, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareExtendedScanStarting, OnScanStartStop);
            events.Subscribe(AppEventType.SoftwareExtendedScanComplete, OnScanStartStop);
            events.Subscribe(AppEventType.FileCleanUpScanStarted, OnScanStartStop);
            events.Subscribe(AppEventType.FileCleanUpScanComplete, OnScanStartStop);
            events.Subscribe(AppEventType.DeceptorDetectorScanStarting, OnScanStartStop);
            events.Subscribe(AppEventType.DeceptorDetectorScanComplete, OnScanStartStop);
        }

        private void OnScanStartStop(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(appEvent, "OnScanStartStop");

                // A null Deceptors makes the lifted comparison null > 0 false, and a null Scans
                // makes == true false, so a missing scanner reads as inactive.
                bool deceptorScanActive = Deceptors?.ActiveScanCount > 0;
                bool swScanActive = Scans?.SoftwareScansActive == true;
                bool fileCleanupScanActive = Scans?.FileCleanUpScanActive == true;

                ElsavexAgentRegState.Current.FileCleanUpScanActive = fileCleanupScanActive;
                ElsavexAgentRegState.Current.SoftwareScanActive = swScanActive;
                ElsavexAgentRegState.Current.DeceptorScanActive = deceptorScanActive;
                // AnyScansActive is the OR of the three flags. For example, a software scan
                // finishing while one deceptor scan still runs leaves it true.
                ElsavexAgentRegState.Current.AnyScansActive = deceptorScanActive || swScanActive || fileCleanupScanActive;
                UpdateRegScanInfo(appEvent);

                // The snapshot is taken when the task runs, so it may already include changes made
                // by a later event.
                Task.Run(() => { Notify(); });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ScanStateObserver::OnScanStartStop - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Has its own try/catch because it runs on a thread-pool task, where the handler's catch
        /// does not apply.
        /// </summary>
        private void Notify()
        {
            try
            {
                CommController.SendToClients(new WSPayloadMessage<ElsavexStatusStateSnapshot>(WSMessageType.ELSAVEX_SCAN_STATUS, 
                    ElsavexAgentRegState.Current.GetSnapshot()));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ScanStateObserver::Notify() - Exception caught!", ex);
            }
        }
        
        /// <summary>
        /// Only the all-software, deceptor and file clean-up types record times. Package, quick,
        /// full and extended scan events change flags only and fall to the default branch. Times
        /// come from the event's Timestamp, which was set when the event object was constructed.
        /// </summary>
        private void UpdateRegScanInfo(IAppEvent appEvent)
        {
            switch (appEvent.EventType)
            {
                case AppEventType.AllSoftwareScansStarting:
                    ElsavexAgentRegState.Current.SoftwareScanInfo.LastStartTime = appEvent.Timestamp.UtcDateTime;
                    break;

                case AppEventType.AllSoftwareScansComplete:
                    ElsavexAgentRegState.Current.SoftwareScanInfo.LastStopTime = appEvent.Timestamp.UtcDateTime;
                    break;

                case AppEventType.DeceptorDetectorScanStarting:
                    ElsavexAgentRegState.Current.DeceptorScanInfo.LastStartTime = appEvent.Timestamp.UtcDateTime;
                    break;

                case AppEventType.DeceptorDetectorScanComplete:
                    ElsavexAgentRegState.Current.DeceptorScanInfo.LastStopTime = appEvent.Timestamp.UtcDateTime;
                    break;
                case AppEventType.FileCleanUpScanStarted:
                    ElsavexAgentRegState.Current.FileCleanUpScanInfo.LastStartTime = appEvent.Timestamp.UtcDateTime;
                    break;
                case AppEventType.FileCleanUpScanComplete:
                    ElsavexAgentRegState.Current.FileCleanUpScanInfo.LastStopTime = appEvent.Timestamp.UtcDateTime;
                    break;
                default:
                    break;
            }
        }
    }
}

/*
 * Reclaims memory after scans finish. Eight scan-completion event types are subscribed to one
 * handler. The handler calls MemoryMiser.Pinch with true and the names of four agent applications.
 * Pinch's boolean result only decides which debug message is logged. Exceptions are caught and
 * logged at error level, so none reaches the event distributor.
 */
using Agent.AppEvents.Events;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Elsavex.Client.Common;

namespace Agent.AppEvents.Listeners
{
    internal class MemoryMiserEventListener : ElsavexAppEventListener
    {
        // Register this in the AppEvents project initialization
        static MemoryMiserEventListener()
        {
            // Registers this listener type through AddFactory when the type is first used.
            AddFactory<MemoryMiserEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            // Each of these completion events, from the software and file clean-up scans to the
            // deceptor scans, triggers the same reclamation.
            events.Subscribe(AppEventType.AllSoftwareScansComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.SoftwarePackageScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.SoftwareQuickScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.SoftwareFullScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.SoftwareExtendedScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.FileCleanUpScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.DeceptorDetectorScanComplete, OnMemoryEvent);
            events.Subscribe(AppEventType.LiveDeceptorScanComplete, OnMemoryEvent);
        }

        private void OnMemoryEvent(object arg1, IAppEvent appEvent)
        {
            try
            {
                LogEvent(appEvent, nameof(OnMemoryEvent));
                
                LogMessage(LogMessageType.DEBUG, 
                    $"{nameof(MemoryMiserEventListener)} - Freeing reclaimable memory...");

                // The application list is built anew for each event. A true result logs that all
                // available memory was freed, and false logs a partial result.
                if (MemoryMiser.Pinch(true,
                        new List<string>
                    {
                        ElsavexAppNames.UserAgent.Name,
                        ElsavexAppNames.DNS.Name,
                        ElsavexAppNames.Watchdog.Name,
                        ElsavexAppNames.NativeMessageHost.Name
                    }))
                {
                    LogMessage(LogMessageType.DEBUG, 
                        $"{nameof(MemoryMiserEventListener)} - All available memory has been freed.");
                }
                else
                {
                    LogMessage(LogMessageType.DEBUG,
                        $"{nameof(MemoryMiserEventListener)} - Some available memory has been freed, " +
                        $"though some applications may be inaccessible.");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a failed reclamation does not affect
                // other subscribers of the scan events.
                LogMessage(LogMessageType.ERROR,
                    $"{nameof(MemoryMiserEventListener)}::{nameof(OnMemoryEvent)} - Exception caught!", ex);
            }
        }
    }
}

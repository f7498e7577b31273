/*
 * Relays deception-related events from the agent to connected clients over the web messaging
 * channel. Blocked-process history updates are forwarded as BlockedProcessRecord payloads.
 * Deceptor scan results are forwarded as ELSAVEX_DECEPTOR_DETECTED messages. An extensions-updated
 * event causes the current deceptor browser-extension list to be sent. A missing payload is logged
 * and nothing is sent, and exceptions are logged instead of propagating.
 */
using Agent.AppEvents.Events;
using Agent.Deceptors.BlockedProcesses;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Deceptors;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.AppEvents.Listeners
{
    internal class DeceptorEventsListener : ElsavexAppEventListener
    {
        static DeceptorEventsListener()
        {
            // Registers this listener type through AddFactory when the type is first used.
            AddFactory<DeceptorEventsListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            events.Subscribe(AppEventType.DeceptorExtensionsUpdated, OnDeceptorExtensionsUpdated);
            events.Subscribe(AppEventType.DeceptorsFound, OnDeceptorsFound);
            events.Subscribe(AppEventType.BlockedProcessHistoryUpdated, OnBlockedProcess);
        }

        private void OnBlockedProcess(object sender, IAppEvent appEvent)
        {
            LogEvent(appEvent, nameof(OnBlockedProcess));
            
            // The send runs on the thread pool, so the distributor's callback returns right after
            // logging. Exceptions inside the task are caught within it, because the surrounding
            // method has no try block.
            Task.Run(() =>
            {
                try
                {
                    // appEvent is null-checked here, so a null event ends up on the same logged
                    // path as a missing payload.
                    var blockData = appEvent?.GetEventData<BlockedProcessRecord>();
                    if (blockData == null)
                    {
                        LogNullEventData(nameof(DeceptorEventsListener), appEvent);
                        return;
                    }

                    CommController.SendToClients(
                        new WSPayloadMessage<BlockedProcessRecord>(WSMessageType.ELSAVEX_BLOCKED_PROC_HISTORY_UPDATED,
                            blockData));
                }
                catch (Exception ex)
                {
                    LogUnexpectedException(nameof(DeceptorEventsListener), appEvent, ex);
                }
            });
            
        }

        private void OnDeceptorExtensionsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                // The event's own payload is ignored here. The list comes from the Deceptors
                // object in the listener's environment, and when that object or its list is null
                // no message is sent.
                var deceptorList = this.Deceptors?.BrowserExtensions;
               

                if (deceptorList != null)
                {
                    var deceptorExtensionsMessage = new DeceptorExtensionsMessage(deceptorList);
                    CommController.SendToClients(deceptorExtensionsMessage);
                }
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(DeceptorEventsListener), appEvent, ex);
            }
        }

        private void OnDeceptorsFound(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(nameof(DeceptorEventsListener), appEvent);

                // A null event or a payload that is not DeceptorScanResults both produce null
                // here, and both are logged and dropped.
                var eventData = appEvent?.GetEventData<DeceptorScanResults>();
                if (eventData == null)
                {
                    LogNullEventData(nameof(DeceptorEventsListener), appEvent);
                    return;
                }

                CommController.SendToClients(
                    new WSPayloadMessage<DeceptorScanResults>(WSMessageType.ELSAVEX_DECEPTOR_DETECTED, eventData));
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(DeceptorEventsListener), appEvent, ex);
            }
        }
    }
}

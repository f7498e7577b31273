/*
 * Forwards internet and VPN status changes to connected clients and catches up on work that was
 * skipped while the app had no internet. Three event types share a single handler, because each of
 * them carries an AgentNetworkStatus. The handler broadcasts that status to clients as an
 * internet-status-changed message. When the app started offline and the status is now Connected,
 * the handler runs a license check. A flag that lives for the listener's lifetime keeps that
 * catch-up to one run.
 */
using Agent.AppEvents.Events;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Network;
using LanraVik.One.MessageLib.Messaging;

namespace Agent.AppEvents.Listeners
{
    public class ConnectionStatusEventListener : ElsavexAppEventListener
    {
        /// <summary>
        /// Set the first time the offline-start catch-up runs. It is volatile because event
        /// callbacks may arrive on different threads.
        /// </summary>
        private volatile bool _startedWithNoInternetProcessed;

        // Register this in the AppEvents project initialization
        static ConnectionStatusEventListener()
        {
            AddFactory<ConnectionStatusEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            // InternetStateChanged, VpnConnected and VpnDisconnected are all routed to the same
            // handler.
            events.Subscribe(AppEventType.InternetStateChanged, OnInternetStateChanged);
            events.Subscribe(AppEventType.VpnConnected, OnInternetStateChanged);
            events.Subscribe(AppEventType.VpnDisconnected, OnInternetStateChanged);
        }

        private void OnInternetStateChanged(object sender, IAppEvent appEvent)
        {
            try
            {
                LogEvent(appEvent, nameof(OnInternetStateChanged));

                var eventData = appEvent.GetEventData<AgentNetworkStatus>();

                //using the message type of VpnConnected, but both types of events are the same in terms of data.
                CommController.SendToClients(new WSPayloadMessage<AgentNetworkStatus>(WSMessageType.ELSAVEX_INTERNET_STATUS_CHANGED,
                    eventData));
                
                // A missing payload throws so the failure is logged through LogUnexpectedException
                // in the catch below, and no license check is attempted.
                if (eventData == null)
                {
                    throw new NullReferenceException($"No event data was found for event {appEvent.EventType}");
                }

                // Example: the app starts with StartedWithInternet false, and the first Connected
                // event sets the flag and calls CheckLicense. Later Connected events skip this
                // block, and Disconnected events never enter it.
                if (eventData.CurrentInternetStatus == InternetStatus.Connected && !AppController.StartedWithInternet
                                                                                && !_startedWithNoInternetProcessed)
                {
                    LogMessage(LogMessageType.DEBUG, $"{nameof(ConnectionStatusEventListener)}::" +
                                                          $"OnConnectionStateChanged() - App started without internet which is now available. " +
                                                          $"Processing missed opportunities...");
                    _startedWithNoInternetProcessed = true;
                    AppController.LicenseManager?.CheckLicense();
                }
            }
            catch (Exception ex)
            {
                LogUnexpectedException(nameof(ConnectionStatusEventListener), appEvent, ex);
            }
        }
    }
}

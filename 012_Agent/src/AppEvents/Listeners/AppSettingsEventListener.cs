/*
 * Subscribes to remote app-settings updates through the same factory registration as the other
 * listeners. The handler extracts RemoteAppSettingsUpdatedEventData and logs a warning when it is
 * missing. Any exception raised while reading the data is logged instead of reaching the
 * distributor.
 */
using Agent.AppEvents.Events;
using Elsavex.Front.SDK;
using System;

namespace Agent.AppEvents.Listeners
{
    class AppSettingsEventListener : ElsavexAppEventListener
    {
        static AppSettingsEventListener()
        {
            AddFactory<AppSettingsEventListener>();
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {
            base.RegisterEventHandlers(events);
            events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnRemoteAppSettingsUpdated);
        }

        void OnRemoteAppSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                var evt = appEvent?.GetEventData<RemoteAppSettingsUpdatedEventData>();

                if (evt == null)
                {
                    LogNullEventData("AppSettingsEventListener", appEvent);
                    return;
                }
            }
            catch (Exception ex)
            {
                LogUnexpectedException("AppSettingsEventListener", appEvent, ex);
            }
        }
    }
}

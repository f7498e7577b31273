/*
 * Event for the RemoteAppSettingsUpdated type. The payload holds the new and the previous settings
 * containers side by side, and nothing here requires either one to be set.
 */
using Agent.AppEvents.EventData;
using Elsavex.Front.SDK.Helpers;

namespace Agent.AppEvents.Events
{
    public class RemoteAppSettingsUpdatedEvent : IAppEvent<RemoteAppSettingsUpdatedEventData>
    {
        public RemoteAppSettingsUpdatedEvent() : base(AppEventType.RemoteAppSettingsUpdated) { }
        public RemoteAppSettingsUpdatedEvent(RemoteAppSettingsUpdatedEventData data) : base(AppEventType.RemoteAppSettingsUpdated, data) { }
    }

    public class RemoteAppSettingsUpdatedEventData
    {
        public AppSettingsContainer UpdatedSettings { get; set; }
        public AppSettingsContainer PreviousSettings { get; set; }
    }
}

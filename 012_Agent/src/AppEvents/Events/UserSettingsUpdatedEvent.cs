
/*
 * An event tagged UserSettingsUpdated whose payload is the whole settings container, so
 * subscribers receive both the current and the previous settings together.
 */
using Elsavex.Front.SDK.Helpers;

namespace Agent.AppEvents.Events
{
    public class UserSettingsUpdatedEvent : IAppEvent<UserSettingsUpdatedEventData>
    {
        public UserSettingsUpdatedEvent() : base(AppEventType.UserSettingsUpdated)
        {
        }

        public UserSettingsUpdatedEvent(UserSettingsUpdatedEventData data) : base(AppEventType.UserSettingsUpdated, data)
        {
        }
    }

    public class UserSettingsUpdatedEventData
    {
        public UserSettingsContainer SettingsContainer { get; set; }

        public UserSettingsUpdatedEventData()
        {
        }
    }
}

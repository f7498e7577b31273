/*
 * Base event model: each event is stamped with the UTC time it was constructed and carries a type
 * tag, and the generic subclass adds a typed payload. Listeners receive events as the base type
 * and ask GetEventData for the payload type they expect.
 */
namespace Agent.AppEvents.Events
{
    using System;

    public class AppEvent : IAppEvent
    {
        #region Construction

        public AppEvent()
        {
            Timestamp = DateTime.UtcNow;
        }

        public AppEvent(AppEventType eventType) : this()
        {
            EventType = eventType;
        }

        #endregion

        #region Property Implementations

        public AppEventType EventType { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        #endregion

        #region Method Implementations

        /// <summary>
        /// Returns the payload only when this object's generic argument matches exactly. For
        /// example, an IAppEvent&lt;string&gt; asked for object gives null, because class generics
        /// are invariant.
        /// </summary>
        public TYPE GetEventData<TYPE>()
        {
            if (this is IAppEvent<TYPE> typedEvent)
            {
                return typedEvent.EventData;
            }

            return default(TYPE);
        }

        #endregion
    }

    public class IAppEvent<TYPE> : AppEvent
    {
        public IAppEvent(AppEventType type) : base(type)
        {
        }

        public IAppEvent(AppEventType type, TYPE data) : base(type)
        {
            EventData = data;
        }

        public IAppEvent(TYPE data, AppEventType type) : base(type)
        {
            EventData = data;
        }

        public TYPE EventData { get; set; }
    }
}

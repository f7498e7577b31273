/*
 * Event for the ScheduledCommandCompleted type. Its payload class comes from the EventData
 * namespace and stays null unless passed to the constructor.
 */
using Agent.AppEvents.EventData;

namespace Agent.AppEvents.Events
{
    public class ScheduledCommandCompletedEvent : IAppEvent<ScheduledCommandCompletedEventData>
    {
        public ScheduledCommandCompletedEvent() : base(AppEventType.ScheduledCommandCompleted) { }

        public ScheduledCommandCompletedEvent(ScheduledCommandCompletedEventData data) : base(AppEventType.ScheduledCommandCompleted, data)
        { }
    }
}

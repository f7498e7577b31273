/*
 * Event for the AgentPaused type. Its payload records when a pause began, how long it lasts and
 * why, and none of these values is checked here.
 */
using System;

namespace Agent.AppEvents.Events
{
    internal class AgentPausedEvent : IAppEvent<AgentPausedEventData>
    {
        public AgentPausedEvent() : base(AppEventType.AgentPaused) { }
        public AgentPausedEvent(AgentPausedEventData data) : base(AppEventType.AgentPaused, data) { }
    }

    public class AgentPausedEventData
    {
        public DateTime StartTime { get; set; }

        public TimeSpan PauseDuration { get; set; }

        public string PauseReason { get; set; }
    }
}

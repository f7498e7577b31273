/*
 * Event for the AgentPauseResumed type. Its payload holds only a reason string, and the
 * parameterless constructor leaves EventData unset.
 */
namespace Agent.AppEvents.Events
{
    internal class AgentPauseResumedEvent : IAppEvent<AgentResumedEventData>
    {
        public AgentPauseResumedEvent() : base(AppEventType.AgentPauseResumed) { }
        public AgentPauseResumedEvent(AgentResumedEventData data) : base(AppEventType.AgentPauseResumed, data) { }
    }

    public class AgentResumedEventData
    {
        public string ResumeReason { get; set; }
    }
}

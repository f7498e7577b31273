/*
 * Event for the ExternalEvent type, wrapping a free-form payload made of a source name, a type
 * string and arbitrary JSON.
 */
namespace Agent.AppEvents.Events
{
    using Newtonsoft.Json.Linq;

    public class ExternalEvent : IAppEvent<ExternalEventData>
    {
        public ExternalEvent() : base(AppEventType.ExternalEvent) { }
        public ExternalEvent(ExternalEventData data) : base(AppEventType.ExternalEvent, data) { }
    }

    public class ExternalEventData
    {
        /// <summary>
        /// The default constructor fills in fixed source and type strings and an empty JSON object,
        /// so none of the three properties is null until a caller overwrites it.
        /// </summary>
        public ExternalEventData()
        {
            EventSource = "TestHarness";
            EventType = "<your event type/name>";
            EventData = JToken.Parse("{" +
                                     "}");
        }

        public string EventSource { get; set; }
        public string EventType { get; set; }
        public JToken EventData { get; set; }
    }
}

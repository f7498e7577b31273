namespace Agent.AppEvents
{
    /// <summary>
    /// Event data that wraps one payload.
    /// </summary>
    public class EventPayload<T>
    {
        public EventPayload(T payload)
        {
            Payload = payload;
        }

        public T Payload { get; set; }
    }
}

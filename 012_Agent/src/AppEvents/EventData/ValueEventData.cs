namespace Agent.AppEvents.EventData
{
    /// <summary>
    /// Event data that carries one value.
    /// </summary>
    public class ValueEventData<T>
    {
        public ValueEventData(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}

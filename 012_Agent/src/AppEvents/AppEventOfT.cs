namespace Agent.AppEvents
{
    /// <summary>
    /// Event data that wraps one object.
    /// </summary>
    public class AppEvent<T>
    {
        public AppEvent(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}

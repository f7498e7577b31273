namespace LanraVik.One.MessageHandlerAttribute
{
    /// <summary>
    /// Marks a WebSocket message-handler class with the environment type it serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class WSMessageHandlerAttribute : Attribute
    {
        public WSMessageHandlerAttribute(Type environmentType)
        {
            EnvironmentType = environmentType;
        }

        public Type EnvironmentType { get; }
    }
}

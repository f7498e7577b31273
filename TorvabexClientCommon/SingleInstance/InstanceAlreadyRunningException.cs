namespace Torvabex.Client.Common.SingleInstance
{
    /// <summary>Thrown by <see cref="SingleInstanceManager"/> when another instance of the program runs.</summary>
    public class InstanceAlreadyRunningException : Exception
    {
        public InstanceAlreadyRunningException(string instanceName)
            : base($"An instance of '{instanceName}' is already running.")
        {
        }
    }
}

using Torvabex.Client.Common.Logging;
using System;

namespace Agent.Logging
{
    /// <summary>
    /// Interface specifying the method for logging a message.
    /// </summary>
    public interface ILogObserver
    {
        /// <summary>
        /// Called from the logging thread of each LogMessage. An exception thrown here stops
        /// delivery to any observers after this one.
        /// </summary>
        void OnLogMessage(ILogDistributor? caller, object? sender, LogMessageType messageLogType, string message, Exception? exception = null);
    }
}

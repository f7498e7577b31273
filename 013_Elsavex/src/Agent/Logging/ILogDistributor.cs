using Torvabex.Client.Common.Logging;

namespace Agent.Logging
{
    /// <summary>
    /// Interface for distributing logging to specified <see cref="ILogObserver"/>(s).
    /// </summary>
    public interface ILogDistributor : IMessageLog
    {
        /// <summary>
        /// Adds a log observer to interface to be distributed to.
        /// </summary>
        /// <param name="log">The observer to be added to the distribution list.</param>
        void AddLogObserver(ILogObserver log);
    }
}

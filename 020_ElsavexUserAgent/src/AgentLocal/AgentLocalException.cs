using System;

namespace Elsavex.UserAgent.AgentLocal
{
    /// <summary>
    /// Localized exception class.
    /// </summary>
    internal class AgentLocalException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public AgentLocalException() { }

        /// <summary>
        /// Detailed constructor.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public AgentLocalException(string message) : base(message) { }

        /// <summary>
        /// Detailed constructor
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public AgentLocalException(string message, Exception innerException) : base(message, innerException) { }
    }
}

using LanraVik.One.MessageLib.Messaging;
using System;

namespace Elsavex.UserAgent.AgentLocal
{
    /// <summary>
    /// Simple class to track message responses.
    /// </summary>
    internal class TokenResponseAction
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="action">The action to invoke when a response is received.</param>
        /// <param name="overrideMessageHandlers">Indicates whether the action
        /// can override message handlers.</param>
        public TokenResponseAction(Action<WSMessage> action, bool overrideMessageHandlers)
        {
            // Null is accepted here. On receive it is passed through the null-conditional call on
            // the entry, which only guards the entry itself.
            Action = action;
            OverrideMessageHandlers = overrideMessageHandlers;
        }

        /// <summary>
        /// Indicates whether a response action overrides any corresponding
        /// response message handlers.
        /// </summary>
        public bool OverrideMessageHandlers { get; set; }

        /// <summary>
        /// The token response action to invoke when the response is received.
        /// </summary>
        public Action<WSMessage> Action { get; set; }
    }
}

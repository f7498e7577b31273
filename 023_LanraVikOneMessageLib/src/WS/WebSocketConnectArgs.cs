using LanraVik.One.MessageLib.Contexts;
using System;

namespace LanraVik.One.MessageLib.WS
{
    /// <summary>
    /// Arguments typically provided with a new websocket connection callback.
    /// This allows us to add new metadata to a connection and propagate it back.
    /// </summary>
    public class WebSocketConnectArgs : EventArgs
    {
        /// <summary>
        /// Carries the connection's context so handlers can attach metadata that travels with the
        /// connection.
        /// </summary>
        public WebSocketConnectArgs(WSConnectionContext context)
        {
            this.ConnectionContext = context;
        }
        /// <summary>
        /// The connection context
        /// </summary>
        public WSConnectionContext ConnectionContext
        { get; private set; }
    }
}

namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// A handler that may serve several endpoints; each UriEndpoint can belong to only one listener
    /// per server.
    /// </summary>
    public interface IWebSocketListener
    {
        List<WSEndpoint> Endpoints { get; }

        /// <summary>
        /// Called when a remote client has connected to the server 
        /// </summary>
        /// <param name="server"></param>
        /// <param name="endpoint"></param>
        /// <param name="socket"></param>
        /// <returns>Return true if the remote client will be allowed to make the connection, otherwise return false.</returns>
        bool OnWebSocketConnect(WebSocketServer server, WSEndpoint endpoint, WebSocket socket);

        /// <summary>
        /// Called when any websocket data has been received.
        /// </summary>
        /// <param name="webSocketServer"></param>
        /// <param name="message"></param>
        void OnWebSocketData(WebSocketServer webSocketServer, WebSocketMessage message);

        /// <summary>
        /// Called when the connection to the remote client has been closed.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="endpoint"></param>
        /// <param name="socket"></param>
        void OnWebSocketClosed(WebSocketServer server, WSEndpoint endpoint, WebSocket socket);
    }
}

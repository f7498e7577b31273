using System;
using System.Net.WebSockets;

namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// Payload of OnWebSocketConnect and OnWebSocketClosed.
    /// </summary>
    public class WebSocketEventArgs : EventArgs
    {
        public WebSocketContext Context { get; set; }
        public IWSEndpointContext EndpointContext { get; set; }
    }

    /// <summary>
    /// Payload of OnWebSocketData: one whole received message.
    /// </summary>
    public class WebSocketDataEventArgs : EventArgs
    {
        public WebSocketContext Context { get; set; }
        public byte[] Data { get; set; }
        public WebSocketReceiveResult Result { get; set; }
    }

    /// <summary>
    /// Payload of OnWebSocketServerException; Context is null when no connection is concerned.
    /// </summary>
    public class WebSocketServerExceptionArgs : EventArgs
    {
        public WebSocketContext Context { get; set; }
        public Exception Exception { get; set; }
    }
}

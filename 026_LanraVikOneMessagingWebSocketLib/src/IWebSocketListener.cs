/*
 * Callbacks the server raises per endpoint: connect can refuse a socket, data brings each
 * reassembled message, and closed reports its closing.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;

namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    public interface IWebSocketListener {

        List<WSEndpoint> Endpoints { get ; }

        /// <summary>
        /// Returning false makes the server close the socket with NormalClosure before reading any
        /// data.
        /// </summary>
        bool OnWebSocketConnect(WebSocketServer server, WSEndpoint endpoint, HttpListenerRequest originalRequest, WebSocketContext context);

        void OnWebSocketData(WebSocketServer webSocketServer, 
            WSEndpoint endpoint, 
            WebSocketContext webSocketContext,
            WebSocketReceiveResult result,             
            byte[] array);

        void OnWebSocketClosed(WebSocketServer server, WSEndpoint endpoint, WebSocketContext context);
    }
}

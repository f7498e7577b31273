/*
 * Gives message handlers one SendMessageAsync call that sends a reply back over whichever channel
 * a message came in on: a SignalR hub, an outgoing WebSocket client or a server-side WebSocket
 * listener. The base class reports false, and each subclass passes the message to the transport
 * object it holds. That object must be set before a send is attempted.
 */
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.WebSocketLib;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanraVik.One.MessageLib.Contexts
{
    public class ConnectionContext
    {
        /// <summary>
        /// The base context has no transport, so this override-point reports failure for any
        /// message.
        /// </summary>
        public virtual Task<bool> SendMessageAsync(WSMessage message)
        {
            // The task is started here, so awaiting it completes with false.
            return Task.Run(() => { return false; } );
        }
    }

    public class SignalRConnectionContext : ConnectionContext
    {
        public MeltaTiaMessageHub Caller { get; set; } = null;

        public async override Task<bool> SendMessageAsync(WSMessage message)
        {
            // The hub does the sending and receives this context as the target, so Caller must be
            // assigned before the first send.
            return await Caller.SendToSignalRConnectionAsync(this, message);
        }
    }

    public class WSClientConnectionContext : ConnectionContext
    {
        public WSClientConnectionContext(WSMessageClient client)
        {
            MessageClient = client;
            // A null client leaves Endpoint null instead of throwing.
            Endpoint = client?.Endpoint;
        }

        public WSMessageClient MessageClient { get; set; }
        public WSEndpoint Endpoint { get; set; }
        public async override Task<bool> SendMessageAsync(WSMessage message)
        {
            return await Task.Run(async () =>
            {
                MessageClient.SendMessageAsync(message);
                return true;
            });
        }
    }

    public class WSConnectionContext : ConnectionContext
    {
        public WSConnectionContext()
        { }

        public WSConnectionContext(WSMessageListener listener, WebSocketServer server, WebSocket socket )
        {
            Listener = listener;
            Socket = socket;
            Server = server;
            // The socket must not be null here, because its Endpoint is read directly.
            Endpoint = socket.Endpoint;
        }
        public WSMessageListener Listener { get; set; }
        public WebSocketServer Server { get; set; }
        public WSEndpoint Endpoint { get; set; }
        public WebSocket Socket { get; set; }

        public async override Task<bool> SendMessageAsync(WSMessage message)
        {
            return await Listener?.SendMessageAsync( this, message );
        }

        /// <summary>
        /// Goes through the server when one is set, otherwise closes the socket itself. With no
        /// server and a null socket, nothing happens.
        /// </summary>
        internal void CloseWebSocket(WebSocket socket)
        {
            if( Server != null)
            {
                Server.CloseWebSocket(socket);
            }
            else
            {
                socket?.Close();
            }
        }
    }
}

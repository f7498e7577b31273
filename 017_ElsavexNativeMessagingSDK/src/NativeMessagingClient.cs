/*
 * Wraps one WebSocket connection to a native messaging host process, identified by its process id,
 * and lets the shared message hub answer whatever arrives on it. Each incoming frame is decoded as
 * UTF-8 JSON and handed to the hub's ProcessJSONMessage with this client as the connection
 * context, and each non-null response is serialized into a pooled stream and sent back as a text
 * frame. The socket's close event is raised again as Closed so that an owner can drop the client,
 * and socket errors and processing failures are logged instead of thrown. Connect must complete
 * before messages can flow, and SendMessageAsync is the outward send path for other code.
 */
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.WebSocketLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.Common.Extensions;

namespace Elsavex.NativeMessaging.SDK
{

    public class NativeMessagingClient : ConnectionContext
    {
        private WebSocketClient _socket;
        private IMessageLog _log;
        private MeltaTiaMessageHub _hub;
        private IWSMessageObserver _observer;

        public int ProcessId { get; internal set; }
        
        public bool IsConnected => _socket?.IsConnected ?? false;

        /// <summary>
        /// Starts with an empty handler so that Closed.Invoke in _socket_OnClosed does not throw
        /// when nobody has subscribed.
        /// </summary>
        public event EventHandler Closed = (sender, args) => { };

        public NativeMessagingClient(IMessageLog log, MeltaTiaMessageHub hub, int processId, IWSMessageObserver observer)
        {
            ProcessId = processId;
            _log = log;
            _hub = hub;
            _observer = observer;
            // The socket handlers are attached in the constructor, so they are in place before
            // Connect can ever be called.
            _socket = new WebSocketClient(new ClientMessageLogConverter(_log), "NativeMessagingClient");
            _socket.OnWebSocketClientException += _socket_OnWebSocketClientException;
            _socket.OnClientMessage += _socket_OnClientMessage;
            _socket.OnClosed += _socket_OnClosed;
        }

        public async Task Connect(string uri)
        {
            await _socket.ConnectAsync(uri, null);
        }

        public void Disconnect()
        {
            // Does nothing when the socket is not connected, so calling Disconnect twice or before
            // Connect has no effect.
            if (_socket.IsConnected == false) return;

            _socket.Disconnect();
        }

        private void _socket_OnClosed(object sender, EventArgs e)
        {
            Closed.Invoke(this, e);
        }

        private void _socket_OnClientMessage(object sender, WebSocketClientDataEventArgs e)
        {
            // Any exception from decoding, from the hub or from sending is logged here and does
            // not reach the socket code that raised the event.
            try
            {
                string jsonMessage = System.Text.Encoding.UTF8.GetString(e.Data);

                var responses = _hub.ProcessJSONMessage(jsonMessage, this);

                foreach (var response in responses)
                {
                    // The hub's response list may hold null entries, and those are skipped.
                    if (response != null)
                    {
                        SendMessage(response);
                    }
                }                    
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, "NativeMessagingClient - Error processing client message", ex);
           }
        }

        private void _socket_OnWebSocketClientException(object sender, WebSocketClientException ex)
        {
            _log.LogMessage(this, LogMessageType.Error, "NativeMessagingClient - WebSocket exception", ex);
        }

        private void SendMessage(WSMessage message)
        {
            WebSocketStream stream = null;
            try
            {
                // The stream is rented from WsSocketLib's pool and goes back through ReturnStream
                // in both the success callback and the failure callback.
                stream = WsSocketLib.GetStream(0);
                message.ToStream(stream);
                // Only the first stream.Length bytes of the buffer are sent.
                _socket.SendDataAsync(stream.GetBuffer(), OpCode.Textframe, (int)stream.Length,
                    () =>
                    {
                        WsSocketLib.ReturnStream(stream);
                        _observer?.BytesSent(this, OpCode.Textframe, (int)stream.Length);
                    },
                    (ex) =>
                    {
                        WsSocketLib.ReturnStream(stream);
                    });
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, "NativeMessagingClient::SendMessage(WSMessage)", ex);
            }
        }

        public override async Task<bool> SendMessageAsync(WSMessage message)
        {
            // The true result shows only that SendMessage returned: SendMessage catches its own
            // exceptions and does not wait for the send callbacks. Task.Run moves the
            // serialization off the caller's thread.
            return await Task.Run(() =>
            {
                SendMessage(message);
                return true;
            });
        }

  
    }
}

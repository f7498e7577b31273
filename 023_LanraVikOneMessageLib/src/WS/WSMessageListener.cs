/*
 * Acts as the server-side message hub: it accepts connections from a WebSocketServer, keeps them
 * in a list guarded by _lock, and AES-decrypts or UTF-8-decodes incoming frames into WSMessage
 * objects dispatched to callbacks per message type. Every outgoing message passes through the
 * registered observers, which may rewrite or drop it. It is then serialized to a pooled stream and
 * sent, as an encrypted binary frame on encrypted endpoints. Start launches a loop that sends a
 * heartbeat every three seconds and closes dead sockets, and Shutdown stops it. Broadcasts work
 * from a snapshot of the connection list, so the lock is never held across an await.
 */
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.WebSocketLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace LanraVik.One.MessageLib.WS
{
    public class WSMessageListener : IWebSocketListener
    {
        /// <summary>
        /// Both events start with empty handlers, so they can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event EventHandler<WebSocketConnectArgs> OnSocketConnect = (object e, WebSocketConnectArgs p) => { };
        public event EventHandler<WebSocketConnectArgs> OnSocketDisconnect = (object e, WebSocketConnectArgs p) => { };

        /// <summary>
        /// Marked volatile so the heartbeat loop, which resumes after Task.Delay, sees the write
        /// made by Shutdown.
        /// </summary>
        private volatile bool _isRunning = false;
        protected IClientMessageLog Logger;
        private IMessageHandlerRegistrar _messageHandlers;
        /// <summary>
        /// One lock guards both _connections and _messageObservers, and every observer hook runs
        /// while holding it.
        /// </summary>
        private object _lock = new object();
        private List<WSConnectionContext> _connections = new List<WSConnectionContext>();
        private List<IWSMessageObserver> _messageObservers = new List<IWSMessageObserver>();

        public WSMessageListener(IClientMessageLog logger)
        {
            Logger = logger;
        }
       
        public bool IsRunning => _isRunning;
        
        public List<WSEndpoint> Endpoints { get; private set; }

        public IMessageHandlerRegistrar MessageHandlers => _messageHandlers;
        
        protected AESKeyParams EncryptionParams { get; private set; }

        /// <summary>
        /// aesParams may be null. In that case OnWebSocketConnect rejects encrypted endpoints, and
        /// data arriving on one raises CryptographicException. A null registrar is replaced by a
        /// new one filled by WSMessageHandler&lt;TYPE&gt;.CreateHandlers.
        /// </summary>
        public void Initialize<TYPE>(TYPE environment, IMessageHandlerRegistrar messageHandlers, 
            List<WSEndpoint> endpoints, AESKeyParams aesParams)
        {
            Endpoints = endpoints;
            EncryptionParams = aesParams;
            if (messageHandlers == null)
            {
                _messageHandlers = new MessageHandlerRegistrar();
                WSMessageHandler<TYPE>.CreateHandlers(environment, _messageHandlers, Logger);
            }
            else
            {
                _messageHandlers = messageHandlers;
            }
        }

        public void AddMessageObserver(IWSMessageObserver observer)
        {
            lock(_lock)
            {
                // The Contains check means an observer registered twice is stored and called only
                // once.
                if(!_messageObservers.Contains(observer))
                {
                    _messageObservers?.Add(observer);
                }
            }
        }

        public void RemoveMessageObserver(IWSMessageObserver observer)
        {
            lock(_lock)
            {
                _messageObservers?.Remove(observer);
            }
        }

        public void RemoveAll()
        {
            lock(_lock)
            {
                _messageObservers?.Clear();
            }
        }

        /// <summary>
        /// Returns immediately. The heartbeat loop is async void and keeps running until _isRunning
        /// is false.
        /// </summary>
        public void Start()
        {
            _isRunning = true;
            StartSendingHeartbeats();
        }

        /// <summary>
        /// Only clears the flag. The heartbeat loop notices on its next wake, up to three seconds
        /// later, and open connections are left untouched.
        /// </summary>
        public void Shutdown()
        {
            _isRunning = false;
        }

        private async void StartSendingHeartbeats()
        {
            while(_isRunning)
            {
                await Task.Delay(3000);
                // The flag is checked again after the delay so that no heartbeat goes out once
                // Shutdown has run during the wait.
                if(!_isRunning)
                {
                    return;
                }
                WSConnectionContext[] connectionArray = null;
                lock (_lock)
                {
                    // The list is copied under the lock so that sends, which await, run without
                    // holding it while connections come and go.
                    connectionArray = _connections.ToArray();
                }
                foreach (var connection in connectionArray)
                {
                    try
                    {
                        // Live sockets get a heartbeat. Sockets that report disconnected are
                        // closed through their context.
                        if(connection.Socket.IsConnected)
                        {
                            await connection.SendMessageAsync(new WSHeartbeatMessage());
                        }
                        else
                        {
                            connection.CloseWebSocket(connection.Socket);
                        }
                    }
                    catch(Exception)
                    {
                        // A failed heartbeat closes the socket only if it still reports connected.
                        if (connection.Socket.IsConnected)
                        {
                            connection.CloseWebSocket(connection.Socket);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the context by socket reference and removes it under the lock. OnSocketDisconnect
        /// is raised outside the lock, and only when a context was found, so a close for an unknown
        /// socket raises nothing.
        /// </summary>
        public void OnWebSocketClosed(WebSocketServer server, WSEndpoint endpoint, WebSocket socket)
        {
            try
            {
                WSConnectionContext connectionContext = null;
                lock (_lock)
                {
                    Logger.LogInfo(this, $"WSMessageListener - Web socket connection closed for endpoint: {socket.UrlEndpoint}.");
                    connectionContext = _connections.Find((WSConnectionContext connection) => (connection.Socket == socket));
                    if (connectionContext != null)
                    {
                        _connections.Remove(connectionContext);
                    }
                }
                if(connectionContext != null)
                {
                    OnSocketDisconnect(this, new WebSocketConnectArgs(connectionContext));
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::OnWebSocketClosed - exception caught!", e);
            }
        }

        /// <summary>
        /// Returning false rejects the connection. An encrypted endpoint with no AES parameters is
        /// refused before any context is stored.
        /// </summary>
        public bool OnWebSocketConnect(WebSocketServer server, WSEndpoint endpoint, WebSocket socket)
        {
            try
            {
                if (endpoint.IsEncrypted)
                {
                    if (EncryptionParams == null)
                    {
                        return false;
                    }
                }

                WSConnectionContext connectionContext = new WSConnectionContext()
                {
                    Listener = this,
                    Socket = socket,
                    Endpoint = endpoint,
                    Server = server
                };
                lock (_lock)
                {
                    _connections.Add(connectionContext);
                }

                // The event is raised after the context is added and outside the lock, so handlers
                // may call back into the listener.
                OnSocketConnect(this, new WebSocketConnectArgs(connectionContext));

                Logger.LogInfo(this, $"WSMessageListener - Web socket connection accepted for endpoint: {socket.UrlEndpoint}.");
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::OnWebSocketConnect - exception caught!", e);
            }

            // Reached only when an exception was caught, which rejects the connection.
            return false;

        }

        /// <summary>
        /// The frame is decoded in one of three ways. An encrypted endpoint with parameters is
        /// AES-decrypted, and an unencrypted endpoint is read as UTF-8. An encrypted endpoint
        /// without parameters throws CryptographicException, which closes the socket without a
        /// reply.
        /// </summary>
        public async void OnWebSocketData(WebSocketServer webSocketServer, WebSocketMessage wsMessage)
        {
            string json = null;
            try
            {
                bool endpointIsEncrypted = wsMessage.Endpoint.IsEncrypted;
                if ((EncryptionParams != null) && (endpointIsEncrypted))
                {
                    json = AESEncryption.DecryptStringFromBytes(wsMessage.MessageData, EncryptionParams);
                }
                else if (!endpointIsEncrypted)
                {
                    json = Encoding.UTF8.GetString(wsMessage.MessageData);
                }
                else
                {
                    throw new CryptographicException("WSMessageListener::OnWebSocketData() - encryption specified on endpoint, but no encryption parameters were found!");
                }

                WSMessage messageBase = WSJSONMessageFactory.CreateObject(json);
                if (messageBase != null)
                {
                    await OnJSONMessage(webSocketServer, wsMessage.Sender, messageBase);
                }
                else
                {
                    WSWebSocketErrorMessage error =
                        new WSWebSocketErrorMessage(WSErrorType.MESSAGE_NOT_FOUND, "The message type was not recognized, or there is no message object associated with that ID.", json);
                    await SendMessageAsync(new WSConnectionContext(this, webSocketServer, wsMessage.Sender), error);
                }
            }
            catch (CryptographicException ex)
            {
                Logger.LogError(this, "WSMessageListener - CryptographicException caught in OnWebSocketData().", ex);
                webSocketServer.CloseWebSocket(wsMessage.Sender);
            }
            catch(Exception ex)
            {
                Logger.LogWarning(this, "WSMessageListener -exception caught in OnWebSocketData().", ex);
                WSWebSocketErrorMessage error = new WSWebSocketErrorMessage(WSErrorType.BAD_MESSAGE_FORMAT, "Message not recognized. Connection will close.");
                if(wsMessage.Sender.IsConnected)
                {
                    await SendMessageAsync(new WSConnectionContext(this, webSocketServer, wsMessage.Sender), error);
                    webSocketServer.CloseWebSocket(wsMessage.Sender);
                }
            }
        }

        /// <summary>
        /// Returns true only when SendDataAsync reports success. It returns false when an observer
        /// drops the message or an exception is caught.
        /// </summary>
        public async Task<bool> SendMessageAsync(WSConnectionContext context, WSMessage message)
        {
            WebSocketStream stream = null;
            try
            {
                // Captured before the observers run, since they may set message to null and the
                // log line still needs the type.
                WSMessageType messageType = message.MessageType;
                PreProcessSend(context, ref message);
                if (message == null)
                {
                    Logger.LogInfo(this, "WSMessageListener::SendMessageAsync - Observer returned null for message type " + messageType.ToString() + ". The message will not be sent.");
                }
                else
                {
                    stream = WsSocketLib.GetStream();
                    message.ToStream(stream);

                    // Awaiting inside the try keeps the pooled stream alive until the send is
                    // finished, and the finally block returns it afterwards.
                    return await SendDataAsync(context.Socket, stream.GetBuffer(), OpCode.Textframe, (int)stream.Length);
                }
            }
            catch(Exception ex)
            {
                Logger.LogException(this, "WSMessageListener::SendMessageAsync - Exception caught!", ex);
            }
            finally
            {
                if(stream != null)
                {
                    WsSocketLib.ReturnStream(stream);
                }
            }

            return false;
        }
       
        /// <summary>
        /// A socket whose Endpoint is null is treated as unencrypted. A SocketException returns
        /// false without logging.
        /// </summary>
        protected async Task<bool> SendStringAsync(WebSocket connection, string data)
        {
            WebSocketStream stream = null;
            try
            {
                if((connection.Endpoint?.IsEncrypted) ?? false)
                {
                    // The stream is sized from the UTF-16 byte count plus 1024 bytes of headroom.
                    // For example, a 100-character string asks for 200 + 1024 = 1224 bytes.
                    stream = WsSocketLib.GetStream(Encoding.Unicode.GetByteCount(data) + 1024);
                    AESEncryption.EncryptStringToStream(data, EncryptionParams, stream);
                    await connection.SendAsync(stream.GetBuffer(), (int)(stream.Length), OpCode.BinaryFrame);
                }
                else
                {
                    await connection.SendStringAsync(data);
                }
                return true;
            }
            catch(System.Net.Sockets.SocketException)
            {
                //happens on normal disconnect
            }
            catch(Exception ex)
            {
                Logger.LogWarning(this, "WSMessageListener -exception caught in SendStringAsync().", ex);
            }
            finally
            {
                if(stream != null)
                {
                    WsSocketLib.ReturnStream(stream);
                }
            }
            return false;
        }

        /// <summary>
        /// A size of -1 means the whole buffer. Otherwise only the first size bytes are sent, so a
        /// 4096-byte buffer with size 1500 sends 1500 bytes.
        /// </summary>
        public async Task<bool> SendDataAsync(WebSocket connection, byte[] buffer, OpCode dataType, int size = -1)
        {
            WebSocketStream stream = null;
            try
            {
                size = size == -1 ? buffer.Length : size;
                if (connection.Endpoint.IsEncrypted)
                {
                    stream = WsSocketLib.GetStream(size);
                    AESEncryption.EncryptBytesToStream(buffer, size, EncryptionParams, stream);
                    // Encrypted data always goes out as a BinaryFrame, whatever dataType the
                    // caller passed.
                    await connection.SendAsync(stream.GetBuffer(), (int)(stream.Length), OpCode.BinaryFrame);
                }
                else
                {
                    await connection.SendAsync(buffer, size, dataType);
                }
                // Runs only after a successful send. It reports the plaintext size and the
                // requested dataType, not the encrypted length or frame type.
                ProcessBytesSent(connection, dataType, size);

                return true;
            }
            catch(Exception ex)
            {
                Logger.LogWarning(this, "WSMessageListener - exception caught in SendDataAsync().", ex);
                return false;
            }
            finally
            {
                if(stream != null)
                {
                    WsSocketLib.ReturnStream(stream);
                }
            }
        }

        /// <summary>
        /// Sends the same bytes to every connection in a snapshot as binary frames. A failure on
        /// one connection is logged and does not stop the others.
        /// </summary>
        public async Task BroadcastData(byte[] buffer)
        {
            try
            {
                WSConnectionContext[] connectionArray = null;
                lock (_lock)
                {
                    connectionArray = _connections.ToArray();
                }
                foreach (var connection in connectionArray)
                {
                    try
                    {
                        await SendDataAsync(connection.Socket, buffer, OpCode.BinaryFrame);
                    }
                    catch(Exception ex)
                    {
                        Logger.LogWarning(this, "WSMessageListener -exception caught in BroadcastData().", ex);
                    }
                }
            }
            catch(Exception e)
            {
                Logger.LogException(this, "WSMessageListener::BroadcastData - exception caught!", e);
            }
        }

        /// <summary>
        /// Sends the same string to every connection in a snapshot through SendStringAsync, so each
        /// connection is encrypted or not according to its own endpoint.
        /// </summary>
        public async Task BroadcastString(string data)
        {
            try
            {
                WSConnectionContext[] connectionArray = null;
                lock (_lock)
                {
                    connectionArray = new WSConnectionContext[_connections.Count];
                    _connections.CopyTo(connectionArray);
                }
                foreach (var connection in connectionArray)
                {
                    try
                    {
                        await SendStringAsync(connection.Socket, data);
                    }
                    catch(Exception ex)
                    {
                        Logger.LogWarning(this, "WSMessageListener -excecption caught in BroadcastString().", ex);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::BroadcastString - exception caught!", e);
            }
        }

        /// <summary>
        /// A null predicate sends to every connection. SendMessageAsync receives its own copy of
        /// the message reference, so an observer that replaces the message or sets it to null
        /// affects only that connection's send.
        /// </summary>
        public async Task BroadcastMessage(WSMessage message, Predicate<WSConnectionContext> shouldSend = null)
        {
            try
            {
                WSConnectionContext[] connectionArray = null;
                lock (_lock)
                {
                    connectionArray = new WSConnectionContext[_connections.Count];
                    _connections.CopyTo(connectionArray);
                }
                foreach (var connection in connectionArray)
                {
                    try
                    {
                        if (shouldSend == null || shouldSend(connection))
                        {
                            await SendMessageAsync(connection, message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(this, "WSMessageListener -excecption caught in BroadcastMessage().", ex);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::BroadcastMessage - exception caught!", e);
            }
        }

        /// <summary>
        /// Observers run in registration order while the lock is held, and the first one that sets
        /// message to null ends the chain. Nothing runs before Initialize has set the registrar. If
        /// an observer throws, the rest are skipped and message keeps its last value.
        /// </summary>
        protected virtual void PreProcessReceive(WSConnectionContext context, ref WSMessage message)
        {
            try
            {
                lock (_lock)
                {
                    if (_messageHandlers == null)
                    { return; }

                    foreach (var observer in _messageObservers)
                    {
                        observer.PreProcessReceive(context, ref message);
                        if (message == null)
                        { break; }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::PreProcessReceive - exception caught!", e);
            }
        }

        /// <summary>
        /// Follows the same chain rules as PreProcessReceive, applied to outgoing messages.
        /// </summary>
        protected virtual void PreProcessSend(ConnectionContext context, ref WSMessage message)
        {
            try
            {
                lock (_lock)
                {
                    if (_messageHandlers == null)
                    { return; }

                    foreach(var observer in _messageObservers)
                    {
                        observer.PreProcessSend(context, ref message);
                        if(message == null)
                        { break; }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.LogException(this, "WSMessageListener::PreProcessSend - exception caught!", e);
            }
        }

        /// <summary>
        /// Each observer gets a new context built from the socket alone, with no server.
        /// </summary>
        protected virtual void ProcessBytesSent(WebSocket connection, OpCode dataType, int byteCount)
        {
            try
            {
                lock (_lock)
                {
                    if (_messageHandlers == null)
                    { return; }

                    foreach (var observer in _messageObservers)
                    {
                        observer.BytesSent(new WSConnectionContext(this, null, connection), dataType, byteCount);
                    }
                }
            }
            catch(Exception e)
            {
                Logger.LogException(this, "WSMessageListener::ProcessBytesSent - exception caught!", e);
            }
        }

        /// <summary>
        /// Looks up handlers before consulting observers. A type with no handlers, or with an empty
        /// list, gets NO_MESSAGE_HANDLER_FOUND and the observers never see it.
        /// </summary>
        private async Task OnJSONMessage(WebSocketServer server, WebSocket socket, WSMessage message)
        {
            try
            {
                WSConnectionContext connectionContext = new WSConnectionContext(this, server, socket);
                List<Func<WSMessage, object, MessageCallbackResult>> callbacks = null;
                if (!_messageHandlers.GetMessageCallbacks(message.GetMessageType(), out callbacks) || (callbacks.Count == 0))
                {
                    Logger.LogWarning(this, string.Format("WSMessageListener::OnJSONMessage - No message handlers are associated with the requested message: {0}.", message.MessageType.ToString()), null);

                    ////This is the case where the client forgot to tell us what it wants.
                    try
                    {
                        WSWebSocketErrorMessage error = 
                            new WSWebSocketErrorMessage(WSErrorType.NO_MESSAGE_HANDLER_FOUND, "No message handlers are associated with the requested message.", message);
                        await SendMessageAsync(connectionContext, error);
                    }
                    catch(Exception ex)
                    {
                        Logger.LogWarning(this, "WSMessageListener - Exception caught processing in OnJsonMessage(), while processing NOMESSAGE_HANDLER_FOUND. ID was: " + message.MessageType.ToString(), ex);
                    }
                }
                else
                {

                    bool bCloseConnection = false;
                    if (callbacks.Count > 0)
                    {
                        WSMessageType messageType = message.MessageType;
                        PreProcessReceive(connectionContext, ref message);
                        if(message == null)
                        {
                            Logger.LogInfo(this, "WSMessageListener::OnJSONMessage - Observer returned null for message type " + messageType.ToString() + ". The message will not be processed.");
                        }
                        else
                        {
                            foreach (var callback in callbacks)
                            {
                                try
                                {
                                    // Callbacks receive the connection context as the sender
                                    // object, so a handler can reply or close through it.
                                    MessageCallbackResult result = callback(message, connectionContext);
                                    // A tokened request whose handler gave no reply still gets a
                                    // token response naming the request's type, so the token is
                                    // always answered.
                                    if (result.MessageResponse == null && !string.IsNullOrEmpty(message.MessageToken))
                                    {
                                        result.MessageResponse = new WSTokenResponseMessage(new TokenResponseMessagePayload(message.MessageType));
                                    }

                                    if (result.MessageResponse != null)
                                    {
                                        // Every response, including error types, is sent here with
                                        // the request's token copied onto it.
                                        result.MessageResponse.MessageToken = message.MessageToken;
                                        await SendMessageAsync(connectionContext, result.MessageResponse);
                                    }
                                    // Close skips the remaining callbacks, while ContinueThenClose
                                    // lets them finish. Both close the socket once after the loop.
                                    if (result.ResultType == MessageCallbackResult.MessageResultType.Close)
                                    {
                                        bCloseConnection = true;
                                        break;
                                    }
                                    else if (result.ResultType == MessageCallbackResult.MessageResultType.ContinueThenClose)
                                    {
                                        bCloseConnection = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A throwing callback is answered with INTERNAL_ERROR carrying
                                    // the request's token, and the loop continues with the next
                                    // callback.
                                    WSWebSocketErrorMessage error =
                                        new WSWebSocketErrorMessage(WSErrorType.INTERNAL_ERROR,
                                            "Exception caught processing the requested message.",
                                            message);
                                    Logger.LogWarning(this, "WSMessageListener - Exception caught processing a requested message in OnJsonMessage(). " +
                                                "ID: " + message.MessageType.ToString(), ex);
                                    error.MessageToken = message.MessageToken;
                                    await SendMessageAsync(connectionContext, error);
                                }
                            }
                        }
                    }

                    if (bCloseConnection)
                    {
                        server.CloseWebSocket(socket);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(this, "WSMessageListener::OnJSONMessage - exception caught!", e);
            }
        }

    }
}

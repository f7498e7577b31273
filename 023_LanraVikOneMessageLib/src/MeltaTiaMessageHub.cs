using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.Messaging.WebSocketLib;
using Torvabex.Client.Common.Encryption;
using LanraVik.One.MessageLib.IOT;
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.IoTLib;
using Torvabex.Client.Common.SignalR;
using Newtonsoft.Json;
using LanraVik.One.MessageLib.Contexts;

namespace LanraVik.One.MessageLib
{
    public class MeltaTiaMessageHubException : Exception
    {
        public MeltaTiaMessageHubException() : base() { }
        public MeltaTiaMessageHubException(string message) : base(message) { }
        public MeltaTiaMessageHubException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Routes JSON messages arriving over web sockets, the IoT device channel and SignalR to the
    /// handlers in one shared registrar, and returns their replies to the sender.
    /// </summary>
    public class MeltaTiaMessageHub
    {
        //Constants
        public const int MinPort = 49215;
        public const int MaxPort = 65535;

        private WSMessageListener _wsMessageListener;
        private WebSocketServer _wsServer;
        private IotDeviceClientListener _iotClientListener;
        /// <summary>
        /// Guards swaps and reads of the IoT listener reference, so a caller never sees a
        /// half-replaced listener.
        /// </summary>
        private readonly object _lock = new object();
        private MessageHandlerRegistrar _messageHandlerRegistrar = new MessageHandlerRegistrar();
        private IClientMessageLog _logger;
        private ISignalRConnection _signalR = null;
        private string _signalrUuid = "";
        private WSMessageFilter _signalRFilter;

        public event EventHandler<LogMsg> OnLogMessage = delegate { };
        public event EventHandler<MeltaTiaMessageHubException> OnIoTListenerException = delegate { };
        public event EventHandler IotListenStateChanged = delegate { };

        public MeltaTiaMessageHub()
        {
            // Library setup runs once per process however many hubs are created, because
            // InitLibrary keeps a static flag.
            MeltaTiaMessageLib.InitLibrary();
        }
        public bool IOTConnected
        {
            // Reads the listener without the lock, so it may see the old instance while
            // StartIotDeviceListener is replacing it.
            get { return _iotClientListener != null ? _iotClientListener.Connected : false; }
        }
        public void Initialize<TYPE>(TYPE environment, IClientMessageLog logger)
        {
            _logger = logger;

            WSMessageHandler<TYPE>.CreateHandlers(environment, _messageHandlerRegistrar, logger);
        }

        /// <summary>
        /// Gets the socket server.
        /// </summary>
        public WebSocketServer SocketServer
        {
            get { return _wsServer; }
        }
        /// <summary>
        /// Gets the web socket listener.
        /// </summary>
        public WSMessageListener WebSocketListener
        {
            get { return _wsMessageListener; }
        }
        /// <summary>
        /// Gets the IOT device client listener.
        /// </summary>
        public IotDeviceClientListener IotClientListener
        {
            get { return _iotClientListener; }
        }
        /// <summary>
        /// Gets the set of registered msg handlers available to this agent.
        /// </summary>
        public MessageHandlerRegistrar MessageRegistrar
        {
            get { return _messageHandlerRegistrar; }
        }
        /// <summary>
        /// Gets a value that indicates if the device client is actively listening via MQTT.
        /// </summary>
        public bool IsIotClientListening
        {
            get
            {
                lock (_lock)
                {
                    return _iotClientListener?.IsListening ?? false;
                }
            }
        }
        /// <summary>
        /// Gets the connection string that is used when the device client is listening.
        /// </summary>
        public IotConnectionString IotConnectionString
        {
            get
            {
                lock (_lock)
                {
                    return _iotClientListener?.ConnectionString;
                }
            }
        }
        /// <summary>
        /// Gets a value that is false if the web-socket listener is null, or the server is not running.
        /// </summary>
        public bool IsWebSocketListening
        {
            get
            {
                // Only the listener is checked for null, so _wsServer must have been created by
                // InitWebSocketListener before this is read.
                return ((_wsMessageListener != null) && (_wsServer.IsRunning == true));
            }
        }
        /// <summary>
        /// Initializes the message hub for incoming web socket messages. Call this before calling StartSocketListener().
        /// </summary>
        /// <param name="environment">Web Socket Handlers may require a reference to some environment. Pass a pointer to anything that needs to be accessed through the message handler.</param>
        /// <param name="logger">A reference to a logger to route exceptions messages.</param>
        /// <param name="endpoints">A list of endpoints defined by the host application that should be recognized and supported.</param>
        public void InitWebSocketListener<TYPE>(TYPE environment, IClientMessageLog logger, List<WSEndpoint> endpoints, AESKeyParams aesParams = null)
        {
            // Server and listener are created together and the listener is attached to the server,
            // so both refer to the same shared handler registrar.
            try
            {
                _wsServer = new WebSocketServer(logger);
                _wsMessageListener = new WSMessageListener(logger);
                _wsMessageListener.Initialize<TYPE>(environment, _messageHandlerRegistrar, endpoints, aesParams);
                _wsServer.AddListener(_wsMessageListener);
            }
            catch (Exception e)
            {
                throw new MeltaTiaMessageHubException("DSOMessageHub::InitializeSocketListener - Unexpected exception caught.", e);
            }
        }
        /// <summary>
        /// Starts the asynchronous web socket message listener.
        /// </summary>
        public void StartWebSocketListener()
        {
            try
            {
                // Requires InitWebSocketListener to have run first, or the null server throws and
                // is wrapped in a hub exception.
                _wsServer.Start();
                _wsMessageListener.Start();
            }
            catch (Exception e)
            {
                throw new MeltaTiaMessageHubException("DSOMessageHub::InitializeSocketListener - Unexpected exception caught.", e);
            }
        }
        /// <summary>
        /// Starts the async IOT message listener.
        /// </summary>
        /// <param name="environment">IOT message handlers may require a reference to some environment. Pass a pointer here and it will segment that reference to IOT messages.</param>
        /// <param name="connectionString">See: https://docs.microsoft.com/en-us/cli/azure/iot/hub?view=azure-cli-latest#az-iot-hub-show-connection-string.</param>
        /// <param name="deviceId">If creating a new IotDevice instance with the registry, the registry may create a device ID above, so update this if that's the case.</param>
        /// <param name="primaryKey">Should be updated if a new device is created with the registry.</param>
        /// <param name="secondaryKey">Should be updated if a new device is created with the registry.</param>
        public void StartIotDeviceListener<TYPE>(TYPE environment, string connectionString, string deviceId, string primaryKey, string secondaryKey)
        {
            try
            {
                // The old listener is replaced under the lock so concurrent starts and sends never
                // use a listener that is only half set up.
                lock (_lock)
                {
                    try
                    {
                        if (_iotClientListener != null)
                        {
                            // The stop call is not awaited, so the old listener may still be
                            // shutting down while the new one starts.
                            _iotClientListener.StopListening().ConfigureAwait(false);
                            // Handlers are detached so the old instance can no longer raise events
                            // through this hub.
                            _iotClientListener.OnLogMessage -= Route_OnMessage;
                            _iotClientListener.OnDeviceClientListenerException -= _iotClientListener_OnDeviceClientListenerException;
                            _iotClientListener.ListenStateChanged -= _iotClientListener_ListenStateChanged;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while stopping the old listener is only logged, so a new
                        // listener is still created.
                        _logger.LogException(this, "MeltaTiaMessageHub::StartIotDeviceListener() - Exception caught. The previous IoT Device Listener instance may not have stopped correctly.", e);
                    }
                    _iotClientListener = new IotDeviceClientListener();
                    _iotClientListener.OnLogMessage += Route_OnMessage;
                    _iotClientListener.OnDeviceClientListenerException += _iotClientListener_OnDeviceClientListenerException;
                    _iotClientListener.ListenStateChanged += _iotClientListener_ListenStateChanged;

                    _iotClientListener.Initialize(environment, _logger, _messageHandlerRegistrar);
                }
                
                // StartAsync runs outside the lock and is blocked on synchronously, so this call
                // holds the calling thread until the device client has started.
                _iotClientListener.StartAsync(new IotConnectionString(connectionString), deviceId, primaryKey, secondaryKey).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw new MeltaTiaMessageHubException("DSOMessageHub::StartIotDeviceListener - Unexpected exception caught.", e);
            }
        }

        private void _iotClientListener_ListenStateChanged(object sender, EventArgs e)
        {
            IotListenStateChanged(sender, e);
        }

        public void StartIotCloudListener<TYPE>(TYPE environment, string connectionString, string deviceId)
        {
        }

        /// <summary>
        /// async void: any exception not caught here cannot be observed by the caller.
        /// </summary>
        public async void ConnectUser(string uuid, string connectionId, string role)
        {
            try
            {
                await _signalR.ConnectUser(connectionId, role);
            }
            catch (System.Exception e)
            {
                _logger.LogError(this, "ServiceEngine: error sending signalR message", e);
            }
        }

        public async Task<bool> ConnectSignalR(ISignalRConnection newConnection, string hubUrl,
            SignalRConnectionSettings settings, string accessToken, string agentUuid, WSMessageFilter signalrFilter)
        {
            // Atomically installs the new connection and takes the previous one, so exactly one
            // caller disposes the old instance.
            var existing = Interlocked.Exchange(ref _signalR, newConnection);
            if (existing != null && existing != newConnection)
            {
                _logger.LogWarning(this, "MeltaTiaMessageHub - ConnectSignalR called twice. Disposing of the old connection");
                DisposeConnection(existing);
            }

            try
            {
                _logger.LogInfo(this, $"MessageHub updating and connecting SignalR");

                _signalrUuid = agentUuid;
                _signalRFilter = signalrFilter;

                // Removing the handler before adding it keeps it attached only once if the same
                // connection is passed again.
                newConnection.OnMessageReceived -= SignalRMessageReceived;
                newConnection.OnMessageReceived += SignalRMessageReceived;

                // A false result is not fatal; the connection keeps retrying in the background, so
                // startup goes on.
                if (await newConnection.TryConnectWithRetries(hubUrl, agentUuid, settings, accessToken))
                {
                    return true;
                }

                _logger.LogWarning(this, "MeltaTiaMessageHub - SignalR failed to connect in time, it will retry periodically. Moving on");
                return false;
            }
            catch (Exception)
            {
                _logger.LogWarning(this, "MeltaTiaMessageHub::ConnectSignalR catch.");
                return false;
            }
        }

        private void DisposeConnection(ISignalRConnection existing)
        {
            existing.OnMessageReceived -= SignalRMessageReceived;
            existing.Dispose();
            // This only clears the local parameter; the shared field was already replaced by the
            // exchange.
            existing = null;
        }

        private void SignalRMessageReceived(string methodName, string payload)
        {
            // Only peer requests from the web UI are processed; any other method name is logged
            // and dropped.
            if (methodName == "webUiPeerRequestMessage")
            {
                var json = payload;
                var context = new SignalRConnectionContext
                {
                    Caller = this
                };

                // The SignalR context is passed so handlers know the request came through this
                // hub's SignalR path.
                var responses = ProcessJSONMessage(json, context);

                foreach (var msg in responses)
                {
                    if (msg != null)
                    {
                        // Each reply goes through the configured filter, which may drop it or
                        // strip its payload before it is sent back.
                        var filteredMessage = _signalRFilter.FilterMessage(msg);
                        if (filteredMessage != null)
                        {
                            SendToSignalRConnection(filteredMessage);
                        }
                    }
                }
            }
            else
            {
                _logger.LogError(this, "MessageHub::SignalRMessageReceived - unexpected message/unknown method name: " + methodName);
            }
        }

        /// <summary>
        /// Synchronously sends a message to the requested connection through SignalR.
        /// Blocks until request is complete.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool SendToSignalRConnection(WSMessage message)
        {
            try
            {
                if (_signalR != null)
                {
                    // Blocks on the async send; the exception is logged and then rethrown to the
                    // caller.
                    _signalR.SendMessage(SignalROutgoingMethods.AgentWSMessage, JsonConvert.SerializeObject(message)).Wait();
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.LogException(this, "MessageHub::SendToSignalRConnection()", e);
                throw;
            }
            // Returns false only when no SignalR connection has been set.
            return false;
        }

        /// <summary>
        /// Asynchronously sends a message to the requested connection through SignalR.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public async Task<bool> SendToSignalRConnectionAsync(ConnectionContext context, WSMessage message)
        {
            try
            {
                if (_signalR != null)
                {
                    await _signalR.SendMessage(SignalROutgoingMethods.AgentWSMessage, JsonConvert.SerializeObject(message));
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.LogException(this, "MessageHub::SendToSignalRConnectionAsync()", e);
                throw;
            }
            return false;
        }

        /// <summary>
        /// Sends a WSMessage to to an IOT device and awaits completion. Throws an exception if the expiration time is reached.
        /// </summary>
        /// <param name="targetDevice">The target IOT device ID to receive this message.</param>
        /// <param name="message">The WSMessage to send to the desired target.</param>
        /// <param name="expiration">If the message has not been delivered by this expiration time, send will throw an exception.</param>
        public async Task SendToDeviceAsync(string targetDevice, WSMessage message, DateTime expiration = new DateTime())
        {
            IotDeviceClientListener clientListener = null;

            lock (_lock)
            {
                // The listener is captured under the lock and then awaited outside it, so the lock
                // is never held across an await.
                if (_iotClientListener == null)
                {
                    MeltaTiaMessageHubException e = 
                        new MeltaTiaMessageHubException("DSOMessageHub::SendToDeviceAsync " +
                            " - The client listener is not properly initialized.");
                    throw e;
                }

                // A local copy keeps this send on the same instance even if the listener is
                // replaced meanwhile.
                clientListener = _iotClientListener;
            }

            try
            {
                await clientListener.SendToDeviceAsync(targetDevice, message, expiration);
            }
            catch (Exception e)
            {
                throw new MeltaTiaMessageHubException("DSOMessageHub::SendToDeviceAsync - Unexpected exception caught.", e);
            }
        }

        private void _iotClientListener_OnDeviceClientListenerException(object sender, IotDeviceClientListenerException e)
        {
            OnIoTListenerException(sender, new MeltaTiaMessageHubException("MeltaTiaMessageHub - An exception occured in the IotDeviceClientListener", e));
        }

        private void Route_OnMessage(object sender, LogMsg e)
        {
            _logger.Log(sender, e);
        }

        public async Task StopAll()
        {
            // Observers are removed before shutdown so none are notified during teardown.
            _wsMessageListener?.RemoveAll();

            StopWebSocketListener();

            // Same steps as StopAllAsync, except that the awaited continuation does not return to
            // the captured context.
            await StopIotListenerAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronous version that waits for the IoT listener to stop before returning.
        /// </summary>
        /// <returns></returns>
        public async Task StopAllAsync()
        {
            _wsMessageListener?.RemoveAll();

            StopWebSocketListener();

            await StopIotListenerAsync();
        }

        public async Task StopIotListenerAsync()
        {
            IotDeviceClientListener iotListener = null;
            lock (_lock)
            {
                iotListener = _iotClientListener;
            }

            if (iotListener != null)
            {
                await iotListener.StopListeningAsync();
            }
        }

        public void StopWebSocketListener()
        {
            if (_wsMessageListener != null)
                _wsMessageListener.Shutdown();

            if (_wsServer != null)
                _wsServer.Stop();
        }
        /// <summary>
        /// Determines if the specified message type has registered callback functions.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool HasRegisteredMessageHandler(WSMessageType type)
        {
            List<Func<WSMessage, object, MessageCallbackResult>> callbacks;
            // The lookup can succeed with an empty list, so the count is checked as well.
            return _messageHandlerRegistrar.GetMessageCallbacks(type, out callbacks) && callbacks.Count > 0;
        }
        /// <summary>
        /// Deserializes the specified JSON to a WS message and then passes it to the ProcessWSMessage() function which returns a list of callback message objects from message handlers.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public List<WSMessage> ProcessJSONMessage(string json, object context = null)
        {
            try
            {
                // A null result means the JSON parsed but its type maps to no message class; an
                // error reply is returned instead of throwing.
                WSMessage messageObj = WSJSONMessageFactory.CreateObject(json);

                if (messageObj != null)
                {
                    return ProcessWSMessage(messageObj, context);
                }
                else
                {
                    //Server recognized the message, but doesnt know what to do with it 
                    var errMessage =
                        new WSWebSocketErrorMessage(
                          WSErrorType.MESSAGE_NOT_FOUND,
                          "The message type was not recognized, or there is no message object associated with that ID.",
                          json);
                    return new List<WSMessage>{errMessage};

                }
            }
            catch (Exception e)
            {
                // Any exception, including malformed JSON, comes back as an INTERNAL_ERROR reply
                // holding the original text, so callers always get a list.
                OnLogMessage(this, new LogMsg(LogMessageType.EXCEPTION, "MeltaTiaMessageHub -excecption caught in ProcessJSONMessage().", e));

                //Server recognized the message, but something really bad happened processing it. 
                var errMessage =
                    new WSWebSocketErrorMessage(
                        WSErrorType.INTERNAL_ERROR, 
                        "Message not recognized or could not be processed.", 
                        json);
                return new List<WSMessage> { errMessage };
            }
        }

        public List<WSMessage> ProcessWSMessage(WSMessage message, object context = null)
        {
            var wsResponses = new List<WSMessage>();
            try
            {
                List<Func<WSMessage, object, MessageCallbackResult>> msgHandlers = null;
                // A type with an empty handler list is treated the same as an unregistered type.
                if (!_messageHandlerRegistrar.GetMessageCallbacks(message.GetMessageType(), out msgHandlers) || msgHandlers.Count == 0)
                {
                    LogMsg logMsg =
                        new LogMsg(LogMessageType.EXCEPTION,
                        string.Format(
                            "MeltaTiaMessageHub::ProcessWSMessage - No message handlers are associated with the requested message: {0}.",
                            message.MessageType.ToString()));

                    OnLogMessage(this, logMsg);

                    var errMessage =
                        new WSWebSocketErrorMessage(
                            WSErrorType.NO_MESSAGE_HANDLER_FOUND,
                            "No message handlers are associated with the requested message.",
                            message);

                    //We pass back a result because it may be used by the host application.
                    wsResponses.Add(errMessage);
                        
                }
                else
                {
                    //Iterate through and invoke all callback functions at the requsted message ID's registered location.
                    foreach (var callback in msgHandlers)
                    {
                        // With no context given, handlers receive the hub itself as context.
                        var result = callback(message, context ?? this);

                        // A message that carries a token always gets a reply, so the sender can
                        // match it; a generic token response is made when the handler returns
                        // none.
                        if (result.MessageResponse == null && !string.IsNullOrEmpty(message.MessageToken))
                        {
                            result.MessageResponse = new WSTokenResponseMessage(new TokenResponseMessagePayload(message.MessageType));
                        }

                        if (result.MessageResponse != null)
                        {
                            // The reply takes over the request's token so the sender can pair
                            // request and reply.
                            result.MessageResponse.MessageToken = message.MessageToken;
                        }

                        // Null replies are kept in the list, with one entry per handler; callers
                        // skip nulls.
                        wsResponses.Add(result.MessageResponse);
                    }
                }
            }
            catch (Exception e)
            {
                // One failing handler ends the loop; replies already collected are kept and an
                // error reply is added.
                LogMsg logMsg =
                   new LogMsg(LogMessageType.EXCEPTION,
                        "MeltaTiaMessageHub::ProcessWSMessage - Exception caught processing a requested message in OnJsonMessage(). ID: " +
                        message.MessageType.ToString(),
                        e);
                OnLogMessage(this, logMsg);

                var errMessage =
                    new WSWebSocketErrorMessage(
                        WSErrorType.INTERNAL_ERROR,
                        "Exception caught processing the requested message.",
                        message);

                wsResponses.Add(errMessage);
            }

            return wsResponses;
        }

        public void AddWSMessageObserver(IWSMessageObserver observer)
        {
            // Throws if InitWebSocketListener has not run, since the listener is still null.
            _wsMessageListener.AddMessageObserver(observer);
        }

        public async Task RemoveIoTDevice(string connectionString, string deviceID)
        {
            try
            {
                var registry = IotRegistry.GetRegistry(new IotConnectionString(connectionString));
                await registry.RemoveDeviceAsync(deviceID);
            }
            catch (Exception e)
            {
                throw new MeltaTiaMessageHubException("DSOMessageHub::RemoveIoTDevice - Unexpected exception caught.", e);
            }
        }

        public async Task UpdateIoTDeviceTwin(object p)
        {
            IotDeviceClientListener iotListener = null;
            lock(_lock)
            {
                iotListener = _iotClientListener; 
            }

            if (iotListener != null)
            {
                // Does nothing when no listener has been started.
                await iotListener.Client.UpdateTwin(p);
            }
        }
    }
}

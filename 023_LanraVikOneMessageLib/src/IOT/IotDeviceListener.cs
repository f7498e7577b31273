/*
 * Connects an IoT device client to the handler pipeline. Initialize must come first: it supplies
 * the logger and the handler registrar that later calls read. StartAsync then builds a fresh
 * IotDeviceClient and wires its events. Each incoming UTF-8 payload is turned into a concrete
 * WSMessage by the JSON factory and passed to every registered handler, and any handler response
 * is sent back to the device named in MessageFrom. Failures are reported through the OnLogMessage
 * and OnDeviceClientListenerException events instead of being thrown. The exceptions are
 * StartAsync and SendToDeviceAsync, which wrap the error and rethrow it. The Stop methods dispose
 * the client and clear it.
 */
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.IoTLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using Microsoft.Azure.Devices.Client.Exceptions;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LanraVik.One.MessageLib.IOT
{
    /// <summary>
    /// Wraps failures from starting, sending and message handling. It is either thrown to the
    /// caller or passed to subscribers of OnDeviceClientListenerException.
    /// </summary>
    public class IotDeviceClientListenerException : Exception
    {
        public IotDeviceClientListenerException()
        {
        }

        public IotDeviceClientListenerException(string message) : base(message)
        {
        }

        public IotDeviceClientListenerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class IotDeviceClientListener
    {
        private IotDeviceClient _client;
        /// <summary>
        /// Looked up on every incoming message in OnJSONMessage, so it must be set by Initialize
        /// before messages arrive.
        /// </summary>
        private IMessageHandlerRegistrar _messageHandlers;
        private IClientMessageLog _logger;

        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does not
        /// throw a NullReferenceException.
        /// </summary>
        public event EventHandler<LogMsg> OnLogMessage = (sender, s) => { };
        public event EventHandler<IotDeviceClientListenerException> OnDeviceClientListenerException = (sender, s) => { };
        public event EventHandler OnDeviceClientListenerInitialized = (sender, s) => { };
        public event EventHandler ListenStateChanged = (sender, s) => { };
        public event EventHandler OnConnectedOk = (sender, s) => { };

        public IotDeviceClientListener()
        {
        }

        /// <summary>
        /// With no registrar supplied, a new one is created and CreateHandlers builds every handler
        /// registered for TYPE and subscribes them into it. The handlers stay reachable through the
        /// delegates stored in the registrar. A supplied registrar is used exactly as given.
        /// </summary>
        public void Initialize<TYPE>(TYPE environment, IClientMessageLog logger, IMessageHandlerRegistrar messageHandlers = null)
        {
            _logger = logger;

            if (messageHandlers == null)
            {
                _messageHandlers = new MessageHandlerRegistrar();
                var handlers = WSMessageHandler<TYPE>.CreateHandlers(environment, _messageHandlers, logger);
            }
            else
            {
                _messageHandlers = messageHandlers;
            }
        }

        public bool IsListening
        {
            // Reports false when there is no client, for example before StartAsync or after either
            // Stop method.
            get { return _client?.IsListening ?? false; }
        }

        public IotDeviceClient Client
        {
            get { return _client; }
        }

        public string DeviceId { get; private set; }

        public IotConnectionString ConnectionString { get; private set; }

        /// <summary>
        /// Both keys read through to the current client and are null when none exists.
        /// </summary>
        public string PrimaryDeviceKey
        {
            get { return _client?.PrimaryKey; }
        }

        public string SecondaryDeviceKey
        {
            get { return _client?.SecondaryKey; }
        }

        public bool Connected { get; private set; }


        /// <summary>
        /// Calling this again replaces the previous client. The old one is disposed and its events
        /// are detached, so its callbacks no longer reach this listener.
        /// </summary>
        public async Task StartAsync(IotConnectionString connectionString, string deviceId, string primaryKey, string secondaryKey)
        {
            try
            {
                if ( _client != null )
                {
                    _client?.Dispose();
                    _client.OnClientMessage -= OnClientMessage;
                    _client.OnDeviceClientListenException -= OnDeviceClientListenException;
                    _client.ListenStateChanged -= _client_ListenStateChanged;
                    _client.ConnectionStatusChanged -= _client_ConnectionStatusChanged;
                }

                // Event handlers are attached before InitializeAsync runs, so status changes and
                // messages raised during initialization are already handled.
                _client = new IotDeviceClient();
                _client.OnClientMessage += OnClientMessage;
                _client.OnDeviceClientListenException += OnDeviceClientListenException;
                _client.ListenStateChanged += _client_ListenStateChanged;
                _client.ConnectionStatusChanged += _client_ConnectionStatusChanged;
                DeviceId = deviceId;
                await _client.InitializeAsync(connectionString, deviceId, primaryKey, secondaryKey, true);
                // Connected and ConnectionString are set only after initialization succeeds. On
                // failure, DeviceId is already updated and the new client is kept.
                Connected = true;
                ConnectionString = connectionString;

                OnDeviceClientListenerInitialized(this, new EventArgs());
            }
            catch (Exception e)
            {
                // Every failure, including one from InitializeAsync, reaches the caller as an
                // IotDeviceClientListenerException with the original as the inner exception.
                throw new IotDeviceClientListenerException("IotDeviceClientListener::InitializeAsync - Unexpected exception caught", e);
            }
        }

        private void _client_ListenStateChanged(object sender, EventArgs e)
        {
            ListenStateChanged(sender, e);
        }

        private void _client_ConnectionStatusChanged(object sender, ConnectionChangedEventArgs e)
        {
            // _logger must have been set by Initialize, or this line throws.
            _logger.LogInfo(this, string.Format("IotDeviceClientListener::Device Client Connection Status Changed: Reason - {0}, Status - {1}", e.Reason, e.Status));
            // Reason arrives as a string and is parsed into the device SDK enum. A string that
            // names no value makes Enum.Parse throw out of this handler.
            var reason = (Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason)Enum.Parse(typeof(Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason), e.Reason);
            // Only Connection_Ok sets Connected to true. Every listed failure reason and any
            // unlisted one falls through to false.
            switch (reason)
            {
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Connection_Ok:
                    Connected = true;
                    break;
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Expired_SAS_Token:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Device_Disabled:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Bad_Credential:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Retry_Expired:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.No_Network:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Communication_Error:
                case Microsoft.Azure.Devices.Client.ConnectionStatusChangeReason.Client_Close:
                default:
                    Connected = false;
                    break;
            }
        }

        /// <summary>
        /// Errors while stopping are logged and swallowed. The finally block disposes and clears
        /// the client whether or not the stop succeeded, so a later StartAsync starts from scratch.
        /// </summary>
        public async Task StopListening()
        {
            try
            {
                if (_client != null)
                {
                    await _client.StopListening();
                }
            }
            catch (Exception e)
            {
                _logger.LogException(this, "IotDeviceClientListener::StopListening - Unexpected exception caught", e);
            }
            finally
            {
                _client?.Dispose();
                _client = null;
            }
        }

        /// <summary>
        /// Same teardown as StopListening, but it awaits the client's StopListeningAsync instead of
        /// StopListening.
        /// </summary>
        public async Task StopListeningAsync()
        {
            try
            {
                if (_client != null)
                {
                    await _client.StopListeningAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogException(this, "IotDeviceClientListener::StopListening - Unexpected exception caught", e);
            }
            finally
            {
                _client?.Dispose();
                _client = null;
            }
        }

        /// <summary>
        /// One client exception is reported twice: as a wrapped exception event and as an error log
        /// message.
        /// </summary>
        private void OnDeviceClientListenException(object sender, Exception e)
        {
            OnDeviceClientListenerException(this, new IotDeviceClientListenerException("IotDeviceClientListener::OnDeviceClientListenException - Exception received from IoT device client", e));

            OnLogMessage(this, new LogMsg(LogMessageType.Error, "IotDeviceClientListener - exception received from the IoT device client.", e));
        }

        /// <summary>
        /// As an async void event handler, any exception escaping here could not be observed by the
        /// client. For that reason every failure is caught and turned into events.
        /// CryptographicException is logged at Error level, anything else at Severe.
        /// </summary>
        private async void OnClientMessage( object sender, ClientMessageEventArgs e )
        {
            try
            {
                string payload = e.ClientMessageUtf8Payload;
                WSMessage message = WSJSONMessageFactory.CreateObject( payload );
                // A null result means the payload was empty or its MessageType has no registered
                // factory.
                if( message != null )
                {
                    OnLogMessage( this, new LogMsg( LogMessageType.Debug, "IotDeviceClientListener::OnClientMessage - " +
                        $"WS message '{message.MessageType}' received." ) );
                    await OnJSONMessage( message );
                }
                else
                {
                    OnLogMessage( this, new LogMsg( LogMessageType.Error, "IotDeviceClientListener::OnClientMessage - The message type was not recognized, or there is no message object associated with that ID.\r\n" +
                        "Message was: '" + payload + "'" ) );
                }
            }
            catch( CryptographicException ce )
            {
                OnLogMessage( this, new LogMsg( LogMessageType.Error, "IotDeviceClientListener::OnClientMessage -CryptographicException caught.", ce ) );
                OnDeviceClientListenerException( this, new IotDeviceClientListenerException( "IotDeviceClientListener::OnClientMessage - CryptographicException caught.", ce ) );
            }
            catch( Exception ex )
            {
                OnLogMessage( this, new LogMsg( LogMessageType.Severe, "IotDeviceClientListener::OnClientMessage -unexepcted exception caught.", ex ) );
                OnDeviceClientListenerException( this, new IotDeviceClientListenerException( "IotDeviceClientListener::OnClientMessage - exception caught.", ex ) );
            }
        }

        /// <summary>
        /// Runs the handlers for the message type in registration order. A handler response is sent
        /// only when the incoming message names a sender in MessageFrom, and it is stamped with
        /// this DeviceId first. A Close result ends dispatch. Any other result type, or a null
        /// result, moves on to the next handler. A handler that throws is reported, and the loop
        /// continues with the next one.
        /// </summary>
        private async Task OnJSONMessage( WSMessage message )
        {
            string replyTo = message.MessageFrom;
            // GetMessageCallbacks can return true with an empty list after every callback has been
            // unsubscribed, hence the Count check.
            if( _messageHandlers.GetMessageCallbacks( message.GetMessageType(), out var handlers ) && handlers.Count > 0 )
            {
                foreach( var handler in handlers )
                {
                    try
                    {
                        var result = handler( message, this );
                        if( result != null )
                        {
                            if( result.MessageResponse != null && !string.IsNullOrEmpty( replyTo ) )
                            {
                                result.MessageResponse.MessageFrom = DeviceId;
                                await _client.SendToDeviceAsync( replyTo, result.MessageResponse );
                            }
                            if( result.ResultType == MessageCallbackResult.MessageResultType.Close )
                            {
                                return;
                            }
                        }
                    }
                    catch( Exception e )
                    {
                        var errMsg = "IotDeviceClientListener::OnJSONMessage - Exception caught processing a requested message.ID: " + message.MessageType.ToString();
                        OnLogMessage( this, new LogMsg( LogMessageType.Severe, errMsg, e ) );
                        OnDeviceClientListenerException( this, new IotDeviceClientListenerException( errMsg, e ) );
                    }
                }
            }
        }

        /// <summary>
        /// Stamps this device as the sender before sending. With no client, the resulting
        /// NullReferenceException is wrapped like any other send failure.
        /// </summary>
        internal async Task SendToDeviceAsync( string targetDevice, WSMessage message, DateTime expiration )
        {
            try
            {
                message.MessageFrom = DeviceId;
                await Client.SendToDeviceAsync( targetDevice, message, expiration );
            }
            catch (Exception e )
            {
                // Send failures are wrapped and thrown to the caller.
                throw new IotDeviceClientListenerException("IotDeviceClientListener::SendToDeviceAsync - exception caught.", e );
            }
        }
    }
}

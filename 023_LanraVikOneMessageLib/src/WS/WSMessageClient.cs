/*
 * Acts as the client end of a WebSocket link: it turns each incoming frame from UTF-8 JSON into a
 * WSMessage, lets an optional observer rewrite or drop it, and passes it to the callbacks
 * registered for its message type. Initialize must run before messages arrive or subscriptions are
 * made, because the handler registrar starts out null. Outgoing messages go through the observer's
 * PreProcessSend and are then serialized into a pooled stream. That stream is returned once the
 * send completes or fails. A callback result can carry a reply, which is tagged with the request's
 * token, and can ask for the connection to close.
 */
using Torvabex.Client.Common.Logging;
using LanraVik.One.Messaging.WebSocketLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace LanraVik.One.MessageLib.WS
{
    public class WSMessageClient : WebSocketClient
    {
        /// <summary>
        /// Stays null until Initialize runs. MessageSubscribe, MessageUnsubscribe and incoming
        /// dispatch all dereference it.
        /// </summary>
        private IMessageHandlerRegistrar _messageHandlers = null;
        private IClientMessageLog _logger;
        /// <summary>
        /// Optional. Every use goes through ?., so a null observer leaves messages unchanged and
        /// reports no byte counts.
        /// </summary>
        private IWSMessageObserver _messageObserver;

        public WSMessageClient(IClientMessageLog logger, IWSMessageObserver messageObserver = null, string debugName = null) : base(logger, debugName)
        {
            _logger = logger;
            _messageObserver = messageObserver;
            // Hooking the base class event here means every frame the base socket receives reaches
            // _OnClientMessage.
            OnClientMessage += _OnClientMessage;
        }

        /// <summary>
        /// With no registrar given, a fresh one is built and filled by
        /// WSMessageHandler&lt;TYPE&gt;.CreateHandlers from environment. Otherwise the supplied
        /// registrar is used as is and CreateHandlers is not run.
        /// </summary>
        public void Initialize<TYPE>(TYPE environment, IMessageHandlerRegistrar messageHandlers)
        {
            if (messageHandlers == null)
            {
                _messageHandlers = new MessageHandlerRegistrar();
                WSMessageHandler<TYPE>.CreateHandlers(environment, _messageHandlers, _logger);
            }
            else
            {
                _messageHandlers = messageHandlers;
            }
        }

        public void MessageSubscribe(WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback)
        {
            _messageHandlers.MessageSubscribe(type, callback);
        }

        public void MessageUnsubscribe(WSMessageType type, Func<WSMessage, object, MessageCallbackResult> callback)
        {
            _messageHandlers.MessageUnsubscribe(type, callback);
        }

        /// <summary>
        /// This is an async void event handler, so every exception has to be caught here because
        /// the event raiser cannot observe it. A null result from the factory is dropped without a
        /// reply.
        /// </summary>
        private async void _OnClientMessage(object sender, WebSocketClientDataEventArgs e)
        {
            try
            {
                WSMessage message = WSJSONMessageFactory.CreateObject(Encoding.UTF8.GetString(e.Data));
                if (message != null)
                {
                    await OnJSONMessage(message);
                }
            }
            catch (CryptographicException ex)
            {
                _logger.LogError(this, "WsMessageClient::_OnClientMessage() - CryptographicException caught in OnWebSocketData().", ex);
                await ShutdownAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(this, "WsMessageClient::_OnClientMessage()- Unexpected exception caught.", ex);
                WSWebSocketErrorMessage errorMessage = new WSWebSocketErrorMessage(WSErrorType.BAD_MESSAGE_FORMAT, 
                                                                                   "Message not recognized. Connection will close.");
                // Any other failure sends BAD_MESSAGE_FORMAT before shutting down, but only while
                // the socket is still connected.
                if(IsConnected)
                {
                    SendStringAsync(errorMessage.ToJSON());
                    await ShutdownAsync();
                }
            }
        }

        /// <summary>
        /// Returns before the bytes are on the wire, because SendMessage hands off to SendDataAsync
        /// with completion callbacks. An observer that sets message to null cancels the send.
        /// </summary>
        public void SendMessageAsync(WSMessage message)
        {
            try
            {
                // The type is read before PreProcessSend because the observer may replace message
                // with null, and the log line still has to name the type.
                WSMessageType messageType = message.MessageType;
                PreProcessSend(new WSClientConnectionContext(this), ref message);
                if (message == null)
                {
                    _logger.LogInfo(this, $"WSMessageClient::SendMessageAsync - Observer returned null for message type {messageType}. The message will not be sent.");
                }
                else
                {
                    SendMessage(message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(this, "WsMessageClient::SendMessageAsync(WSMessage) - Unexpected exception caught.", ex);
            }
        }

        /// <summary>
        /// The pooled stream must stay checked out until the send finishes, so it is returned in
        /// the success callback (after the byte count is reported) or in the error callback, never
        /// right away. (int)stream.Length limits how much of the buffer from GetBuffer is sent.
        /// </summary>
        private void SendMessage(WSMessage message)
        {
            WebSocketStream stream = null;
            try
            {
                stream = WsSocketLib.GetStream();
                message.ToStream(stream);
                SendDataAsync(stream.GetBuffer(), OpCode.Textframe, (int)stream.Length,
                    () =>
                    {
                        _messageObserver?.BytesSent(new WSClientConnectionContext(this), OpCode.Textframe, (int)stream.Length);
                        WsSocketLib.ReturnStream(stream);
                    }, 
                    (ex) => WsSocketLib.ReturnStream(stream));
            }
            catch (Exception ex)
            {
                _logger.LogException(this, "WsMessageClient::SendMessage(WSMessage)- Unexpected exception caught.", ex);
            }
        }

        /// <summary>
        /// The observer runs first and may drop the message. The callbacks for the message's type
        /// then run in registration order, each receiving this client as the sender object.
        /// </summary>
        private async Task OnJSONMessage(WSMessage message)
        {
            List<Func<WSMessage, object, MessageCallbackResult>> callbacks = null;
            WSMessageType messageType = message.MessageType;
            WSClientConnectionContext connectionContext = new WSClientConnectionContext(this);
            PreProcessReceive(connectionContext, ref message);
            if (message == null)
            {
                _logger.LogInfo(this, $"WSMessageListener::OnJSONMessage - Observer returned null for message type {messageType}. " +
                    $"The message will not be processed.");
            }
            else if (_messageHandlers.GetMessageCallbacks(message.GetMessageType(), out callbacks))
            {
                bool bCloseConnection = false;
                if (callbacks.Count > 0)
                {
                    foreach (var callback in callbacks)
                    {
                        try
                        {
                            MessageCallbackResult result = callback(message, this);
                            if (result.MessageResponse == null && !String.IsNullOrEmpty(message.MessageToken))
                            {
                                //DUE TO THE BASE HANDLER MODEL, THIS CHECK HAS TO HAPPEN HERE, NOW.
                                //Handle the 'token response' here. There is no sense going down the callbacks to find 
                                //if one was specified. We got the hit, it's us. A reference to the token will be set up below.
                                //A response is required to satisfy the token request. If the user didn't specify a response, 
                                //then we'll use a default token response.
                                result.MessageResponse = new WSMessage(WSMessageType.TOKEN_RESPONSE);
                            }

                            if (result.MessageResponse != null)
                            {
                                WSMessageType resultType = result.MessageResponse.MessageType;
                                // Error-type responses are only logged and never sent to the peer.
                                // Any other response gets the request's token copied onto it so
                                // the peer can match the reply to its request.
                                if (resultType == WSMessageType.WEB_SOCKET_ERROR || resultType == WSMessageType.CRITICAL_APPLICATION_ERROR)
                                {
                                    _logger.LogWarning(this, $"WsMessageClient::OnJSONMessage() - The message handler for {message.MessageType} returned {resultType}");
                                }
                                else
                                {
                                    result.MessageResponse.MessageToken = message.MessageToken;
                                    SendMessage(result.MessageResponse);
                                }
                            }

                            // Close stops the remaining callbacks, while ContinueThenClose lets
                            // them run. Either way there is a single ShutdownAsync after the loop.
                            // For example, with callbacks A (ContinueThenClose), B (Continue), C
                            // (Close) and D, the callbacks A, B and C run, D is skipped, and the
                            // connection shuts down once.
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
                            // A throwing callback is logged and the loop moves on to the next one.
                            // Nothing is sent to the peer for it.
                            _logger.LogWarning(this, $"WsMessageClient - Exception caught processing a requested message in OnJsonMessage(). " +
                                $"MessageType: {message.MessageType}", ex);
                        }
                    }
                }

                if (bCloseConnection)
                {
                    await ShutdownAsync();
                }
            }
        }

        /// <summary>
        /// This is an overridable hook. Observer exceptions are logged and swallowed, so message
        /// keeps whatever value it had when the exception was thrown.
        /// </summary>
        protected virtual void PreProcessReceive(WSClientConnectionContext connectionContext, ref WSMessage message)
        {
            try
            {
                _messageObserver?.PreProcessReceive(connectionContext, ref message);
            }
            catch (Exception e)
            {
                _logger.LogException(this, "WSMessageClient::PreProcessReceive - exception caught!", e);
            }
        }

        protected virtual void PreProcessSend(ConnectionContext context, ref WSMessage message)
        {
            try
            {
                _messageObserver?.PreProcessSend(context, ref message);
            }
            catch (Exception e)
            {
                _logger.LogException(this, "WSMessageClient::PreProcessSend - exception caught!", e);
            }
        }

        /// <summary>
        /// Reports sent byte counts to the observer with a fresh context for this client. Observer
        /// exceptions are logged, not rethrown.
        /// </summary>
        protected virtual void ProcessBytesSent(WebSocket connection, OpCode dataType, int byteCount)
        {
            try
            {
                _messageObserver?.BytesSent(new WSClientConnectionContext(this), dataType, byteCount);
            }
            catch (Exception e)
            {
                _logger.LogException(this, "WSMessageClient::ProcessBytesSent - exception caught!", e);
            }
        }
    }
}

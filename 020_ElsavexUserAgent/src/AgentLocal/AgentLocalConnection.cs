using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.Messaging.WebSocketLib;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Elsavex.UserAgent.AgentLocal
{
    public class AgentLocalConnection<TYPE> : IWSMessageObserver
    {
        /// <summary>
        /// Combined with the agent id to derive the client session key used when connecting; the
        /// agent derives its listener key from the same base key.
        /// </summary>
        private static string BaseServiceApiKey => Torvabex.DNS.Service.SDK.DnsServiceSDK.BaseServiceApiKey;

        static AgentLocalConnection()
        {
            // Runs once per closed generic type, so each distinct TYPE triggers its own library
            // initialisation before any instance of that type exists.
            MeltaTiaMessageLib.InitLibrary();
        }

        //
        //  Local agent connection state.
        //
        private IMessageLog _log;
        private TYPE _environment;
        private WSMessageClient _agentClient;

        /// <summary>
        /// Raised when the client connection closes.
        /// </summary>
        public event EventHandler ConnectionClosed = delegate { };

        //
        //  The collection of message tokens, awaiting responses from the local agent.
        //
        private ConcurrentDictionary<string, TokenResponseAction> _tokenResponseActions
            = new ConcurrentDictionary<string, TokenResponseAction>();

        /// <summary>
        /// Create a new instance of the local agent connection.
        /// </summary>
        /// <param name="environment">The web environment provider to use for message handling.</param>
        /// <param name="log">The log instance to use.</param>
        public AgentLocalConnection(TYPE environment, IMessageLog log)
        {
            _log = log;
            _environment = environment;
        }

        /// <summary>
        /// Connected flag.
        /// </summary>
        public bool Connected => _agentClient?.IsConnected ?? false;

        /// <summary>
        /// The service URL.
        /// </summary>
        public string ServiceURL => _agentClient?.Endpoint?.UriEndpoint;

        /// <summary>
        /// Connect to the local agent.
        /// </summary>
        /// <param name="agentId">The agent id to use in the client connection.</param>
        /// <param name="port">The local port the agent listens on.</param>
        public async Task Connect(Guid agentId, int port)
        {
            try
            {
                // A live connection is kept as is, so calling Connect again with another agent id
                // or port has no effect until the socket closes.
                if (Connected)
                {
                    _log.LogMessage(this,
                        LogMessageType.Informational,
                        $"{nameof(AgentLocal)}::{nameof(Connect)}() - The local Agent client is already connected. Returning.");
                    return;
                }

                //
                //  Unsubscribe if already subscribed.
                //
                if (_agentClient != null)
                {
                    // The old client is detached before being replaced, so a late close or error
                    // from it is not reported as if the new connection had closed.
                    _agentClient.OnClosed -= _client_OnClosed;
                    _agentClient.OnWebSocketClientException -= _client_OnWebSocketClientException;
                    _agentClient.Disconnect();
                }

                //
                //  Create a new client instance.
                //
                _agentClient = new WSMessageClient(
                    new ClientMessageLogConverter(_log),
                    this,
                    "Elsavex.UserAgent");

                //
                //  Initialize the message handling framework.
                //
                _agentClient.Initialize<TYPE>(_environment, null);

                //
                //  Subscribe to web socket closed event.
                //
                _agentClient.OnClosed += _client_OnClosed;
                // Subscriptions are made before connecting, so a close or error during the
                // handshake is still reported.
                _agentClient.OnWebSocketClientException += _client_OnWebSocketClientException;

                //
                //  Get the endpoint connection params.
                //
                var sessionKey = KeyGen.GetClientSessionKey(BaseServiceApiKey, agentId);

                //
                //  Connect to the remote endpoint.
                //
                await Connect(port, sessionKey);
            }
            catch (AgentLocalException)
            {
                // Rethrown as is, so the general catch below does not wrap an AgentLocalException
                // in a second one.
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including the raw rethrow from the private Connect, reaches
                // callers only as an AgentLocalException.
                Throw(LogMessageType.Error,
                    $"{nameof(AgentLocal)}::{nameof(Connect)}() - Unexpected exception.", e);
            }
        }

        /// <summary>
        /// Close the web socket.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _log.LogMessage(this,
                    LogMessageType.Processing,
                    $"{nameof(AgentLocal)}::{nameof(Disconnect)}() - Local Agent connection is disconnecting...");

                //
                //  Disconnect from the server.
                //
                _agentClient?.Disconnect();

                _log.LogMessage(this,
                    LogMessageType.Success,
                    $"{nameof(AgentLocal)}::{nameof(Disconnect)}() - Local Agent connection has disconnected.");
            }
            catch (AgentLocalException)
            {
                throw;
            }
            catch (Exception e)
            {
                Throw(LogMessageType.Error,
                    $"{nameof(AgentLocal)}::{nameof(Disconnect)}() - Unexpected exception.", e);
            }
        }

        /// <summary>
        /// Send a message to the local agent via the MeltaTia message handling framework.
        /// </summary>
        /// <param name="message">The message to send.</param>
        public void SendMessage(WSMessage message)
        {
            try
            {
                if (!Connected)
                {
                    // Throw always throws, so the send below is skipped when there is no
                    // connection.
                    Throw(LogMessageType.Warning,
                        $"{nameof(AgentLocal)}::{nameof(SendMessage)} - The local Agent is not connected.");
                }

                //
                //  Send the request.
                //
                _agentClient?.SendMessageAsync(message);
            }
            catch (AgentLocalException)
            {
                throw;
            }
            catch (Exception e)
            {
                Throw(LogMessageType.Error,
                    "DnsServiceClient - exception caught in SendMessage.", e);
            }
        }

        /// <summary>
        /// Send a message to the local agent via the MeltaTia message handling framework.
        /// </summary>
        /// <param name="message">The message to send.</param>
        /// <param name="messageToken">The token to use to identify the transaction.</param>
        /// <param name="tokenResponseAction">An action to invoke when the response is received.</param>
        /// <param name="actionOverridesHandlers">Flag to indicate whether the response action overrides any
        /// registered message handlers.</param>
        public void SendMessage(WSMessage message,
            string messageToken,
            Action<WSMessage> tokenResponseAction,
            bool actionOverridesHandlers)
        {
            try
            {
                if (!Connected)
                {
                    Throw(LogMessageType.Warning,
                        $"{nameof(AgentLocal)}::{nameof(SendMessage)}(tokenResponseAction) - The local Agent is not connected.");
                }

                //
                //  Add the token to our collection.
                //
                if (!_tokenResponseActions.TryAdd(
                    messageToken, new TokenResponseAction(tokenResponseAction, actionOverridesHandlers)))
                {
                    throw new AgentLocalException(
                        $"{nameof(AgentLocal)}::{nameof(SendMessage)}(tokenResponseAction) - the message token {messageToken} is already in use.");
                }

                //
                //  Set the token in the message.
                //
                message.MessageToken = messageToken;

                //
                //  Send the request.
                //
                _agentClient?.SendMessageAsync(message);
            }
            catch (AgentLocalException)
            {
                throw;
            }
            catch (Exception e)
            {
                Throw(LogMessageType.Error,
                    "AgentLocal - exception caught in SendMessage(WSMessage, string, Action<>).", e);
            }
        }

        #region IWSMessageObserver Interface

        /// <summary>
        /// Indicates that a WSMessage has been received from the remote end of the web socket.
        /// </summary>
        /// <param name="context">The connection context.</param>
        /// <param name="message">The received message.</param>
        public void PreProcessReceive(ConnectionContext context, ref WSMessage message)
        {
            //
            //  Check for message token.
            //
            if (string.IsNullOrEmpty(message.MessageToken))
            {
                return;
            }

            //
            //  See if there is a response action.
            //
            if (_tokenResponseActions.TryRemove(message.MessageToken, out var responseAction))
            {
                try
                {
                    //
                    //  Invoke the action.
                    //
                    responseAction?.Action.Invoke(message);

                    //
                    //  Nullify the message when the response action overrides
                    //  the registered message handlers.
                    //
                    if (responseAction?.OverrideMessageHandlers == true)
                    {
                        // The message is passed by ref, so setting it to null here is how an
                        // overriding action stops the registered handlers from seeing the reply.
                        message = null;
                    }
                }
                catch (Exception e)
                {
                    // A failing action is only logged. The token has already been removed and the
                    // message is left non-null, so normal handlers still receive it.
                    _log.LogMessage(this,
                        LogMessageType.Error,
                        $"DnsServiceClient - Message: {message.MessageType} - " +
                        $"Unhandled exception caught executing token response action " +
                        $"for token {message.MessageToken}",
                        e);
                }
            }
        }

        /// <summary>
        /// Called before a message is sent to the remote end.
        /// </summary>
        /// <param name="context">The connection info.</param>
        /// <param name="message">The message to be sent.</param>
        public void PreProcessSend(ConnectionContext context, ref WSMessage message)
        {
        }

        /// <summary>
        /// Sent notification that one or more bytes has been sent to the remote end.
        /// </summary>
        /// <param name="context">The connection info.</param>
        /// <param name="dataType">The type of data transferred, as defined in the web socket RFC.</param>
        /// <param name="byteCount">The number of bytes sent.</param>
        public void BytesSent(ConnectionContext context, OpCode dataType, int byteCount)
        {
        }

        #endregion IWSMessageObserver Interface

        private async Task Connect(int port, AESKeyParams sessionKey)
        {
            string uri = $"http://localhost:{port}/messaging/";

            try
            {
                _log.LogMessage(this,
                    LogMessageType.Processing,
                    "AgentLocalConnection - Connecting to endpoint " + uri);

                //
                //  Connect to the service.
                //
                await _agentClient.ConnectAsync(uri, sessionKey);

                _log.LogMessage(this,
                    LogMessageType.Success,
                    "AgentLocalConnection is connected to endpoint " + uri + ".");
            }
            catch (Exception e)
            {
                _log.LogMessage(this,
                    LogMessageType.Error,
                    "AgentLocalConnection - exception caught connecting to endpoint " + uri,
                    e);
                // The original exception is rethrown; the public Connect wraps it.
                throw;
            }
        }

        private void _client_OnClosed(object sender, EventArgs e)
        {
            try
            {
                // Exceptions thrown by subscribers are logged here rather than passed back into
                // the socket client's event.
                ConnectionClosed(this, e);
            }
            catch (Exception ex)
            {
                _log.LogMessage(this,
                   LogMessageType.Error,
                    $"{nameof(AgentLocalConnection<TYPE>)}::{nameof(_client_OnClosed)}()- Unexpected exception caught.", ex);
            }
        }

        private void _client_OnWebSocketClientException(object sender, WebSocketClientException e)
        {
            _log.LogMessage(this,
               LogMessageType.Error,
                $"{nameof(AgentLocalConnection<TYPE>)}::{nameof(_client_OnWebSocketClientException)}()- Unexpected exception caught.", e);
        }

        private void Throw(LogMessageType type, string message, Exception e = null)
        {
            // With None, nothing is logged, but the exception is still thrown.
            if (type != LogMessageType.None)
            {
                _log.LogMessage(this, LogMessageType.Error, message, e);
            }

            throw new AgentLocalException(message, e);
        }

    }
}

/*
 * Client side of a WebSocket link to the local DNS service. Connect reads the instance ID and port
 * from DnsServiceRegState and derives a session key from them. It then builds a fresh
 * WSMessageClient with this object as its observer and connects over loopback. The token overload
 * of SendMessage records a callback in _tokenResponseActions, and PreProcessReceive removes that
 * callback and runs it when a message with the same token arrives. Closing of the underlying
 * client is relayed through ConnectionClosed.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Tasks;

using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using LanraVik.One.Messaging.WebSocketLib;

using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Service.Messages;
using Torvabex.DNS.Service.SDK.Model;

using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;

namespace Torvabex.DNS.Service.SDK
{
    public class DnsServiceClient<TYPE> : IWSMessageObserver
    {
        /// <summary>
        /// Pending replies keyed by message token. The token SendMessage adds entries and
        /// PreProcessReceive removes them, so each callback runs at most once and a token can be
        /// pending only once at a time.
        /// </summary>
        private ConcurrentDictionary<string, TokenResponseAction> _tokenResponseActions = new ConcurrentDictionary<string, TokenResponseAction>();
        private IMessageLog _log;
        private TYPE _environment;
        private IMessageHandlerRegistrar _registrar;
        private WSMessageClient _dnsClient;

        /// <summary>
        /// Starts with an empty handler, so _client_OnClosed can raise the event without a null
        /// check even when nobody has subscribed.
        /// </summary>
        public event EventHandler ConnectionClosed = new EventHandler((e, aa) => { });

        /// <summary>
        /// Runs once, before the first instance or static member is used, so the message library is
        /// initialised before any client is built.
        /// </summary>
        static DnsServiceClient()
        {
            MeltaTiaMessageLib.InitLibrary();
        }

        public DnsServiceClient(TYPE environment, IMessageLog log, IMessageHandlerRegistrar registrar = null)
        {
            _log = log;
            _environment = environment;
            _registrar = registrar;
        }

        public bool Connected { get { return _dnsClient?.IsConnected ?? false; } }

        public string ServiceURL { get { return _dnsClient?.Endpoint?.UriEndpoint; } }

        /// <summary>
        /// Returns Connected without reconnecting if a connection is already up. Returns
        /// IncompleteSettings when the registry has no instance ID or has port 0. Otherwise it
        /// returns the private Connect's result, and that method's exceptions propagate to the
        /// caller.
        /// </summary>
        public async Task<OperationResult> Connect()
        {
            try
            {
                if (Connected)
                {
                    _log.LogMessage(this, LogMessageType.Status, $"DnsServiceClient::Connect() - Service client is already connected. Returning.", null);
                    return OperationResult.Connected;
                }

                // Detaches this object from the old client's events before replacing it, so a late
                // close or error from the old connection no longer reaches this instance.
                if (_dnsClient != null)
                {
                    _dnsClient.OnClosed -= _client_OnClosed;
                    _dnsClient.OnWebSocketClientException -= _client_OnWebSocketClientException;
                }

                // The client is rebuilt before the settings checks below. On IncompleteSettings,
                // _dnsClient therefore holds a new, unconnected client and Connected stays false.
                _dnsClient = new WSMessageClient(new ClientMessageLogConverter(_log), this, "DnsServiceClient");

                _dnsClient.Initialize<TYPE>(_environment, _registrar);
                _dnsClient.OnClosed += _client_OnClosed;
                _dnsClient.OnWebSocketClientException += _client_OnWebSocketClientException;

                var instanceID = DnsServiceRegState.InstanceID;
                if (!instanceID.HasValue)
                {
                    _log.LogMessage(this, LogMessageType.Error, $"DnsServiceClient - cannot connect to service. Service instance ID not found.", null);
                    return OperationResult.IncompleteSettings;
                }

                var port = DnsServiceRegState.SvcWsSecurePort;
                if (port == 0)
                {
                    _log.LogMessage(this, LogMessageType.Error, $"DnsServiceClient - cannot connect to service. No port could be found.", null);
                    return OperationResult.IncompleteSettings;
                }

                AESKeyParams sessionKey;

                // The session key is derived by KeyGen from BaseServiceApiKey and the registry
                // instance ID.
                sessionKey = KeyGen.GetClientSessionKey(DnsServiceSDK.BaseServiceApiKey, instanceID.Value);

                return await Connect(port, sessionKey);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Works without a prior Connect: with no client it only logs and still returns
        /// Disconnected. Exceptions from the client are logged and rethrown.
        /// </summary>
        public OperationResult Disconnect()
        {
            try
            {
                _log.LogMessage(this, LogMessageType.Diagnostics, $"DnsServiceClient::Disconnect() - Service client is disconnecting...", null);
                _dnsClient?.Disconnect();
                _log.LogMessage(this, LogMessageType.FixApplied, $"DnsServiceClient::Disconnect() - Service client is disconnected.", null);

                return OperationResult.Disconnected;
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Error, $"DnsServiceClient - exception caught while disconnecting.", ex);
                throw;
            }
        }

        public OperationResult SendMessage(WSMessage message)
        {
            try
            {
                if (!Connected)
                {
                    return OperationResult.Disconnected;
                }

                // The returned task is not awaited, so Completed only means the send was started,
                // not that the message was delivered.
                _dnsClient?.SendMessageAsync(message);

                return OperationResult.Completed;
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Warning, $"DnsServiceClient - exception caught in SendMessage.", ex);
                throw;
            }
        }

        /// <summary>
        /// Registers the callback under messageToken, stamps the token on the message and sends it.
        /// actionOverridesHandlers decides whether PreProcessReceive clears the reply after the
        /// callback runs.
        /// </summary>
        public OperationResult SendMessage(WSMessage message, string messageToken, Action<WSMessage> tokenResponseAction, bool actionOverridesHandlers)
        {
            try
            {
                if (!Connected)
                {
                    return OperationResult.Disconnected;
                }

                // Registering before the send means a reply that arrives quickly already finds its
                // callback. If the token is still pending from an earlier send, TryAdd fails and
                // this throws. A null token makes ConcurrentDictionary throw
                // ArgumentNullException. Both cases are logged and rethrown.
                if(!_tokenResponseActions.TryAdd(messageToken, new TokenResponseAction(tokenResponseAction, actionOverridesHandlers)))
                {
                    throw new Exception($"DNSServiceClient::SendMessage() - the message token {messageToken} is already in use.");
                }
                message.MessageToken = messageToken;

                _dnsClient?.SendMessageAsync(message);

                return OperationResult.Completed;
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Warning, $"DnsServiceClient - exception caught in SendMessage(WSMessage, string, Action<>).", ex);
                throw;
            }
        }

        /// <summary>
        /// Observer hook for incoming messages. A message without a token passes through untouched.
        /// A matching token is removed before its callback runs, so a later message with the same
        /// token is left untouched.
        /// </summary>
        public void PreProcessReceive(ConnectionContext context, ref WSMessage message)
        {
            if(string.IsNullOrEmpty(message.MessageToken))
            {
                return;
            }
            if (_tokenResponseActions.TryRemove(message.MessageToken, out TokenResponseAction action))
            {
                try
                {
                    // If the callback throws, or a null callback was stored, the exception is
                    // logged below. In that case message is not cleared, even when the override
                    // flag was set.
                    action?.Action.Invoke(message);
                    if(action?.OverrideMessageHandlers == true)
                    {
                        // Clearing the ref parameter hands null back to the caller in place of the
                        // message.
                        message = null;
                    }
                }
                catch(Exception ex)
                {
                    _log.LogMessage(this, LogMessageType.Warning,
                        $"DnsServiceClient - Message: {message.MessageType} - " +
                        $"Unhandled exception caught executing token response action " +
                        $"for token {message.MessageToken}", ex);
                }
            }
        }

        public void PreProcessSend(ConnectionContext context, ref WSMessage message)
        {
        }

        public void BytesSent(ConnectionContext context, OpCode dataType, int byteCount)
        {
        }

        /// <summary>
        /// Connects over the loopback interface only, on the registry port, with the given session
        /// key. Failures are logged with the URI and rethrown to Connect's caller.
        /// </summary>
        private async Task<OperationResult> Connect(UInt16 port, AESKeyParams sessionKey)
        {
            string uri = $"http://127.0.0.1:{port}/messaging/";

            try
            {
                _log.LogMessage(this, LogMessageType.Diagnostics, $"DnsServiceClient - Connecting to endpoint " + uri, null);

                await _dnsClient.ConnectAsync(uri, sessionKey);

                _log.LogMessage(this, LogMessageType.FixApplied, $"DnsServiceClient is connected to endpoint " + uri + ".", null);

                return OperationResult.Connected;
            }
            catch (System.Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Warning, $"DnsServiceClient - exception caught connecting to endpoint " + uri, ex);

                throw;
            }

        }
        /// <summary>
        /// Relays the client's close as ConnectionClosed, with this client as sender. Exceptions
        /// thrown by subscribers are logged here and not passed back into the WebSocket client.
        /// </summary>
        private void _client_OnClosed(object sender, EventArgs e)
        {
            try
            {
                _log.LogMessage(this, LogMessageType.Diagnostics, $"DnsServiceClient::_client_OnClosed() - Connection closed.", null);
                ConnectionClosed(this, e);
            }
            catch (Exception ex)
            {
                _log.LogMessage(this, LogMessageType.Warning, $"DnsServiceClient::_client_OnClosed() - Unexpected exception caught.", ex);
            }
        }

        private void _client_OnWebSocketClientException(object sender, WebSocketClientException e)
        {
            _log.LogMessage(this, LogMessageType.Warning, $"DnsServiceClient::_client_OnWebSocketClientException() - Unexpected exception caught.", e);
        }
    }
}

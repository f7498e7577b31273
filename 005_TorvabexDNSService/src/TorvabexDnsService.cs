using Elsavex.Client.Common;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Messaging.WebSocketLib;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Model;
using System;
using System.Collections.Generic;

namespace Torvabex.DNS.Service
{
    /// <summary>
    /// Host of the DNS service, run by the console (008) and the Windows service (014). It owns the
    /// DnsService engine and the message hub the agent and the SDK client talk to: an encrypted
    /// WebSocket endpoint on 127.0.0.1 in the DNS port range, whose port and instance ID are
    /// published in DnsServiceRegState for DnsServiceClient.
    /// </summary>
    public class TorvabexDnsService : MeltaTiaMessageHub
    {
        private IMessageLog _log;
        private DnsService _dns;

        /// <summary>
        /// Raised when a client asks the hosting application to exit.
        /// </summary>
        public event EventHandler ShutdownRequest = (s, e) => { };

        public TorvabexDnsService(IMessageLog log)
        {
            _log = log;

            // The message handlers and message factories register themselves in their static
            // constructors.
            Autogenous.InitAutogenousObjects();

            _dns = new DnsService(log)
            {
                ParentService = this
            };
        }

        public DnsService DNS
        {
            get { return _dns; }
        }

        /// <summary>
        /// Initializes the DNS engine, opens the message hub, then starts DNS. The hub is open even
        /// when DNS lacks settings, so the agent can send them.
        /// </summary>
        public DnsServiceStartResult Start()
        {
            _log.LogMessage(this, LogMessageType.Information, "TorvabexDnsService - Starting...", null);

            _dns.Initialize();

            var result = new DnsServiceStartResult()
            {
                MessageHubResult = StartMessageHub()
            };

            result.DnsResult = _dns.Start();
            result.ServiceResult = result.MessageHubResult == OperationResult.Started ? OperationResult.Started : OperationResult.CompletedWithErrors;
            result.Message = $"Message hub: {result.MessageHubResult}, DNS: {result.DnsResult}";

            _log.LogMessage(this, LogMessageType.Information, $"TorvabexDnsService - Started. {result.Message}", null);

            return result;
        }

        public void Stop(bool isSystemShutdown)
        {
            _log.LogMessage(this, LogMessageType.Information, "TorvabexDnsService - Stopping...", null);

            _dns.Stop(isSystemShutdown);
            WebSocketListener?.RemoveAll();
            StopWebSocketListener();

            _log.LogMessage(this, LogMessageType.Information, "TorvabexDnsService - Stopped.", null);
        }

        /// <summary>
        /// Stops the service and asks the host to exit.
        /// </summary>
        public void Shutdown()
        {
            _log.LogMessage(this, LogMessageType.Information, "TorvabexDnsService - Shutdown requested.", null);

            Stop(false);
            ShutdownRequest(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sends the message to every connected client.
        /// </summary>
        public void SendMessage(WSMessage message)
        {
            _ = WebSocketListener?.BroadcastMessage(message);
        }

        /// <summary>
        /// Listens on the first free port of the DNS range, with a session key derived from a new
        /// instance ID, and publishes both.
        /// </summary>
        private OperationResult StartMessageHub()
        {
            var logger = new ClientMessageLogConverter(_log);
            Initialize(this, logger);

            Guid instanceID = Guid.NewGuid();
            AESKeyParams sessionKey = KeyGen.GetClientSessionKey(DnsServiceSDK.BaseServiceApiKey, instanceID);

            for (ushort port = ElsavexPorts.DnsMinPort; port <= ElsavexPorts.DnsMaxPort; port++)
            {
                try
                {
                    var endpoints = new List<WSEndpoint>()
                    {
                        new WSEndpoint()
                        {
                            UriEndpoint = $"http://127.0.0.1:{port}/messaging/",
                            IsEncrypted = true,
                        }
                    };

                    InitWebSocketListener(this, logger, endpoints, sessionKey);
                    StartWebSocketListener();

                    DnsServiceRegState.InstanceID = instanceID;
                    DnsServiceRegState.SvcWsSecurePort = port;

                    _log.LogMessage(this, LogMessageType.Information, $"TorvabexDnsService - The message hub is listening on port {port}.", null);
                    return OperationResult.Started;
                }
                catch (MeltaTiaMessageHubException ex)
                {
                    _log.LogMessage(this, LogMessageType.Warning, $"TorvabexDnsService - Port {port} is in use. Trying the next one.", ex);
                }
            }

            _log.LogMessage(this, LogMessageType.Error, "TorvabexDnsService - No port of the DNS range is free. The message hub is not listening.", null);
            return OperationResult.OperationError;
        }
    }
}

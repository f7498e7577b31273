using System.Net;
using System.Net.Sockets;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Lib.Net.Dns;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Dns
{
    /// <summary>
    /// A local DNS server serving UDP and TCP on each of its endpoints (through ARSoft.Tools.Net's
    /// DnsServer) and answering each request with the resolver's datagram. An endpoint that can't be
    /// bound is logged and skipped; <see cref="IsBoundUDP"/> tells whether any UDP endpoint is served.
    /// </summary>
    public class DnsListener : IDisposable
    {
        private readonly IPEndPoint[] _localEndPoints;
        private readonly IDnsResolver _resolver;
        private readonly IMessageLog _log;
        private readonly List<ArDns.DnsServer> _servers = new List<ArDns.DnsServer>();
        private bool _isBoundUdp;

        public DnsListener(string serverDomain, IPEndPoint[] localEndPoints, IDnsResolver resolver, IMessageLog log)
        {
            ServerDomain = serverDomain;
            _localEndPoints = localEndPoints;
            _resolver = resolver;
            _log = log;
        }

        public string ServerDomain { get; }

        public bool IsStarted { get; private set; }

        public bool IsBoundUDP() => _isBoundUdp;

        public void Start()
        {
            lock (_servers)
            {
                if (IsStarted)
                {
                    return;
                }
                foreach (IPEndPoint endPoint in _localEndPoints)
                {
                    _isBoundUdp |= StartServer(new ArDns.UdpServerTransport(endPoint), endPoint);
                    StartServer(new ArDns.TcpServerTransport(endPoint), endPoint);
                }
                IsStarted = true;
            }
        }

        public void Stop()
        {
            lock (_servers)
            {
                foreach (ArDns.DnsServer server in _servers)
                {
                    server.Stop();
                    ((IDisposable)server).Dispose();
                }
                _servers.Clear();
                _isBoundUdp = false;
                IsStarted = false;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private bool StartServer(ArDns.IServerTransport transport, IPEndPoint endPoint)
        {
            ArDns.DnsServer server = new ArDns.DnsServer(new[] { transport });
            server.QueryReceived += OnQueryReceived;
            server.ExceptionThrown += OnExceptionThrown;
            try
            {
                server.Start();
            }
            catch (SocketException ex)
            {
                _log?.LogMessage(this, LogMessageType.Error, $"DnsListener - {transport.TransportProtocol} could not be bound to {endPoint}.", ex);
                ((IDisposable)server).Dispose();
                return false;
            }
            _servers.Add(server);
            return true;
        }

        private async Task OnQueryReceived(object sender, ArDns.QueryReceivedEventArgs e)
        {
            if (!(e.Query is ArDns.DnsMessage query))
            {
                return;
            }
            DnsTransportProtocol protocol = e.TransportProtocol == ArDns.TransportProtocol.Tcp ? DnsTransportProtocol.Tcp : DnsTransportProtocol.Udp;
            DnsDatagram request = new DnsDatagram(query);
            try
            {
                DnsDatagram response = await _resolver.ResolveDnsRequest(this, request, protocol, e.RemoteEndpoint);
                if (response != null)
                {
                    response.Message.TransactionID = query.TransactionID;
                    e.Response = response.Message;
                    return;
                }
            }
            catch (Exception ex)
            {
                _log?.LogMessage(this, LogMessageType.Error, $"DnsListener - The request for '{request.DomainQuery}' from {e.RemoteEndpoint} failed.", ex);
            }
            ArDns.DnsMessage failure = query.CreateResponseInstance();
            failure.ReturnCode = ArDns.ReturnCode.ServerFailure;
            e.Response = failure;
        }

        private Task OnExceptionThrown(object sender, ArDns.ExceptionEventArgs e)
        {
            _log?.LogMessage(this, LogMessageType.Error, "DnsListener - Unexpected exception.", e.Exception);
            return Task.CompletedTask;
        }
    }
}

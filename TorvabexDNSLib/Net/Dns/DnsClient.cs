using System.Net;
using System.Net.Sockets;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using ArDns = ARSoft.Tools.Net.Dns;

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>
    /// Resolves against one name server over UDP (falling back to TCP), TCP or DNS-over-HTTPS,
    /// handing the wire format and transport to ARSoft.Tools.Net. No answer after the retries throws.
    /// </summary>
    public class DnsClient
    {
        private readonly NameServerAddress _server;

        public DnsClient(NameServerAddress server)
        {
            _server = server;
        }

        public DnsClient(string address)
            : this(new NameServerAddress(address))
        {
        }

        /// <summary>A DNS-over-HTTPS client when <paramref name="useHttps"/> is set, else a UDP one.</summary>
        public static DnsClient Create(string address, bool useHttps)
        {
            return useHttps ? new DnsClient(new NameServerAddress(address).ChangeProtocol(DnsTransportProtocol.Https)) : new DnsClient(address);
        }

        /// <summary>Prefer an IPv6 address when a DNS-over-HTTPS host name resolves to both families.</summary>
        public bool PreferIPv6 { get; set; }

        /// <summary>Randomize the case of the query name (DNS 0x20) and check it in the answer.</summary>
        public bool RandomizeName { get; set; }

        /// <summary>Further attempts after the first one gets no answer.</summary>
        public int Retries { get; set; } = 2;

        /// <summary>Milliseconds to wait for each answer.</summary>
        public int Timeout { get; set; } = 2000;

        /// <summary>EDNS UDP payload size advertised in queries; 0 sends no EDNS record.</summary>
        public ushort UdpPayloadSize { get; set; }

        /// <summary>Ask for DNSSEC (DO bit) and accept only answers the server marks authenticated (AD bit).</summary>
        public bool DnssecValidation { get; set; }

        public Task<DnsDatagram> ResolveAsync(string domain, DnsResourceRecordType type)
        {
            return ResolveAsync(new DnsQuestionRecord(domain, type, DnsClass.IN));
        }

        public Task<DnsDatagram> ResolveAsync(DnsQuestionRecord question, CancellationToken cancellationToken = default)
        {
            ArDns.DnsMessage query = new ArDns.DnsMessage { IsRecursionDesired = true };
            query.Questions.Add(question.ToQuestion());
            return SendAsync(query, cancellationToken);
        }

        /// <summary>Forwards a request; the answer keeps the request's identifier.</summary>
        public Task<DnsDatagram> ResolveAsync(DnsDatagram request, CancellationToken cancellationToken = default)
        {
            ArDns.DnsMessage query = new ArDns.DnsMessage
            {
                TransactionID = request.Identifier,
                IsRecursionDesired = request.RecursionDesired,
                IsCheckingDisabled = request.Message.IsCheckingDisabled
            };
            query.Questions.AddRange(request.Question.Select(q => q.ToQuestion()));
            return SendAsync(query, cancellationToken);
        }

        private async Task<DnsDatagram> SendAsync(ArDns.DnsMessage query, CancellationToken cancellationToken)
        {
            if (UdpPayloadSize > 0 || DnssecValidation)
            {
                query.EDnsOptions = new ArDns.OptRecord(UdpPayloadSize > 0 ? UdpPayloadSize : (ushort)512) { IsDnsSecOk = DnssecValidation };
            }

            IPAddress serverAddress = await GetServerAddressAsync(cancellationToken);
            using ArDns.DnsClient client = new ArDns.DnsClient(new[] { serverAddress }, CreateTransports(), true, Timeout)
            {
                Is0x20ValidationEnabled = RandomizeName
            };

            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                ArDns.DnsMessage response = await client.SendMessageAsync(query, cancellationToken);
                if (response != null)
                {
                    if (DnssecValidation && !response.IsAuthenticData)
                    {
                        throw new InvalidDataException($"DnsClient - The answer of {_server} for '{query.Questions.FirstOrDefault()?.Name}' is not DNSSEC-authenticated.");
                    }
                    return new DnsDatagram(response);
                }
            }
            throw new TimeoutException($"DnsClient - No answer from {_server} for '{query.Questions.FirstOrDefault()?.Name}' after {Retries + 1} attempt(s).");
        }

        private ArDns.IClientTransport[] CreateTransports()
        {
            switch (_server.Protocol)
            {
                case DnsTransportProtocol.Https:
                    return new ArDns.IClientTransport[] { new ArDns.HttpsClientTransport(_server.DohEndPoint) };
                case DnsTransportProtocol.Tcp:
                    return new ArDns.IClientTransport[] { new ArDns.TcpClientTransport(_server.EndPoint.Port) };
                default:
                    return new ArDns.IClientTransport[] { new ArDns.UdpClientTransport(_server.EndPoint.Port), new ArDns.TcpClientTransport(_server.EndPoint.Port) };
            }
        }

        private async Task<IPAddress> GetServerAddressAsync(CancellationToken cancellationToken)
        {
            if (_server.EndPoint != null)
            {
                return _server.EndPoint.Address;
            }

            // A DNS-over-HTTPS URL naming a host: the address picks the local interface; the
            // transport itself connects to the URL.
            IPAddress[] addresses = await global::System.Net.Dns.GetHostAddressesAsync(_server.DohEndPoint.DnsSafeHost, cancellationToken);
            return addresses.OrderBy(a => (a.AddressFamily == AddressFamily.InterNetworkV6) == PreferIPv6 ? 0 : 1).First();
        }
    }
}

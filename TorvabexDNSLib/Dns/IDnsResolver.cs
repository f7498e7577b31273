using System.Net;
using Torvabex.DNS.Lib.Net.Dns;

namespace Torvabex.DNS.Lib.Dns
{
    /// <summary>Answers the requests arriving at a <see cref="DnsListener"/>.</summary>
    public interface IDnsResolver
    {
        Task<DnsDatagram> ResolveDnsRequest(DnsListener sender, DnsDatagram request, DnsTransportProtocol protocol, IPEndPoint remoteEP);
    }
}

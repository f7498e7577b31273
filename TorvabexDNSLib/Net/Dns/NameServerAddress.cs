using System.Net;

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>
    /// A name server: "ip", "ip:port" (UDP, port 53 by default) or a DNS-over-HTTPS URL
    /// ("https://host/dns-query"; an "http://" URL is used as given).
    /// </summary>
    public class NameServerAddress
    {
        private const int DnsPort = 53;

        public NameServerAddress(string address)
        {
            if (Uri.TryCreate(address, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                DohEndPoint = uri;
                Protocol = DnsTransportProtocol.Https;
                if (IPAddress.TryParse(uri.DnsSafeHost, out IPAddress ip))
                {
                    EndPoint = new IPEndPoint(ip, DnsPort);
                }
            }
            else
            {
                EndPoint = IPEndPoint.Parse(address);
                if (EndPoint.Port == 0)
                {
                    EndPoint.Port = DnsPort;
                }
                Protocol = DnsTransportProtocol.Udp;
            }
        }

        internal DnsTransportProtocol Protocol { get; private set; }

        /// <summary>The server's address; null for a DNS-over-HTTPS URL naming a host.</summary>
        internal IPEndPoint EndPoint { get; }

        internal Uri DohEndPoint { get; private set; }

        /// <summary>
        /// A copy using <paramref name="protocol"/>; an address given as an IP gets the DNS-over-HTTPS
        /// URL "https://ip/dns-query".
        /// </summary>
        public NameServerAddress ChangeProtocol(DnsTransportProtocol protocol)
        {
            NameServerAddress copy = (NameServerAddress)MemberwiseClone();
            copy.Protocol = protocol;
            if (protocol == DnsTransportProtocol.Https && copy.DohEndPoint == null)
            {
                copy.DohEndPoint = new UriBuilder(Uri.UriSchemeHttps, EndPoint.Address.ToString()) { Path = "dns-query" }.Uri;
            }
            return copy;
        }

        public override string ToString() => Protocol == DnsTransportProtocol.Https ? DohEndPoint.ToString() : EndPoint.ToString();
    }
}

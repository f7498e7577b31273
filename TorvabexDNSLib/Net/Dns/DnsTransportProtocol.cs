namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>Transport used to reach a name server.</summary>
    public enum DnsTransportProtocol
    {
        Udp,
        Tcp,
        /// <summary>DNS-over-HTTPS (RFC 8484).</summary>
        Https
    }
}

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>DNS header RCODE (wire values).</summary>
    public enum DnsResponseCode : ushort
    {
        NoError = 0
    }
}

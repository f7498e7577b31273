namespace Torvabex.DNS.Lib.Net.Dns.ResourceRecords
{
    /// <summary>Record class (wire value).</summary>
    public enum DnsClass : ushort
    {
        IN = 1
    }
}

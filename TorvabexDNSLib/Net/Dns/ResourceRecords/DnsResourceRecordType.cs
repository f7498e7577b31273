namespace Torvabex.DNS.Lib.Net.Dns.ResourceRecords
{
    /// <summary>Record type (wire values).</summary>
    public enum DnsResourceRecordType : ushort
    {
        A = 1,
        SOA = 6,
        AAAA = 28
    }
}

namespace Torvabex.DNS.Lib.Net.Dns
{
    /// <summary>DNS header OPCODE (wire values).</summary>
    public enum DnsOpcode : ushort
    {
        StandardQuery = 0
    }
}

namespace Torvabex.DNS.Lib.Net.Dns.EDnsOptions
{
    /// <summary>EDNS header flags.</summary>
    [Flags]
    public enum EDnsHeaderFlags : ushort
    {
        None = 0
    }
}

namespace Torvabex.DNS.Lib.DnsCore
{
    /// <summary>How a query was answered; carried in <c>DnsDatagram.Tag</c>.</summary>
    public enum DnsServerResponseType
    {
        Blocked
    }
}

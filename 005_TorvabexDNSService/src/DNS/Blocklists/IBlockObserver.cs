namespace Torvabex.DNS.Service.DNS.Blocklists
{
    /// <summary>
    /// Receives every query the block list manager answers as blocked.
    /// </summary>
    public interface IBlockObserver
    {
        void NotifyBlock(DnsBlockEvent blockEvent);
    }
}

namespace Torvabex.DNS.Service
{
    /// <summary>
    /// Life-cycle state of the DnsService; DnsService mirrors it into DnsServiceRegState as text.
    /// </summary>
    public enum ServiceState
    {
        Initializing,
        Initialized,
        Starting,
        Started,
        Stopping,
        Stopped,
        Faulted
    }
}

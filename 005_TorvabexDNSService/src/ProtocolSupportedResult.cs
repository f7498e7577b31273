namespace Torvabex.DNS.Service
{
    /// <summary>
    /// Result of DnsService.SupportsDoH. The same enum as the prototype's
    /// DnsPrototype.Model.ProtocolSuppportedResult (009), with the name spelled as 005 calls it.
    /// </summary>
    public enum ProtocolSupportedResult
    {
        /// <summary>
        /// First member, so an unset or default value reads as Unknown.
        /// </summary>
        Unknown,
        Supported,
        NotSupported
    }
}

/*
 * Payload with a single flag saying whether DNS settings changed externally.
 */
namespace Torvabex.DNS.Service.Messages
{
    public class DnsChangedExternallyPayload
    {
        public bool ChangedExternally { get; set; }
    }
}

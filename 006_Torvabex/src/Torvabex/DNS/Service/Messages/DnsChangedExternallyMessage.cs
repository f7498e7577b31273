/*
 * Message of type DNSSERVICE_DNS_CHANGED_EXTERNALLY that carries a DnsChangedExternallyPayload.
 * Its static constructor registers it with WSMessage.AddFactory on first use of the type.
 */
using LanraVik.One.MessageLib.Messaging;

using Torvabex.DNS.Service.SDK.Model;

namespace Torvabex.DNS.Service.Messages
{
    public class DnsChangedExternallyMessage : WSPayloadMessage<DnsChangedExternallyPayload>
    {
        static DnsChangedExternallyMessage()
        {
            WSMessage.AddFactory<DnsChangedExternallyMessage>();
        }

        public DnsChangedExternallyMessage()
            : base(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY)
        {
        }

        public DnsChangedExternallyMessage(DnsChangedExternallyPayload payload)
            : base(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY, payload)
        {
        }

        /// <summary>
        /// Builds the payload from the flag, so a caller can send the notice with one argument. The
        /// parameterless constructor passes no payload to the base.
        /// </summary>
        public DnsChangedExternallyMessage(bool changedExternally)
            : base(WSMessageType.DNSSERVICE_DNS_CHANGED_EXTERNALLY)
        {
            Payload = new DnsChangedExternallyPayload()
            {
                ChangedExternally = changedExternally
            };
        }

    }
}

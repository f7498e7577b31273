/*
 * Defines a message of type DNSSERVICE_DNSBLOCKS_ENABLE with no payload. Its static constructor
 * registers FromJSON for that type with WSJSONMessageFactory the first time the class is used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class EnableDnsBlocksMessage : WSMessage
    {
        static EnableDnsBlocksMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_DNSBLOCKS_ENABLE, FromJSON<EnableDnsBlocksMessage>);
        }

        public EnableDnsBlocksMessage() : base(WSMessageType.DNSSERVICE_DNSBLOCKS_ENABLE)
        {

        }
    }
}

/*
 * Defines a message of type DNSSERVICE_DNSBLOCKS_DISABLE with no payload. Its static constructor
 * registers FromJSON for that type with WSJSONMessageFactory the first time the class is used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{

    public class DisableDnsBlocksMessage : WSMessage
    {
        static DisableDnsBlocksMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_DNSBLOCKS_DISABLE, FromJSON<DisableDnsBlocksMessage>);
        }

        public DisableDnsBlocksMessage() : base(WSMessageType.DNSSERVICE_DNSBLOCKS_DISABLE)
        {

        }
    }
}

/*
 * Defines a message of type DNSSERVICE_STATE_GET with no payload, whose static constructor
 * registers FromJSON for that code with WSJSONMessageFactory.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class GetDnsStateMessage : WSMessage
    {
        static GetDnsStateMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_STATE_GET, FromJSON<GetDnsStateMessage>);
        }

        public GetDnsStateMessage() : base(WSMessageType.DNSSERVICE_STATE_GET)
        {

        }
    }
}

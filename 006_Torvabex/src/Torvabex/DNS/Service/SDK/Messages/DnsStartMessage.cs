/*
 * Defines a message of type DNSSERVICE_START with no payload, and registers FromJSON for that type
 * with WSJSONMessageFactory in its static constructor.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class DnsStartMessage : WSMessage
    {
        static DnsStartMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_START, FromJSON<DnsStartMessage>);
        }

        public DnsStartMessage() : base(WSMessageType.DNSSERVICE_START)
        {

        }
    }
}

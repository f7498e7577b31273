using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    /// <summary>
    /// Request to start the DNS service; carries no payload.
    /// </summary>
    public class DnsStartMessage : WSMessage
    {
        static DnsStartMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_START_DNS, FromJSON<DnsStartMessage>);
        }

        public DnsStartMessage() : base(WSMessageType.M_START_DNS)
        {

        }
    }
}

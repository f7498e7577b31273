using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    /// <summary>
    /// Asks for the current service state; the reply is DnsStateMessage.
    /// </summary>
    public class GetDnsStateMessage : WSMessage
    {
        static GetDnsStateMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_GET_DNSSTATE, FromJSON<GetDnsStateMessage>);
        }

        public GetDnsStateMessage() : base(WSMessageType.M_GET_DNSSTATE)
        {

        }
    }
}

/*
 * Declares three message classes. DnsStateMessage and DnsStateChangedMessage both carry a
 * DnsServiceState and differ only in their type code, while GetDnsSwitchStateMessage carries
 * nothing. Each static constructor registers FromJSON for its own code with WSJSONMessageFactory,
 * and that happens only once the class is first used.
 */
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class DnsStateMessage : WSPayloadMessage<DnsServiceState>
    {
        static DnsStateMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_STATE, FromJSON<DnsStateMessage>);
        }

        /// <summary>
        /// Does not assign Payload, so Payload holds whatever the base constructor leaves there
        /// until it is set or deserialized.
        /// </summary>
        public DnsStateMessage() : base(WSMessageType.DNSSERVICE_STATE)
        {

        }

        public DnsStateMessage(DnsServiceState payload) : base(WSMessageType.DNSSERVICE_STATE, payload)
        {

        }
    }

    public class DnsStateChangedMessage : WSPayloadMessage<DnsServiceState>
    {
        static DnsStateChangedMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_STATE_CHANGED, FromJSON<DnsStateChangedMessage>);
        }

        public DnsStateChangedMessage() : base (WSMessageType.DNSSERVICE_STATE_CHANGED)
        {

        }

        public DnsStateChangedMessage(DnsServiceState payload) : base(WSMessageType.DNSSERVICE_STATE_CHANGED, payload)
        {

        }
    }

    public class GetDnsSwitchStateMessage : WSMessage
    {
        static GetDnsSwitchStateMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_SWITCH_STATE_GET, FromJSON<GetDnsSwitchStateMessage>);
        }

        public GetDnsSwitchStateMessage() : base(WSMessageType.DNSSERVICE_SWITCH_STATE_GET)
        { }
    }
}

/*
 * Message that asks whether a URL is blocked, carrying the URL in IsUrlBlockedPayloadMessage. Its
 * static constructor registers a factory for the type when the class is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.Messages
{
    public class IsUrlBlockedMessage : WSPayloadMessage<IsUrlBlockedPayloadMessage>
    {
        static IsUrlBlockedMessage()
        {
            WSMessage.AddFactory<IsUrlBlockedMessage>();
        }

        public IsUrlBlockedMessage() : base(WSMessageType.ELSAVEX_IS_URL_BLOCKED)
        {
        }

        public IsUrlBlockedMessage(IsUrlBlockedPayloadMessage payload) : base(WSMessageType.ELSAVEX_IS_URL_BLOCKED, payload)
        {
        }
    }

    public class IsUrlBlockedPayloadMessage
    {
        public string URL { get; set; }
    }
}

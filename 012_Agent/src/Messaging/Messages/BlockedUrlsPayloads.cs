using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.Messages
{
    // add
    public class AddUrlBlackListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        /// <summary>
        /// The static constructor registers the JSON factory for this message type, so incoming
        /// AddBlackListUrl messages can only be deserialized once this class has been initialized.
        /// </summary>
        static AddUrlBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.AddBlackListUrl, WSMessage.FromJSON<AddUrlBlackListMessage>);
        }

        public AddUrlBlackListMessage() : base(WSMessageType.AddBlackListUrl) { }
        public AddUrlBlackListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.AddBlackListUrl, payload) { }
        /// <summary>
        /// Convenience constructor that wraps a single address in the shared payload type used by
        /// all allow and deny list messages.
        /// </summary>
        public AddUrlBlackListMessage(string url) : base(WSMessageType.AddBlackListUrl)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // remove
    public class RemoveUrlBlackListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        /// <summary>
        /// Registers the factory for RemoveBlackListUrl; without it the type cannot be built from
        /// incoming JSON.
        /// </summary>
        static RemoveUrlBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.RemoveBlackListUrl, WSMessage.FromJSON<RemoveUrlBlackListMessage>);
        }

        public RemoveUrlBlackListMessage() : base(WSMessageType.RemoveBlackListUrl) { }
        public RemoveUrlBlackListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.RemoveBlackListUrl, payload) { }

        public RemoveUrlBlackListMessage(string url)
            : base(WSMessageType.RemoveBlackListUrl)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // clear
    public class ClearUrlBlacklistMessage : WSMessage
    {
        /// <summary>
        /// Clear carries no payload, so it derives from plain WSMessage rather than
        /// WSPayloadMessage.
        /// </summary>
        static ClearUrlBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ClearBlackListUrl, WSMessage.FromJSON<ClearUrlBlacklistMessage>);
        }

        public ClearUrlBlacklistMessage()
            : base(WSMessageType.ClearBlackListUrl)
        { }
    }

}

/*
 * Defines the three blacklist message types: add a URL, remove a URL, and clear the list. Each
 * class registers a JSON factory for its message type in a static constructor, so incoming JSON of
 * that type can be built into the class. Add and remove reuse UrlWhiteListMessagePayload for their
 * single Url field.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.Messages
{
    // add
    public class AddUrlBlackListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        /// <summary>
        /// C# runs a static constructor only when the class is first used, so this JSON factory is
        /// registered only once the class has been touched.
        /// </summary>
        static AddUrlBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLACKLIST_ADD_URL, WSMessage.FromJSON<AddUrlBlackListMessage>);
        }

        public AddUrlBlackListMessage() : base(WSMessageType.ELSAVEX_BLACKLIST_ADD_URL) { }
        public AddUrlBlackListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.ELSAVEX_BLACKLIST_ADD_URL, payload) { }
        /// <summary>
        /// Convenience form that wraps a bare URL string in a new payload.
        /// </summary>
        public AddUrlBlackListMessage(string url) : base(WSMessageType.ELSAVEX_BLACKLIST_ADD_URL)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // remove
    public class RemoveUrlBlackListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        static RemoveUrlBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL, WSMessage.FromJSON<RemoveUrlBlackListMessage>);
        }

        public RemoveUrlBlackListMessage() : base(WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL) { }
        public RemoveUrlBlackListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL, payload) { }

        public RemoveUrlBlackListMessage(string url)
            : base(WSMessageType.ELSAVEX_BLACKLIST_REMOVE_URL)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // clear
    public class ClearUrlBlacklistMessage : WSMessage
    {
        /// <summary>
        /// Clearing needs no data, so this class derives from plain WSMessage rather than a payload
        /// message.
        /// </summary>
        static ClearUrlBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_BLACKLIST_CLEAR_URLS, WSMessage.FromJSON<ClearUrlBlacklistMessage>);
        }

        public ClearUrlBlacklistMessage()
            : base(WSMessageType.ELSAVEX_BLACKLIST_CLEAR_URLS)
        { }
    }

}

/*
 * Defines the whitelist add, remove and clear message types, together with the single-field
 * payload that the blacklist messages also use. As with the blacklist classes, each static
 * constructor maps its message type to a JSON factory. That mapping exists only after the class
 * has first been used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.Messages
{
    // add
    public class AddUrlWhiteListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        /// <summary>
        /// The mapping lets JSON of the whitelist-add type be built into this class.
        /// </summary>
        static AddUrlWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_WHITELIST_ADD_URL, WSMessage.FromJSON<AddUrlWhiteListMessage>);
        }

        public AddUrlWhiteListMessage() : base(WSMessageType.ELSAVEX_WHITELIST_ADD_URL) { }
        public AddUrlWhiteListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.ELSAVEX_WHITELIST_ADD_URL, payload) { }
        /// <summary>
        /// Builds the payload from the URL so callers need not create one themselves.
        /// </summary>
        public AddUrlWhiteListMessage(string url) : base(WSMessageType.ELSAVEX_WHITELIST_ADD_URL)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // remove
    public class RemoveUrlWhiteListMessage : WSPayloadMessage<UrlWhiteListMessagePayload>
    {
        static RemoveUrlWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL, WSMessage.FromJSON<RemoveUrlWhiteListMessage>);
        }

        public RemoveUrlWhiteListMessage() : base(WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL) { }
        public RemoveUrlWhiteListMessage(UrlWhiteListMessagePayload payload) : base(WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL, payload) { }

        public RemoveUrlWhiteListMessage(string url)
            : base(WSMessageType.ELSAVEX_WHITELIST_REMOVE_URL)
        {
            Payload = new UrlWhiteListMessagePayload { Url = url };
        }
    }

    // clear
    public class ClearUrlWhitelistMessage : WSMessage
    {
        /// <summary>
        /// Carries no payload; the receiving handler acts on MessageType alone.
        /// </summary>
        static ClearUrlWhitelistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_WHITELIST_CLEAR_URLS, WSMessage.FromJSON<ClearUrlWhitelistMessage>);
        }

        public ClearUrlWhitelistMessage()
            : base(WSMessageType.ELSAVEX_WHITELIST_CLEAR_URLS)
        { }
    }

    // url list message payload
    public class UrlWhiteListMessagePayload
    {
        /// <summary>
        /// Null until it is set; the handler passes it unchanged to the BlockedUrls add and remove
        /// methods.
        /// </summary>
        public string Url { get; set; }
    }
}

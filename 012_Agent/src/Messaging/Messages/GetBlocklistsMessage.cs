/*
 * Two messages without payloads, one for each blocklist message type. Each static constructor
 * registers its type with the factory, which happens only when the class is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.Messaging.Messages
{
    public class GetBlocklistsMessage : WSMessage
    {
        static GetBlocklistsMessage()
        {
            AddFactory<GetBlocklistsMessage>();
        }

        public GetBlocklistsMessage() : base(WSMessageType.ELSAVEX_URL_BLOCKLISTS_GET) { }
    }

    public class ShowBlocklistsMessage : WSMessage
    {
        static ShowBlocklistsMessage()
        {
            AddFactory<ShowBlocklistsMessage>();
        }

        public ShowBlocklistsMessage() : base(WSMessageType.ELSAVEX_URL_BLOCKLISTS_SHOW) { }
    }
}

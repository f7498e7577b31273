/*
 * Declares the block-list messages: a list update, switching one list on or off, enabling all
 * lists, a state request with its BlockListState reply, and a request to show one named list,
 * along with their payload classes. Every message class fixes its WSMessageType code in each
 * constructor and registers a factory in its static constructor. Payload defaults differ: the
 * update and enable payloads start with preset values and the show payload with placeholder text.
 * The message classes' parameterless constructors set no payload at all.
 */
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class UpdateBlockListsMessage : WSPayloadMessage<UpdateBlockListMessagePayload>
    {
        static UpdateBlockListsMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLOCKLISTS_UPDATE, FromJSON<UpdateBlockListsMessage>);
        }

        public UpdateBlockListsMessage() : base(WSMessageType.DNSSERVICE_BLOCKLISTS_UPDATE)
        {

        }

        public UpdateBlockListsMessage(UpdateBlockListMessagePayload payload) : base(WSMessageType.DNSSERVICE_BLOCKLISTS_UPDATE, payload)
        {

        }

        /// <summary>
        /// The object initializer keeps the other defaults, so OnlyIfChanged stays false and
        /// BlockListInfos stays null. Only SettingsURL is replaced by updateUrl.
        /// </summary>
        public UpdateBlockListsMessage(string updateUrl) : base(WSMessageType.DNSSERVICE_BLOCKLISTS_UPDATE)
        {
            this.Payload = new UpdateBlockListMessagePayload { SettingsURL = updateUrl };
        }
    }

    public class EnableBlockListMessage : WSPayloadMessage<EnableBlockListMessagePayload>
    {
        static EnableBlockListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLOCKLIST_ENABLE, FromJSON<EnableBlockListMessage>);
        }

        public EnableBlockListMessage() : base(WSMessageType.DNSSERVICE_BLOCKLIST_ENABLE)
        {

        }

        public EnableBlockListMessage(EnableBlockListMessagePayload payload) : base(WSMessageType.DNSSERVICE_BLOCKLIST_ENABLE, payload)
        {

        }

        /// <summary>
        /// The initializer overwrites the default BlockListType of malware with blocklistType. For
        /// example, new EnableBlockListMessage("ads", false) carries BlockListType ads and Enable
        /// false.
        /// </summary>
        public EnableBlockListMessage(string blocklistType, bool enable) : base(WSMessageType.DNSSERVICE_BLOCKLIST_ENABLE)
        {
            this.Payload = new EnableBlockListMessagePayload { BlockListType = blocklistType, Enable = enable };
        }

    }

    public class EnableAllBlockListsMessage : WSMessage
    {
        static EnableAllBlockListsMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLOCKLISTS_ENABLE_ALL, FromJSON<EnableAllBlockListsMessage>);
        }

        public EnableAllBlockListsMessage() : base(WSMessageType.DNSSERVICE_BLOCKLISTS_ENABLE_ALL)
        {

        }
    }

    public class GetBlockListStaeMessage : WSMessage
    {
        static GetBlockListStaeMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE_GET, FromJSON<GetBlockListStaeMessage>);
        }

        public GetBlockListStaeMessage() : base(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE_GET)
        {

        }
    }

    public class BlockListStateMessage : WSPayloadMessage<BlockListState>
    {
        static BlockListStateMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE, FromJSON<BlockListStateMessage>);
        }

        public   BlockListStateMessage() : base(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE)
        {

        }

        public BlockListStateMessage(BlockListState payload) : base(WSMessageType.DNSSERVICE_BLOCKLISTS_STATE, payload)
        {

        }
   }

    public class ShowBlockListMessage : WSPayloadMessage<ShowBlockListMessagePayload>
    {
        static ShowBlockListMessage()
        {
            WSMessage.AddFactory<ShowBlockListMessage>();
        }

        public ShowBlockListMessage() : base(WSMessageType.DNSSERVICE_BLOCKLIST_SHOW)
        {

        }

        public ShowBlockListMessage(ShowBlockListMessagePayload payload) : base(WSMessageType.DNSSERVICE_BLOCKLIST_SHOW, payload)
        {

        }

        /// <summary>
        /// Goes through the payload's one-argument constructor, which skips the placeholder that
        /// the parameterless constructor sets.
        /// </summary>
        public ShowBlockListMessage(string blockListName) : base(WSMessageType.DNSSERVICE_BLOCKLIST_SHOW)
        {
            this.Payload = new ShowBlockListMessagePayload (blockListName);
        }
    }

    public class ShowBlockListMessagePayload
    {
        public ShowBlockListMessagePayload()
        {
            // Placeholder text, so a payload built without arguments never has a null
            // BlocklistName.
            this.BlocklistName = "<blocklist name>";
        }

        public ShowBlockListMessagePayload(string blockListName)
        {
            this.BlocklistName = blockListName;
        }

        public string BlocklistName { get; set; }
    }


    public class UpdateBlockListMessagePayload
    {
        public UpdateBlockListMessagePayload()
        {
            // A preset address used when the payload is built without arguments. The string
            // constructor of UpdateBlockListsMessage overwrites it.
            this.SettingsURL = "https://storage.example/blocklists/blockLists.json";
        }

        public string SettingsURL { get; set; }

        /// <summary>
        /// Defaults to false, and no constructor here sets it.
        /// </summary>
        public bool OnlyIfChanged { get; set; }

        /// <summary>
        /// The constructor does not create this list, so it is null until assigned or deserialized.
        /// </summary>
        public List<BlockListInfo> BlockListInfos { get; set; }
    }

    public class EnableBlockListMessagePayload
    {
        public EnableBlockListMessagePayload()
        {
            // A preset list type. Enable keeps its default of false, so a payload built without
            // arguments names malware with Enable false.
            this.BlockListType = "malware";
        }

        public string BlockListType { get; set; }

        public bool Enable { get; set; }
    }
}

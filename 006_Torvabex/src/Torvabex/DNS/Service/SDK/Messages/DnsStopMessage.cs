using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    /// <summary>
    /// Stops DNS; ShutdownApplication also asks the hosting application to exit.
    /// </summary>
    public class DnsStopMessage : WSPayloadMessage<DnsStopMessagePayload>
    {

        static DnsStopMessage()
        {
            WSMessage.AddFactory<DnsStopMessage>();
        }
        public DnsStopMessage() : base(WSMessageType.M_STOP_DNS)
        {
            // Default payload keeps ShutdownApplication false, so a plain stop leaves the
            // application running.
            this.Payload = new DnsStopMessagePayload();
        }

        public DnsStopMessage(DnsStopMessagePayload payload) : base(WSMessageType.M_STOP_DNS, payload)
        {

        }

        public DnsStopMessage(bool shutdown) : base(WSMessageType.M_STOP_DNS)
        {
            this.Payload = new DnsStopMessagePayload { ShutdownApplication = shutdown };
        }
    }

    public class DnsStopMessagePayload
    {
        public bool ShutdownApplication { get; set; }

        public DnsStopMessagePayload()
        {

        }
    }

    /// <summary>
    /// Payload type is shared with the whitelist messages; only the message type decides which list
    /// a domain goes to.
    /// </summary>
    public class AddDomainBlackListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static AddDomainBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_ADD_DOMAINBLACKLIST, FromJSON<AddDomainBlackListMessage>);
        }

        /// <summary>
        /// Payload stays null here; the string constructor is the one that fills a domain.
        /// </summary>
        public AddDomainBlackListMessage() : base(WSMessageType.M_ADD_DOMAINBLACKLIST)
        {

        }

        public AddDomainBlackListMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.M_ADD_DOMAINBLACKLIST, payload)
        {

        }

        public AddDomainBlackListMessage(string domainName) : base (WSMessageType.M_ADD_DOMAINBLACKLIST)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName};
        }
    }

    /// <summary>
    /// Removes one domain from the blacklist; uses the same payload type as the whitelist messages.
    /// </summary>
    public class RemoveDomainBlacklistMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static RemoveDomainBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_REMOVE_DOMAINBLACKLIST, FromJSON<RemoveDomainBlacklistMessage>);
        }

        public RemoveDomainBlacklistMessage() : base(WSMessageType.M_REMOVE_DOMAINBLACKLIST)
        {

        }

        public RemoveDomainBlacklistMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.M_REMOVE_DOMAINBLACKLIST, payload)
        {

        }

        public RemoveDomainBlacklistMessage(string domainName) : base (WSMessageType.M_REMOVE_DOMAINBLACKLIST)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    /// <summary>
    /// Empties the whole blacklist; nothing in the message limits it to certain entries.
    /// </summary>
    public class ClearDomainBlacklistMessage : WSMessage
    {
        static ClearDomainBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_CLEAR_DOMAINBLACKLIST, FromJSON<ClearDomainBlacklistMessage>);
        }

        public ClearDomainBlacklistMessage() : base (WSMessageType.M_CLEAR_DOMAINBLACKLIST)
        {

        }
    }

    /// <summary>
    /// Starts tracing lookups for one domain.
    /// </summary>
    public class AddDomainTraceMessage : WSPayloadMessage<AddDomainTraceMessagePayload>
    {
        static AddDomainTraceMessage()
        {
            WSMessage.AddFactory<AddDomainTraceMessage>();
        }

        public AddDomainTraceMessage() : base(WSMessageType.M_ADD_DOMAINTRACE)
        {

        }

        public AddDomainTraceMessage(AddDomainTraceMessagePayload payload) : base(WSMessageType.M_ADD_DOMAINTRACE, payload)
        {

        }

        public AddDomainTraceMessage(string domainName) : base(WSMessageType.M_ADD_DOMAINTRACE)
        {
            Payload = new AddDomainTraceMessagePayload { DomainName = domainName };
        }
    }

    /// <summary>
    /// Default DomainName is a placeholder, never null; a sender must overwrite it.
    /// </summary>
    public class AddDomainTraceMessagePayload
    {
        public AddDomainTraceMessagePayload()
        {
            this.DomainName = "<add valid domain>";
        }

        public string DomainName { get; set; }
    }

    /// <summary>
    /// Drops all traced domains.
    /// </summary>
    public class ClearDomainTraceMessage : WSMessage
    {
        static ClearDomainTraceMessage()
        {
            WSMessage.AddFactory<ClearDomainTraceMessage>();
        }

        public ClearDomainTraceMessage() : base(WSMessageType.M_CLEAR_DOMAINTRACE)
        {

        }
    }

   /// <summary>
   /// Asks for the trace; the reply is DomainTraceMessage.
   /// </summary>
   public class GetDomainTraceMessage : WSMessage
    {
        static GetDomainTraceMessage()
        {
            WSMessage.AddFactory<GetDomainTraceMessage>();
        }

        public GetDomainTraceMessage() : base(WSMessageType.M_GET_DOMAINTRACE)
        {

        }
    }

    /// <summary>
    /// Payload is the raw list of trace lines; the list passed in is held as given.
    /// </summary>
    public class DomainTraceMessage : WSPayloadMessage<List<string>>
    {
        static DomainTraceMessage()
        {
            WSMessage.AddFactory<DomainTraceMessage> ();
        }

        public DomainTraceMessage() : base(WSMessageType.M_DOMAINTRACE)
        {

        }

        public DomainTraceMessage(List<string> payload) : base(WSMessageType.M_DOMAINTRACE, payload)
        {
            
        }
    }

    /// <summary>
    /// Adds one domain to the whitelist; the message type alone tells it apart from the blacklist
    /// add.
    /// </summary>
    public class AddDomainWhiteListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static AddDomainWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_ADD_DOMAINWHITELIST, FromJSON<AddDomainWhiteListMessage>);
        }

        public AddDomainWhiteListMessage() : base(WSMessageType.M_ADD_DOMAINWHITELIST)
        {

        }

        public AddDomainWhiteListMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.M_ADD_DOMAINWHITELIST, payload)
        {

        }

        public AddDomainWhiteListMessage(string domainName) : base (WSMessageType.M_ADD_DOMAINWHITELIST)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    public class RemoveDomainWhiteListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static RemoveDomainWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_REMOVE_DOMAINWHITELIST, FromJSON<RemoveDomainWhiteListMessage>);
        }

        public RemoveDomainWhiteListMessage() : base(WSMessageType.M_REMOVE_DOMAINWHITELIST)
        {

        }

        public RemoveDomainWhiteListMessage(DomainWhiteListMessagePayload payload) : base (WSMessageType.M_REMOVE_DOMAINWHITELIST, payload)
        {

        }

        public RemoveDomainWhiteListMessage(string domainName) : base(WSMessageType.M_REMOVE_DOMAINWHITELIST)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    /// <summary>
    /// Empties the whole whitelist.
    /// </summary>
    public class ClearDomainWhitelistMessage : WSMessage
    {
        static ClearDomainWhitelistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.M_CLEAR_DOMAINWHITELIST, FromJSON<ClearDomainWhitelistMessage>);
        }

        public ClearDomainWhitelistMessage() : base (WSMessageType.M_CLEAR_DOMAINWHITELIST)
        {

        }
    }

    /// <summary>
    /// DomainName is null when built by the parameterless constructor.
    /// </summary>
    public class DomainWhiteListMessagePayload
    {
        public string DomainName { get; set; }

        public DomainWhiteListMessagePayload()
        {

        }
    }
}

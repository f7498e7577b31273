/*
 * Declares the DNS service's control messages for stopping, editing the blacklist and whitelist,
 * and domain tracing, together with their payload classes. Each message class fixes one
 * WSMessageType code in every constructor and registers itself in a static constructor. It does so
 * either through WSJSONMessageFactory.AddMessageFactory with FromJSON or through
 * WSMessage.AddFactory, so registration depends on the class having been touched once. Convenience
 * constructors that take a string or a bool build the payload themselves, while the constructors
 * that take a payload hand it to the base class as is.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Torvabex.DNS.Service.SDK.Messages
{
    public class DnsStopMessage : WSPayloadMessage<DnsStopMessagePayload>
    {

        /// <summary>
        /// Uses WSMessage.AddFactory&lt;T&gt;() instead of passing a type code and FromJSON
        /// explicitly, which is how the blacklist and whitelist messages register.
        /// </summary>
        static DnsStopMessage()
        {
            WSMessage.AddFactory<DnsStopMessage>();
        }
        /// <summary>
        /// Always supplies a payload, so ShutdownApplication reads false on a message built this
        /// way instead of Payload being null.
        /// </summary>
        public DnsStopMessage() : base(WSMessageType.DNSSERVICE_STOP)
        {
            this.Payload = new DnsStopMessagePayload();
        }

        public DnsStopMessage(DnsStopMessagePayload payload) : base(WSMessageType.DNSSERVICE_STOP, payload)
        {

        }

        /// <summary>
        /// Builds the payload with its default constructor and then sets ShutdownApplication, so
        /// new DnsStopMessage(true) carries ShutdownApplication = true.
        /// </summary>
        public DnsStopMessage(bool shutdown) : base(WSMessageType.DNSSERVICE_STOP)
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
    /// Carries the same DomainWhiteListMessagePayload as the whitelist messages. Only the
    /// DNSSERVICE_BLACKLIST_ADD_DOMAIN code tells a receiver which list the domain is meant for.
    /// </summary>
    public class AddDomainBlackListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static AddDomainBlackListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN, FromJSON<AddDomainBlackListMessage>);
        }

        /// <summary>
        /// Unlike DnsStopMessage, this leaves Payload unassigned, so a DomainName is present only
        /// after Payload is set or the message is deserialized.
        /// </summary>
        public AddDomainBlackListMessage() : base(WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN)
        {

        }

        public AddDomainBlackListMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN, payload)
        {

        }

        public AddDomainBlackListMessage(string domainName) : base (WSMessageType.DNSSERVICE_BLACKLIST_ADD_DOMAIN)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName};
        }
    }

    public class RemoveDomainBlacklistMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static RemoveDomainBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN, FromJSON<RemoveDomainBlacklistMessage>);
        }

        public RemoveDomainBlacklistMessage() : base(WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN)
        {

        }

        public RemoveDomainBlacklistMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN, payload)
        {

        }

        public RemoveDomainBlacklistMessage(string domainName) : base (WSMessageType.DNSSERVICE_BLACKLIST_REMOVE_DOMAIN)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    /// <summary>
    /// Carries no payload; the DNSSERVICE_BLACKLIST_CLEAR_DOMAINS code is the whole request.
    /// </summary>
    public class ClearDomainBlacklistMessage : WSMessage
    {
        static ClearDomainBlacklistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_BLACKLIST_CLEAR_DOMAINS, FromJSON<ClearDomainBlacklistMessage>);
        }

        public ClearDomainBlacklistMessage() : base (WSMessageType.DNSSERVICE_BLACKLIST_CLEAR_DOMAINS)
        {

        }
    }

    public class AddDomainTraceMessage : WSPayloadMessage<AddDomainTraceMessagePayload>
    {
        static AddDomainTraceMessage()
        {
            WSMessage.AddFactory<AddDomainTraceMessage>();
        }

        public AddDomainTraceMessage() : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE_ADD)
        {

        }

        public AddDomainTraceMessage(AddDomainTraceMessagePayload payload) : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE_ADD, payload)
        {

        }

        /// <summary>
        /// The object initializer runs the parameterless payload constructor first, so its
        /// placeholder text is replaced by domainName, even when domainName is null.
        /// </summary>
        public AddDomainTraceMessage(string domainName) : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE_ADD)
        {
            Payload = new AddDomainTraceMessagePayload { DomainName = domainName };
        }
    }

    public class AddDomainTraceMessagePayload
    {
        public AddDomainTraceMessagePayload()
        {
            // Fills DomainName with fixed placeholder text, so a payload built without arguments
            // never starts out with a null DomainName.
            this.DomainName = "<add valid domain>";
        }

        public string DomainName { get; set; }
    }

    /// <summary>
    /// A request with no payload under DNSSERVICE_DOMAIN_TRACE_CLEAR, registered through
    /// WSMessage.AddFactory like the other trace messages.
    /// </summary>
    public class ClearDomainTraceMessage : WSMessage
    {
        static ClearDomainTraceMessage()
        {
            WSMessage.AddFactory<ClearDomainTraceMessage>();
        }

        public ClearDomainTraceMessage() : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE_CLEAR)
        {

        }
    }

   /// <summary>
   /// A request with no payload under DNSSERVICE_DOMAIN_TRACE_GET. DomainTraceMessage is the class
   /// in this file that carries a list of strings.
   /// </summary>
   public class GetDomainTraceMessage : WSMessage
    {
        static GetDomainTraceMessage()
        {
            WSMessage.AddFactory<GetDomainTraceMessage>();
        }

        public GetDomainTraceMessage() : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE_GET)
        {

        }
    }

    /// <summary>
    /// Carries a plain list of strings. The parameterless constructor does not create the list, so
    /// Payload stays unset until it is assigned or deserialized.
    /// </summary>
    public class DomainTraceMessage : WSPayloadMessage<List<string>>
    {
        static DomainTraceMessage()
        {
            WSMessage.AddFactory<DomainTraceMessage> ();
        }

        public DomainTraceMessage() : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE)
        {

        }

        public DomainTraceMessage(List<string> payload) : base(WSMessageType.DNSSERVICE_DOMAIN_TRACE, payload)
        {
            
        }
    }

    public class AddDomainWhiteListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static AddDomainWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN, FromJSON<AddDomainWhiteListMessage>);
        }

        public AddDomainWhiteListMessage() : base(WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN)
        {

        }

        public AddDomainWhiteListMessage(DomainWhiteListMessagePayload payload) : base(WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN, payload)
        {

        }

        public AddDomainWhiteListMessage(string domainName) : base (WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    public class RemoveDomainWhiteListMessage : WSPayloadMessage<DomainWhiteListMessagePayload>
    {
        static RemoveDomainWhiteListMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN, FromJSON<RemoveDomainWhiteListMessage>);
        }

        public RemoveDomainWhiteListMessage() : base(WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN)
        {

        }

        public RemoveDomainWhiteListMessage(DomainWhiteListMessagePayload payload) : base (WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN, payload)
        {

        }

        public RemoveDomainWhiteListMessage(string domainName) : base(WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN)
        {
            this.Payload = new DomainWhiteListMessagePayload { DomainName = domainName };
        }
    }

    public class ClearDomainWhitelistMessage : WSMessage
    {
        static ClearDomainWhitelistMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.DNSSERVICE_WHITELIST_CLEAR_DOMAINS, FromJSON<ClearDomainWhitelistMessage>);
        }

        public ClearDomainWhitelistMessage() : base (WSMessageType.DNSSERVICE_WHITELIST_CLEAR_DOMAINS)
        {

        }
    }

    /// <summary>
    /// Shared by four message classes in this file, two for the blacklist and two for the
    /// whitelist. DomainName has no default and stays null unless it is set.
    /// </summary>
    public class DomainWhiteListMessagePayload
    {
        public string DomainName { get; set; }

        public DomainWhiteListMessagePayload()
        {

        }
    }
}

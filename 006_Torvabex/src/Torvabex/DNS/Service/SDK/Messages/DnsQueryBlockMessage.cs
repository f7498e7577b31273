/*
 * Pairs a request that carries one domain name in QueryBlockPayload with a reply that carries a
 * BlockedDomainQueryResult. They use the DNSSERVICE_QUERY_DOMAIN_BLOCK and
 * DNSSERVICE_QUERY_DOMAIN_BLOCK_RESULT type codes. Each static constructor calls
 * WSMessage.AddFactory for its own class the first time that class is touched. Both parameterless
 * constructors fill Payload with an empty object, so a message built by either one never has a
 * null Payload.
 */
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;


namespace Torvabex.DNS.Service.SDK.Messages
{
    public class DnsQueryBlockMessage : WSPayloadMessage<QueryBlockPayload>
    {

        static DnsQueryBlockMessage()
        {
            WSMessage.AddFactory<DnsQueryBlockMessage>();
        }

        public DnsQueryBlockMessage() : base(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK)
        {
            this.Payload = new QueryBlockPayload();
        }

        public DnsQueryBlockMessage(QueryBlockPayload payload) : base(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK, payload)
        {

        }

        /// <summary>
        /// The argument named url is stored as DomainName unchanged. Nothing here parses or
        /// validates it.
        /// </summary>
        public DnsQueryBlockMessage(string url) : base(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK)
        {
            this.Payload = new QueryBlockPayload(url);
        }
    }

    public class DnsQueryBlockResult : WSPayloadMessage<BlockedDomainQueryResult>
    {
        static DnsQueryBlockResult()
        {
            WSMessage.AddFactory<DnsQueryBlockResult>();
        }

        public DnsQueryBlockResult() : base(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK_RESULT)
        {
            this.Payload = new BlockedDomainQueryResult();
        }

        public DnsQueryBlockResult(BlockedDomainQueryResult payload) : base(WSMessageType.DNSSERVICE_QUERY_DOMAIN_BLOCK_RESULT, payload)
        {

        }
    }

    public class QueryBlockPayload
    {
        public QueryBlockPayload()
        {

        }

        public QueryBlockPayload(string domainName)
        {
            this.DomainName = domainName;
        }

        public string DomainName { get; set; }
    }
}

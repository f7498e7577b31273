using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json.Linq;

namespace Agent.Messaging.Messages
{
    /// <summary>
    /// The DNS test-harness messages that DnsServiceMessageHandlerForTestHarness passes between the test harness and the
    /// DNS service (DNSSERVICE_BLOCK_RECORD_SEARCH through DNSSERVICE_APP_INSPECTION_REPORT), carried with their payload as is.
    /// </summary>
    public class DnsServiceTestHarnessMessage : WSPayloadMessage<JToken>
    {
        static DnsServiceTestHarnessMessage()
        {
            foreach (WSMessageType type in Enum.GetValues<WSMessageType>()
                .Where(t => t >= WSMessageType.DNSSERVICE_BLOCK_RECORD_SEARCH && t <= WSMessageType.DNSSERVICE_APP_INSPECTION_REPORT))
            {
                WSJSONMessageFactory.AddMessageFactory(type, WSMessage.FromJSON<DnsServiceTestHarnessMessage>);
            }
        }

        public DnsServiceTestHarnessMessage() : base(WSMessageType.NOT_SET) { }
    }
}

/*
 * Request message of type DNSSERVICE_LIVE_BLOCK_RECORDS_GET that carries a
 * GetLiveBlockRecordsPayload. The static constructor registers it through WSMessage.AddFactory
 * once, when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace LanraVik.One.MessageLib.Messaging
{
    public class GetLiveBlockRecords : WSPayloadMessage<GetLiveBlockRecordsPayload>
    {
        static GetLiveBlockRecords()
        {
            WSMessage.AddFactory<GetLiveBlockRecords>();
        }

        public GetLiveBlockRecords()
            : base(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS_GET)
        {
        }

        public GetLiveBlockRecords(GetLiveBlockRecordsPayload payload)
            : base(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS_GET, payload)
        {
        }

        /// <summary>
        /// Builds the payload from the flag, so callers need not construct a
        /// GetLiveBlockRecordsPayload themselves.
        /// </summary>
        public GetLiveBlockRecords(bool reset)
            : base(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS_GET)
        {
            Payload = new GetLiveBlockRecordsPayload(reset);
        }
    }
}

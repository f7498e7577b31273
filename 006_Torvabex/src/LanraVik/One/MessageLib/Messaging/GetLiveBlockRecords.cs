using LanraVik.One.MessageLib.Messaging;

namespace LanraVik.One.MessageLib.Messaging
{
    /// <summary>
    /// Request for the live block report. The static constructor registers a factory so incoming
    /// messages of this type can be rebuilt from the wire.
    /// </summary>
    public class GetLiveBlockRecords : WSPayloadMessage<GetLiveBlockRecordsPayload>
    {
        static GetLiveBlockRecords()
        {
            WSMessage.AddFactory<GetLiveBlockRecords>();
        }

        public GetLiveBlockRecords()
            : base(WSMessageType.GetLiveBlockRecords)
        {
        }

        public GetLiveBlockRecords(GetLiveBlockRecordsPayload payload)
            : base(WSMessageType.GetLiveBlockRecords, payload)
        {
        }

        /// <summary>
        /// Builds the request with its payload already set, so callers only choose whether to
        /// reset.
        /// </summary>
        public GetLiveBlockRecords(bool reset)
            : base(WSMessageType.GetLiveBlockRecords)
        {
            Payload = new GetLiveBlockRecordsPayload(reset);
        }
    }
}

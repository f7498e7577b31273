/*
 * Message of type DNSSERVICE_LIVE_BLOCK_RECORDS that carries a LiveBlockReport payload. Its static
 * constructor runs once, on first use of the type, and registers it with WSMessage.AddFactory.
 */
using LanraVik.One.MessageLib.Messaging;

using Torvabex.DNS.Service.SDK.Model;

namespace LanraVik.One.MessageLib.Messaging
{
    public class LiveBlockRecordsMessage : WSPayloadMessage<LiveBlockReport>
    {
        static LiveBlockRecordsMessage()
        {
            WSMessage.AddFactory<LiveBlockRecordsMessage>();
        }

        public LiveBlockRecordsMessage()
            : base(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS)
        {
        }

        public LiveBlockRecordsMessage(LiveBlockReport payload)
            : base(WSMessageType.DNSSERVICE_LIVE_BLOCK_RECORDS, payload)
        {
        }


    }
}

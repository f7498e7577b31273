/*
 * Message with no payload that carries the DNSSERVICE_LIVE_BLOCK_HISTORY_CLEAR type. Its static
 * constructor registers it through WSMessage.AddFactory when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;


namespace LanraVik.One.MessageLib.Messaging
{
    public class ClearLiveBlockHistoryMessage : WSMessage
    {
        static ClearLiveBlockHistoryMessage()
        {
            WSMessage.AddFactory<ClearLiveBlockHistoryMessage>();
        }

        public ClearLiveBlockHistoryMessage()
            :base(WSMessageType.DNSSERVICE_LIVE_BLOCK_HISTORY_CLEAR)
        { 
        }
    }
}

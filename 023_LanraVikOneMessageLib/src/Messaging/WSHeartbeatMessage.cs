/*
 * Heartbeat message with an optional millisecond timeout; its static constructor registers the
 * HEARTBEAT JSON factory on the type's first use.
 */
using Newtonsoft.Json;

namespace LanraVik.One.MessageLib.Messaging
{
    public class WSHeartbeatMessage : WSMessage
    {
        static WSHeartbeatMessage()
        {
            WSJSONMessageFactory.AddMessageFactory( WSMessageType.HEARTBEAT, FromJSON<WSHeartbeatMessage>) ;
        }


        public WSHeartbeatMessage():base(WSMessageType.HEARTBEAT)
        {
        }

        public int? timeoutms { get; set; }
    }
}

/*
 * Pairs a message type name with an arbitrary JSON payload for relaying.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsavex.NativeMessagingHost
{
    internal class NativeHostMessage
    {
        public string MessageType { get; set; }
        public JToken Payload { get; set; }
    }
}

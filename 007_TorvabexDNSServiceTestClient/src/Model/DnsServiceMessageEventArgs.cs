using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json.Linq;

namespace Torvabex.DNS.Service.TestClient.Model
{
    /// <summary>
    /// A message received from the DNS service, with its payload as JSON.
    /// </summary>
    public class DnsServiceMessageEventArgs : EventArgs
    {
        public DnsServiceMessageEventArgs(WSPayloadMessage<JToken> message)
        {
            Message = message;
        }

        public WSPayloadMessage<JToken> Message { get; }
    }
}

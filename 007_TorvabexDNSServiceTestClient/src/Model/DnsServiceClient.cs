using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Service.SDK;

namespace Torvabex.DNS.Service.TestClient.Model
{
    /// <summary>
    /// The SDK's DnsServiceClient with every received message raised as MessageReceived, its
    /// payload kept as JSON so any message type can be shown and edited.
    /// </summary>
    public class DnsServiceClient : DnsServiceClient<object>
    {
        public event EventHandler<DnsServiceMessageEventArgs> MessageReceived = (s, e) => { };

        public DnsServiceClient(IMessageLog log) : this(log, new MessageHandlerRegistrar())
        {
        }

        private DnsServiceClient(IMessageLog log, MessageHandlerRegistrar registrar) : base(null, log, registrar)
        {
            foreach (WSMessageType type in Enum.GetValues<WSMessageType>())
            {
                registrar.MessageSubscribe(type, OnMessage);
            }
        }

        private MessageCallbackResult OnMessage(WSMessage message, object caller)
        {
            MessageReceived(this, new DnsServiceMessageEventArgs(JsonConvert.DeserializeObject<WSPayloadMessage<JToken>>(message.ToJSON())));
            return WSMessageHandler.Continue();
        }
    }
}

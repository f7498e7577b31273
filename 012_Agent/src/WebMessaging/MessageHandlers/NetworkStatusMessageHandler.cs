/*
 * Replies to a web-socket request for the agent's current internet status with a payload message
 * carrying the network monitor's status object. The static constructor registers the handler type
 * with the App handler factory, and MessageSubscribe binds the single request type to
 * OnGetInternetStatus.
 */
using Agent.Messaging.MessageHandlers;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class NetworkStatusMessageHandler : ElsavexAgentMessageHandler
    {
        static NetworkStatusMessageHandler()
        {
            // A static constructor runs once, before the type is first used, so the factory
            // registration happens once per process.
            LanraVik.One.MessageLib.Messaging.WSMessageHandler<App>.AddFactory<NetworkStatusMessageHandler>();
        }

        protected override void MessageSubscribe(LanraVik.One.MessageLib.Messaging.IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(LanraVik.One.MessageLib.Messaging.WSMessageType.ELSAVEX_INTERNET_STATUS_GET, OnGetInternetStatus);
        }

        public LanraVik.One.MessageLib.Messaging.MessageCallbackResult OnGetInternetStatus(LanraVik.One.MessageLib.Messaging.WSMessage? message, object? context)
        {
            LanraVik.One.MessageLib.Messaging.WSMessage? res = null;

            try
            {
                LogMessageReceived(message);

                // When AppController or NetworkMonitor is null the chain yields a null payload
                // rather than throwing, and a status reply is still sent.
                res = new LanraVik.One.MessageLib.Messaging.WSPayloadMessage<Torvabex.Client.Common.Network.AgentNetworkStatus?>(LanraVik.One.MessageLib.Messaging.WSMessageType.ELSAVEX_INTERNET_STATUS, AppController?.NetworkMonitor?.AgentNetworkStatus);

            }
            catch (Exception ex)
            {
                // Any exception becomes an error response, so the caller always gets some message
                // back.
                res = GetExceptionErrorMessageResponse(message, ex);
            }

            return LanraVik.One.MessageLib.Messaging.WSMessageHandler.Continue(res);
        }
    }
}

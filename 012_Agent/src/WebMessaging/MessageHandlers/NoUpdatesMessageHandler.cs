/*
 * Lets a web-socket client set the agent's no-updates flag by copying the payload's NoUpdates
 * value into StateManager.NoUpdates. The handler registers itself through its static constructor
 * and subscribes to the set message; on success res stays null, so no reply is sent, and any
 * failure is returned as an error response.
 */
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;

namespace Agent.WebMessaging.MessageHandlers
{
    public class NoUpdatesMessageHandler : ElsavexAgentMessageHandler
    {
        static NoUpdatesMessageHandler()
        {
            LanraVik.One.MessageLib.Messaging.WSMessageHandler<App>.AddFactory<NoUpdatesMessageHandler>();
        }

        protected override void MessageSubscribe(LanraVik.One.MessageLib.Messaging.IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(LanraVik.One.MessageLib.Messaging.WSMessageType.ELSAVEX_SET_NO_UPDATES, OnSetNoUpdates);
        }

        public LanraVik.One.MessageLib.Messaging.MessageCallbackResult OnSetNoUpdates(LanraVik.One.MessageLib.Messaging.WSMessage? message, object? context)
        {
            LanraVik.One.MessageLib.Messaging.WSMessage? res = null;

            try
            {
                LogMessageReceived(message);

                NoUpdatesMessagePayload? payload = message!.GetPayload<NoUpdatesMessagePayload>();
                // A missing payload is thrown rather than answered with a no-payload response, so
                // the catch below turns it into a generic exception error response.
                if (payload is null)
                    throw new Exception($"{nameof(NoUpdatesMessageHandler)}::{nameof(OnSetNoUpdates)}() - payload is null");

                // Only the flag is stored here; nothing is echoed back to the sender.
                StateManager.NoUpdates = payload.NoUpdates;
            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message!, ex);
            }
            return LanraVik.One.MessageLib.Messaging.WSMessageHandler.Continue(res);
        }


    }
}

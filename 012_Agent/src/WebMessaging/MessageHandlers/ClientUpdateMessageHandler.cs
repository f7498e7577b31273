/*
 * Handles two agent commands that arrive as WSMessage requests: a client update check and a remote
 * uninstall. The static constructor registers this handler's factory with WSMessageHandler<App>.
 * MessageSubscribe then binds each message type to its callback. Each callback turns any exception
 * into an error response and passes whatever response it has to Continue.
 */
using Agent.ClientUpdate;
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using LanraVik.One.MessageLib.Messaging;
using System.Diagnostics;

namespace Agent.WebMessaging.MessageHandlers
{
    public class ClientUpdateMessageHandler : ElsavexAgentMessageHandler
    {
        /// <summary>
        /// A static constructor runs once, before the type is first used, so the factory is
        /// registered exactly once.
        /// </summary>
        static ClientUpdateMessageHandler()
        {
            // Add the factory to the MessageHandler
           WSMessageHandler<App>.AddFactory<ClientUpdateMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_CHECK_FOR_UPDATE, OnClientUpdate);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DO_REMOTE_UNINSTALL, OnDoRemoteUninstall);
        }

        private MessageCallbackResult OnDoRemoteUninstall(WSMessage message, object caller)
        {
            WSMessage? messageResponse = null;
            try
            {
                var uninstallCmdLine = message.GetPayload<string>();
                if (string.IsNullOrEmpty(uninstallCmdLine))
                {
                    // A null or empty payload falls back to the argument string " /S", leading
                    // space included.
                    uninstallCmdLine = " /S";
                }
                ProcessStartInfo processInfo = new ()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "uninstall.exe",
                    Arguments = uninstallCmdLine
                };

                // Process.Start returns false when no new process is started. That case is
                // rethrown so the catch reports it like any other launch failure. On success no
                // response is built, and Continue receives null.
                if (!new Process { StartInfo = processInfo }.Start())
                {
                    throw new Exception("Could not start uninstaller with the command line '" + uninstallCmdLine + "'");
                }
            }
            catch(Exception ex)
            {
                messageResponse = ReportExceptionAndGetResponse(message, ex);
            }
            return Continue(messageResponse);
        }

        public MessageCallbackResult OnClientUpdate(WSMessage message, object context)
        {
            WSMessage? messageResponse = null;
            try
            {
                LogMessageReceived("ClientUpdateMessageHandler", message);
                // A missing payload throws, so the request ends as an error response.
                var payload = message.GetPayload<ClientUpdateMessagePayload>() ?? throw new Exception("ClientUpdateMessageHandler::OnClientUpdate() - payload is null.");
                // UpdateData is read only after CheckForUpdate returns. If AppController or its
                // ClientUpdateManager is null, the check is skipped and the reply carries a null
                // payload.
                AppController?.ClientUpdateManager?.CheckForUpdate(payload.ForceUpdate);

                messageResponse = new WSPayloadMessage<ClientUpdateData>(
                    WSMessageType.ELSAVEX_CLIENT_UPDATE_DATA,
                    AppController?.ClientUpdateManager?.UpdateData
                );
            }
            catch (Exception ex)
            {
                messageResponse = GetExceptionErrorMessageResponse(message, ex);
            }
            return Continue(messageResponse);
        }
    }
}

/*
 * Serves user settings over the web-socket channel by reading the current settings, requesting a
 * refresh and applying an update. Reads are answered synchronously. Refresh and update requests
 * are first checked for a payload and then run on the thread pool without being awaited, so the
 * callback returns before the work finishes. Failures in that background work cannot reach the
 * callback's own catch block, so they are reported through Comm.SendToClients instead.
 */
using System;
using Agent.Messaging.MessageHandlers;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Client.Common;
using Elsavex.Front.SDK;
using System.Threading.Tasks;
using Agent.WebMessaging.Messages;
using Elsavex.Front.SDK.Model;
using static LanraVik.One.MessageLib.Messaging.WSMessageHandler;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class UserSettingsMessageHandler : ElsavexAgentMessageHandler
    {
        static UserSettingsMessageHandler()
        {
            WSMessageHandler<App>.AddFactory<UserSettingsMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_USER_SETTINGS_GET, OnGetUserSettings);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_USER_SETTINGS_REFRESH, OnRefreshUserSettings);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_USER_SETTINGS_UPDATE, OnUpdateUserSettings);
        }

        private MessageCallbackResult OnGetUserSettings(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(nameof(UserSettingsMessageHandler), message);

                // Because of the null-conditional chain, a missing manager or container yields a
                // response with a null payload rather than an exception.
                responseMessage = new WSPayloadMessage<UserSettings>(
                    WSMessageType.ELSAVEX_USER_SETTINGS,
                    AppController.UserSettingsManager?.UserSettingsContainer?.CurrentSettings);
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnRefreshUserSettings(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(nameof(UserSettingsMessageHandler), message);

                var payload = message.GetPayload<RefreshUserSettingsPayload>();

                // The refresh payload is only checked for presence; its content is not read
                // anywhere in this callback.
                if (payload == null)
                {
                    responseMessage = GetNoPayloadFoundMessageResponse(message, null);
                }
                else
                {
                    // The task is not awaited. On success responseMessage stays null, so this
                    // callback sends no direct reply to the request.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await AppController.UserSettingsManager.RefreshUserSettings();
                        }
                        catch (Exception ex)
                        {
                            // This runs after the callback has already returned, so the error goes
                            // out as a separate message built by ReportExceptionAndGetResponse.
                            Comm.SendToClients(ReportExceptionAndGetResponse(message, ex));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Only synchronous failures, such as reading the payload, land here; exceptions
                // thrown inside the task are handled by the inner catch.
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }

        private MessageCallbackResult OnUpdateUserSettings(WSMessage message, object context)
        {
            WSMessage responseMessage = null;

            try
            {
                LogMessageReceived(nameof(UserSettingsMessageHandler), message);

                // The settings object is read here on the caller's thread, and the background task
                // below captures the same instance.
                var payload = message.GetPayload<UserSettings>();

                if (payload == null)
                {
                    responseMessage = GetNoPayloadFoundMessageResponse(message, null);
                }
                else
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            await AppController.UserSettingsManager.UpdateUserSettings(payload);
                        }
                        catch (Exception ex)
                        {
                            Comm.SendToClients(ReportExceptionAndGetResponse(message, ex));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                responseMessage = GetExceptionErrorMessageResponse(message, ex);
            }

            return Continue(responseMessage);
        }
    }
}

/*
 * Serves license and user account requests from web-socket clients. The get requests reply at once
 * with the license manager's current license or user account. That value is null when there is no
 * license manager. A license check runs in the background: the handler returns without a reply
 * while a task checks the token and may then ask for the UI to be shown. The debug license set and
 * clear requests change the license manager, and build a response only for a missing payload or an
 * exception.
 */
#region

using Agent.Messaging.MessageHandlers;
using Agent.ServiceCommands.Commands;
using Agent.WebMessaging.Messages;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model.Licensing;

#endregion

namespace Agent.WebMessaging.MessageHandlers;

internal class LicenseMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// Runs once, before the class is first used, and passes this handler type to
    /// WSMessageHandler&lt;App&gt;.AddFactory.
    /// </summary>
    static LicenseMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<LicenseMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_GET, OnGetLicenseMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_CHECK, OnCheckLicenseMessage);

        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_DEBUG_SET, OnSetDebugLicenseMessage);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_DEBUG_CLEAR, OnClearDebugLicenseMessage);

        registrar.MessageSubscribe(WSMessageType.ELSAVEX_USERACCOUNT_GET, OnGetUserAccountMessage);
    }
    private MessageCallbackResult OnGetLicenseMessage(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(nameof(LicenseMessageHandler), message);

            response = new WSPayloadMessage<UserLicense>(WSMessageType.ELSAVEX_LICENSE,
                AppController.LicenseManager?.CurrentLicense);
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }
        return Continue(response);
    }
    private MessageCallbackResult OnGetUserAccountMessage(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(nameof(LicenseMessageHandler), message);

            response = new WSPayloadMessage<UserAccount>(WSMessageType.ELSAVEX_USERACCOUNT,
                AppController.LicenseManager?.CurrentUserAccount);
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }
        return Continue(response);
    }
    private MessageCallbackResult OnCheckLicenseMessage(WSMessage message, object context)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(nameof(LicenseMessageHandler), message);

            var payload = message.GetPayload<CheckLicenseMessagePayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // The task is started but not awaited, so response stays null and a valid check
                // gets no reply. The check's outcome reaches only the log or the UI command.
                Task.Run(async () =>
                {
                    try
                    {
                        // Parsing ignores letter case, so a name that differs from a member only
                        // in case still parses. A null name, or one matching no member, falls back
                        // to Browsers.Unknown instead of failing.
                        if (!Enum.TryParse(payload.PreferredBrowser, true, out Torvabex.Client.Common.DHQ.Browsers preferredBrowser))
                        {
                            preferredBrowser = Torvabex.Client.Common.DHQ.Browsers.Unknown;
                        }

                        // A failed check is only logged, and the UI is still shown afterwards when
                        // ShowUI is set.
                        try
                        {
                            await AppController.LicenseManager?.CheckLicense(payload.Token);
                        }
                        catch (Exception e)
                        {
                            LogException(nameof(LicenseMessageHandler), message, e);
                        }


                        if (payload.ShowUI)
                        {
                            // The command is fired only after the license check has finished or
                            // failed, and it is tagged "CheckLicense" with the parsed browser.
                            ServiceCommands.FireCommand(this, new ShowUICommand("CheckLicense", true, preferredBrowser));
                        }
                    }
                    catch (Exception e)
                    {
                        LogException(nameof(LicenseMessageHandler), message, e);
                    }
                });
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
    private MessageCallbackResult OnSetDebugLicenseMessage(WSMessage message, object arg2)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(nameof(LicenseMessageHandler), message);

            var payload = message.GetPayload<DebugLicense>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // On success, response stays null, so no acknowledgement message is built.
                AppController.LicenseManager.SetDebugLicense(payload);
            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
    private MessageCallbackResult OnClearDebugLicenseMessage(WSMessage message, object arg2)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(nameof(LicenseMessageHandler), message);
            // Takes no payload. As with the set request, success builds no response.
            AppController.LicenseManager.ClearDebugLicense();
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
}

/*
 * Sends both license-updated and license-cleared messages to one callback, which reads a
 * UserLicense payload and tells the UX controller whether the license is valid. A missing payload
 * counts as unlicensed. Exceptions are logged, and processing continues.
 */
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model.Licensing;
using Elsavex.UserAgent.Messaging.Messages;
using Elsavex.UserAgent.WebMessaging.BaseClass;

namespace Elsavex.UserAgent.Messaging;

internal class LicenseMessageHandler : UserAgentMessageHandler
{
    static LicenseMessageHandler()
    {
        // Registers this handler type with the App handler factory once, before the type is first
        // used.
        WSMessageHandler<App>.AddFactory<LicenseMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_UPDATED, OnLicenseUpdatedMessage);
        // Cleared shares the updated callback, so the result depends only on the payload: a null
        // payload or IsValid false reports unlicensed.
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_LICENSE_CLEARED, OnLicenseUpdatedMessage);
    }

    private MessageCallbackResult OnLicenseUpdatedMessage(WSMessage message, object context)
    {

        WSMessage callbackResult = null!;

        try
        {
            LogMessageReceived(message);

            UserLicense payload = message.GetPayload<UserLicense>();

            if (payload == null)
            {
                UxController?.LicenseValidation(false);
                return WSMessageHandler.Continue();
            }

            if (payload.IsValid)
                UxController?.LicenseValidation(true);
            else
                UxController?.LicenseValidation(false);
        }
        catch (Exception ex)
        {
            LogError($"Exception caught processing {message.MessageType}. ", ex);
        }

        return WSMessageHandler.Continue(callbackResult);
    }
}

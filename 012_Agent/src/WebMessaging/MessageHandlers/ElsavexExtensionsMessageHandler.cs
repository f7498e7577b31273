/*
 * Answers two web-socket requests about the browser extensions: a status query, and a command that
 * installs or uninstalls them. On success, both paths reply with the same
 * ELSAVEX_EXTENSIONS_INSTALL_STATUS message, built from the extension manager's current install
 * info. The caller therefore sees the state after its own request. Any exception becomes an error
 * response instead.
 */
#region

using Agent.ElsavexExtensions;
using Agent.Messaging.MessageHandlers;
using Agent.WebMessaging.Messages;
using LanraVik.One.MessageLib.Messaging;

#endregion

namespace Agent.WebMessaging.MessageHandlers;

internal class ElsavexExtensionsMessageHandler : ElsavexAgentMessageHandler
{
    /// <summary>
    /// Runs once, before the class is first used, and passes this handler type to
    /// WSMessageHandler&lt;App&gt;.AddFactory.
    /// </summary>
    static ElsavexExtensionsMessageHandler()
    {
        WSMessageHandler<App>.AddFactory<ElsavexExtensionsMessageHandler>();
    }

    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXTENSIONS_INSTALL_STATUS_GET, OnGetExtensionInstallStatus);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXTENSIONS_INSTALL, OnInstallElsavexExtensions);
    }

    private MessageCallbackResult OnGetExtensionInstallStatus(WSMessage message, object arg2)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            response = new WSPayloadMessage<ElsavexExtensionInstallInfo>(
                WSMessageType.ELSAVEX_EXTENSIONS_INSTALL_STATUS,
                AppController.ElsavexExtensionManager.GetElsavexExtensionInstallInfo());
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }


    private MessageCallbackResult OnInstallElsavexExtensions(WSMessage message, object arg2)
    {
        WSMessage response = null;
        try
        {
            LogMessageReceived(message);

            // A missing payload gets a no-payload error reply, and neither install nor uninstall
            // runs.
            var payload = message.GetPayload<ElsavexExtensionsInstallPayload>();
            if (payload == null)
            {
                response = GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                if (payload.Uninstall)
                {
                    AppController.ElsavexExtensionManager.UninstallBrowserExtensions();
                }
                else
                {
                    AppController.ElsavexExtensionManager.InstallBrowserExtensions();
                }

                // Install info is read only after the install or uninstall call returns, so the
                // reply shows the new state. If that call throws, the catch below replaces this
                // reply.
                response = new WSPayloadMessage<ElsavexExtensionInstallInfo>(
                    WSMessageType.ELSAVEX_EXTENSIONS_INSTALL_STATUS,
                    AppController.ElsavexExtensionManager.GetElsavexExtensionInstallInfo());

            }
        }
        catch (Exception e)
        {
            response = GetExceptionErrorMessageResponse(message, e);
        }

        return Continue(response);
    }
}

/*
 * Handles web-socket requests that open something outside the agent or report UI state. It opens
 * the recycle bin and a browser through the user agent proxy, shows the UI through a service
 * command, shows diagnostics as indented JSON, and passes splash-screen shown and closed
 * notifications on as app events. No handler sends a reply on success; each returns an error
 * response when a payload is missing or an exception occurs on the message thread. The recycle-bin
 * and diagnostics work runs on the thread pool, so failures there are only logged.
 */
using Agent.Messaging.MessageHandlers;
using Agent.ServiceCommands.Commands;
using Agent.Services;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Extensions;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Client.Common.Diagnostics;
using Newtonsoft.Json;
using Agent.AppEvents;

namespace Agent.WebMessaging.MessageHandlers
{
    public class ShowExternalMessageHandler : ElsavexAgentMessageHandler
    {
        static ShowExternalMessageHandler()
        {
            // Registers the handler type with the App factory once, when the static constructor
            // runs.
            WSMessageHandler<App>.AddFactory<ShowExternalMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_REQUEST_BROWSER, OnRequestBrowserMessage);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_AGENT_SHOWUI, OnShowUI);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_OPEN_RECYCLE_BIN, OnOpenRecycleBin);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_DIAGNOSTICS_SHOW, OnShowDiagnostics);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SPLASH_SHOWN, OnSplashShown);
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_SPLASH_CLOSED, OnSplashClosed);
        }

        private MessageCallbackResult OnOpenRecycleBin(WSMessage message, object? arg2)
        {
            WSMessage? response = null;
            try
            {
                LogMessageReceived(message);

                // The send to the user agent runs on the thread pool, so the handler returns
                // before the recycle bin is opened.
                Task.Run(async () =>
                {
                    try
                    {
                        // If UserAgentProxy is null the conditional chain yields null, and
                        // awaiting it throws a NullReferenceException that the catch below logs.
                        await UserAgentProxy?.SendMessageAsync(new WSMessage(WSMessageType.USER_AGENT_OPEN_RECYCLE_BIN), true)!;
                    }
                    catch (Exception ex)
                    {
                        LogException(message, ex);
                    }
                });

            }
            catch (Exception ex)
            {
                response = GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(response);
        }

        private MessageCallbackResult OnRequestBrowserMessage(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                LogMessageReceived(message);

                var payload = message.GetPayload<BrowserMessagePayload>();

                if (payload is null)
                {
                    res = GetNoPayloadFoundMessageResponse(message);
                    // Returns early from inside the try with the no-payload response, so no
                    // browser is requested.
                    return WSMessageHandler.Continue(res);
                }

                // Parsing ignores case, and a null or unmatched name such as "xyz" falls back to
                // Browsers.None; a numeric string parses to that integer value even if no member
                // is defined for it.
                if (!Enum.TryParse(payload.PreferredBrowser, true, out Browsers preferredBrowser))
                    preferredBrowser = Browsers.None;

                // The null-forgiving operators only silence compiler warnings, so null fields can
                // still reach ShowBrowser; the message type is passed as text, and the whole call
                // is skipped when UserAgentProxy is null.
                UserAgentProxy?.ShowBrowser(payload.Url!,
                    payload.NamedLocation!,
                    $"{message.MessageType}",
                    payload.AddCommonQueryStringArgs!,
                    payload.QueryArgs,
                    preferredBrowser);

            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message, ex);

            }
            return WSMessageHandler.Continue(res);

        }

        private MessageCallbackResult OnShowUI(WSMessage message, object? context)
        {
            WSMessage? res = null;

            try
            {
                LogMessageReceived(message);
                var payload = message.GetPayload<ShowUIMessagePayload>();
                if (payload is null)
                {
                    res = GetNoPayloadFoundMessageResponse(message);
                    return WSMessageHandler.Continue(res);
                }
                // The payload is wrapped in a ShowUICommand and fired with this handler as sender;
                // nothing happens when ServiceCommands is null.
                ServiceCommands?.FireCommand(this, new ShowUICommand(payload));
            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnShowDiagnostics(WSMessage message, object? context)
        {
            WSMessage? res = null;
            try
            {
                LogMessageReceived(message);

                // Diagnostics are gathered and shown off the message thread, so a slow
                // ElsavexDiag.Get does not hold up message handling.
                Task.Run(() =>
                {
                    try
                    {
                        // The diagnostics object is serialized as indented JSON and the text is
                        // handed to ShowExternal.
                        JsonConvert.SerializeObject(ElsavexDiag.Get(), Formatting.Indented).ShowExternal();
                    }
                    catch (Exception ex)
                    {
                        LogException(message, ex);
                    }
                });
            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnSplashShown(WSMessage message, object? context)
        {
            WSMessage? res = null;

            try
            {
                LogMessageReceived(message);
                UserWindowSettings? state = message.GetPayload<UserWindowSettings>();

                if (state is null)
                {
                    res = GetNoPayloadFoundMessageResponse(message);
                    return WSMessageHandler.Continue(res);
                }

                // The window settings from the payload travel with the SplashShown event;
                // AppController is dereferenced directly, so a null controller ends in an error
                // response.
                AppController.AppEvents.FireEvent(this, AppEventType.SplashShown, state);
            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }

        private MessageCallbackResult OnSplashClosed(WSMessage message, object? context)
        {
            WSMessage? res = null;

            try
            {
                LogMessageReceived(message);
                UserWindowSettings? payload = message.GetPayload<UserWindowSettings>();
                if (payload is null)
                {
                    res = GetNoPayloadFoundMessageResponse(message);
                    return WSMessageHandler.Continue(res);
                }

                // Mirrors OnSplashShown, firing SplashClosed with the received window settings as
                // its argument.
                AppController.AppEvents.FireEvent(this, AppEventType.SplashClosed, payload);
            }
            catch (Exception ex)
            {
                res = GetExceptionErrorMessageResponse(message, ex);
            }
            return WSMessageHandler.Continue(res);
        }
    }
}

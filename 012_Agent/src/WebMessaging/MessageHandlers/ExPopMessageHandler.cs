/*
 * Handles the lifecycle of the ExPop popup: it shows the popup when asked, reports button presses,
 * closes and timeouts as app events, and acts on some button presses. A show request fires a
 * ShowExPopUpCommand and then raises ExPopShown. A button press raises ExPopButtonAction and then,
 * when the button carries context data, dispatches on the button ID. One button kind opens a
 * browser at a resolved location. The other feeds the context data back into the agent's own JSON
 * message processing on a background task. Most failures are turned into responses by
 * ReportExceptionAndGetResponse; the background message processing only logs its errors.
 */
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.ServiceCommands.Commands;
using Agent.WebMessaging.Messages;
using Agent.WebMessaging.Messages.MessagePayloads;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Cloud;
using Agent.Messaging.MessageHandlers;
using LanraVik.One.MessageLib.Messaging;
using System.Text.Json;
using Torvabex.Client.DB;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class ExPopMessageHandler : ElsavexAgentMessageHandler
    {
        static ExPopMessageHandler()
        {
            AddFactory<ExPopMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXPOPUP_SHOW, OnShowExPopUp);

            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXPOPUP_BUTTON_PRESSED, OnExPopUpButtonEvent);

            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXPOPUP_CLOSED, OnExPopUpClosedEvent);

            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXPOPUP_TIMEOUT, OnExPopUpTimeoutEvent);
        }

        #region ExPopUp callback handlers
        MessageCallbackResult OnShowExPopUp(WSMessage message, object? arg)
        {
            Logger.LogInfo(this, "PopUpMessageHandler - ELSAVEX_EXPOPUP_SHOW received");

            WSMessage? response = null;

            try
            {
                // A null payload here is reported through ReportExceptionAndGetResponse with a
                // synthesized exception, while the other callbacks in this class use the
                // no-payload response.
                ExPopShowPayload payload = message.GetPayload<ExPopShowPayload>();

                if (payload is not null)
                {
                    // The show command is fired first, and ExPopShown is raised afterwards with
                    // the same payload.
                    ServiceCommands.FireCommand(this, new ShowExPopUpCommand(payload));

                    AppController.AppEvents.FireEvent(this, AppEventType.ExPopShown, payload);
                }
                else
                {
                    response = ReportExceptionAndGetResponse(message, new Exception($"PopUpMessageHandler::{nameof(OnShowExPopUp)}() - payload is null."));
                }
            }
            catch (Exception e)
            {
                response = ReportExceptionAndGetResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }

        MessageCallbackResult OnExPopUpButtonEvent(WSMessage message, object? context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(message);

                ExPopUpButtonActionEventData payload = message.GetPayload<ExPopUpButtonActionEventData>();
                if (payload == null)
                {
                    response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // ExPopButtonAction is raised for every press that has a payload, before any
                    // context dispatch and whether or not context data is present.
                    AppController.AppEvents.FireEvent(this, AppEventType.ExPopButtonAction, payload);

                    // Dispatch happens only when ContextData is non-empty. The button ID is
                    // compared in lower case, so "OpenNamedLocation" and "OPENNAMEDLOCATION" both
                    // reach OnOpenNamedLocation. An unrecognized ID is only logged and produces no
                    // error response.
                    if (!string.IsNullOrEmpty(payload.ContextData))
                    {
                        if (payload.ButtonId.ToLower() == "opennamedlocation")
                        {
                            OnOpenNamedLocation(payload);
                        }
                        else if(payload.ButtonId.ToLower() == "wsmessage")
                        {
                            OnWSMessageContext(payload);
                        }
                        else
                        {
                            Logger.LogError(this, $"ExPopMessageHandler - The ButtonId '{payload.ButtonId}' is not recognized.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This also catches exceptions from OnOpenNamedLocation, such as failed
                // deserialization, because that method runs synchronously; errors from
                // OnWSMessageContext run on another task and never reach here.
                response = ReportExceptionAndGetResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }

        void OnWSMessageContext(ExPopUpButtonActionEventData payload)
        {
            // fire and forget
            _= Task.Run(() =>
            {
                try
                {
                    // ContextData is treated as a complete JSON websocket message and passed back
                    // through Comm's message processing, so a button can trigger any message type
                    // the agent handles.
                    var responses = Comm.ProcessJsonMessage(payload.ContextData);

                    // The r?. check tolerates null entries in the responses; one log line is
                    // written if any response is a WEB_SOCKET_ERROR, however many there are.
                    if(responses.Any(r => r?.MessageType == WSMessageType.WEB_SOCKET_ERROR))
                    {
                        Logger.LogError(this, $"{nameof(ExPopMessageHandler)}::{nameof(OnWSMessageContext)} - Processing the WS message context resulted in some errors. Context: {payload.ContextData}");
                    }
                }
                catch (Exception e)
                {
                    LogException($"{nameof(ExPopMessageHandler)}::{nameof(OnWSMessageContext)}()", e);
                }
            });
        }

        void OnOpenNamedLocation(ExPopUpButtonActionEventData payload)
        {
            // ContextData is parsed with System.Text.Json into ExPopNamedLocationParams; the
            // exception thrown on a null result propagates to OnExPopUpButtonEvent's catch block.
            var locationParams = JsonSerializer.Deserialize<ExPopNamedLocationParams>(payload.ContextData);

            if(locationParams == null)
            {
                throw new ArgumentNullException($"ExPopButtonEventHandler - Location params could not be deserialized.");
            }

            if (!string.IsNullOrEmpty(locationParams.UrlRoute))
            {
                // The named location is resolved to its base through KnownEntitiesManager, and
                // slashes are trimmed on both sides so exactly one joins the parts: "base/" with
                // "/help" becomes "base/help".
                string namedLocation = AppController.KnownEntitiesManager.GetKnownEntity(locationParams.NamedLocation);
                namedLocation = namedLocation.TrimEnd('/');
                var urlRoute = locationParams.UrlRoute.TrimStart('/');
                var route = $"{namedLocation}/{urlRoute}";
                // addCommonQueryStrings is always true and both branches use the same launch
                // reason, so only the url or named location differs.
                UserAgentProxy?.ShowBrowser(url: route, namedLocation: null, launchReason: "ExPop Request", addCommonQueryStrings: true, locationParams?.NamedLocationParams, GetBrowserFromString(locationParams.PreferredBrowser));
                
                Logger.LogAllGood(this, $"ExPopButtonEventHandler - ShowBrowser called with url '{route}'");
            }
            else
            {
                // Without a UrlRoute, the unresolved NamedLocation is passed to ShowBrowser with a
                // null url, leaving the resolution to ShowBrowser.
                UserAgentProxy?.ShowBrowser(url: null, namedLocation: locationParams.NamedLocation, launchReason: "ExPop Request", addCommonQueryStrings: true, locationParams?.NamedLocationParams, GetBrowserFromString(locationParams.PreferredBrowser));
                Logger.LogAllGood(this, $"ExPopButtonEventHandler - ShowBrowser called with NamedLocation '{locationParams.NamedLocation}'");
            }
        }

        MessageCallbackResult OnExPopUpTimeoutEvent(WSMessage message, object? context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(message);

                // Timeout messages are read with the same ExPopShowPayload shape used for show
                // requests and are passed on unchanged as ExPopTimedOut.
                ExPopShowPayload payload = message.GetPayload<ExPopShowPayload>();
                if (payload == null)
                {
                    response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    AppController.AppEvents.FireEvent(this, AppEventType.ExPopTimedOut, payload);
                }
            }
            catch (Exception e)
            {
                response = ReportExceptionAndGetResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }

        MessageCallbackResult OnExPopUpClosedEvent(WSMessage message, object? context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(message);

                // Close messages use the same payload shape and raise ExPopClosed.
                ExPopShowPayload payload = message.GetPayload<ExPopShowPayload>();
                if (payload == null)
                {
                    response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    AppController.AppEvents.FireEvent(this, AppEventType.ExPopClosed, payload);
                }
            }
            catch (Exception e)
            {
                response = ReportExceptionAndGetResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }

        #endregion ExPopUp callback handlers

        /// <summary>
        /// Matching uses lower-case substrings, and "edge" is tested before "chrome". So
        /// "MicrosoftEdge" gives EDGE_CHROMIUM, "Google Chrome" gives CHROME, and a string
        /// containing both words gives EDGE_CHROMIUM. Null or anything else gives UNKNOWN.
        /// </summary>
        Browsers GetBrowserFromString(string preferredBrowser)
        {
            preferredBrowser = preferredBrowser?.ToLower();
            if (preferredBrowser?.Contains("edge") == true )
            {
                return Browsers.EDGE_CHROMIUM;
            }

            if (preferredBrowser?.Contains("chrome") == true)
            {
                return Browsers.CHROME;
            }

            return Browsers.UNKNOWN;
        }
    }
}

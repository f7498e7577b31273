/*
 * Answers websocket requests about deceptor browser extensions: it returns the current extension
 * list, starts a background refresh, adds a local extension ID (optionally followed by a global
 * deceptor scan), and clears the local entries. Every callback logs the message and then works
 * through DeceptorDetector.DeceptorExtensions. Any exception thrown in a callback becomes an error
 * response. On success only the get request builds a reply; the other callbacks leave the response
 * null. Each callback hands its result to WSMessageHandler.Continue.
 */
using Agent.ServiceCommands.Commands;
using Agent.WebMessaging.Messages;
using Torvabex.Client.Cloud;
using Agent.Messaging.MessageHandlers;
using LanraVik.One.MessageLib.Messaging;
using Torvabex.Client.DB;
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Torvabex.Client.Scans.BrowserExtensions;

namespace Agent.WebMessaging.MessageHandlers;

internal class DeceptorExtensionsMessageHandler : ElsavexAgentMessageHandler
{
    static DeceptorExtensionsMessageHandler()
    {
        AddFactory<DeceptorExtensionsMessageHandler>();
    }
    protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
    {
        // Each of the four message types is bound to its own callback on this instance.
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_GET, OnGetDeceptorExtensions);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_UPDATE, OnUpdateDeceptorExtensions);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_LOCAL_ADD, OnAddLocalDeceptorExtension);
        registrar.MessageSubscribe(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_LOCAL_CLEAR, OnClearLocalDeceptorExtensions);

    }
    MessageCallbackResult OnGetDeceptorExtensions(WSMessage message, object? context)
    {
        WSMessage? response = null;
        
        try
        {
            LogMessageReceived("DeceptorDetectorMessageHandler", message);
            // Because of the null-conditional, a null DeceptorDetector gives a null list as the
            // payload rather than an exception; otherwise the list is sent under the
            // ELSAVEX_DECEPTOR_EXTENSIONS type.
            response = new WSPayloadMessage<List<DeceptorExtensionScanItem>>(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS, DeceptorDetector?.DeceptorExtensions.BrowserExtensions);
        }
        catch (Exception e)
        {
            response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
        }

        return WSMessageHandler.Continue(response);
    }

    MessageCallbackResult OnUpdateDeceptorExtensions(WSMessage message, object? context)
    {
        WSMessage? response = null;

        try
        {
            LogMessageReceived("DeceptorDetectorMessageHandler", message);

            // Fire and forget update
            _= Task.Run(async () =>
            {
                try
                {
                    // This runs on a thread-pool task, so the handler returns before the update
                    // finishes and the sender never receives the update's outcome.
                    await DeceptorDetector?.DeceptorExtensions.UpdateDeceptorExtensions();
                }
                catch (Exception e)
                {
                    // Failures inside the task cannot reach the handler's catch block, so they are
                    // only logged here.
                    Logger.LogError(this, "DeceptorDetectorMessageHandler - Exception caught updating deceptor extensions.", e);
                }
            });
        }
        catch (Exception e)
        {
            // Only exceptions raised while the task is being scheduled land here, not exceptions
            // from the update itself.
            response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
        }
                
        return WSMessageHandler.Continue(response);
    }

    MessageCallbackResult OnAddLocalDeceptorExtension(WSMessage message, object? context)
    {
        WSMessage? response = null;

        try
        {
            LogMessageReceived("DeceptorDetectorMessageHandler", message);
            AddLocalDeceptorExtensionMessagePayload payload = message.GetPayload<AddLocalDeceptorExtensionMessagePayload>();
            if (payload == null)
            {
                response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
            }
            else
            {
                // The ID is added before any scan starts, so a scan requested in the same message
                // begins after the addition.
                DeceptorDetector.DeceptorExtensions.AddLocalDeceptorExtension(payload.ExtensionID);
                if(payload.StartDeceptorScan)
                {
                    DeceptorDetector.StartGlobalDeceptorScan();
                }
            }
        }
        catch (Exception e)
        {
            response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
        }

        return WSMessageHandler.Continue(response);
    }

    MessageCallbackResult OnClearLocalDeceptorExtensions(WSMessage message, object? arg2)
    {
        WSMessage? response = null;
        try
        {
            LogMessageReceived("DeceptorDetectorMessageHandler", message);
            // On success no reply message is built; only an exception sets the response.
            DeceptorDetector.DeceptorExtensions.ClearLocalDeceptorExtensions();
        }
        catch (Exception e)
        {
            response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
        }
        return WSMessageHandler.Continue(response);
    }
}

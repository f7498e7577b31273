/*
 * Records a browser extension's announce and farewell messages in the agent's registry state.
 * HELLO marks the Chrome or Edge extension entry as installed, and GOODBYE marks it as not
 * installed. Both messages also copy the extension's instance ID, profile path, ID and version
 * into that entry.
 */
using Agent.State.Registry;
using Agent.WebMessaging.Messages;
using Agent.Messaging.MessageHandlers;
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;
using System;


namespace Agent.WebMessaging.MessageHandlers
{
    internal class ExtensionHelloMessageHandler : ElsavexAgentMessageHandler
    {
        static ExtensionHelloMessageHandler()
        {
            AddFactory<ExtensionHelloMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXTENSION_HELLO, OnExtensionHelloMessage);
            // GOODBYE is routed to the same callback; the message type alone decides whether the
            // entry is recorded as installed.
            registrar.MessageSubscribe(WSMessageType.ELSAVEX_EXTENSION_GOODBYE, OnExtensionHelloMessage);
        }

        MessageCallbackResult OnExtensionHelloMessage(WSMessage message, object? caller)
        {
            WSMessage? response = null;
            try
            {
                LogMessageReceived(message);

                var payload = message.GetPayload<ExtensionHelloPayload>();

                if (payload == null)
                {
                    response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // The whole payload is logged as indented JSON through Newtonsoft before the
                    // state is written.
                    Logger.LogInfo(this, $"{message.MessageType} payload: {JsonConvert.SerializeObject(payload, Formatting.Indented)}");
                    SetExtensionReg(message.MessageType == WSMessageType.ELSAVEX_EXTENSION_HELLO, payload);
                }
            }
            catch (Exception e)
            {
                response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }

        void SetExtensionReg(bool isInstalled, ExtensionHelloPayload payload)
        {
            // BrowserType is compared in lower case, so "GoogleChrome" and "Chrome" both update
            // the Chrome entry. Any type other than chrome, googlechrome or edge is ignored
            // silently, and no state is written.
            var bt = payload.BrowserType.ToLower();
            if (bt == "chrome" || bt == "googlechrome")
            {
                ElsavexAgentRegState.ChromeExtension.IsInstalled = isInstalled;
                ElsavexAgentRegState.ChromeExtension.InstanceID = payload.ExtensionInstanceID;
                ElsavexAgentRegState.ChromeExtension.BrowserProfilePath = payload.BrowserProfilePath;
                ElsavexAgentRegState.ChromeExtension.ExtensionID = payload.ExtensionID;
                // BrowserName is stored as a fixed lower-case string, whatever variant of the
                // browser type was received.
                ElsavexAgentRegState.ChromeExtension.BrowserName = "chrome";
                ElsavexAgentRegState.ChromeExtension.Version = payload.Version;
            }
            else if (bt == "edge")
            {
                ElsavexAgentRegState.EdgeExtension.IsInstalled = isInstalled;
                ElsavexAgentRegState.EdgeExtension.InstanceID = payload.ExtensionInstanceID;
                ElsavexAgentRegState.EdgeExtension.BrowserProfilePath = payload.BrowserProfilePath;
                ElsavexAgentRegState.EdgeExtension.ExtensionID = payload.ExtensionID;
                ElsavexAgentRegState.EdgeExtension.BrowserName = "edge";
                ElsavexAgentRegState.EdgeExtension.Version = payload.Version;
            }
        }
    }
}

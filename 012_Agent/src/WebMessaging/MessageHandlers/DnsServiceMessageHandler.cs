/*
 * Forwards a DNS service state message received over the websocket to the app's event bus as a
 * DnsServiceStateChanged event.
 */
using Agent.AppEvents;
using Agent.Messaging.MessageHandlers;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.MessageLib.Messaging;
using System;

namespace Agent.WebMessaging.MessageHandlers
{
    internal class DnsServiceMessageHandler : ElsavexAgentMessageHandler
    {
        static DnsServiceMessageHandler()
        {
            AddFactory<DnsServiceMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_STATE, OnDnsServiceStateGet);
        }
        MessageCallbackResult OnDnsServiceStateGet(WSMessage message, object? context)
        {
            WSMessage? response = null;

            try
            {
                LogMessageReceived(message);

                // The payload is read as DnsServiceState; a missing payload gets the standard
                // no-payload response instead of raising an event.
                DnsServiceState payload = message.GetPayload<DnsServiceState>();
                if (payload == null)
                {
                    response = WSMessageHandler.GetNoPayloadFoundMessageResponse(message);
                }
                else
                {
                    // The null-conditionals mean the event is skipped without error when
                    // AppController or its AppEvents is null; no reply is built on success.
                    AppController?.AppEvents?.FireEvent(this, AppEventType.DnsServiceStateChanged, payload);
                }
            }
            catch (Exception e)
            {
                response = WSMessageHandler.GetExceptionErrorMessageResponse(message, e);
            }

            return WSMessageHandler.Continue(response);
        }
    }
}

/*
 * Receives whitelist and URL-gate messages and passes each one to MessageEnvironment.DNS.Blocks.
 * Add and remove share one callback that branches on the message type, while clear, set and get
 * each have their own callback. A missing payload gives a no-payload response, and any exception
 * gives an error response. On success, every callback except get returns Continue with a null
 * response. When Blocks is null, the null-conditional calls skip the action without reporting
 * anything.
 */
using Torvabex.DNS.Service.SDK.Messages;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using System;
using System.Collections.Generic;

namespace Torvabex.DNS.Service.MessageHandlers
{
    internal class WhiteListMessageHandlers : DnsServiceMessageHandler
    {
        static WhiteListMessageHandlers()
        {
            AddFactory<WhiteListMessageHandlers>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            // Add and remove share one callback, which tells them apart by MessageType.
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN, OnAddRemoveDomainWhiteList);
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN, OnAddRemoveDomainWhiteList);
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_WHITELIST_CLEAR_DOMAINS, OnClearDomainWhiteList);
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_URLGATE_SET_ALLOWED, OnSetUrlGate);
            registrar.MessageSubscribe(WSMessageType.DNSSERVICE_URLGATE_GET, OnGetUrlGate);

           
        }

        private MessageCallbackResult OnAddRemoveDomainWhiteList(WSMessage message, object context)
        {
            WSMessage responseMessage = null;
            try
            {
                // A payload that does not parse into DomainWhiteListMessagePayload returns the
                // no-payload response before anything is logged.
                var payload = message.GetPayload<DomainWhiteListMessagePayload>();
                if (payload == null)
                {
                    responseMessage = GetNoPayloadFoundMessageResponse(message);
                    return Continue(responseMessage);
                }
                Logger.LogInfo(this, $"{message.MessageType} message received.");
                if (message.MessageType == WSMessageType.DNSSERVICE_WHITELIST_ADD_DOMAIN)
                {
                    // Passes true for the add message and false for the remove message.
                    MessageEnvironment.DNS.Blocks?.UpdateDomainWhiteList(payload.DomainName, true);
                }
                else if (message.MessageType == WSMessageType.DNSSERVICE_WHITELIST_REMOVE_DOMAIN)
                {
                    MessageEnvironment.DNS.Blocks?.UpdateDomainWhiteList(payload.DomainName, false);
                }
            }
            catch (Exception e)
            {

                responseMessage = GetExceptionErrorMessageResponse(message, e);
            }

            // On success responseMessage is still null, so the caller gets no reply payload.
            return Continue(responseMessage);
        }
        private MessageCallbackResult OnClearDomainWhiteList(WSMessage message, object arg2)
        {
            WSMessage responseMessage = null;
            try
            {
                Logger.LogInfo(this, $"{message.MessageType} message received.");
                // Takes no payload, so this callback has no no-payload path.
                MessageEnvironment.DNS.Blocks?.ClearDomainWhiteList();
            }
            catch (Exception e)
            {

                responseMessage = GetExceptionErrorMessageResponse(message, e);
            }

            return Continue(responseMessage);
        }
        private MessageCallbackResult OnSetUrlGate(WSMessage message, object arg2)
        {
            WSMessage responseMessage = null;
            try
            {
                Logger.LogInfo(this, $"{message.MessageType} message received.");
                // The URL-gate payload is a plain list of strings and is passed through without
                // any checks.
                var payload = message.GetPayload<List<string>>();
                if (payload == null)
                {
                    responseMessage = GetNoPayloadFoundMessageResponse(message);
                    return Continue(responseMessage);
                }
                MessageEnvironment.DNS.Blocks?.SetOpenUrlGate(payload);
            }
            catch (Exception e)
            {

                responseMessage = GetExceptionErrorMessageResponse(message, e);
            }

            return Continue(responseMessage);
        }
        private MessageCallbackResult OnGetUrlGate(WSMessage message, object arg2)
        {
            WSMessage responseMessage = null;
            try
            {
                Logger.LogInfo(this, $"{message.MessageType} message received.");
                // If Blocks is null, UrlGateMessage is built with a null value instead of failing.
                responseMessage = new UrlGateMessage(MessageEnvironment.DNS.Blocks?.UrlGateInfo);
            }
            catch (Exception e)
            {

                responseMessage = GetExceptionErrorMessageResponse(message, e);
            }

            return Continue(responseMessage);
        }
    }

}

/*
 * Answers a GET_MESSAGE_TYPES request with a catalogue of every WSMessageType value, sorted by
 * name. Each entry carries the value, its name, a JSON payload template and whether a handler is
 * registered for it. The static constructor registers a factory for this handler, and
 * MessageSubscribe binds the callback. Any exception is turned into an error response.
 */
using Torvabex.Client.Common.Extensions;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvabex.DNS.Service.MessageHandlers
{
    internal class MessageTypesMessageHandler : DnsServiceMessageHandler
    {
        static MessageTypesMessageHandler()
        {
            AddFactory<MessageTypesMessageHandler>();
        }

        protected override void MessageSubscribe(IMessageHandlerRegistrar registrar)
        {
            registrar.MessageSubscribe(WSMessageType.GET_MESSAGE_TYPES, OnGetMessageTypes);
        }

        private MessageCallbackResult OnGetMessageTypes(WSMessage message, object caller)
        {
            WSMessage responseMessage = null;
            try
            {
                List<WsMessageInfo> payload = new List<WsMessageInfo>();
                // MapEnumValues yields name/value pairs that are cast back to WSMessageType for
                // each lookup below.
                List<KeyValuePair<string, int>> messageTypes = typeof(WSMessageType)
                    .MapEnumValues()
                    .ToList();
                // The comparison ignores case, so names that differ only in case sort next to each
                // other.
                messageTypes.Sort((a, b) => String.Compare(a.Key, b.Key, true));
                messageTypes.ForEach(pair =>
                {
                    payload.Add(new WsMessageInfo()
                    {
                        MessageType = (WSMessageType)pair.Value,
                        MessageTypeName = pair.Key,
                        PayloadTemplate = MeltaTiaMessageLib.GetWSPayloadMessageJsonTemplate((WSMessageType)pair.Value),
                        HasRegisteredHandlers = MessageEnvironment.HasRegisteredMessageHandler((WSMessageType)pair.Value)
                    });


                });

                responseMessage = new Torvabex.DNS.Service.SDK.Messages.GetMessageTypesResponse(payload);
            }
            catch (Exception e)
            {

                responseMessage = GetExceptionErrorMessageResponse(message, e);
            }

            // Either the catalogue or the error message is returned through Continue.
            return Continue(responseMessage);
        }
    }
}

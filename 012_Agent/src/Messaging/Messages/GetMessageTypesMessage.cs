/*
 * Request and response for the list of message types: the request has no payload, and the response
 * carries a list of WsMessageInfo. Each static constructor registers a FromJSON factory under its
 * message type in WSJSONMessageFactory. Static constructors run only on a class's first use, so a
 * type that has not been touched yet is not registered.
 */
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;
using System.Collections.Generic;

namespace Agent.Messaging.Messages
{
    public class GetMessageTypesMessage : WSMessage
    {
        static GetMessageTypesMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GET_MESSAGE_TYPES, FromJSON<GetMessageTypesMessage>);
        }

        public GetMessageTypesMessage() : base(WSMessageType.GET_MESSAGE_TYPES)
        {
        }

    }

    public class GetMessageTypesResponse : WSPayloadMessage<List<WsMessageInfo>>
    {
        static GetMessageTypesResponse()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GET_MESSAGE_TYPES_RESPONSE, FromJSON<GetMessageTypesResponse>);
        }

        public GetMessageTypesResponse() : base(WSMessageType.GET_MESSAGE_TYPES_RESPONSE)
        {
        }

        public GetMessageTypesResponse(List<WsMessageInfo> payload) : base(WSMessageType.GET_MESSAGE_TYPES_RESPONSE, payload)
        {
        }
    }
}

using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;
using System.Collections.Generic;

namespace Agent.Messaging.Messages
{
    public class GetMessageTypesMessage : WSMessage
    {
        /// <summary>
        /// Registration runs only when the type is first touched; until then the factory cannot
        /// parse this type.
        /// </summary>
        static GetMessageTypesMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetMessageTypesMessage, FromJSON<GetMessageTypesMessage>);
        }

        public GetMessageTypesMessage() : base(WSMessageType.GetMessageTypesMessage)
        {
        }

    }

    public class GetMessageTypesResponse : WSPayloadMessage<List<WsMessageInfo>>
    {
        static GetMessageTypesResponse()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetMessageTypesResponse, FromJSON<GetMessageTypesResponse>);
        }

        public GetMessageTypesResponse() : base(WSMessageType.GetMessageTypesResponse)
        {
        }

        /// <summary>
        /// Answers GetMessageTypesMessage with the list of known message types.
        /// </summary>
        public GetMessageTypesResponse(List<WsMessageInfo> payload) : base(WSMessageType.GetMessageTypesResponse, payload)
        {
        }
    }
}

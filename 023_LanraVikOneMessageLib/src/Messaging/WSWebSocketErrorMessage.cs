/*
 * Error message type for failed requests. Its payload holds the error kind, the error text, the
 * original request type and the original message as JSON, with both enums written as names. The
 * static constructor registers the WEB_SOCKET_ERROR factory. The constructors differ in how much
 * of the original request they copy: only the constructor taking the original message copies its
 * token and type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LanraVik.One.MessageLib.Messaging
{
    public class WSWebSocketErrorMessagePayload
    {
        public WSWebSocketErrorMessagePayload()
        {
            // Both enums start at NOT_SET, so fields a constructor leaves out come out as NOT_SET
            // in the JSON.
            ErrorType = WSErrorType.NOT_SET;
            OriginalRequestType = WSMessageType.NOT_SET;
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public WSErrorType ErrorType { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public WSMessageType OriginalRequestType { get; set; }
        public string ErrorMessage { get; set; }
        public string OriginalMessageContent { get; set; }

    }

    public class WSWebSocketErrorMessage : WSPayloadMessage<WSWebSocketErrorMessagePayload>
    {
        static WSWebSocketErrorMessage()
        {
            WSJSONMessageFactory.AddMessageFactory(WSMessageType.WEB_SOCKET_ERROR, FromJSON<WSWebSocketErrorMessage>);
        }

        public WSWebSocketErrorMessage():base(WSMessageType.WEB_SOCKET_ERROR)
        {

        }

        /// <summary>
        /// With only raw content supplied, OriginalRequestType stays NOT_SET and no token is
        /// copied.
        /// </summary>
        public WSWebSocketErrorMessage(WSErrorType error, string errorMessage, string orignalMessageContent) : base( WSMessageType.WEB_SOCKET_ERROR)
        {
            Payload = new WSWebSocketErrorMessagePayload()
            {
                ErrorType = error,
                ErrorMessage = errorMessage,
                OriginalMessageContent = orignalMessageContent
            };
        }

        public WSWebSocketErrorMessage(WSErrorType error, string errorMessage, WSMessage originalMessage = null) : base(WSMessageType.WEB_SOCKET_ERROR)
        {
            if( originalMessage != null)
            {
                MessageToken = originalMessage.MessageToken; // make sure we have the original message token in as well - client can use this to identify the source request
                Payload = new WSWebSocketErrorMessagePayload()
                {
                    ErrorType = error,
                    OriginalRequestType = originalMessage.GetMessageType(),
                    ErrorMessage = errorMessage,
                    OriginalMessageContent = originalMessage.ToJSON()
                };
            }
            else
            {
                // Without an original message, only the error kind and text are set, and the
                // request type stays NOT_SET.
                Payload = new WSWebSocketErrorMessagePayload()
                {
                    ErrorType = error,
                    ErrorMessage = errorMessage
                };
            }
        }
    }
}

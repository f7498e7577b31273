using LanraVik.One.MessageLib.Messaging;

namespace LanraVik.One.MessageLib.Messaging
{
    /// <summary>
    /// Records which request type this token response answers. Having no parameterless constructor
    /// makes rebuilding it from JSON depend on the serializer's constructor matching.
    /// </summary>
    public class TokenResponseMessagePayload
    {
        public TokenResponseMessagePayload(WSMessageType messageType)
        {
            _messageType = messageType;
        }

        private WSMessageType _messageType;

        public WSMessageType OrigRequestMessage
        {
            get { return _messageType; }
        }

        public string OrigRequestMessageName
        {
            get { return _messageType.ToString(); }
        }
    }

    /// <summary>
    /// Has no factory registration, so CreateObject returns null for incoming TOKEN_RESPONSE JSON
    /// unless it is registered elsewhere.
    /// </summary>
    public class WSTokenResponseMessage : WSPayloadMessage<TokenResponseMessagePayload>
    {
        public WSTokenResponseMessage() : base( WSMessageType.TOKEN_RESPONSE)
        {
        }

        public WSTokenResponseMessage( TokenResponseMessagePayload payload) : base( WSMessageType.TOKEN_RESPONSE, payload )
        {
        }
    }
}

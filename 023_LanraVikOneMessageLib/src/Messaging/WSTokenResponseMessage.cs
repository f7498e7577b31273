/*
 * Token response message whose payload records which request type it answers. That request type is
 * fixed in the constructor and exposed read-only, both as the enum value and as its name.
 */
using LanraVik.One.MessageLib.Messaging;

namespace LanraVik.One.MessageLib.Messaging
{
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
            // The enum name from ToString, for example "TOKEN_RESPONSE" for that value.
            get { return _messageType.ToString(); }
        }
    }

    /// <summary>
    /// Registers itself with the factory in its static constructor so incoming TOKEN_RESPONSE JSON
    /// can be rebuilt.
    /// </summary>
    public class WSTokenResponseMessage : WSPayloadMessage<TokenResponseMessagePayload>
    {
        static WSTokenResponseMessage()
        {
            AddFactory<WSTokenResponseMessage>();
        }

        public WSTokenResponseMessage() : base( WSMessageType.TOKEN_RESPONSE)
        {
        }

        public WSTokenResponseMessage( TokenResponseMessagePayload payload) : base( WSMessageType.TOKEN_RESPONSE, payload )
        {
        }
    }
}

namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// One complete received message (fragments joined). Sender is the connection it came on, Endpoint the
    /// endpoint it arrived at.
    /// </summary>
    public class WebSocketMessage
    {
        public WebSocketMessage(OpCode opCode, byte[] messageData, WSEndpoint endpoint, WebSocket sender)
        {
            OpCode = opCode;
            MessageData = messageData;
            Endpoint = endpoint;
            Sender = sender;
        }

        public OpCode OpCode { get; }
        public byte[] MessageData { get; }
        public WSEndpoint Endpoint { get; }
        public WebSocket Sender { get; }
    }
}

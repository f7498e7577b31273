/*
 * Event data types: WebSocketClientDataEventArgs carries a received payload and its frame OpCode,
 * settable only in construction or by subclasses, while BytesSentEventArgs describes one send by
 * connection, frame type and byte count.
 */
namespace LanraVik.One.Messaging.WebSocketLib
{
    public class WebSocketClientDataEventArgs : EventArgs
    {
        public WebSocketClientDataEventArgs(byte[] data, OpCode opCode)
        {
            Data = data; OpCode = opCode;
        }
        public OpCode OpCode { get; protected set; }
        public byte[] Data { get; protected set; }
    }

    public class BytesSentEventArgs : EventArgs
    {
        public WebSocket Connection { get; set; }
        public OpCode DataType { get; set; }
        public int ByteCount { get; set; }
    }
}

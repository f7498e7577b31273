namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// One item of the client's send queue: Size bytes of Data sent as one frame of type OpCode.
    /// </summary>
    public class WSSendData
    {
        public byte[] Data { get; set; }
        public int Size { get; set; }
        public OpCode OpCode { get; set; }
        public Action OnSuccess { get; set; }
        public Action<Exception> OnError { get; set; }
    }
}

namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// Memory stream handed out by the pool of WsSocketLib; IsClosed tells whether it was closed or disposed.
    /// </summary>
    public class WebSocketStream : MemoryStream
    {
        public WebSocketStream(int capacity) : base(capacity)
        {
        }

        public bool IsClosed { get; private set; }

        protected override void Dispose(bool disposing)
        {
            IsClosed = true;
            base.Dispose(disposing);
        }
    }
}

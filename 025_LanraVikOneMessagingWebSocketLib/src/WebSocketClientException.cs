namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// Wraps any failure of the WebSocket client.
    /// </summary>
    public class WebSocketClientException : Exception
    {
        public WebSocketClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

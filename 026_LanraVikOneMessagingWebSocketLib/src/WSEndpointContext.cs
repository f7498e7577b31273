namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    /// <summary>
    /// Pairs an endpoint with the listener that handles it.
    /// </summary>
    public class WSEndpointContext : IWSEndpointContext
    {
        public IWebSocketListener Listener { get; set; }
        public WSEndpoint Endpoint { get; set; }
    }
}

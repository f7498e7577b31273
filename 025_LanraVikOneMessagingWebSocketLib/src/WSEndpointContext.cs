namespace LanraVik.One.Messaging.WebSocketLib
{
    /// <summary>
    /// Pairs one registered endpoint with the listener that handles it.
    /// </summary>
    public class WSEndpointContext : IWSEndpointContext
    {
        public IWebSocketListener Listener { get; set; }
        public WSEndpoint Endpoint { get; set; }
    }
}

/*
 * Pairs an endpoint with the listener whose callbacks serve it.
 */
namespace LanraVik.One.Messaging.WebSocketLibDotNet
{
    public interface IWSEndpointContext
    {
        IWebSocketListener Listener { get; }
        WSEndpoint Endpoint { get; }
    }
}

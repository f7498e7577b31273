/*
 * Pairs a registered WSEndpoint with the IWebSocketListener that owns it.
 */
namespace LanraVik.One.Messaging.WebSocketLib
{
    public interface IWSEndpointContext
    {
        IWebSocketListener Listener { get; }
        WSEndpoint Endpoint { get; }
    }
}

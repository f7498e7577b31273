namespace Torvabex.Client.Common.SignalR
{
    /// <summary>
    /// A SignalR hub connection as the message hub (023) uses it: connect with retries, register a user's
    /// connection, send a method with its payload and receive (method, payload) callbacks. Declared only:
    /// nothing in the tree creates one.
    /// </summary>
    public interface ISignalRConnection : IDisposable
    {
        event Action<string, string> OnMessageReceived;

        Task<bool> TryConnectWithRetries(string hubUrl, string agentUuid, SignalRConnectionSettings settings, string accessToken);

        Task ConnectUser(string connectionId, string role);

        Task SendMessage(string method, string payload);
    }
}

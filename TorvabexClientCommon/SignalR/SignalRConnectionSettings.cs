namespace Torvabex.Client.Common.SignalR
{
    /// <summary>
    /// Options handed through to <see cref="ISignalRConnection.TryConnectWithRetries"/>; no caller reads a member.
    /// </summary>
    public class SignalRConnectionSettings
    {
    }
}

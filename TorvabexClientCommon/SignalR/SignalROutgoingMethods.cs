namespace Torvabex.Client.Common.SignalR
{
    /// <summary>
    /// Names of the hub methods the client invokes.
    /// </summary>
    public static class SignalROutgoingMethods
    {
        public const string AgentWSMessage = "AgentWSMessage";
    }
}

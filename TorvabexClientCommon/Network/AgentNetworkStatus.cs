namespace Torvabex.Client.Common.Network
{
    /// <summary>Internet and VPN state as the agent's network monitor last saw it; sent to the user agent as JSON.</summary>
    public class AgentNetworkStatus
    {
        public InternetStatus CurrentInternetStatus { get; set; } = InternetStatus.Disconnected;
        public InternetStatus PreviousInternetStatus { get; set; } = InternetStatus.Disconnected;
        public bool IsVpnConnected { get; set; }

        /// <summary>A VPN is up and none of its adapters is on the do-not-switch list.</summary>
        public bool IsVpnSwitchable { get; set; }

        public AgentNetworkStatus Copy() => (AgentNetworkStatus)MemberwiseClone();
    }
}

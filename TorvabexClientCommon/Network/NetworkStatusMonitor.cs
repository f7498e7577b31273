using System.Net.NetworkInformation;
using Torvabex.Client.Common.Logging;

namespace Torvabex.Client.Common.Network
{
    /// <summary>
    /// Watches network changes (and rechecks every minute), keeps an <see cref="AgentNetworkStatus"/> and raises
    /// <see cref="InternetStatusChanged"/> and <see cref="VpnStatusChanged"/>. <see cref="Start"/> raises the internet
    /// event once for the current state. An adapter whose name or description contains an entry of
    /// <see cref="DoNotSwitch"/> (case-insensitive) is left alone: while one carries traffic the status is Private.
    /// </summary>
    public class NetworkStatusMonitor : MessageLogSource
    {
        private const int SettleMs = 2000;
        private const int PollMs = 60000;
        private static readonly string[] VpnKeywords = { "vpn", "wireguard", "wintun", "tap-windows", "openvpn" };
        private readonly SemaphoreSlim _checkLock = new SemaphoreSlim(1, 1);
        private readonly Timer _timer;
        private volatile List<string> _doNotSwitch = new List<string>();
        private AgentNetworkStatus _status = new AgentNetworkStatus();
        private bool _started;
        private bool _firstCheck;

        public NetworkStatusMonitor(IMessageLog log) : base(log)
        {
            _timer = new Timer(_ => _ = CheckAsync());
        }

        public event EventHandler<InternetStatus> InternetStatusChanged;
        public event EventHandler<bool> VpnStatusChanged;

        /// <summary>A copy of the last status.</summary>
        public AgentNetworkStatus AgentNetworkStatus => _status.Copy();

        public List<string> DoNotSwitch
        {
            set => _doNotSwitch = value ?? new List<string>();
        }

        public bool VpnConnected => _status.IsVpnConnected;

        public void Start()
        {
            lock (_timer)
            {
                if (_started)
                {
                    return;
                }

                _started = true;
                _firstCheck = true;
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _timer.Change(0, PollMs);
            }
        }

        public void Stop()
        {
            lock (_timer)
            {
                if (!_started)
                {
                    return;
                }

                _started = false;
                NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnNetworkChanged(object sender, EventArgs e)
        {
            // Changes come in bursts; check once things settle.
            lock (_timer)
            {
                if (_started)
                {
                    _timer.Change(SettleMs, PollMs);
                }
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) => OnNetworkChanged(sender, e);

        private async Task CheckAsync()
        {
            await _checkLock.WaitAsync().ConfigureAwait(false);
            try
            {
                InternetStatus probe = await NetworkStatus.MSConnectionTest(3).ConfigureAwait(false);
                List<NetworkInterface> up = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();
                List<string> doNotSwitch = _doNotSwitch;
                List<NetworkInterface> vpns = up.Where(IsVpn).ToList();
                bool onDoNotSwitch = up.Any(n => IsDoNotSwitch(n, doNotSwitch) && (IsVpn(n) || n.GetIPProperties().GatewayAddresses.Count > 0));

                AgentNetworkStatus old = _status;
                var current = new AgentNetworkStatus
                {
                    PreviousInternetStatus = old.CurrentInternetStatus,
                    CurrentInternetStatus = probe == InternetStatus.Connected && onDoNotSwitch ? InternetStatus.Private : probe,
                    IsVpnConnected = vpns.Count > 0,
                    IsVpnSwitchable = vpns.Count > 0 && !vpns.Any(n => IsDoNotSwitch(n, doNotSwitch))
                };
                bool internetChanged = _firstCheck || current.CurrentInternetStatus != old.CurrentInternetStatus;
                bool vpnChanged = current.IsVpnConnected != old.IsVpnConnected;
                if (!internetChanged)
                {
                    current.PreviousInternetStatus = old.PreviousInternetStatus;
                }

                _status = current;
                _firstCheck = false;

                if (internetChanged)
                {
                    LogMessage(LogMessageType.Info, $"NetworkStatusMonitor - Internet status is {current.CurrentInternetStatus} (was {current.PreviousInternetStatus}).");
                    InternetStatusChanged?.Invoke(this, current.CurrentInternetStatus);
                }

                if (vpnChanged)
                {
                    LogMessage(LogMessageType.Info, $"NetworkStatusMonitor - VPN connected: {current.IsVpnConnected}.");
                    VpnStatusChanged?.Invoke(this, current.IsVpnConnected);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "NetworkStatusMonitor - The network check failed.", ex);
            }
            finally
            {
                _checkLock.Release();
            }
        }

        private static bool IsVpn(NetworkInterface adapter)
        {
            string text = $"{adapter.Name} {adapter.Description}".ToLowerInvariant();
            return adapter.NetworkInterfaceType == NetworkInterfaceType.Ppp || VpnKeywords.Any(text.Contains);
        }

        private static bool IsDoNotSwitch(NetworkInterface adapter, List<string> doNotSwitch)
        {
            return doNotSwitch.Any(entry => !string.IsNullOrWhiteSpace(entry)
                && (adapter.Name.Contains(entry, StringComparison.OrdinalIgnoreCase) || adapter.Description.Contains(entry, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Torvabex.Client.Common.Network
{
    /// <summary>
    /// Connectivity probes. <see cref="MSConnectionTest"/> fetches the Windows connect-test (NCSI) page; its address
    /// comes from the environment variable TORVABEX_CONNECTTEST_URL when set.
    /// </summary>
    public static class NetworkStatus
    {
        public const string ConnectTestUrlVariable = "TORVABEX_CONNECTTEST_URL";
        private const string DefaultConnectTestUrl = "http://www.msftconnecttest.com/connecttest.txt";
        private const string ConnectTestContent = "Microsoft Connect Test";
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public static string ConnectTestUrl => Environment.GetEnvironmentVariable(ConnectTestUrlVariable) is { Length: > 0 } url ? url : DefaultConnectTestUrl;

        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        /// <summary>
        /// Disconnected when no network is up; Connected when the connect-test page answers as expected within
        /// <paramref name="tries"/> attempts; otherwise Private (a network without internet, or a captive portal).
        /// </summary>
        public static async Task<InternetStatus> MSConnectionTest(int tries)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return InternetStatus.Disconnected;
            }

            for (int i = 0; i < Math.Max(tries, 1); i++)
            {
                try
                {
                    string text = await Client.GetStringAsync(ConnectTestUrl).ConfigureAwait(false);
                    if (text.Trim() == ConnectTestContent)
                    {
                        return InternetStatus.Connected;
                    }
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException)
                {
                }

                await Task.Delay(500).ConfigureAwait(false);
            }

            return InternetStatus.Private;
        }

        /// <summary>The adapter Windows routes <paramref name="target"/> through (iphlpapi GetBestInterface); null when none.</summary>
        public static NetworkInterface GetBestNetworkInterface(IPAddress target)
        {
            uint address = BitConverter.ToUInt32(target.MapToIPv4().GetAddressBytes(), 0);
            if (GetBestInterface(address, out uint index) != 0)
            {
                return null;
            }

            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Supports(NetworkInterfaceComponent.IPv4) && n.GetIPProperties().GetIPv4Properties()?.Index == index);
        }
    }
}

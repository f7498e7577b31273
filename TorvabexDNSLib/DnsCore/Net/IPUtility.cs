using System.Net;
using System.Net.Sockets;

namespace Torvabex.DNS.Lib.DnsCore.Net
{
    public static class IPUtility
    {
        /// <summary>
        /// True when the string is an IPv6 literal or a dotted-quad IPv4 literal (short forms such
        /// as "1" or "10.1", which IPAddress.TryParse also takes, are not counted).
        /// </summary>
        public static bool IsIP(this string address)
        {
            return IPAddress.TryParse(address, out IPAddress ip)
                && (ip.AddressFamily == AddressFamily.InterNetworkV6 || address.Count(c => c == '.') == 3);
        }
    }
}

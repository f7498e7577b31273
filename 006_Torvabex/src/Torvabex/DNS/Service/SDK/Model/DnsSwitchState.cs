/*
 * Holds whether DNS can be and is switched, the adapters seen and their switch records, plus a
 * matcher for adapters excluded from switching.
 */
using System.Collections.Generic;

using Torvabex.DNS.Lib.Dns;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class DnsSwitchState
    {
        public DnsSwitchState()
        {
            NetworkAdapterInfo = new List<NetworkAdapterInfo>();
            DnsSwitchRecords = new List<DnsSwitchRecord> ();
        }

        public bool CanSwitch { get; set; }

        public bool IsSwitched { get; set; }

        public List<NetworkAdapterInfo> NetworkAdapterInfo { get; set; }

        public List<DnsSwitchRecord> DnsSwitchRecords { get; set; }

        /// <summary>
        /// Case-insensitive substring test: for example, the entry "vpn" matches the description
        /// "Virtual VPN Adapter". A null description or display name counts as empty. An empty list
        /// returns false, and a null list or null entry throws.
        /// </summary>
        public static bool IsNoSwitch(NetworkAdapterInfo info, List<string> noSwitch)
        {
            string description = info.Description?.ToLower() ?? string.Empty;
            string displayName = info.DisplayName?.ToLower() ?? string.Empty;

            foreach (string val in noSwitch)
            {
                string tmp = val.ToLower();
                if (description.Contains(tmp) || displayName.Contains(tmp))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

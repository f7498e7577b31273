/*
 * Holds a snapshot of one Windows network adapter's DNS configuration, and checks whether IPv4 or
 * IPv6 is available on any interface. FromWMINetworkAdapter fills a snapshot from a
 * Win32_NetworkAdapterConfiguration object, the Tcpip and Tcpip6 registry NameServer values, and
 * the matching .NET NetworkInterface. The copy constructor clones a snapshot, and ToString formats
 * one for logs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;

namespace Torvabex.DNS.Lib.Dns
{
    public class NetworkAdapterInfo
    {
        public NetworkAdapterInfo()
        {
        }

        /// <summary>
        /// Copies every property. The two search-order arrays are cloned into new arrays, so
        /// changing a copy's entries leaves the source alone; a null array stays null.
        /// </summary>
        public NetworkAdapterInfo(NetworkAdapterInfo info)
        {
            Description = info.Description;
            DisplayName = info.DisplayName;
            Enabled = info.Enabled;
            InterfaceIndex = info.InterfaceIndex;
            if(info.IPv4SearchOrder != null)
            {
                IPv4SearchOrder = new string[info.IPv4SearchOrder.Length];
                info.IPv4SearchOrder.CopyTo(IPv4SearchOrder, 0);
            }
            if (info.IPv6SearchOrder != null)
            {
                IPv6SearchOrder = new string[info.IPv6SearchOrder.Length];
                info.IPv6SearchOrder.CopyTo(IPv6SearchOrder, 0);
            }
            DNSDomain = info.DNSDomain;
            DHCPEnabled = info.DHCPEnabled;
            SettingID = info.SettingID;
            DnsAutoAddress = info.DnsAutoAddress;
            DnsAutoAddressIPv6 = info.DnsAutoAddressIPv6;
        }
        /// <summary>
        /// DnsSwitcher matches this text case-insensitively against "vmware" and "hyper-v" to skip
        /// virtual adapters.
        /// </summary>
        public string Description { get; set; }
        /// <summary>The adapter's connection name, as Windows shows it (e.g. "Wi-Fi").</summary>
        public string DisplayName { get; set; }
        /// <summary>IPEnabled of the adapter configuration: TCP/IP is bound and enabled on it.</summary>
        public bool Enabled { get; set; }
        public uint InterfaceIndex { get; set; }
        /// <summary>
        /// The WMI DNSServerSearchOrder value; null when WMI gives no string array.
        /// </summary>
        public string[] IPv4SearchOrder { get; set; }
        /// <summary>
        /// Read from the Tcpip6 registry NameServer value; never null when built by
        /// FromWMINetworkAdapter, but it may be empty.
        /// </summary>
        public string[] IPv6SearchOrder { get; set; }
        public string DNSDomain { get; set; }
        public bool DHCPEnabled { get; set; }
        /// <summary>
        /// Names the adapter's Tcpip and Tcpip6 registry subkeys and is matched against
        /// NetworkInterface.Id; DnsSwitcher keys its records by it.
        /// </summary>
        public string SettingID { get; set; }
        /// <summary>
        /// True when the Tcpip NameServer registry value is empty, whitespace or missing.
        /// </summary>
        public bool DnsAutoAddress { get; set; } // IPv4
        public bool DnsAutoAddressIPv6 { get; set; }

        public override string ToString()
        {
            StringBuilder ipv4 = new StringBuilder();
            if(IPv4SearchOrder != null && IPv4SearchOrder.Length > 0)
            {
                var i = 0;
                for(; i < IPv4SearchOrder.Length - 1; i++)
                {
                    ipv4.Append(IPv4SearchOrder[i] + ",");
                }
                ipv4.Append(IPv4SearchOrder[i]);
            }
            StringBuilder ipv6 = new StringBuilder();
            if (IPv6SearchOrder != null && IPv6SearchOrder.Length > 0)
            {
                var i = 0;
                for (; i < IPv6SearchOrder.Length - 1; i++)
                {
                    ipv6.Append(IPv6SearchOrder[i] + ",");
                }
                ipv6.Append(IPv6SearchOrder[i]);
            }
            return $"Adapter Description: {Description} \r\n" +
                   $"\t Obtain DNS address automatically: {DnsAutoAddress.ToString()} \r\n" +
                   $"\t IPv4SearchOrder: {ipv4.ToString()} \r\n" +
                   $"\t IPv6SearchOrder: {ipv6.ToString()} \r\n" +
                   $"\t DNSDomain: {DNSDomain} \r\n" +
                   $"\t DHCPEnabled: {DHCPEnabled.ToString()} \r\n" +
                   $"\t SettingID: {SettingID}";
        }

        public static NetworkAdapterInfo FromWMINetworkAdapter(ManagementObject Win32_NetworkAdapterConfiguration)
        {
            NetworkAdapterInfo info = new NetworkAdapterInfo();
            info.Description = Win32_NetworkAdapterConfiguration["Description"] as String;
            info.Enabled = (bool)Win32_NetworkAdapterConfiguration["IPEnabled"];
            info.InterfaceIndex = (uint)Win32_NetworkAdapterConfiguration["InterfaceIndex"];
            info.IPv4SearchOrder = Win32_NetworkAdapterConfiguration["DNSServerSearchOrder"] as String[];
            info.DNSDomain = Win32_NetworkAdapterConfiguration["DNSDomain"] as String;
            info.DHCPEnabled = (bool)Win32_NetworkAdapterConfiguration["DHCPEnabled"];
            info.SettingID = Win32_NetworkAdapterConfiguration["SettingID"] as String;
            // DisplayName is null when no .NET interface has an Id equal to SettingID.
            info.DisplayName = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == info.SettingID)?.Name;
            var ipv4 = Registry.GetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{info.SettingID}",
                                         "NameServer", "") as string;
            // Registry.GetValue returns null for a missing key and the given default for a missing
            // value, so both cases count as automatic DNS.
            info.DnsAutoAddress = String.IsNullOrWhiteSpace(ipv4);
            var ipv6 = Registry.GetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{info.SettingID}",
                                         "NameServer", "") as string;
            // Splits on commas and drops empty entries. "fd00::1,fd00::2" gives two entries, and
            // an empty value or a missing key gives an empty array.
            info.IPv6SearchOrder = (ipv6 ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            info.DnsAutoAddressIPv6 = String.IsNullOrWhiteSpace(ipv6);

            return info;
        }
        public static bool IsIpv4Available(bool includeLoopback = false)
        {
            return IsIpProtocolAvailable(NetworkInterfaceComponent.IPv4, includeLoopback);
        }
        public static bool IsIpv6Available(bool includeLoopback = false)
        {
            return IsIpProtocolAvailable(NetworkInterfaceComponent.IPv6, includeLoopback);
        }
        /// <summary>
        /// Returns true at the first adapter that supports the protocol, skipping loopback adapters
        /// unless includeLoopback is set. No adapters, or none that qualify, gives false.
        /// </summary>
        public static bool IsIpProtocolAvailable(NetworkInterfaceComponent protocol,
                                                 bool includeLoopback = false)
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            if (adapters != null && adapters.Length < 1)
            {
                return false;
            }

            foreach (NetworkInterface adapter in adapters)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                if (!includeLoopback && adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback
                   )
                {
                    continue;
                }
                if (!adapter.Supports(protocol))
                {
                    continue;
                }

                return true;
            }
            return false;
        }
    }
}

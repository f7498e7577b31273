/*
 * Points the DNS servers of the machine's IP-enabled network adapters at given addresses, and
 * later puts them back, keeping a record of each adapter it changed. Adapter state is read through
 * WMI's Win32_NetworkAdapterConfiguration class into a cached list of NetworkAdapterInfo. IPv4
 * changes go through the WMI SetDNSServerSearchOrder method, while IPv6 changes are written to the
 * adapter's Tcpip6 registry key. Each adapter that was switched gets a DnsSwitchRecord keyed by
 * its SettingID, and the whole dictionary is persisted as one JSON record, so records loaded by
 * Initialize after a restart can still be restored. One lock object guards both the adapter cache
 * and the records, and Initialize must run before any restore call, because until then the record
 * dictionary is empty and the restore methods return early.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Service.SDK.Model;
using Microsoft.Win32;
using System.Management;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace Torvabex.DNS.Service
{
    public class DnsSwitcher
    {
        /// <summary>
        /// Store for the switch records. Calls on it use null-conditional access, so a null store
        /// means records are neither loaded nor saved.
        /// </summary>
        private Torvabex.Client.DB.Persistence.IDBPersist? _persistence;
        private IMessageLog? _logger;
        /// <summary>
        /// A single monitor guards both the adapter cache and the record dictionary. C# locks are
        /// reentrant, so a method that holds it can call InitAdapterInfo or AddSwitchRecord, which
        /// lock it again.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Snapshot of the IP-enabled adapters as of the last InitAdapterInfo call. Callers only
        /// ever receive copies of it.
        /// </summary>
        private List<NetworkAdapterInfo> _currentAdapterInfo = new List<NetworkAdapterInfo>();
        /// <summary>
        /// Records keyed by adapter SettingID. A non-empty dictionary means a switch is
        /// outstanding. LoadDBRecords replaces this object wholesale instead of merging into it.
        /// </summary>
        private Dictionary<string, DnsSwitchRecord> _dnsSwitchRecords = new Dictionary<string, DnsSwitchRecord>();
        /// <summary>
        /// Name of the persistence collection that holds the entire record dictionary as a single
        /// JSON record.
        /// </summary>
        private const string _dnsSwitchRecordsCollectionName = "DnsSwitcher_SwitchRecords";

        public DnsSwitcher(IDBPersist persistence, IMessageLog logger)
        {
            _persistence = persistence;
            _logger = logger;
        }

        public bool IsSwitched
        {
            get
            {
                // Also counts records loaded from persistence, so a switch made before a restart
                // still reports as switched. A null dictionary makes the lifted comparison false.
                lock (_lock)
                {
                    return _dnsSwitchRecords?.Count > 0;
                }
            }
        }

        public void Initialize()
        {
            // Refreshes the adapter cache first and then loads the persisted records. Any failure
            // is logged and rethrown, so the caller learns that initialization did not complete.
            try
            {
                _logger?.LogMessage(this, LogMessageType.Information, "DnsSwitcher is initializing");
                InitAdapterInfo();
                LoadDBRecords();
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitch::Initialize() - Exception caught", ex);
                throw;
            }
        }

        public List<NetworkAdapterInfo> GetCurrentAdapterInfo(bool refresh = false)
        {
            try
            {
                // The refresh runs before this method takes the lock; InitAdapterInfo acquires the
                // lock itself.
                if (refresh)
                {
                    InitAdapterInfo();
                }
                List<NetworkAdapterInfo> adapterInfos = new List<NetworkAdapterInfo>();
                lock (_lock)
                {
                    // Each cached entry is copied with the NetworkAdapterInfo copy constructor, so
                    // changes the caller makes to the returned list do not reach the cache.
                    _currentAdapterInfo?.ForEach(info => adapterInfos.Add(new NetworkAdapterInfo(info)));
                }
                return adapterInfos;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitch::GetCurrentAdapterInfo() - Exception caught", ex);
                throw;
            }
        }

        public List<DnsSwitchRecord> GetSwitchRecords()
        {
            try
            {
                List<DnsSwitchRecord> records = new List<DnsSwitchRecord>();
                lock (_lock)
                {
                    // Returns records built with the copy constructor, taken under the lock, so
                    // the caller gets a stable list even while a switch or restore is in progress.
                    _dnsSwitchRecords.Values?.ToList()?.ForEach(record => records.Add(new DnsSwitchRecord(record)));
                }
                return records;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitch::GetSwitchRecords() - Exception caught", ex);
                throw;
            }
        }

        public bool CanSwitchLocal()
        {
            // Uses loopback addresses for both families, so the result answers whether switching
            // to a local resolver would change any adapter. SkipDNSDomain and OnlyDHCPEnabled are
            // left at whatever the settings type starts with.
            SwitchDnsSettings settings = new SwitchDnsSettings
            {
                PrimaryDNS = "127.0.0.1",
                SecondaryDNS = "127.0.0.1",
                PrimaryDNSv6 = "::1",
                SecondaryDNSv6 = "::1"
            };
            return CanSwitch(settings);
        }

        public bool CanSwitch(SwitchDnsSettings? settings, bool updateAdapterInfo = true)
        {
            bool canSwitch = false;
            // The cache refresh and the evaluation happen under the same lock, so every adapter is
            // judged against one consistent snapshot.
            lock (_lock)
            {
                if (updateAdapterInfo)
                {
                    InitAdapterInfo();
                }
                foreach (var info in _currentAdapterInfo)
                {
                    // The compound assignment keeps looping over every adapter even after one
                    // qualifies. Because of the short-circuit, the IPv6 test, and its trace
                    // logging, runs only when the IPv4 test returns false for that adapter.
                    canSwitch |= ShouldSwitchIPv4(info, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled)
                        || ShouldSwitchIPv6(info, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled);
                }
            }
            return canSwitch;
        }

        private void LoadDBRecords()
        {
            try
            {
                lock (_lock)
                {
                    // FindMaxJSONRecordType returns the stored dictionary. A null result, or a
                    // null store, falls back to an empty dictionary, which makes IsSwitched false
                    // and makes both restore methods return at once.
                    _dnsSwitchRecords = _persistence?.FindMaxJSONRecordType<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName) ?? new Dictionary<string, DnsSwitchRecord>();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitch::Restore() - Exception caught", ex);
                throw;
            }
        }

        public void InitAdapterInfo(bool verboseLogging = true)
        {
            // Pass false to suppress the information message when polling often.
            if (verboseLogging) _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::InitAdapterInfo() - Querying for network adapter info.");
            try
            {
                lock (_lock)
                {
                    using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        // The cache is cleared before enumeration begins. If GetInstances or the
                        // conversion throws, the cache is left empty or partly filled when the
                        // exception is logged and rethrown.
                        _currentAdapterInfo.Clear();
                        using (ManagementObjectCollection moc = mc.GetInstances())
                        {
                            // The IPEnabled property is cast to bool, and adapters without IP
                            // enabled never enter the cache.
                            foreach (ManagementObject mo in moc.Cast<ManagementObject>().Where(mo => (bool)mo["IPEnabled"]))
                            {
                                _currentAdapterInfo.Add(NetworkAdapterInfo.FromWMINetworkAdapter(mo));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitcher::InitAdapterInfo() - Unexpected exception", ex);
                throw;
            }
        }

        public static void TestDnsSettings(SwitchDnsSettings? settings)
        {
            // Validation with no side effects. It throws ArgumentException when there is nothing
            // to switch, or when a family that is present does not have valid addresses of that
            // family in both slots.
            if (!settings.HasSwitchableValues)
            {
                throw new ArgumentException($"DnsSwitcher::TestDnsSettings() - No switchable settings were provided.");
            }

            // Check if we're changing IPv4 values
            if (settings.HasIPv4SwitchValues)
            {
                if (!IsIPv4(settings.PrimaryDNS) || !IsIPv4(settings.SecondaryDNS))
                {
                    throw new ArgumentException($"DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv4 address. (Valid primary and secondary DNS addresses are required, if presented.)");
                }
            }

            // Check if we're changing IPv6 values
            if (settings.HasIPv6SwitchValues)
            {
                if (!IsIPv6(settings.PrimaryDNSv6) || !IsIPv6(settings.SecondaryDNSv6))
                {
                    throw new ArgumentException($"DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv6 address. (Valid primary and secondary IPv6 addresses are required, if presented.)");
                }
            }
        }

        // Switches all the network adapters
        public void SwitchDNS(SwitchDnsSettings? settings)
        {
            try
            {
                // Validation happens before any adapter is touched, so bad settings throw without
                // changing anything.
                TestDnsSettings(settings);

                if (settings.HasIPv4SwitchValues)
                {
                    _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchDNS() - Changing DNS IPv4 values to primary:" +
                        $" {settings.PrimaryDNS} and secondary {settings.SecondaryDNS} IPs");
                }
                if (settings.HasIPv6SwitchValues)
                {
                    _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchDNS() - Changing DNS IPv6 values to primary:" +
                        $" {settings.PrimaryDNSv6} and secondary {settings.SecondaryDNSv6} IPs");
                }
                lock (_lock)
                {
                    // Queries WMI live instead of using the cache, so each decision reflects the
                    // adapter's current values. The lock is held for the whole pass.
                    using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        using (ManagementObjectCollection moc = mc.GetInstances())
                        {
                            foreach (ManagementObject mo in moc.Cast<ManagementObject>().Where(mo => (bool)mo["IPEnabled"]))
                            {
                                NetworkAdapterInfo info = NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                                // The record captures the adapter's configuration before any
                                // change as OriginalSettings. AddSwitchRecord may replace it with
                                // the original from an earlier switch.
                                DnsSwitchRecord record = new DnsSwitchRecord { AdpaterIndex = info.InterfaceIndex, AdpaterSettingID = info.SettingID, OriginalSettings = info };

                                // Both conditions must hold: the settings must carry IPv4 values,
                                // and the adapter must pass the filters in ShouldSwitchIPv4.
                                if (settings.HasIPv4SwitchValues && ShouldSwitchIPv4(info, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled))
                                {
                                    using (ManagementBaseObject setDnsServers = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchDNS() - Switching the IPv4 DNS settings for '{info.Description}' " +
                                            $"to primary: {settings.PrimaryDNS} and secondary: {settings.SecondaryDNS}.");

                                        try
                                        {
                                            setDnsServers["DNSServerSearchOrder"] = new object[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                            // WMI applies the ordered array as the adapter's
                                            // search order. The adapter is flagged as
                                            // IPv4-switched whenever this call does not throw.
                                            mo.InvokeMethod("SetDNSServerSearchOrder", setDnsServers, null);

                                            record.IsIPv4Switched = true;
                                            record.SwitchedDNSValues = new string[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                        }
                                        catch (Exception innerex)
                                        {
                                            // The error is logged and swallowed, so the IPv6 step
                                            // and the remaining adapters still run. The record
                                            // keeps IsIPv4Switched false for this adapter.
                                            _logger?.LogMessage(this, LogMessageType.Error, $"DnsSwitcher::SwitchDNS() - Could not switch IPv4 DNS", innerex);
                                        }
                                    }
                                }

                                if (settings.HasIPv6SwitchValues && ShouldSwitchIPv6(info, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled))
                                {
                                    _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchDNS() - Switching the IPv6 DNS settings for '{info.Description}' " +
                                        $"to primary: {settings.PrimaryDNSv6} and secondary: {settings.SecondaryDNSv6}.");

                                    try
                                    {
                                        // IPv6 servers are written as one comma-separated
                                        // NameServer string under the adapter's Tcpip6 interface
                                        // key, for example "::1,::1" for loopback.
                                        // Registry.SetValue creates the key if it is missing.
                                        Microsoft.Win32.Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{info.SettingID}", "NameServer", $"{settings.PrimaryDNSv6},{settings.SecondaryDNSv6}");
                                        record.IsIPv6Switched = true;
                                        record.SwitchedDNSValuesV6 = new string[] { settings.PrimaryDNSv6, settings.SecondaryDNSv6 };
                                    }
                                    catch (Exception innerex)
                                    {
                                        _logger?.LogMessage(this, LogMessageType.Error, $"DnsSwitcher::SwitchDNS() - Could not switch IPv6 DNS", innerex);
                                    }
                                }

                                // Only adapters where at least one family changed get a record, so
                                // every stored record describes something that can be restored.
                                if (record.IsIPv4Switched || record.IsIPv6Switched)
                                {
                                    AddSwitchRecord(record);
                                }
                            }
                        }
                    }
                }

                // Refreshes the cache after the switch so that later reads show the new server
                // lists. This runs outside the lock block, and InitAdapterInfo takes the lock
                // itself.
                InitAdapterInfo();
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitcher::SwitchDNS() - Unexpected exception", ex);
                throw;
            }
        }

        public DnsSwitchState GetSwitchState(bool updateAdapterInfo)
        {
            // Each part takes the lock separately, so the four values can come from slightly
            // different moments. CanSwitchLocal always re-queries WMI, even when updateAdapterInfo
            // is false.
            return new DnsSwitchState
            {
                IsSwitched = IsSwitched,
                CanSwitch = CanSwitchLocal(),
                DnsSwitchRecords = GetSwitchRecords(),
                NetworkAdapterInfo = GetCurrentAdapterInfo(updateAdapterInfo)
            };
        }

        /// <summary>
        /// The filters apply in order: virtual adapters, detected by "vmware" or "hyper-v" anywhere
        /// in the lower-cased description; adapters with a non-blank DNSDomain when skipDNSDomain
        /// is set; and adapters without automatic DNS when onlyDHCPEnabled is set.
        /// </summary>
        private bool ShouldSwitchIPv4(NetworkAdapterInfo info, string? primaryDNS, string? secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled)
        {
            if (info.IPv4SearchOrder?.Length == 2 && info.IPv4SearchOrder[0] == primaryDNS && info.IPv4SearchOrder[1] == secondaryDNS)
            {
                _logger?.LogMessage(this, LogMessageType.Trace, $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                    $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
            }
            // Virtual computers, don't switch.
            if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, "DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description + "' is a virtual adapter and will not be switched.");
                return false;
            }
            if (skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                    $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
                return false;
            }
            // An adapter that already has a switch record passes this test even when
            // DnsAutoAddress is false. This lets an adapter switched earlier be switched again.
            if (!info.DnsAutoAddress && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out DnsSwitchRecord? record))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, "DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description + "' is not using DHCP assigned DNS servers (and will not be switched).");
                return false;
            }
            return true;
        }

        // If the settings for the adapter aren't already set, then we should switch them
        private bool ShouldSwitchIPv6(NetworkAdapterInfo info, string? primaryDNS, string? secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled)
        {
            // Returns false only on an exact, ordered match of two entries. For example, an
            // existing ["::1","::1"] matches a proposed "::1","::1", but a swapped pair or a list
            // of three addresses does not.
            if (info.IPv6SearchOrder?.Length == 2 && info.IPv6SearchOrder[0] == primaryDNS && info.IPv6SearchOrder[1] == secondaryDNS)
            {
                _logger?.LogMessage(this, LogMessageType.Trace, $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                    $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
                return false;
            }
            // Virtual computers, don't switch.
            if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, "DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '" + info.Description + "' is a virtual adapter and will not be switched.");
                return false;
            }
            if (skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                    $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
                return false;
            }
            // The same record exception as in the IPv4 test, checked here against
            // DnsAutoAddressIPv6.
            if (!info.DnsAutoAddressIPv6 && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out DnsSwitchRecord? record))
            {
                _logger?.LogMessage(this, LogMessageType.Trace, "DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '" + info.Description + "' is not using auto assigned DNS servers for IPv6 (and will not be switched).");
                return false;
            }
            return true;
        }

        // Switches back to the DHCP provided DNS server
        public void SwitchBackAutoDns()
        {
            // Ignores OriginalSettings and blanks the NameServer registry value for each recorded
            // family, so DNS returns to automatic configuration. No WMI call is made, and an
            // interface key that no longer exists is skipped through the null result of
            // OpenSubKey.
            try
            {
                _logger?.LogMessage(this, LogMessageType.Information, "DnsSwitcher::SwitchBackAutoDns() - Switching back DNS settings to Auto");
                lock (_lock)
                {
                    // With no records there is nothing to undo. The method returns before the
                    // completion message is logged.
                    if ((_dnsSwitchRecords?.Count ?? 0) == 0)
                    {
                        return;
                    }
                    foreach (DnsSwitchRecord record in _dnsSwitchRecords.Values)
                    {
                        if (record.IsIPv4Switched)
                        {
                            RegistryKey? regkey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{record.AdpaterSettingID}", true);
                            regkey?.SetValue("NameServer", string.Empty, RegistryValueKind.String);
                        }
                        if (record.IsIPv6Switched)
                        {
                            RegistryKey? regkey = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{record.AdpaterSettingID}", true);
                            regkey?.SetValue("NameServer", string.Empty, RegistryValueKind.String);
                        }
                    }
                    // Records are cleared only after every registry write succeeds. A write that
                    // throws leaves all records in place for a later attempt.
                    ClearSwitchRecords();
                    _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackAutoDns() - Network adapters have been set to Auto.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitcher::SwitchBackAutoDns() - Unexpected exception", ex);
                throw;
            }
        }

        // Restores the network adaptors back to their original configuration
        public void SwitchBackDNS()
        {
            // Enumerates every WMI adapter, not only IP-enabled ones, so an adapter disabled since
            // the switch can still be restored through the registry. After the loop, all records
            // are cleared and the cache is refreshed.
            try
            {
                _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - Restoring DNS servers.");
                lock (_lock)
                {
                    if ((_dnsSwitchRecords?.Count ?? 0) == 0)
                    {
                        return;
                    }

                    using (ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        using (ManagementObjectCollection moc = mc.GetInstances())
                        {
                            foreach (ManagementObject mo in moc.Cast<ManagementObject>())
                            {
                                NetworkAdapterInfo info = NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                                // Adapters without a record were never switched and are left
                                // untouched.
                                if (!_dnsSwitchRecords.TryGetValue(info.SettingID, out DnsSwitchRecord? record))
                                {
                                    _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - No change record found for the adapter '{info.Description}'.");
                                    continue;
                                }

                                _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - Restoring DNS for adapter '{info.Description}'.");

                                // This one flag gates both families, so an outside change to
                                // either the IPv4 or the IPv6 servers blocks the restore of both.
                                bool bSuccessToChange = true;
                                if (record.SwitchedDNSValues != null)
                                {
                                    foreach (string addr in record.SwitchedDNSValues)
                                    {
                                        if (!(info.IPv4SearchOrder?.Any(ip => addr == ip) ?? false))
                                        {
                                            _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - The adapter '{info.Description}' IPv4 DNS has changed outside of SwitchDNS operations and will not be restored.");
                                            bSuccessToChange = false;
                                            break;
                                        }
                                    }
                                }
                                if (record.SwitchedDNSValuesV6 != null)
                                {
                                    foreach (string addr in record.SwitchedDNSValuesV6)
                                    {
                                        if (!info.IPv6SearchOrder.Any(ip => addr == ip))
                                        {
                                            _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - The adapter '{info.Description}' IPv6 DNShas changed outside of SwitchDNS operations and will not be restored.");
                                            bSuccessToChange = false;
                                            break;
                                        }
                                    }
                                }

                                if (bSuccessToChange)
                                {
                                    using (ManagementBaseObject setDnsServers = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        // IPv4 is restored through WMI while the adapter is
                                        // IP-enabled, and through the registry otherwise.
                                        if ((bool)mo["IPEnabled"])
                                        {
                                            if (record.OriginalSettings.DnsAutoAddress)
                                            {
                                                // An empty search order is sent when the adapter
                                                // originally had automatic DNS.
                                                setDnsServers["DNSServerSearchOrder"] = new object[0];
                                            }
                                            else
                                            {
                                                // Passes back the original array exactly as it was
                                                // captured, whatever its length.
                                                setDnsServers["DNSServerSearchOrder"] = record.OriginalSettings.IPv4SearchOrder;
                                            }
                                            mo.InvokeMethod("SetDNSServerSearchOrder", setDnsServers, null);
                                        }
                                        else
                                        {
                                            _logger?.LogMessage(this, LogMessageType.Information, $" DnsSwitcher::SwitchBackDNS() - IPEnabled is false on the network card. Setting reg values.");

                                            // Use Registry instead of using WMI
                                            if (record.IsIPv4Switched && !string.IsNullOrEmpty(record.OriginalSettings.SettingID))
                                            {
                                                // The registry branch writes only the first two
                                                // original entries, joined with a comma. See
                                                // GetIPv4RestoreValues for how short lists are
                                                // handled.
                                                string[] ipValues = GetIPv4RestoreValues(record);
                                                string regPath4 = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{record.OriginalSettings.SettingID}";

                                                try
                                                {
                                                    if (record.OriginalSettings.DnsAutoAddress)
                                                    {
                                                        Microsoft.Win32.Registry.SetValue(regPath4, "NameServer", "");
                                                    }
                                                    else
                                                    {
                                                        Microsoft.Win32.Registry.SetValue(regPath4, "NameServer", $"{ipValues[0]},{ipValues[1]}");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logger?.LogMessage(this, LogMessageType.Error,
                                                        $"DnsSwitcher::SwitchBackDNS() - " +
                                                        $"Could not restore DNS IPV4 settings for adapter {record.OriginalSettings.SettingID} " +
                                                        $"at registry key'{regPath4}'",
                                                        ex);
                                                }
                                            }
                                        }
                                    }

                                    // IPv6 is always restored through the Tcpip6 registry key,
                                    // whether or not the adapter is IP-enabled. It also needs the
                                    // adapter to have been switched and to have a non-empty
                                    // SettingID.
                                    if (record.IsIPv6Switched && !string.IsNullOrEmpty(record.OriginalSettings.SettingID))
                                    {
                                        string[] ipValues = GetIPv6RestoreValues(record);
                                        string regPath6 = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{record.OriginalSettings.SettingID}";

                                        try
                                        {
                                            // An original automatic IPv6 configuration is restored
                                            // by writing an empty NameServer value.
                                            if (record.OriginalSettings.DnsAutoAddressIPv6)
                                            {
                                                Microsoft.Win32.Registry.SetValue(regPath6, "NameServer", "");

                                            }
                                            else
                                            {
                                                Microsoft.Win32.Registry.SetValue(regPath6, "NameServer", $"{ipValues[0]},{ipValues[1]}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger?.LogMessage(this, LogMessageType.Error,
                                                $"DnsSwitcher::SwitchBackDNS() - " +
                                                $"Could not restore DNS IPV6 settings for adapter {record.OriginalSettings.SettingID} " +
                                                $"at registry key'{regPath6}'",
                                                ex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Records are cleared for all adapters, including those skipped because their
                    // DNS changed outside this class or because no WMI instance matched. Those
                    // adapters will not be retried.
                    ClearSwitchRecords();
                    InitAdapterInfo();
                }
                // Logged after the lock is released, and not reached when no records exist.
                _logger?.LogMessage(this, LogMessageType.Information, $"DnsSwitcher::SwitchBackDNS() - Network adapters have been restored.");
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitcher::SwitchBackDNS() - Unexpected exception", ex);
                throw;
            }
        }

        private string[] GetIPv4RestoreValues(DnsSwitchRecord record)
        {
            if (record.IsIPv4Switched)
            {
                if (record.OriginalSettings.IPv4SearchOrder?.Length >= 2)
                {
                    string primaryAddr = string.IsNullOrEmpty(record.OriginalSettings.IPv4SearchOrder[0]) ? "" : record.OriginalSettings.IPv4SearchOrder[0];
                    string secondaryAddr = string.IsNullOrEmpty(record.OriginalSettings.IPv4SearchOrder[1]) ? "" : record.OriginalSettings.IPv4SearchOrder[1];
                    return new string[] { primaryAddr, secondaryAddr };
                }
            }
            return new string[] { "", "" };
        }

        /// <summary>
        /// Same rules as the IPv4 version, applied to the original IPv6 search order and the IPv6
        /// switched flag.
        /// </summary>
        private string[] GetIPv6RestoreValues(DnsSwitchRecord record)
        {
            if (record.IsIPv6Switched)
            {
                if (record.OriginalSettings.IPv6SearchOrder?.Length >= 2)
                {
                    string primaryAddr = string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[0]) ? "" : record.OriginalSettings.IPv6SearchOrder[0];
                    string secondaryAddr = string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[1]) ? "" : record.OriginalSettings.IPv6SearchOrder[1];
                    return new string[] { primaryAddr, secondaryAddr };
                }
            }
            return new string[] { "", "" };
        }

        private void AddSwitchRecord(DnsSwitchRecord record)
        {
            lock (_lock)
            {
                // Keep the original record on-hand since it's not updated as
                // we modify the DNS server search order.  Otherwise our 'restore'
                // operation is moot.
                if (_dnsSwitchRecords.TryGetValue(record.AdpaterSettingID, out DnsSwitchRecord? storedRecord))
                {
                    // Takes the configuration from before the first switch, not the one from
                    // before this switch, so that repeated switches still restore to the first
                    // state.
                    record.OriginalSettings = storedRecord.OriginalSettings;
                    _dnsSwitchRecords.Remove(record.AdpaterSettingID);
                }
                _dnsSwitchRecords.Add(record.AdpaterSettingID, record);
                // Purges the stored collection and then stores the whole dictionary again, so
                // persistence holds one current copy. This write happens once for each switched
                // adapter, and because it sits outside SwitchDNS's inner try blocks, a failure
                // here ends the switch pass.
                _persistence?.PurgeJSONRecords<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
            }
        }

        private void ClearSwitchRecords()
        {
            try
            {
                lock (_lock)
                {
                    // Memory is cleared first, and then the persisted copy is replaced with an
                    // empty dictionary.
                    _dnsSwitchRecords.Clear();
                    _persistence?.PurgeJSONRecords<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                    _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
                }
            }
            catch (Exception ex)
            {
                // A persistence failure is logged and swallowed. The in-memory records are then
                // empty while the store may still hold the old ones, and LoadDBRecords would bring
                // those back on the next Initialize.
                _logger?.LogMessage(this, LogMessageType.Error, "DnsSwitcher::ClearSwitchRecords() - Unexpected exception", ex);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Writes one line per cached adapter, separated by CRLF, as of the last refresh.
            _currentAdapterInfo?.ForEach(info => sb.Append(info.ToString() + "\r\n"));
            return sb.ToString();
        }

        public static bool IsIP(string? address)
        {
            // Accepts a string if it parses as either family.
            return IsIPv4(address) || IsIPv6(address);
        }

        public static bool IsIPv4(string? address)
        {
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return false;
                }
                return System.Net.IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetwork;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }

        public static bool IsIPv6(string? address)
        {
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return false;
                }
                // Null or empty input returns false before parsing. Addresses such as "::1" pass,
                // and so do those carrying a scope suffix, such as "fe80::1%3".
                return System.Net.IPAddress.Parse(address).AddressFamily == AddressFamily.InterNetworkV6;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }

    }
}

/*
 * Switches Windows DNS servers on IP-enabled network adapters to a given primary and secondary
 * pair, and later restores the earlier servers. Adapter state is read from WMI's
 * Win32_NetworkAdapterConfiguration and the Tcpip/Tcpip6 registry keys into NetworkAdapterInfo
 * snapshots. SwitchDNS sets IPv4 servers through WMI and IPv6 servers in the registry. For each
 * changed adapter it stores a record holding the pre-switch snapshot, keyed by SettingID and
 * persisted as one JSON dictionary. Initialize should run first so the adapter cache and any
 * records saved by an earlier run are loaded. SwitchBackDNS undoes the recorded switches and
 * clears the records, and one lock guards all shared state.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.DNS.Lib.Dns;
using Torvabex.Client.DB.Persistence;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;

namespace DnsPrototype.Model.DNS
{
    public class DnsSwitcher
    {
        /// <summary>
        /// Name of the persistence collection that holds the single JSON dictionary of switch
        /// records; both storing and loading use it.
        /// </summary>
        private const string _dnsSwitchRecordsCollectionName = "DnsSwitcher_SwitchRecords";
        /// <summary>
        /// May be null; every use goes through ?., so without it the records live only in memory.
        /// </summary>
        private readonly IDBPersist _persistence = null;
        private readonly IMessageLog _logger = null;
        /// <summary>
        /// Guards both collections below. Monitor locks are re-entrant, so methods that already
        /// hold it (CanSwitch, SwitchDNS, SwitchBackDNS) can call InitAdapterInfo and
        /// AddSwitchRecord without deadlocking.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Cache of IP-enabled adapters as last read by InitAdapterInfo; the public getters hand
        /// out copies, not these objects.
        /// </summary>
        private List<NetworkAdapterInfo> _currentAdapterInfo = new List<NetworkAdapterInfo>();
        /// <summary>
        /// Switch records keyed by adapter SettingID, one per adapter; a non-empty dictionary means
        /// some adapter may still carry switched DNS values.
        /// </summary>
        private Dictionary<string, DnsSwitchRecord> _dnsSwitchRecords = new Dictionary<string, DnsSwitchRecord>();

        /// <summary>
        /// Only stores the dependencies. No adapter query or load happens until Initialize is
        /// called, so until then IsSwitched is false and the cache is empty.
        /// </summary>
        public DnsSwitcher(IDBPersist persistence, IMessageLog logger)
        {
            _persistence = persistence;
            _logger = logger;
        }

        public bool IsSwitched
        {
            get
            {
                lock (_lock)
                {
                    // The lifted comparison makes a null dictionary read as false, just as an
                    // empty one does.
                    return _dnsSwitchRecords?.Count > 0;
                }
            }
        }

        /// <summary>
        /// Reads the adapters before loading the records; any failure is logged and rethrown, so
        /// the caller sees the original exception.
        /// </summary>
        public void Initialize()
        {
            try
            {
                _logger?.LogMessage(this, LogMessageType.INFO, "DnsSwitcher is initializing");
                InitAdapterInfo();
                LoadDBRecords();
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, "DnsSwitch::Initialize() - Exception caught", ex);
                throw;
            }
        }

        /// <summary>
        /// With refresh set, the WMI query runs first. Each cached entry is then cloned through the
        /// copy constructor under the lock, so callers can change the returned list and objects
        /// without touching the cache.
        /// </summary>
        public List<NetworkAdapterInfo> GetCurrentAdapterInfo(bool refresh = false)
        {
            try
            {
                if(refresh)
                {
                    InitAdapterInfo();
                }
                var returnvalue = new List<NetworkAdapterInfo>();
                lock (_lock)
                {
                    _currentAdapterInfo?.ForEach((info) => {
                        returnvalue.Add(new NetworkAdapterInfo(info));
                    });
                }
                return returnvalue;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, "DnsSwitch::GetCurrentAdapterInfo() - Exception caught", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns a new list with a new DnsSwitchRecord built from each stored one, or an empty
        /// list when nothing is recorded.
        /// </summary>
        public List<DnsSwitchRecord> GetSwitchRecords()
        {
            try
            {
                var records = new List<DnsSwitchRecord>();
                lock(_lock)
                {
                    _dnsSwitchRecords?.Values?.ToList().ForEach((rcd) => {
                        records.Add(new DnsSwitchRecord(rcd));
                    });
                }
                return records;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, "DnsSwitch::GetSwitchRecords() - Exception caught", ex);
                throw;
            }
        }

        /// <summary>
        /// Reports whether at least one cached adapter would be switched for either address family,
        /// by ORing the two Should checks over every adapter. Unlike SwitchDNS, both checks run
        /// whatever the settings' Has…SwitchValues flags say. With updateAdapterInfo false, the
        /// answer rests on the cache as last refreshed.
        /// </summary>
        public bool CanSwitch(SwitchDnsSettings settings, bool updateAdapterInfo = true)
        {
            var returnvalue = false;
            lock(_lock)
            {
                if(updateAdapterInfo)
                {
                    InitAdapterInfo();
                }
                foreach (var ad in _currentAdapterInfo)
                {
                    // For example, take two adapters where only the second has automatic DNS and
                    // onlyDHCPEnabled is set, with all other checks passing. The first gives
                    // false, the second true, so the result is true.
                    returnvalue |= ShouldSwitchIPv4(ad, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled) ||
                                   ShouldSwitchIPv6(ad, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled);
                }
            }
            return returnvalue;
        }

        private void LoadDBRecords()
        {
            try
            {
                lock (_lock)
                {
                    // The result may be null when nothing was stored or persistence is absent. The
                    // next line turns that into an empty dictionary, so later code can index it
                    // without null checks.
                    _dnsSwitchRecords = _persistence?.FindMaxJSONRecordType<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                    _dnsSwitchRecords = _dnsSwitchRecords ?? new Dictionary<string, DnsSwitchRecord>();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitch::Restore() - Exception caught", ex);
                throw;
            }
        }
        /// <summary>
        /// Rebuilds the cache from a fresh WMI query of adapters whose IPEnabled is true. The list
        /// is cleared before enumerating, so an exception part-way leaves only the adapters read so
        /// far; the exception is logged and rethrown.
        /// </summary>
        public void InitAdapterInfo(bool verboseLogging=true)
        {
            if(verboseLogging)
            {
                _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::InitAdapterInfo() - Querying for network adapter info.");
            }
            try
            {
                lock (_lock)
                {
                    using (var mgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        _currentAdapterInfo.Clear();
                        using (var instances = mgmtClass.GetInstances())
                        {
                            var mobjects = instances.Cast<ManagementObject>().Where(mo => (bool)mo["IPEnabled"]);
                            foreach (var mo in mobjects)
                            {
                               _currentAdapterInfo.Add(NetworkAdapterInfo.FromWMINetworkAdapter(mo));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::InitAdapterInfo() - Unexpected exception", ex);
                throw;
            }
        }
        public static void TestDnsSettings(SwitchDnsSettings settings)
        {
            if(!settings.HasSwitchableValues)
            {
                throw new ArgumentException("DnsSwitcher::TestDnsSettings() - No switchable settings were provided.");
            }
            if(settings.HasIPv4SwitchValues)
            {
                if(!IsIPv4(settings.PrimaryDNS) || !IsIPv4(settings.SecondaryDNS))
                {
                    throw new ArgumentException("DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv4 address. (Valid primary and secondary DNS addresses are required, if presented.)");
                }
            }
            if (settings.HasIPv6SwitchValues)
            {
                if (!IsIPv6(settings.PrimaryDNSv6) || !IsIPv6(settings.SecondaryDNSv6))
                {
                    throw new ArgumentException("DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv6 address. (Valid primary and secondary IPv6 addresses are required, if presented.)");
                }
            }
        }
        /// <summary>
        /// Validates the settings, then walks a live WMI query of IP-enabled adapters rather than
        /// the cache, so decisions use current values. For each adapter, IPv4 is set through
        /// SetDNSServerSearchOrder and IPv6 through the Tcpip6 NameServer registry value. A failure
        /// in either family is logged and leaves that family unmarked, without stopping the loop.
        /// Adapters with at least one change get a record, and the cache is refreshed after the
        /// lock is released.
        /// </summary>
        public void SwitchDNS(SwitchDnsSettings settings)
        {
            try
            {
                TestDnsSettings(settings);
                if(settings.HasIPv4SwitchValues)
                {
                    _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchDNS() - Changing DNS IPv4 values to primary:" +
                                                                   $" {settings.PrimaryDNS} and secondary {settings.SecondaryDNS} IPs");
                }
                if (settings.HasIPv6SwitchValues)
                {
                    _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchDNS() - Changing DNS IPv6 values to primary:" +
                                                                   $" {settings.PrimaryDNSv6} and secondary {settings.SecondaryDNSv6} IPs");
                }
                lock (_lock)
                {
                    using (var mgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        using (var instances = mgmtClass.GetInstances())
                        {
                            var mobjects = instances.Cast<ManagementObject>().Where(mo => (bool)mo["IPEnabled"]);
                            foreach (var mo in mobjects)
                            {
                                var info = NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                                // The snapshot is taken before any change, so OriginalSettings
                                // holds the adapter's pre-switch servers and auto flags, which
                                // SwitchBackDNS later restores.
                                DnsSwitchRecord record = new DnsSwitchRecord()
                                {
                                    AdpaterIndex = info.InterfaceIndex,
                                    AdpaterSettingID = info.SettingID,
                                    OriginalSettings = info,
                                };
                                if(settings.HasIPv4SwitchValues && ShouldSwitchIPv4(info, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled))
                                {
                                    using (var setDnsServerSearchOrder = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchDNS() - Switching the IPv4 DNS settings for '{info.Description}' " +
                                                                                       $"to primary: {settings.PrimaryDNS} and secondary: {settings.SecondaryDNS}.");
                                        try
                                        {
                                            setDnsServerSearchOrder["DNSServerSearchOrder"] = new Object[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                            // The WMI return value is checked. 0 means success and
                                            // 1 means success with a reboot required.
                                            var returnValue = mo.InvokeMethod("SetDNSServerSearchOrder", setDnsServerSearchOrder, null);
                                            // Any value above 1 counts as failure. Throwing here
                                            // lands in the catch below, so IsIPv4Switched stays
                                            // false for this adapter.
                                            if (Convert.ToUInt32(returnValue) > 1)
                                            {
                                                throw new InvalidOperationException($"SetDNSServerSearchOrder returned {returnValue} for '{info.Description}'.");
                                            }
                                            record.IsIPv4Switched = true;
                                            // SwitchBackDNS later looks for these exact values in
                                            // the live search order to tell whether DNS was
                                            // changed by something else.
                                            record.SwitchedDNSValues = new string[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                        }
                                        catch(Exception ex)
                                        {
                                            _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::SwitchDNS() - Could not switch IPv4 DNS", ex);
                                        }
                                    }
                                }

                                if (settings.HasIPv6SwitchValues && ShouldSwitchIPv6(info, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled))
                                {
                                    _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchDNS() - Switching the IPv6 DNS settings for '{info.Description}' " +
                                                                                      $"to primary: {settings.PrimaryDNSv6} and secondary: {settings.SecondaryDNSv6}.");
                                    try
                                    {
                                        // Written as "primary,secondary", the same comma form
                                        // NetworkAdapterInfo splits when reading IPv6SearchOrder.
                                        // A non-empty value also makes the adapter read as
                                        // DnsAutoAddressIPv6 false from then on.
                                        Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{info.SettingID}",
                                                          "NameServer", $"{settings.PrimaryDNSv6},{settings.SecondaryDNSv6}");
                                        record.IsIPv6Switched = true;
                                        record.SwitchedDNSValuesV6 = new string[] { settings.PrimaryDNSv6, settings.SecondaryDNSv6 };
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::SwitchDNS() - Could not switch IPv6 DNS", ex);
                                    }
                                }

                                // An adapter with neither family switched gets no record, so every
                                // stored record marks at least one change.
                                if (record.IsIPv4Switched || record.IsIPv6Switched)
                                {
                                    AddSwitchRecord(record);
                                }
                            }
                        }
                    }
                }
                InitAdapterInfo();
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::SwitchDNS() - Unexpected exception", ex);
                throw;
            }
        }
        /// <summary>
        /// Returns false, with a debug log, when any of these holds: the adapter already has
        /// exactly this pair, it is a VMware or Hyper-V adapter, it has a DNS domain while
        /// skipDNSDomain is set, or it uses static DNS while onlyDHCPEnabled is set. Otherwise it
        /// returns true. The checks run in that order and the first match decides.
        /// </summary>
        private bool ShouldSwitchIPv4(NetworkAdapterInfo info, string primaryDNS, string secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled)
        {
            if (info.IPv4SearchOrder?.Length == 2 && info.IPv4SearchOrder[0] == primaryDNS && info.IPv4SearchOrder[1] == secondaryDNS)
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                                                                $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
                return false;
            }

            // Lower-casing makes the match case-insensitive, so a description containing "Hyper-V"
            // is caught too.
            if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG,
                    $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' is a virtual adapter and will not be switched.");
                return false;
            }

            if (skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                                                                $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
                return false;
            }

            DnsSwitchRecord record;
            // A static-DNS adapter that already has a record still qualifies. Its static servers
            // may be the ones set by an earlier switch, and without this exemption a second switch
            // to new values would be refused for that adapter.
            if (!info.DnsAutoAddress && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out record))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' is not using DHCP assigned DNS servers (and will not be switched).");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Same checks in the same order as ShouldSwitchIPv4, applied to the IPv6 search order read
        /// from the registry and to DnsAutoAddressIPv6.
        /// </summary>
        private bool ShouldSwitchIPv6(NetworkAdapterInfo info, string primaryDNS, string secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled)
        {
            if (info.IPv6SearchOrder?.Length == 2 && info.IPv6SearchOrder[0] == primaryDNS && info.IPv6SearchOrder[1] == secondaryDNS)
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                                                                $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
                return false;
            }

            if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG,
                    $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' is a virtual adapter and will not be switched.");
                return false;
            }

            if (skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                                                                $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
                return false;
            }

            DnsSwitchRecord record;
            // After an IPv6 switch the registry value is non-empty, so DnsAutoAddressIPv6 reads
            // false; the record lookup is what keeps such an adapter switchable.
            if (!info.DnsAutoAddressIPv6 && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out record))
            {
                _logger?.LogMessage(this, LogMessageType.DEBUG, $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' is not using auto assigned DNS servers for IPv6 (and will not be switched).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restores every adapter that has a record and still carries all of its switched servers,
        /// then clears every record and refreshes the cache. Records for adapters no longer listed,
        /// or whose DNS was changed elsewhere, are dropped without restoring. IPv4 is restored
        /// through WMI and IPv6 through the registry.
        /// </summary>
        public void SwitchBackDNS()
        {
            try
            {
                _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - Restoring DNS servers.");
                lock (_lock)
                {
                    // With no records it returns at once: no WMI query, no clearing and no cache
                    // refresh.
                    if ((_dnsSwitchRecords?.Count ?? 0) == 0)
                    {
                        return;
                    }
                    using (var mgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
                    {
                        using (var instances = mgmtClass.GetInstances())
                        {
                            var mobjects = instances.Cast<ManagementObject>().Where(mo => (bool)mo["IPEnabled"]);
                            foreach (var mo in mobjects)
                            {
                                var info = NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                                DnsSwitchRecord record;
                                if (!_dnsSwitchRecords.TryGetValue(info.SettingID, out record))
                                {
                                    _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - No change record found for the adapter '{info.Description}'.");
                                    continue;
                                }
                                _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - Restoring DNS for adapter '{info.Description}'.");

                                // IPv4
                                var shouldDoChange = true;
                                if (record.SwitchedDNSValues != null)
                                {
                                    foreach (var addr in record.SwitchedDNSValues)
                                    {
                                        if (!(info.IPv4SearchOrder?.Any(ip => addr == ip) ?? false))
                                        {
                                            _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - The adapter '{info.Description}' IPv4 DNS has changed outside of SwitchDNS operations and will not be restored.");
                                            shouldDoChange = false;
                                            break;
                                        }
                                    }
                                }

                                // IPv6
                                if (record.SwitchedDNSValuesV6 != null)
                                {
                                    // The same flag covers both families, so a change found in
                                    // either one blocks restoring both on this adapter.
                                    foreach (var addr in record.SwitchedDNSValuesV6)
                                    {
                                        if (!info.IPv6SearchOrder.Any(ip => addr == ip))
                                        {
                                            _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - The adapter '{info.Description}' IPv6 DNShas changed outside of SwitchDNS operations and will not be restored.");
                                            shouldDoChange = false;
                                            break;
                                        }
                                    }
                                }

                                if (shouldDoChange)
                                {
                                    // Runs only for an adapter whose IPv4 was switched; an
                                    // IPv6-only record leaves IPv4 alone.
                                    if (record.IsIPv4Switched)
                                    using (var setDnsServerSearchOrder = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        // An adapter that originally had automatic IPv4 DNS gets
                                        // an empty server list. Otherwise its saved static list is
                                        // written back as it was.
                                        if (record.OriginalSettings.DnsAutoAddress)
                                        {
                                            setDnsServerSearchOrder["DNSServerSearchOrder"] = new object[] { };
                                        }
                                        else
                                        {
                                            setDnsServerSearchOrder["DNSServerSearchOrder"] = record.OriginalSettings.IPv4SearchOrder;
                                        }
                                        mo.InvokeMethod("SetDNSServerSearchOrder", setDnsServerSearchOrder, null);
                                    }
                                    // The registry key path is built from SettingID, so without
                                    // one there is nowhere to write.
                                    if (record.IsIPv6Switched && !String.IsNullOrEmpty(record.OriginalSettings.SettingID))
                                    {
                                        // Always two entries, with empty strings where the
                                        // original had fewer servers.
                                        var restoreValues = GetIPv6RestoreValues(record);
                                        var key = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{record.OriginalSettings.SettingID}";

                                        try
                                        {
                                            // This must be done via registry since WMI won't allow releasing the .Net IPV6 DNS servers once overridden by WMI.
                                            if (record.OriginalSettings.DnsAutoAddressIPv6)
                                            {
                                                // An empty NameServer is the state that
                                                // NetworkAdapterInfo reads as automatic IPv6 DNS.
                                                Registry.SetValue(key,
                                                                  "NameServer", "");
                                            }
                                            else
                                            {
                                                // Written as "p,s". Empty entries are left out, and
                                                // a third or later original server is dropped.
                                                Registry.SetValue(key,
                                                                  "NameServer", string.Join(",", restoreValues.Where(v => !string.IsNullOrEmpty(v))));
                                            }
                                        }
                                        catch(Exception ex)
                                        {
                                            _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::SwitchBackDNS() - " +
                                                                                            $"Could not restore DNS IPV6 settings for adapter {record.OriginalSettings.SettingID} " +
                                                                                            $"at registry key'{key}'", ex);
                                        }
                                    }
                                }
                                
                            }
                        }
                    }
                    // Runs for every adapter, including ones skipped above. After this call no
                    // record survives and IsSwitched is false.
                    ClearSwitchRecords();
                    InitAdapterInfo();
                    _logger?.LogMessage(this, LogMessageType.INFO, $"DnsSwitcher::SwitchBackDNS() - Network adapters have been restored.");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::SwitchBackDNS() - Unexpected exception", ex);
                throw;
            }
        }
        /// <summary>
        /// Builds a fixed two-element [primary, secondary] array from the record's original IPv6
        /// servers. For example, original ["fd00::1"] gives ["fd00::1",""]. A null or empty
        /// original, or an unswitched record, gives ["",""]. A third or later server is not
        /// included.
        /// </summary>
        private string[] GetIPv6RestoreValues(DnsSwitchRecord record)
        {
            if (record.IsIPv6Switched)
            {
                if (record.OriginalSettings.IPv6SearchOrder?.Length >= 1)
                {
                    var p = string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[0]) ? "" : record.OriginalSettings.IPv6SearchOrder[0];
                    var s = record.OriginalSettings.IPv6SearchOrder.Length < 2 || string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[1]) ? "" : record.OriginalSettings.IPv6SearchOrder[1];
                    return new string[] { p, s };
                }
            }
            return new string[] { "", "" };
        }
        /// <summary>
        /// Merges a new record into any existing one for the same SettingID before storing. The
        /// existing OriginalSettings win, so a second switch does not save already-switched values
        /// as the originals. A family the new record did not switch keeps its earlier flag and
        /// values. For example, IPv4 switched first and then an IPv6-only switch yields a record
        /// with both families switched and the first pre-switch snapshot.
        /// </summary>
        private void AddSwitchRecord(DnsSwitchRecord record)
        {
            lock (_lock)
            {
                DnsSwitchRecord existing;
                if (_dnsSwitchRecords.TryGetValue(record.AdpaterSettingID, out existing))
                {
                    record.OriginalSettings = existing.OriginalSettings;
                    if (!record.IsIPv4Switched)
                    {
                        record.IsIPv4Switched = existing.IsIPv4Switched;
                        record.SwitchedDNSValues = existing.SwitchedDNSValues;
                    }
                    if (!record.IsIPv6Switched)
                    {
                        record.IsIPv6Switched = existing.IsIPv6Switched;
                        record.SwitchedDNSValuesV6 = existing.SwitchedDNSValuesV6;
                    }
                    _dnsSwitchRecords.Remove(record.AdpaterSettingID);
                }
                _dnsSwitchRecords.Add(record.AdpaterSettingID, record);
                // The whole dictionary is rewritten on every add. The old stored records are
                // purged and the current dictionary is stored as a single JSON record, which
                // LoadDBRecords reads back.
                _persistence?.PurgeJSONRecords<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
            }
        }
        /// <summary>
        /// Empties the records in memory, and in storage by storing an empty dictionary. Errors are
        /// logged and not rethrown, so SwitchBackDNS still goes on to refresh the cache.
        /// </summary>
        private void ClearSwitchRecords()
        {
            try
            {
                lock (_lock)
                {
                    _dnsSwitchRecords.Clear();
                    _persistence?.PurgeJSONRecords<Dictionary<string, DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                    _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
                }
            }
            catch(Exception ex)
            {
                _logger?.LogMessage(this, LogMessageType.ERROR, $"DnsSwitcher::ClearSwitchRecords() - Unexpected exception", ex);
            }
        }

        /// <summary>
        /// Produces one block per cached adapter, each followed by CRLF; an empty cache gives an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            _currentAdapterInfo?.ForEach(info => sb.Append(info.ToString() + "\r\n"));
            return sb.ToString();
        }
        /// <summary>
        /// True for any address that parses as either IPv4 or IPv6.
        /// </summary>
        public static bool IsIP(string address)
        {
            return IsIPv4(address) || IsIPv6(address);
        }

        /// <summary>
        /// Null or empty input gives false before parsing, and a FormatException from parsing also
        /// gives false. Only text that parses to an IPv4-family address returns true.
        /// </summary>
        public static bool IsIPv4(string address)
        {
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return false;
                }

                IPAddress ip = IPAddress.Parse(address);
                return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static bool IsIPv6(string address)
        {
            try
            {
                if (string.IsNullOrEmpty(address))
                {
                    return false;
                }

                IPAddress ip = IPAddress.Parse(address);
                return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

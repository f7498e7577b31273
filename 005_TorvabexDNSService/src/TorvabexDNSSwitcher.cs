/*
 * Changes, tracks and restores the DNS server lists of Windows network adapters. For IPv4 on
 * enabled adapters it uses WMI's Win32_NetworkAdapterConfiguration SetDNSServerSearchOrder;
 * otherwise it writes the NameServer values under the Tcpip and Tcpip6 Interfaces registry keys.
 * Initialize is meant to run first: it snapshots the adapters into _currentAdapterInfo and reloads
 * the persisted switch records, so a restarted service can still switch back. SwitchDNS validates
 * the settings, filters each adapter through ShouldSwitchIPv4 and ShouldSwitchIPv6, writes the new
 * servers and saves one record per changed adapter, keyed by SettingID, through AddSwitchRecord;
 * SwitchBackDNS uses those records to restore the earlier servers, while GlobalSetAutoDns and
 * GlobalRegSetAutoDns reset adapters to automatic DNS without them. The adapter snapshot and the
 * record dictionary are shared state guarded by _lock, which the same thread may take again, so
 * the nested locked calls do not deadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvabex.DNS.Service;

/// <summary>
/// SwitchDNS, GlobalSetAutoDns and SwitchBackDNS enumerate the WMI adapters afresh and act on the
/// live objects, while CanSwitch, GetCurrentAdapterInfo and ToString read the cached snapshot,
/// which those write methods normally refresh once they finish.
/// </summary>
public class TorvabexDnsSwitcher
{
    /// <summary>
    /// One monitor guards both _currentAdapterInfo and _dnsSwitchRecords; the write methods hold it
    /// across a whole WMI enumeration, so readers such as IsSwitched wait until that enumeration
    /// ends.
    /// </summary>
    private object _lock = new object();
    /// <summary>
    /// Collection name under which the whole record dictionary is kept as a single JSON record;
    /// LoadDBRecords reads it back, and every change purges it and stores the dictionary again.
    /// </summary>
    private const string _dnsSwitchRecordsCollectionName = "DnsSwitcher_SwitchRecords";
    /// <summary>
    /// Set once in the constructor; every use goes through ?., so with a null persistence the
    /// records live only in memory and are gone after a restart.
    /// </summary>
    private Torvabex.Client.DB.Persistence.IDBPersist? _persistence = null;
    /// <summary>
    /// Cached adapter list, cleared and refilled by InitAdapterInfo; outside callers only ever
    /// receive copies of its entries.
    /// </summary>
    private List<Torvabex.DNS.Lib.Dns.NetworkAdapterInfo> _currentAdapterInfo
        = new List<Torvabex.DNS.Lib.Dns.NetworkAdapterInfo>();
    /// <summary>
    /// DNS switch records
    /// </summary>
    private Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord> _dnsSwitchRecords
        = new Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord>();
    /// <summary>
    /// Optional; every log call uses ?., so a null logger silences all logging without raising
    /// errors.
    /// </summary>
    private Torvabex.Client.Common.Logging.IMessageLog? _logger = null;

    //-------------------------------------------------------------------------
    public bool IsSwitched
    {
        get
        {
            lock (_lock)
            {
                // The lifted comparison makes a null dictionary read as false, so "switched" means
                // at least one adapter record is held, loaded or newly added.
                return (_dnsSwitchRecords?.Count > 0);
            }
        }
    }

    //-------------------------------------------------------------------------
    public TorvabexDnsSwitcher(Torvabex.Client.DB.Persistence.IDBPersist persistence, Torvabex.Client.Common.Logging.IMessageLog logger)
    {
        // Neither argument is checked here; a null persistence or logger simply turns storing or
        // logging off.
        _persistence = persistence;
        _logger = logger;
    }

    /// <summary>
    /// Initialize the switcher.
    /// </summary>
    public void Initialize(bool ipEnabledOnly)
    {
        try
        {
            // Adapters are read before records are loaded; if either step throws it is logged and
            // rethrown, and when the adapter query fails the records stay empty.
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, $"DnsSwitcher is initializing");
            
            // Populate the system adapter info for the server.
            InitAdapterInfo(ipEnabledOnly);

            // Load any previously SwitchDNS records from the database.
            // This way we cannot modify the system state when shutting down.
            LoadDBRecords();
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitch::Initialize() - Exception caught", ex);
            throw;
        }
    }

    /// <summary>
    /// Get the current NetworkAdapter info from the system.
    /// </summary>
    /// <param name="refresh">If true, the adapter info will be refreshed from the sytem.</param>
    /// <returns>A list of NetworkAdapter info.</returns>
    public List<Torvabex.DNS.Lib.Dns.NetworkAdapterInfo> GetCurrentAdapterInfo(bool ipEnabledOnly, bool refresh = false)
    {
        try
        {
            // With refresh set, the WMI query runs again under the same ipEnabledOnly filter;
            // otherwise the list from the last refresh is returned, which is empty before any
            // refresh has run.
            if (refresh)
            {
                InitAdapterInfo(ipEnabledOnly);
            }
            List<Torvabex.DNS.Lib.Dns.NetworkAdapterInfo> results = new List<Torvabex.DNS.Lib.Dns.NetworkAdapterInfo>();
            lock (_lock)
            {
                // Each entry goes through the NetworkAdapterInfo constructor that takes an
                // existing instance, so callers get new objects in a new list and cannot alter the
                // cache.
                _currentAdapterInfo?.ForEach(info => { results.Add(new Torvabex.DNS.Lib.Dns.NetworkAdapterInfo(info)); });
            }
            return results;

        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitch::GetCurrentAdapterInfo() - Exception caught", ex);
            throw;
        }
    }

    /// <summary>
    /// Get the DNS switch change records.
    /// </summary>
    /// <returns>A list of dns switch recods.</returns>
    public List<Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord> GetSwitchRecords()
    {
        try 
        {
            List<Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord> records = new List<SDK.Model.DnsSwitchRecord>();

            lock(_lock) 
            {
                // Records are copied under the lock in the same way, through the DnsSwitchRecord
                // constructor taking a record, so the returned list is detached from the
                // dictionary.
                _dnsSwitchRecords.Values?.ToList().ForEach(record => { records.Add(new Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord(record)); });
            }
            return records;
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitch::GetSwitchRecords() - Exception caught", ex);
            throw;
        }
    }

    /// <summary>
    /// Check if the network as passed or let to lock on 127.0.0.1, ::1
    /// </summary>
    /// <param name="noSwitch">Cards to not switch</param>
    /// <returns>True if at least one can switch to 127.0.0.1 and it's not switched already</returns>
    public bool CanSwitchLocal(List<string> noSwitch, bool ipEnabledOnly, bool resultOfCallByTimer = false)
    {
        Torvabex.DNS.Service.SDK.Model.SwitchDnsSettings localSettings = new SDK.Model.SwitchDnsSettings() { 
            PrimaryDNS = "127.0.0.1", SecondaryDNS = "127.0.0.1", PrimaryDNSv6 = "::1", SecondaryDNSv6 = "::1" 
        };
        // Passes updateAdapterInfo as true, so every call, timer-driven or not, re-queries WMI
        // before judging the adapters.
        return CanSwitch(localSettings, ipEnabledOnly, noSwitch, true, resultOfCallByTimer);
    }

    /// <summary>
    /// Check if at least one network card can be switched to the new values provided
    /// </summary>
    /// <param name="settings">Switch settings to check against</param>
    /// <param name="noSwitch">Cards to not switch</param>
    /// <returns>True if at least one network card can be switched (and it's not already switched to the provided values)</returns>
    public bool CanSwitch(Torvabex.DNS.Service.SDK.Model.SwitchDnsSettings settings, bool ipEnabledOnly, List<string> noSwitch, bool updateAdapterInfo = true, bool resultOfCallByTimer = false)
    {
        // The result is an OR over every cached adapter and both families: a single adapter that
        // could switch either family makes it true.
        bool canSwitch = false;

        lock(_lock) 
        {
            if(updateAdapterInfo) 
            {
                // The timer path passes verboseLogging false to InitAdapterInfo and, below, to
                // both ShouldSwitch methods, so its repeated checks write no info or debug lines.
                InitAdapterInfo(ipEnabledOnly, !resultOfCallByTimer);
            }
            _currentAdapterInfo.ForEach(info =>
            {
                // On the timer path an adapter already matching is skipped before
                // ShouldSwitchIPv4; that method rejects such adapters first anyway, so the outcome
                // is the same and only the call is avoided.
                if (!resultOfCallByTimer || !IpV4SettingsTheSame(info, settings.PrimaryDNS, settings.SecondaryDNS))
                {
                    canSwitch = (ShouldSwitchIPv4(info, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled, noSwitch, !resultOfCallByTimer) || canSwitch);
                }
                if (!resultOfCallByTimer || !IpV6SettingsTheSame(info, settings.PrimaryDNSv6, settings.SecondaryDNSv6))
                {
                    // IPv6 is judged independently of IPv4; CanSwitch does not consult
                    // HasIPv4SwitchValues or HasIPv6SwitchValues, so unset proposed values are
                    // compared like any others.
                    canSwitch = (ShouldSwitchIPv6(info, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled, noSwitch, !resultOfCallByTimer) || canSwitch);
                }
            });
        }
        return canSwitch;
    }

    //-------------------------------------------------------------------------
    private void LoadDBRecords()
    {
        try
        {
            lock (_lock)
            {
                // The stored dictionary replaces the in-memory one wholesale, dropping anything
                // held before.
                _dnsSwitchRecords = _persistence?.FindMaxJSONRecordType<Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                // A missing stored record comes back as null and becomes an empty dictionary, so
                // later TryGetValue, Count and Add calls never meet null.
                _dnsSwitchRecords = _dnsSwitchRecords ?? new Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord>();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitch::Restore() - Exception caught", ex);
            // Rethrown to Initialize, which logs the failure a second time and rethrows it to its
            // caller.
            throw;
        }
    }

    /// <summary>
    /// Update the network adapter info.
    /// </summary>
    public void InitAdapterInfo(bool ipEnabledOnly, bool verboseLogging = true)
    {
        // The flag only suppresses this opening info line; failures below are logged whatever it
        // is set to.
        if (verboseLogging)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, 
                $"DnsSwitcher::InitAdapterInfo() - Querying for network adapter info.");
        }
        try
        {
            lock (_lock)
            {
                using (System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    // The cache is cleared before the enumeration starts; if WMI throws partway,
                    // it keeps only the adapters added so far and the exception is rethrown.
                    _currentAdapterInfo.Clear();

                    using (System.Management.ManagementObjectCollection moc = mc.GetInstances())
                    {
                        // Adapters are filtered on WMI's IPEnabled property cast to bool; the same
                        // filter appears in SwitchDNS, GlobalSetAutoDns and SwitchBackDNS, so for
                        // one ipEnabledOnly value they all see the same adapter set.
                        foreach (System.Management.ManagementObject mo in ipEnabledOnly ?
                            moc.Cast<System.Management.ManagementObject>().Where(mo => (bool)mo["IPEnabled"]) :
                            moc.Cast<System.Management.ManagementObject>())
                        {
                            _currentAdapterInfo.Add(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo.FromWMINetworkAdapter(mo));
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error, 
                $"DnsSwitcher::InitAdapterInfo() - Unexpected exception", ex);
            throw;
        }
    }

    //-------------------------------------------------------------------------
    public static void TestDnsSettings(Torvabex.DNS.Service.SDK.Model.SwitchDnsSettings settings)
    {
        // Static check that SwitchDNS runs before touching anything; it throws ArgumentException
        // unless the settings report at least one family to switch.
        if (!settings.HasSwitchableValues)
        {
            throw new ArgumentException("DnsSwitcher::TestDnsSettings() - No switchable settings were provided.");
        }
        if (settings.HasIPv4SwitchValues)
        {
            if (!IsIPv4(settings.PrimaryDNS) || !IsIPv4(settings.SecondaryDNS))
            {
                throw new ArgumentException("DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv4 address. (Valid primary and secondary DNS addresses are required, if presented.)");
            }
        }
        if (settings.HasIPv6SwitchValues)
        {
            // IsIPv6 also checks the address family, so an IPv4 literal placed in an IPv6 field is
            // rejected here.
            if (!IsIPv6(settings.PrimaryDNSv6) || !IsIPv6(settings.SecondaryDNSv6))
            {
                throw new ArgumentException("DnsSwitcher::TestDnsSettings() - One of the arguments is an invalid IPv6 address. (Valid primary and secondary IPv6 addresses are required, if presented.)");
            }
        }
    }

    /// <summary>
    /// Switch all active physical cards to the new DNS values.
    /// </summary>
    /// <param name="settings">The DNS server addresses to switch to.</param>
    public void SwitchDNS(Torvabex.DNS.Service.SDK.Model.SwitchDnsSettings settings, bool ipEnabledOnly, List<string> noSwitch)
    {
        try
        {
            // Validation comes before any logging or adapter change; an invalid setting reaches
            // the outer catch, is logged and rethrown, and nothing on the machine has been
            // altered.
            TestDnsSettings(settings);

            if (settings.HasIPv4SwitchValues)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                    $"DnsSwitcher::SwitchDNS() - Changing DNS IPv4 values to primary:" +
                    $" {settings.PrimaryDNS} and secondary {settings.SecondaryDNS} IPs");
            }
            if (settings.HasIPv6SwitchValues)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                    $"DnsSwitcher::SwitchDNS() - Changing DNS IPv6 values to primary:" +
                    $" {settings.PrimaryDNSv6} and secondary {settings.SecondaryDNSv6} IPs");
            }
            
            // The lock is held for the whole enumeration and every write; AddSwitchRecord takes it
            // again on the same thread.
            lock (_lock)
            {
                using (System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    using (System.Management.ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (System.Management.ManagementObject mo in ipEnabledOnly ?
                            moc.Cast<System.Management.ManagementObject>().Where(mo => (bool)mo["IPEnabled"]) :
                            moc.Cast<System.Management.ManagementObject>())
                        {
                            // Read before anything is written to this adapter, so it captures the
                            // pre-switch state that the record keeps as OriginalSettings, unless
                            // AddSwitchRecord swaps in an older one.
                            Torvabex.DNS.Lib.Dns.NetworkAdapterInfo original = Torvabex.DNS.Lib.Dns.NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                            // The record is keyed later by AdpaterSettingID; the property names
                            // are used as the model spells them.
                            Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord record = new Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord
                            {
                                AdpaterIndex = original.InterfaceIndex,
                                AdpaterSettingID = original.SettingID,
                                OriginalSettings = original
                            };

                            // ShouldSwitchIPv4 also consults _dnsSwitchRecords for its DHCP-only
                            // rule, so an adapter recorded by an earlier switch can be switched
                            // again even if it now reports static DNS.
                            if(settings.HasIPv4SwitchValues && ShouldSwitchIPv4(original, settings.PrimaryDNS, settings.SecondaryDNS, settings.SkipDNSDomain, settings.OnlyDHCPEnabled, noSwitch))
                            {
                                // Adapters whose info says Enabled go through WMI; the others get
                                // the registry NameServer value written directly as a
                                // comma-separated list.
                                if (original.Enabled)
                                {
                                    using (System.Management.ManagementBaseObject newDNS = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                    {
                                        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                            $"DnsSwitcher::SwitchDNS() - Switching the IPv4 DNS settings for '{original.Description}' " +
                                            $"to primary: {settings.PrimaryDNS} and secondary: {settings.SecondaryDNS}.");

                                        try
                                        {
                                            // Exactly two entries, primary first, which is the
                                            // shape IpV4SettingsTheSame later expects when it
                                            // compares.
                                            newDNS["DNSServerSearchOrder"] = new object[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                            // A failed invoke, or a WMI return value above 1 (0 is
                                            // success, 1 success with a reboot required), is logged
                                            // and the adapter is simply left unswitched.
                                            // IsIPv4Switched stays false and no record is added
                                            // unless IPv6 succeeds.
                                            var returnValue = mo.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                                            if (Convert.ToUInt32(returnValue) > 1)
                                            {
                                                throw new InvalidOperationException($"SetDNSServerSearchOrder returned {returnValue} for '{original.Description}'.");
                                            }
                                            // Only set once the invoke returned 0 or 1, so the
                                            // record reflects a change WMI accepted.
                                            record.IsIPv4Switched = true;
                                            record.SwitchedDNSValues = new string[] {settings.PrimaryDNS, settings.SecondaryDNS};
                                        }
                                        catch (Exception ex)
                                        {
                                            // Logged and swallowed; the loop goes on to this
                                            // adapter's IPv6 step and then to the remaining
                                            // adapters.
                                            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error, $"DnsSwitcher::SwitchDNS() - Could not switch IPv4 DNS", ex);
                                        }
                                    }
                                }
                                else
                                {
                                    // Disconnected adapters need to be changed via the registry.
                                    Microsoft.Win32.Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{original.SettingID}", "NameServer", settings.PrimaryDNS + "," + settings.SecondaryDNS);
                                    // These lines run only after the registry write succeeded;
                                    // that write has no try of its own, so a failure ends the loop
                                    // through the outer catch, keeping records already added for
                                    // earlier adapters.
                                    record.IsIPv4Switched = true;
                                    record.SwitchedDNSValues = new string[] { settings.PrimaryDNS, settings.SecondaryDNS };
                                }
                            }
                            // IPv6 is handled whatever happened to IPv4, and always through the
                            // Tcpip6 registry key, with no WMI call and no check of Enabled.
                            if (settings.HasIPv6SwitchValues && ShouldSwitchIPv6(original, settings.PrimaryDNSv6, settings.SecondaryDNSv6, settings.SkipDNSDomain, settings.OnlyDHCPEnabled, noSwitch))
                            {
                                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                    $"DnsSwitcher::SwitchDNS() - Switching the IPv6 DNS settings for '{original.Description}' " +
                                    $"to primary: {settings.PrimaryDNSv6} and secondary: {settings.SecondaryDNSv6}.");
                                try
                                {
                                    // Written as "primary,secondary", for example "::1,::1" when
                                    // switching locally.
                                    Microsoft.Win32.Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{original.SettingID}", "NameServer", settings.PrimaryDNSv6 + "," + settings.SecondaryDNSv6);
                                    record.IsIPv6Switched = true;
                                    record.SwitchedDNSValuesV6 = new string[] { settings.PrimaryDNSv6, settings.SecondaryDNSv6 };
                                }
                                catch (Exception ex)
                                {
                                    // A failed registry write is logged and the adapter's IPv6
                                    // simply stays unswitched.
                                    _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error, $"DnsSwitcher::SwitchDNS() - Could not switch IPv6 DNS", ex);
                                }
                            }
                            // An adapter changed in neither family gets no new record, and any
                            // record it already had is left as it was.
                            if(record.IsIPv4Switched || record.IsIPv6Switched)
                            {
                                // Persisted per adapter, so a failure later in the loop still
                                // leaves earlier switches recorded; once the loop ends, the
                                // snapshot is refreshed outside the lock.
                                AddSwitchRecord(record);
                            }
                        }
                    }
                }
            }
            // Grab the new status
            InitAdapterInfo(ipEnabledOnly);
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitcher::SwitchDNS() - Unexpected exception", ex);
            throw;
        }
    }

    /// <summary>
    /// Gets the current switch state of the local machine.
    /// </summary>
    /// <param name="updateAdapterInfo">True to refresh the network adapter info from the system.</param>
    public Torvabex.DNS.Service.SDK.Model.DnsSwitchState GetSwitchState(bool updateAdapterInfo, bool ipEnabledOnly, List<string> noSwitch)
    {
        // The initializers run in order: IsSwitched, then CanSwitchLocal, which always re-queries
        // adapters, then GetSwitchRecords, then GetCurrentAdapterInfo. Each takes the lock
        // separately, so the parts are not one atomic snapshot, and updateAdapterInfo true causes
        // a second WMI query.
        return new SDK.Model.DnsSwitchState
        {
            IsSwitched = IsSwitched,
            CanSwitch = CanSwitchLocal(noSwitch, ipEnabledOnly),
            DnsSwitchRecords = GetSwitchRecords(),
            NetworkAdapterInfo = GetCurrentAdapterInfo(ipEnabledOnly, updateAdapterInfo)
        };
    }


    //-------------------------------------------------------------------------
    private bool ShouldSwitchIPv4(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info, string primaryDNS, string secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled, List<string> noSwitch, bool verboseLogging = true) {
        // The checks run in a fixed order and the first one that applies returns false, logging
        // its reason at Debug level when verbose.
        if (IpV4SettingsTheSame(info, primaryDNS, secondaryDNS))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                    $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
            }
            return false;
        }
        // Substring match on the lowered description, so for example "Hyper-V Virtual Ethernet
        // Adapter" or any description containing "vmware" is never switched.
        if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description + 
                    "' is a virtual adapter and will not be switched.");
            }
            return false;
        }
        // Applies only when skipDNSDomain is set; a DNSDomain that is empty or whitespace counts
        // as having none.
        if(skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '{info.Description}' " +
                    $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
            }
            return false;
        }
        // With onlyDHCPEnabled, adapters not using automatic DNS are skipped unless a record
        // already exists for their SettingID.
        if(!info.DnsAutoAddress && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out _))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    "DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description +
                    "' is not using DHCP assigned DNS servers (and will not be switched).");
            }
            return false;
        }
        // The noSwitch list is checked last; its matching rule lives in IsNoSwitch.
        if(IsNoSwitch(info, noSwitch))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    "DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description +
                    "' is is on the NoSwitch list and will not be switched.");
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Test if the current ipv4 SearchOrder settings are the same as the proposed values.
    /// </summary>
    /// <param name="info">NetworkAdapter info to examine.</param>
    /// <param name="primaryDNS">proposed primary DNS (IPV4) address.</param>
    /// <param name="secondaryDNS">Proposed secondary DNS (IPv4) address.</param>
    /// <returns>True if both primary and secondary DNS are the same. False if one or both are not the same.</returns>
    private static bool IpV4SettingsTheSame(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info, string primaryDNS, string secondaryDNS)
    {
        return (info.IPv4SearchOrder?.Length == 2 && info.IPv4SearchOrder[0] == primaryDNS && info.IPv4SearchOrder[1] == secondaryDNS);
    }

    /// <summary>
    /// Same checks as ShouldSwitchIPv4, except that the match uses IPv6SearchOrder and the
    /// DHCP-only rule reads DnsAutoAddressIPv6.
    /// </summary>
    private bool ShouldSwitchIPv6(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info, string primaryDNS, string secondaryDNS, bool skipDNSDomain, bool onlyDHCPEnabled, List<string> noSwitch, bool verboseLogging = true) {
        if (IpV6SettingsTheSame(info, primaryDNS, secondaryDNS))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                    $"already matches the proposed settings. (PrimaryDNS: {primaryDNS} , SecondaryDNS: {secondaryDNS})");
            }
            return false;
        }
        if (info.Description.ToLower().Contains("vmware") || info.Description.ToLower().Contains("hyper-v"))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '" + info.Description +
                    "' is a virtual adapter and will not be switched.");
            }
            return false;
        }
        if (skipDNSDomain && !string.IsNullOrWhiteSpace(info.DNSDomain))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    $"DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '{info.Description}' " +
                    $"has the DnsDomain '{info.DNSDomain}' and will not be switched.");
            }
            return false;
        }
        // The record exemption is shared with IPv4: any record for the SettingID, whichever family
        // it switched, lets the adapter through.
        if (!info.DnsAutoAddressIPv6 && onlyDHCPEnabled && !_dnsSwitchRecords.TryGetValue(info.SettingID, out _))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    "DnsSwitcher::ShouldSwitchIPv6() - The Network Adapter '" + info.Description +
                    "' is not using auto assigned DNS servers for IPv6 (and will not be switched).");
            }
            return false;
        }
        if (IsNoSwitch(info, noSwitch))
        {
            if (verboseLogging)
            {
                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Debug,
                    "DnsSwitcher::ShouldSwitchIPv4() - The Network Adapter '" + info.Description +
                    "' is is on the NoSwitch list and will not be switched.");
            }
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Test if the current ipv6 SearchOrder settings are the same as the proposed values.
    /// </summary>
    /// <param name="info">NetworkAdapter info to examine.</param>
    /// <param name="primaryDNS">proposed primary DNS (IPV6) address.</param>
    /// <param name="secondaryDNS">Proposed secondary DNS (IPv6) address.</param>
    /// <returns>True if both primary and secondary DNS (Ipv6) are the same. False if one or both are not the same.</returns>
    private static bool IpV6SettingsTheSame(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info, string primaryDNS, string secondaryDNS)
    {
        // Same two-entry, order-sensitive comparison as the IPv4 test, applied to IPv6SearchOrder.
        return (info.IPv6SearchOrder?.Length == 2 && info.IPv6SearchOrder[0] == primaryDNS && info.IPv6SearchOrder[1] == secondaryDNS);
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Switch all physical cards using the registry. Only use this with system shutdown, 
    /// it doesn't switch the cards so they'd still have server bound.
    /// </summary>
    public void GlobalRegSetAutoDns(bool isSystemShutdown)
    {
        // Registry-only reset: every subkey under the IPv4 Tcpip Interfaces key gets an empty
        // NameServer, regardless of noSwitch or ipEnabledOnly, and IPv6 keys are not touched.
        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
            "DnsSwitcher::RegSetAutoDns() - Clearing NameServer values on all network interfaces."); 
        lock (_lock)
        {
            // The parent key is opened read-only, only to list names; each child is reopened
            // writable below.
            Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces");
            foreach (string interfaceName in key.GetSubKeyNames())
            {
                try
                {
                    // A subkey that opens as null is skipped by ?.; the others get an empty REG_SZ
                    // NameServer.
                    key.OpenSubKey(interfaceName, true)?.SetValue("NameServer", string.Empty, Microsoft.Win32.RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    // The catch is per interface, so one failing key does not stop the remaining
                    // ones.
                    _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                        "DnsSwitcher::RegSetAutoDns() - Error clearing NameServer on adapter " + interfaceName, ex);
                }
            }

            // Records are dropped both in memory and in storage, so a later SwitchBackDNS finds
            // nothing to restore.
            ClearSwitchRecords();

            // During shutdown the WMI refresh is skipped and the cached adapter list stays as it
            // was.
            if (!isSystemShutdown)
            {
                // Grab the new status
                InitAdapterInfo(false);
            }

            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
            "DnsSwitcher::RegSetAutoDns() - NameServer values have been cleared on all network interfaces.");
        }

    }

    /// <summary>
    /// Switch all physical cards to auto and use os least priority setting.
    /// </summary>
    public void GlobalSetAutoDns(bool ipEnabledOnly, bool isSystemShutdown, List<string> noSwitch)
    {
        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
            "DnsSwitcher::GlobalSetAutoDns() - Clearing NameServer values on all network interfaces.");

        // A shutdown takes the registry route and returns early; on that path noSwitch and
        // ipEnabledOnly have no effect and IPv6 name servers stay as they are.
        if (isSystemShutdown)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                "DnsSwitcher::GlobalSetAutoDns() - A system shutdown is indicated. Using the registry to clear name servers...");
            GlobalRegSetAutoDns(isSystemShutdown);
            return;
        }

        lock (_lock)
        {
            using (System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                using (System.Management.ManagementObjectCollection moc = mc.GetInstances())
                {
                    foreach (System.Management.ManagementObject mo in ipEnabledOnly ? 
                        moc.Cast<System.Management.ManagementObject>().Where(mo => (bool)mo["IPEnabled"]) :
                        moc.Cast<System.Management.ManagementObject>())
                    {
                        Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info = Torvabex.DNS.Lib.Dns.NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                        // Adapters on the noSwitch list are skipped entirely, IPv4 and IPv6 alike.
                        if(IsNoSwitch(info, noSwitch))
                        {
                            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                $" DnsSwitcher::GlobalSetAutoDns() - Adapter '{info.Description}' is on the NoSwitch list and will not be set to Auto.");
                            continue;
                        }

                        // The parameter object is fetched for every adapter, though only the
                        // IPEnabled branch uses it.
                        using (System.Management.ManagementBaseObject newDNS = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                        {
                            // Check if the "IPEnabled" of the network card is true. 
                            // It is disabled the network card when the DNS is set manually. 
                            // The DNS settings should be stored in the registry "NameServer".
                            if ((bool)mo["IPEnabled"])
                            {
                                // Set to 'automatic' DNS.
                                newDNS["DNSServerSearchOrder"] = new string[] { };
                                // The IPEnabled test only decides anything when ipEnabledOnly is
                                // false, since otherwise the filter has already admitted enabled
                                // adapters alone.
                                mo.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                            }
                            else
                            {
                                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                    $" DnsSwitcher::GlobalSetAutoDns() - IPEnabled is false on the network card. Setting reg values.");
                                // Adapters that are not IP-enabled get their IPv4 NameServer
                                // emptied in the registry instead.
                                Microsoft.Win32.Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{info.SettingID}", "NameServer", "");
                            }
                        }                        
                        // IPv6 NameServer is emptied for every adapter not skipped, whatever its
                        // IPEnabled value.
                        Microsoft.Win32.Registry.SetValue($"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{info.SettingID}", "NameServer", "");
                    }
                }
            }
            // All records are cleared, including those of adapters skipped by noSwitch or left out
            // by the filter, so their saved originals are lost.
            ClearSwitchRecords();
            // Grab the new status
            InitAdapterInfo(ipEnabledOnly);
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                    "DnsSwitcher::GlobalSetAutoDns() - NameServer values have been cleared on all available network cards.");
        }
    }

    private bool IsNoSwitch(Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info, List<string> noSwitch)
    {
        // This will be a match if any of the noswitch values appears, case insensitive, at all in either the Description or DisplayName strings.
        string descriptionVal = info.Description?.ToLower() ?? string.Empty;
        string displayVal = info.DisplayName?.ToLower() ?? string.Empty;
        // An empty list never matches. A null entry makes ToLower throw, and an empty-string entry
        // matches every adapter, because any string contains "".
        foreach(var noSwitchCard in noSwitch)
        {
            string temp = noSwitchCard.ToLower();
            // Example: entry "Wi-Fi" lowers to "wi-fi" and matches the description "Intel(R) Wi-Fi
            // 6 AX201", lowered to "intel(r) wi-fi 6 ax201".
            if (descriptionVal.Contains(temp) || displayVal.Contains(temp))
            {
                return true;
            }
        }
        return false;
    }

    //-------------------------------------------------------------------------
    /// <summary>
    /// Restore the original DNS servers.
    /// </summary>
    public void SwitchBackDNS(bool ipEnabledOnly)
    {
        try
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                "DnsSwitcher::SwitchBackDNS() - Restoring DNS servers.");
            // The whole restore, record clearing and refresh run under one lock.
            lock (_lock)
            {
                // If there are now no records, do nothing
                if ((_dnsSwitchRecords?.Count ?? 0) == 0)
                {
                    // Returning here skips both the refresh and the closing "restored" log line.
                    return;
                }

                using (System.Management.ManagementClass mc = new System.Management.ManagementClass("Win32_NetworkAdapterConfiguration"))
                {
                    
                    using (System.Management.ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (System.Management.ManagementObject mo in ipEnabledOnly ? 
                            moc.Cast<System.Management.ManagementObject>().Where(mo => (bool)mo["IPEnabled"]) :
                            moc.Cast<System.Management.ManagementObject>())
                        {
                            Torvabex.DNS.Lib.Dns.NetworkAdapterInfo info = Torvabex.DNS.Lib.Dns.NetworkAdapterInfo.FromWMINetworkAdapter(mo);
                            Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord record;
                            // Adapters without a record are left alone; records for adapters this
                            // enumeration never reaches, such as ones excluded by ipEnabledOnly,
                            // are not restored but are still cleared below.
                            if (!_dnsSwitchRecords.TryGetValue(info.SettingID, out record))
                            {
                                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                    "DnsSwitcher::SwitchBackDNS() - No change record found for the adapter '" + info.Description + "'.");
                                continue;                                
                            }

                            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                "DnsSwitcher::SwitchBackDNS() - Restoring DNS for adapter '" + info.Description + "'.");

                            // It is possible that the administrator manually changed the DNS settings after using this host
                            // as a VPN client. In this case, we check if the information that we have stored loaded with the 
                            // information present on this computer. Otherwise, the DNS settings are not changed.
                            bool dnsIsOk = true;
                            
                            if (record.SwitchedDNSValues != null)
                            {
                                foreach (var addr in record.SwitchedDNSValues)
                                {
                                    // An adapter with no IPv4 search order counts as changed.
                                    if (!(info.IPv4SearchOrder?.Any(ip => addr == ip) ?? false))
                                    {
                                        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                            "DnsSwitcher::SwitchBackDNS() - The adapter '" + info.Description + "' IPv4 DNS has changed outside of SwitchDNS operations and will not be restored.");
                                        dnsIsOk = false;
                                        break;
                                    }
                                }
                            }
                            if (record.SwitchedDNSValuesV6 != null)
                            {
                                foreach (var addr in record.SwitchedDNSValuesV6)
                                {
                                    // The same test applies to the IPv6 values; a failure in
                                    // either family blocks the restore of both.
                                    if (!info.IPv6SearchOrder.Any(ip => addr == ip))
                                    {
                                        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                            "DnsSwitcher::SwitchBackDNS() - The adapter '" + info.Description + "' IPv6 DNShas changed outside of SwitchDNS operations and will not be restored.");
                                        dnsIsOk = false;
                                        break;
                                    }
                                }
                            }

                            // When the check fails, the adapter is left untouched, yet its record
                            // is still cleared with the rest.
                            if (dnsIsOk)
                            {

                                using (System.Management.ManagementBaseObject newDNS = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                                {
                                    // Check "IPEnabled" - The network card is disabled when the DNS is configured manually. 
                                    // The DNS settings will in theory be stored in the registry "NameServer".
                                    if ((bool)mo["IPEnabled"])
                                    {
                                        // Change the DNS settings of the network card to (probably) auto.
                                        if (record.OriginalSettings.DnsAutoAddress)
                                        {
                                            // An original that used automatic DNS is restored by
                                            // sending an empty list, which returns the adapter to
                                            // automatic.
                                            newDNS["DNSServerSearchOrder"] = new string[] { };
                                        }
                                        else
                                        {
                                            // Otherwise the stored original list goes back as it
                                            // was, which may hold more or fewer than two servers.
                                            newDNS["DNSServerSearchOrder"] = record.OriginalSettings.IPv4SearchOrder;
                                        }
                                        // The invoke runs only if IPv4 was switched, so a record
                                        // that switched only IPv6 leaves the IPv4 list as it is.
                                        if (record.IsIPv4Switched)
                                            mo.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                                    }
                                    else
                                    {
                                        // Adapters that are not IP-enabled have their IPv4 servers
                                        // restored through the registry key instead.
                                        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                                            $" DnsSwitcher::SwitchBackDNS() - IPEnabled is false on the network card. Setting reg values.");
                                        if (record.IsIPv4Switched && !string.IsNullOrEmpty(record.OriginalSettings.SettingID))
                                        {
                                            // Always two entries, with "" where the original had
                                            // no value; see GetIPv4RestoreValues.
                                            string[] restoreValues = GetIPv4RestoreValues(record);
                                            string regKey = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\{record.OriginalSettings.SettingID}";
                                            try
                                            {
                                                if (record.OriginalSettings.DnsAutoAddress)
                                                {
                                                    // An automatic original gets an empty NameServer,
                                                    // which hands the choice back to automatic DNS.
                                                    Microsoft.Win32.Registry.SetValue(regKey, "NameServer", string.Empty);
                                                }
                                                else
                                                {
                                                    // Restore values always come as two entries; empty
                                                    // ones are left out of the written list.
                                                    Microsoft.Win32.Registry.SetValue(regKey, "NameServer", string.Join(",", restoreValues.Where(v => !string.IsNullOrEmpty(v))));
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                // Logged and swallowed, so the IPv6 restore and the
                                                // remaining adapters still run.
                                                _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                                                    $"DnsSwitcher::SwitchBackDNS() - " +
                                                    $"Could not restore DNS IPV4 settings for adapter {record.OriginalSettings.SettingID} " +
                                                    $"at registry key'{regKey}'", ex);
                                            }
                                        }
                                    }
                                }
                                // IPv6 is restored through the registry on both IPEnabled
                                // branches, after the IPv4 step.
                                if (record.IsIPv6Switched && !string.IsNullOrEmpty(record.OriginalSettings.SettingID))
                                {
                                    string[] restoreValues = GetIPv6RestoreValues(record);
                                    string regKey = $"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\\Interfaces\\{record.OriginalSettings.SettingID}";
                                    try
                                    {
                                        if (record.OriginalSettings.DnsAutoAddressIPv6)
                                        {
                                            Microsoft.Win32.Registry.SetValue(regKey, "NameServer", string.Empty);
                                        }
                                        else
                                        {
                                            // Example: an original IPv6 list ["fe80::1"] yields
                                            // restore values ["fe80::1",""], which the filter
                                            // reduces to the NameServer "fe80::1".
                                            Microsoft.Win32.Registry.SetValue(regKey, "NameServer", string.Join(",", restoreValues.Where(v => !string.IsNullOrEmpty(v))));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                                            $"DnsSwitcher::SwitchBackDNS() - " +
                                            $"Could not restore DNS IPV6 settings for adapter {record.OriginalSettings.SettingID} " +
                                            $"at registry key'{regKey}'", ex);

                                    }
                                }
                            }
                        }
                    }
                }
                // All records are cleared once the loop ends, whether or not each adapter was
                // actually restored.
                ClearSwitchRecords();

                // Grab the new status
                InitAdapterInfo(ipEnabledOnly);
            }
            // Only reached when there were records to restore; the early return above skips it.
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info,
                    "DnsSwitcher::SwitchBackDNS() - Network adapters have been restored.");
        }
        catch (Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitcher::SwitchBackDNS() - Unexpected exception", ex);
            throw;
        }
    }

    
    private string[] GetIPv4RestoreValues(Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord record)
    {
        if(record.IsIPv4Switched)
        {
            if(record.OriginalSettings.IPv4SearchOrder?.Length >= 1)
            {
                var primary = string.IsNullOrEmpty(record.OriginalSettings.IPv4SearchOrder[0]) ? "" : record.OriginalSettings.IPv4SearchOrder[0];
                // The length test short-circuits first, so index 1 is read only when it exists.
                var secondary = record.OriginalSettings.IPv4SearchOrder.Length < 2 || string.IsNullOrEmpty(record.OriginalSettings.IPv4SearchOrder[1]) ? "" : record.OriginalSettings.IPv4SearchOrder[1];
                return new string[] { primary, secondary };
            }
        }
        return new string[] { "", "" };
    }

    /// <summary>
    /// Same shape and rules as GetIPv4RestoreValues, applied to the IPv6 list and IsIPv6Switched.
    /// </summary>
    private string[] GetIPv6RestoreValues(Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord record)
    {
        if (record.IsIPv6Switched)
        {
            if (record.OriginalSettings.IPv6SearchOrder?.Length >= 1)
            {
                var primary = string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[0]) ? "" : record.OriginalSettings.IPv6SearchOrder[0];
                var secondary = record.OriginalSettings.IPv6SearchOrder.Length < 2 || string.IsNullOrEmpty(record.OriginalSettings.IPv6SearchOrder[1]) ? "" : record.OriginalSettings.IPv6SearchOrder[1];
                return new string[] { primary, secondary };
            }
        }
        return new string[] { "", "" };
    }    
    
    //-------------------------------------------------------------------------
    private void AddSwitchRecord(Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord record)
    {
        // Called from inside SwitchDNS's lock; taking it again on the same thread does not block.
        lock (_lock)
        {
            Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord? oldRecord;

            // If there's already a record, it becomes irrelevant because we need the original
            // settings information, not the switched.
            if(_dnsSwitchRecords.TryGetValue(record.AdpaterSettingID, out oldRecord))
            {
                record.OriginalSettings = oldRecord.OriginalSettings;
                // A family that was switched before and already matched this time stays
                // recorded as switched, so it is still restored.
                if (!record.IsIPv4Switched)
                {
                    record.IsIPv4Switched = oldRecord.IsIPv4Switched;
                    record.SwitchedDNSValues = oldRecord.SwitchedDNSValues;
                }
                if (!record.IsIPv6Switched)
                {
                    record.IsIPv6Switched = oldRecord.IsIPv6Switched;
                    record.SwitchedDNSValuesV6 = oldRecord.SwitchedDNSValuesV6;
                }
                // Removal before Add matters, because Dictionary.Add throws ArgumentException on
                // an existing key.
                _dnsSwitchRecords.Remove(record.AdpaterSettingID);
            }

            _dnsSwitchRecords.Add(record.AdpaterSettingID, record);
            // The stored copy is purged and then rewritten as the whole dictionary after every
            // added record.
            _persistence?.PurgeJSONRecords<Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
            _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
        }
    }

    /// <summary>
    /// Unlike the other methods, it logs and swallows failures. The dictionary is emptied first, so
    /// if persistence throws, memory is clear but the stored record may keep old entries, which
    /// LoadDBRecords would bring back after a restart.
    /// </summary>
    private void ClearSwitchRecords()
    {
        try
        {
            lock (_lock)
            {
                _dnsSwitchRecords.Clear();
                _persistence?.PurgeJSONRecords<Dictionary<string, Torvabex.DNS.Service.SDK.Model.DnsSwitchRecord>>(_dnsSwitchRecordsCollectionName);
                _persistence?.StoreJSONRecord(_dnsSwitchRecords, _dnsSwitchRecordsCollectionName);
            }
        }
        catch(Exception ex)
        {
            _logger?.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error,
                $"DnsSwitcher::ClearSwitchRecords() - Unexpected exception", ex);
        }
    }

    //-------------------------------------------------------------------------
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        // One line per cached adapter, each ending in CRLF, reflecting the last refresh rather
        // than a new query.
        _currentAdapterInfo?.ForEach(info => {sb.Append(info.ToString() + $"\r\n"); });
        return sb.ToString();
    }

    //-------------------------------------------------------------------------
    public static bool IsIP(string address)
    {
        // True when the text parses as an address of either family.
        return (IsIPv4(address) || IsIPv6(address));
    }

    public static bool IsIPv4(string address)
    {
        try
        {
            // Null or empty returns false before Parse is tried.
            if (string.IsNullOrEmpty(address)) return false;
            return (System.Net.IPAddress.Parse(address).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }
        catch(System.FormatException) 
        {
            return false;
        }

    }
    public static bool IsIPv6(string address)
    {
        try
        {
            if (string.IsNullOrEmpty(address)) return false;
            return (System.Net.IPAddress.Parse(address).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        }
        catch (System.FormatException)
        {
            return false;
        }
    }
}

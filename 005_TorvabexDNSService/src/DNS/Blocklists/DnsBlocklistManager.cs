using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Lib.DnsCore;
using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.EDnsOptions;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using Torvabex.DNS.Service.SDK.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Torvabex.DNS.Service.DNS.Blocklists
{
    /// <summary>
    /// The DNS service's resolver. A blocked name is answered locally (A 0.0.0.0, AAAA ::, other
    /// types an empty answer with an SOA) and reported to the block observer; every other query is
    /// forwarded to the primary, then the secondary upstream server. The never-block list, the
    /// white list and the open URL gate beat the black list and the block lists.
    /// </summary>
    public class DnsBlocklistManager : MessageLogSource, IDnsResolver
    {
        private const string LOCAL_SETTINGS_COLLECTION = "blockListLocalSettings";
        private const string BLOCKLISTS_COLLECTION = "blockListSources";
        private const string BLACKLIST_REASON = "blacklist";
        private const ushort udpPayloadSize = 1232;
        private const int RETRIES = 3;
        private const int TIMEOUT = 3000; //millis
        private const uint BLOCKED_TTL = 60;

        private readonly object _lock = new object();
        private IDBPersist _db;
        private IBlockObserver _blockObserver;
        private DnsSettings _dnsSettings = new DnsSettings();
        private volatile bool _blocksEnabled;
        /// <summary>
        /// Replaced whole on every load, so a lookup sees either the old or the new lists.
        /// </summary>
        private volatile BlockListSettings? _blockListSettings;
        private BlockListLocalSettingsRecord _localSettings = NewLocalSettings();
        private UrlGateRecord _urlGate = new UrlGateRecord();
        private List<string> _domainTrace = new List<string>();

        public DnsBlocklistManager(IDBPersist db, IMessageLog log, IBlockObserver blockObserver) : base(log)
        {
            _db = db;
            _blockObserver = blockObserver;
        }

        public bool BlocksEnabled
        {
            get { return _blocksEnabled; }
            set { _blocksEnabled = value; }
        }

        public UrlGateRecord UrlGateInfo
        {
            get { lock (_lock) { return _urlGate; } }
        }

        public List<string> DomainTrace
        {
            get { lock (_lock) { return _domainTrace.ToList(); } }
        }

        /// <summary>
        /// Applies the settings, restores the local overrides, then loads the block lists. Lists
        /// saved by an earlier load of the same URL are restored from their local copies first and
        /// reloaded only if the source has changed.
        /// </summary>
        public async Task Initialize(DnsSettings settings)
        {
            LogMessage(LogMessageType.Information, "DnsBlocklistManager - Initializing...");

            lock (_lock)
            {
                _localSettings = _db.FindMaxJSONRecordType<BlockListLocalSettingsRecord>(LOCAL_SETTINGS_COLLECTION) ?? NewLocalSettings();
                _localSettings.DisabledBlockLists ??= new List<string>();
                _localSettings.DomainWhiteList ??= new List<string>();
                _localSettings.DomainBlackList ??= new List<string>();
                ApplySettings(settings);
            }

            var saved = _db.FindMaxJSONRecordType<BlockListState>(BLOCKLISTS_COLLECTION);

            if (settings.BlockListInfos == null && saved?.BlockListInfo?.Count > 0 && saved.SettingsSourceURL == settings.BlockListUrl)
            {
                var restored = new BlockListSettings(_log);
                await restored.RestoreBlockListSettings(saved.SettingsSourceURL, saved.BlockListInfo);
                SetBlockListSettings(restored);

                await UpdateBlockLists(null, settings.BlockListUrl, true);
            }
            else
            {
                await UpdateBlockLists(settings.BlockListInfos, settings.BlockListUrl, false);
            }

            LogMessage(LogMessageType.Information, "DnsBlocklistManager - Initialized.");
        }

        /// <summary>
        /// Applies changed settings live; the block lists reload in the background when their
        /// source has changed.
        /// </summary>
        public void UpdateDnsSettings(DnsSettings settings)
        {
            lock (_lock)
            {
                ApplySettings(settings);
            }

            Task.Run(async () =>
            {
                await UpdateBlockLists(settings.BlockListInfos, settings.BlockListUrl, true);
            });
        }

        /// <summary>
        /// Loads the given lists, or the list set published at settingsUrl when blockListInfos is
        /// null. With onlyIfChanged, a URL whose published set matches the loaded one is not
        /// reloaded.
        /// </summary>
        public async Task UpdateBlockLists(List<BlockListInfo> blockListInfos, string settingsUrl, bool onlyIfChanged)
        {
            try
            {
                if (blockListInfos == null && string.IsNullOrEmpty(settingsUrl))
                {
                    LogMessage(LogMessageType.Warning, "DnsBlocklistManager::UpdateBlockLists() - No block lists and no block list URL are set. No block lists are loaded.");
                    return;
                }

                var current = _blockListSettings;
                if (onlyIfChanged && blockListInfos == null && current != null && !await current.HaveSettingsChanged(settingsUrl))
                {
                    LogMessage(LogMessageType.Information, $"DnsBlocklistManager::UpdateBlockLists() - The block lists of '{settingsUrl}' have not changed.");
                    return;
                }

                var blockListSettings = new BlockListSettings(_log);
                await blockListSettings.LoadBlockListSettings(blockListInfos, settingsUrl);

                // Saved before the local disabled flags are applied, so a restore loads every list.
                _db.PurgeJSONRecords<BlockListState>(BLOCKLISTS_COLLECTION);
                _db.StoreJSONRecord(new BlockListState()
                {
                    SettingsSourceURL = settingsUrl,
                    BlockListInfo = blockListSettings.BlockListInfo
                }, BLOCKLISTS_COLLECTION);

                SetBlockListSettings(blockListSettings);

                LogMessage(LogMessageType.Information, $"DnsBlocklistManager - {blockListSettings.BlockListInfo.Count} block lists loaded" +
                    (blockListSettings.HasLoadErrors ? $", {blockListSettings.BlockListErrors.Count} load errors." : "."));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsBlocklistManager::UpdateBlockLists() - The block lists could not be loaded.", ex);
                throw;
            }
        }

        public BlockListState GetBlockListState()
        {
            var blockListSettings = _blockListSettings;

            lock (_lock)
            {
                return new BlockListState()
                {
                    SettingsSourceURL = blockListSettings?.SourceURL,
                    BlockListInfo = blockListSettings?.BlockListInfo ?? new List<BlockListInfo>(),
                    BlockListErrors = blockListSettings?.BlockListErrors ?? new List<BlockListErrorInfo>(),
                    DisabledBlockLists = _localSettings.DisabledBlockLists.ToList(),
                    DomainWhiteList = _localSettings.DomainWhiteList.ToList(),
                    DomainBlackList = _localSettings.DomainBlackList.ToList(),
                    NeverBlockList = _localSettings.NeverBlockList.ToList(),
                    UrlGate = _urlGate
                };
            }
        }

        public BlockListInfo GetBlockListInfo(string blockListName)
        {
            return _blockListSettings?.GetBlockListInfo(blockListName);
        }

        public void EnableBlockList(string blockListType, bool enable)
        {
            lock (_lock)
            {
                _localSettings.DisabledBlockLists.Remove(blockListType);
                if (!enable)
                {
                    _localSettings.DisabledBlockLists.Add(blockListType);
                }

                var info = GetBlockListInfo(blockListType);
                if (info != null)
                {
                    info.Enabled = enable;
                }

                SaveLocalSettings();
            }

            LogMessage(LogMessageType.Information, $"DnsBlocklistManager - Block list '{blockListType}' is {(enable ? "enabled" : "disabled")}.");
        }

        public void EnableAllBlockLists()
        {
            lock (_lock)
            {
                _localSettings.DisabledBlockLists.Clear();
                _blockListSettings?.BlockListInfo.ForEach(info => info.Enabled = true);
                SaveLocalSettings();
            }

            LogMessage(LogMessageType.Information, "DnsBlocklistManager - All block lists are enabled.");
        }

        /// <summary>
        /// Tells whether a query for the domain would be blocked now, and by what.
        /// </summary>
        public BlockedDomainQueryResult QueryBlock(string domainName)
        {
            string domain = NormalizeDomain(domainName);
            var blockListSettings = _blockListSettings;

            lock (_lock)
            {
                var result = new BlockedDomainQueryResult()
                {
                    DomainName = domain,
                    BlocksEnabled = _blocksEnabled,
                    IsNeverBlock = _localSettings.NeverBlockList.Contains(domain),
                    IsWhitelisted = _localSettings.DomainWhiteList.Contains(domain),
                    IsBlacklisted = _localSettings.DomainBlackList.Contains(domain),
                    IsUrlGateOpen = _urlGate.UrlDomains.Any(gate => domain == gate || domain.EndsWith("." + gate)),
                };

                // IsBlocked is false for a domain of a disabled list, but still names that list.
                BlockListInfo info = null;
                bool listed = blockListSettings != null && blockListSettings.IsBlocked(domain, out info);
                if (info != null)
                {
                    result.BlockListName = info.Type;
                    result.BlockListDisabled = !info.Enabled;
                }

                bool allowed = result.IsNeverBlock || result.IsWhitelisted || result.IsUrlGateOpen;

                result.IsBlocked = result.BlocksEnabled && !allowed && (result.IsBlacklisted || listed);
                if (result.IsBlocked)
                {
                    result.BlockReason = result.IsBlacklisted ? BLACKLIST_REASON : info.Type;
                }

                return result;
            }
        }

        public void UpdateDomainBlackList(string domainName, bool add)
        {
            UpdateDomainList(_localSettings.DomainBlackList, domainName, add);
        }

        public void ClearDomainBlackList()
        {
            lock (_lock)
            {
                _localSettings.DomainBlackList.Clear();
                SaveLocalSettings();
            }
        }

        public void UpdateDomainWhiteList(string domainName, bool add)
        {
            UpdateDomainList(_localSettings.DomainWhiteList, domainName, add);
        }

        public void ClearDomainWhiteList()
        {
            lock (_lock)
            {
                _localSettings.DomainWhiteList.Clear();
                SaveLocalSettings();
            }
        }

        /// <summary>
        /// Opens the gate for the sites of the given URLs: their domains and subdomains pass
        /// whatever list holds them. The list replaces the previous one.
        /// </summary>
        public void SetOpenUrlGate(List<string> urls)
        {
            lock (_lock)
            {
                _urlGate.SetUrls(urls, _log);
            }
        }

        /// <summary>
        /// Queries of a traced domain are logged with how they were answered.
        /// </summary>
        public void AddDomainTrace(string domainName)
        {
            string domain = NormalizeDomain(domainName);
            lock (_lock)
            {
                if (!_domainTrace.Contains(domain))
                {
                    _domainTrace.Add(domain);
                }
            }
        }

        public void ClearDomainTrace()
        {
            lock (_lock)
            {
                _domainTrace.Clear();
            }
        }

        public async Task<DnsDatagram> ResolveDnsRequest(DnsListener sender, DnsDatagram request, DnsTransportProtocol protocol, IPEndPoint remoteEP)
        {
            var query = request.Question[0];
            var blockResult = QueryBlock(query.Name);
            bool traced;
            lock (_lock)
            {
                traced = _domainTrace.Contains(blockResult.DomainName);
            }

            if (blockResult.IsBlocked)
            {
                if (traced)
                {
                    LogMessage(LogMessageType.Information, $"DnsBlocklistManager - Trace: {query.Type} query for '{blockResult.DomainName}' from {remoteEP} is blocked ({blockResult.BlockReason}).");
                }

                _blockObserver?.NotifyBlock(new DnsBlockEvent()
                {
                    Domain = blockResult.DomainName,
                    DnsQuery = query,
                    BlockInfo = blockResult
                });

                return ProcessBlockedQuery(sender, request);
            }

            if (traced)
            {
                LogMessage(LogMessageType.Information, $"DnsBlocklistManager - Trace: {query.Type} query for '{blockResult.DomainName}' from {remoteEP} is forwarded " +
                    $"(whitelisted: {blockResult.IsWhitelisted}, never block: {blockResult.IsNeverBlock}, URL gate open: {blockResult.IsUrlGateOpen}, blocks enabled: {blockResult.BlocksEnabled}).");
            }

            string primaryDNS;
            string secondaryDNS;
            bool useHttps;
            lock (_lock)
            {
                primaryDNS = _dnsSettings.PrimaryDNS;
                secondaryDNS = _dnsSettings.SecondaryDNS;
                useHttps = _dnsSettings.UseHttps;
            }

            try
            {
                return await CreateClient(primaryDNS, useHttps).ResolveAsync(request);
            }
            catch (HttpRequestException)
            {
                LogMessage(LogMessageType.Warning, $"DnsBlocklistManager - HTTPS is not supported on primary DNS Server '{primaryDNS}'. Using secondary...");
            }
            catch (Exception)
            {
                LogMessage(LogMessageType.Warning, $"DnsBlocklistManager - DNS request for '{request.DomainQuery}' failed for primary DNS Server '{primaryDNS}'. Trying secondary server...");
            }

            try
            {
                return await CreateClient(secondaryDNS, useHttps).ResolveAsync(request);
            }
            catch (HttpRequestException)
            {
                LogMessage(LogMessageType.Error, $"DnsBlocklistManager - HTTPS is not supported on secondary DNS Server '{secondaryDNS}'. This is a failed request.");
            }
            catch (Exception)
            {
                LogMessage(LogMessageType.Error, $"DnsBlocklistManager - DNS request for '{request.DomainQuery}' failed for secondary DNS Server '{secondaryDNS}'. This is a failed request.");
            }

            throw new Exception($"Could not resolve request for {request.DomainQuery ?? "Unknown"} " +
                                $"from either primary ({primaryDNS}) or secondary ({secondaryDNS}) DNS resolvers.");
        }

        #region Private Methods

        private static BlockListLocalSettingsRecord NewLocalSettings()
        {
            return new BlockListLocalSettingsRecord()
            {
                DisabledBlockLists = new List<string>(),
                DomainWhiteList = new List<string>(),
                DomainBlackList = new List<string>(),
                NeverBlockList = new List<string>()
            };
        }

        private static string NormalizeDomain(string domainName)
        {
            return (domainName ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// Called under _lock.
        /// </summary>
        private void ApplySettings(DnsSettings settings)
        {
            _dnsSettings = settings;
            _blocksEnabled = settings.EnableBlocks;
            _localSettings.NeverBlockList = (settings.NeverBlock ?? new List<string>()).Select(NormalizeDomain).ToList();
            SaveLocalSettings();
        }

        /// <summary>
        /// Takes the lists' enabled state from the local overrides and makes the lists current.
        /// </summary>
        private void SetBlockListSettings(BlockListSettings blockListSettings)
        {
            lock (_lock)
            {
                blockListSettings.BlockListInfo.ForEach(info => info.Enabled = !_localSettings.DisabledBlockLists.Contains(info.Type));
                _blockListSettings = blockListSettings;
            }
        }

        private void UpdateDomainList(List<string> list, string domainName, bool add)
        {
            string domain = NormalizeDomain(domainName);
            lock (_lock)
            {
                list.Remove(domain);
                if (add)
                {
                    list.Add(domain);
                }
                SaveLocalSettings();
            }
        }

        /// <summary>
        /// Called under _lock.
        /// </summary>
        private void SaveLocalSettings()
        {
            try
            {
                _db.PurgeJSONRecords<BlockListLocalSettingsRecord>(LOCAL_SETTINGS_COLLECTION);
                _db.StoreJSONRecord(_localSettings, LOCAL_SETTINGS_COLLECTION);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsBlocklistManager::SaveLocalSettings() - The block list overrides could not be saved.", ex);
            }
        }

        private static DnsClient CreateClient(string address, bool useHttps)
        {
            DnsClient client = useHttps ?
                new DnsClient(new NameServerAddress(address).ChangeProtocol(DnsTransportProtocol.Https)) :
                new DnsClient(address);

            client.PreferIPv6 = false;
            client.RandomizeName = false;
            client.Retries = RETRIES;
            client.Timeout = TIMEOUT;
            client.UdpPayloadSize = udpPayloadSize;
            client.DnssecValidation = false;

            return client;
        }

        /// <summary>
        /// A NoError answer echoing the request: A 0.0.0.0, AAAA ::, any other type an empty answer
        /// with an SOA of the listener's domain in the authority section.
        /// </summary>
        private static DnsDatagram ProcessBlockedQuery(DnsListener sender, DnsDatagram request)
        {
            var query = request.Question[0];

            IReadOnlyList<DnsResourceRecord> answer;
            IReadOnlyList<DnsResourceRecord> authority = null;

            switch (query.Type)
            {
                case DnsResourceRecordType.A:
                    answer = new[] { new DnsResourceRecord(query.Name, DnsResourceRecordType.A, query.Class, BLOCKED_TTL, new DnsARecordData(IPAddress.Any)) };
                    break;

                case DnsResourceRecordType.AAAA:
                    answer = new[] { new DnsResourceRecord(query.Name, DnsResourceRecordType.AAAA, query.Class, BLOCKED_TTL, new DnsAAAARecordData(IPAddress.IPv6Any)) };
                    break;

                default:
                    var soaRecord = new DnsSOARecordData(sender.ServerDomain, "hostadmin@" + sender.ServerDomain, 1, 60 * 60 * 4, 60 * 60, 60 * 60 * 24 * 7, BLOCKED_TTL);
                    answer = Array.Empty<DnsResourceRecord>();
                    authority = new[] { new DnsResourceRecord(query.Name, DnsResourceRecordType.SOA, query.Class, BLOCKED_TTL, soaRecord) };
                    break;
            }

            return new DnsDatagram(
                request.Identifier,
                true,
                DnsOpcode.StandardQuery,
                false,
                false,
                request.RecursionDesired,
                true,
                false,
                false,
                DnsResponseCode.NoError,
                request.Question,
                answer,
                authority,
                null,
                0,
                EDnsHeaderFlags.None,
                null)
            {
                Tag = DnsServerResponseType.Blocked
            };
        }

        #endregion
    }
}

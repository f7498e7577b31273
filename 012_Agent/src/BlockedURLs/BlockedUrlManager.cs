/*
 * Keeps the agent's URL block lists in memory as concurrent string sets, answers whether a given
 * URL is blocked, and saves every change as one JSON record in the local database. The constructor
 * loads the never-block domains from app settings and reloads the stored lists. Only then does it
 * subscribe to user-settings, deceptor-settings, license and remote app-settings events, so no
 * handler runs before the stored state is in place. Entries added by the public methods and event
 * handlers are kept in the form produced by StripUrl, and lookups strip the queried URL the same
 * way. Event handlers build a replacement set first and swap it in under the instance lock before
 * persisting, while the admin whitelist and blacklist are edited in place.
 */
using System;
using Elsavex.Front.SDK;
using System.Collections.Generic;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Model.Licensing;
using Torvabex.DNS.Lib.DnsCore.Library;
using Agent.AppEvents;
using System.Linq;
using Agent.AppEvents.Events;
using Agent.Licensing;
using Torvabex.Client.Cloud.DeceptorSettings;
using Agent.AppSettings;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Logging;
using Agent.Deceptors.Settings;
using Torvabex.Client.DB.Persistence;


namespace Agent.BlockedURLs
{
    public class BlockedUrlManager : MessageLogSource
    {
        private IDBPersist _db;
        private IAppEventDistributor _events;

        /// <summary>
        /// Collection that holds the persisted BlockedUrlsCollection; Persist purges it before each
        /// store, and Restore reads back the record FindMaxJSONRecordType returns.
        /// </summary>
        private const string DB_COLLECTION_NAME = "BlockedUrls_Persisted_Collection";

        /// <summary>
        /// Replaced whole by OnLicenseUpdated; volatile so IsItBlocked on another thread sees the
        /// newest reference, and a null license makes IsLicensed false.
        /// </summary>
        private volatile UserLicense _userLicense;
        private KnownEntitiesManager _knownEntities;
        /// <summary>
        /// Pausing does not change the IsItBlocked verdict; the flag is only passed back in
        /// IsItBlockedResult.BlocksArePaused.
        /// </summary>
        private volatile bool _blocksArePaused;

        /// <summary>
        /// Filled from the persisted record in Restore; in IsItBlocked it takes precedence over the
        /// blacklists and the deceptor set.
        /// </summary>
        private ConcurrentHashSet<string> _blockedURLs = new ConcurrentHashSet<string>();
        /// <summary>
        /// AddToWhitelist and AddToBlacklist each remove the entry from the other admin set, so
        /// after those calls a stripped URL sits in at most one of them.
        /// </summary>
        private ConcurrentHashSet<string> _whitelistedURLs = new ConcurrentHashSet<string>();
        private ConcurrentHashSet<string> _blacklistedURLs = new ConcurrentHashSet<string>();
        /// <summary>
        /// User lists come from user settings and are replaced wholesale by OnUserSettingsUpdated
        /// rather than edited entry by entry.
        /// </summary>
        private ConcurrentHashSet<string> _userWhitelistedURLs = new ConcurrentHashSet<string>();
        private ConcurrentHashSet<string> _userBlacklistedURLs = new ConcurrentHashSet<string>();
        /// <summary>
        /// Domain names from the DnsNeverBlock setting, stored as given and not stripped, and
        /// matched against a URL's host alone; volatile because UpdateNeverblock swaps in a new set
        /// from an event thread.
        /// </summary>
        private volatile ConcurrentHashSet<string> _neverBlock = new ConcurrentHashSet<string>();

        private ConcurrentHashSet<string> _deceptorURLs = new ConcurrentHashSet<string>();
        /// <summary>
        /// Starts true until user settings say otherwise; when false, deceptor matches are reported
        /// with reason DeceptorsDisabled instead of being blocked.
        /// </summary>
        private volatile bool _deceptorBlocksEnabled = true;

        public BlockedUrlManager(
            AppSettingsContainer settings, IDBPersist db,
            IAppEventDistributor events, UserLicense userLicense, KnownEntitiesManager knownEntities,
            IMessageLog log) : base(log)
        {
            _db = db;
            _events = events;
            _userLicense = userLicense;
            _knownEntities = knownEntities;
            // Never-block has to come from settings here because Restore does not load it, even
            // though the persisted collection carries a NeverBlock list.
            UpdateNeverblock(settings);
            //Populates values from DB Cache, if available.
            Restore();
            // Subscribed after Restore so no handler can swap in or persist sets before the stored
            // lists are loaded.
            _events.Subscribe(AppEventType.UserSettingsUpdated, OnUserSettingsUpdated);
            _events.Subscribe(AppEventType.DeceptorSettingsUpdated, OnDeceptorSettingsUpdated);
            _events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);
            _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
        }

        /// <summary>
        /// Each list property returns a new List built from the set, so callers can keep or modify
        /// it without affecting the manager.
        /// </summary>
        public List<string> BlockedURLs => _blockedURLs.ToList();

        public List<string> Whitelist => _whitelistedURLs.ToList();

        public List<string> Blacklist => _blacklistedURLs.ToList();

        public List<string> UserWhitelist => _userWhitelistedURLs.ToList();

        public List<string> UserBlacklist => _userBlacklistedURLs.ToList();

        public List<string> DeceptorUrls => _deceptorURLs.ToList();

        public List<string> NeverBlock => _neverBlock.ToList();

        public bool BlocksArePaused => _blocksArePaused;

        public void PauseBlocks()
        {
            LogMessage(LogMessageType.Verbose,
            "BlockedUrlManager - Pausing URL blocks...");
            _blocksArePaused = true;
        }

        public void ResumeBlocks()
        {
            LogMessage(LogMessageType.Information,
            "BlockedUrlManager - Resuming URL blocks...");
            _blocksArePaused = false;
        }

        /// <summary>
        /// Builds a snapshot of every set as plain lists; Persist stores this same object, so it
        /// defines the stored shape.
        /// </summary>
        public BlockedUrlsCollection GetBlockLists()
        {
            return new BlockedUrlsCollection
            {
                BlockedURLs = BlockedURLs,
                Blacklist = Blacklist,
                Whitelist = Whitelist,
                UserBlacklist = UserBlacklist,
                UserWhitelist = UserWhitelist,
                DeceptorUrls = DeceptorUrls,
                NeverBlock = NeverBlock
            };
        }

        //Performs the check on whether a URL should be blocked or not
        public IsItBlockedResult IsItBlocked(string url)
        {
            var ret = new IsItBlockedResult { Url = url };

            // StripUrl throws for values that fail to parse or parse as relative, such as a bare
            // host with no scheme, so such a query never reaches the sets.
            string strippedUrl = StripUrl(url);

            //Triple check... blocked sites can be blocked if user or user group does not override
            if (_blockedURLs.Contains(strippedUrl))
            {
                ret.IsItBlocked = true;
                ret.BlockListName = "BlockedUrl";
                ret.Reason = "BlockedUrl";
            }

            else if (_blacklistedURLs.Contains(strippedUrl) ||
                _userBlacklistedURLs.Contains(strippedUrl))
            {
                ret.IsItBlocked = true;
                ret.BlockListName = "BlacklistedUrl";
                ret.Reason = "BlacklistedUrl";
            }

            else if (_deceptorURLs.Contains(strippedUrl))
            {
                // With deceptor blocks disabled the match is still named in BlockListName, but
                // IsItBlocked stays false, so the whitelist step below is skipped.
                ret.IsItBlocked = _deceptorBlocksEnabled;
                ret.BlockListName = ("DeceptorUrl");
                ret.Reason = _deceptorBlocksEnabled ? "DeceptorUrl" : "DeceptorsDisabled";
            }

            if (ret.IsItBlocked)
            {
                //Should only take place if user or groups have enabled user whitelist,
                //otherwise it will be an empty list
                if (_whitelistedURLs.Contains(strippedUrl) ||
                    _userWhitelistedURLs.Contains(strippedUrl))
                {
                    ret.IsItBlocked = false;
                    ret.Reason = "WhitelistedUrl";
                }
            }

            // Never-block, pause and license are worked out for every URL, blocked or not, and are
            // only reported; they change neither IsItBlocked nor Reason. Never-block uses the raw
            // URL's host, so an entry must be a bare host name such as "example.com".
            var strippedUri = new Uri(url, UriKind.RelativeOrAbsolute);
            ret.IsNeverBlock = _neverBlock.Contains(strippedUri.Host);
            ret.BlocksArePaused = _blocksArePaused;
            // Compared with true so that a null license and a false feature check both give false.
            ret.IsLicensed = _userLicense?.IsFeatureLicensed(LicenseTierFeatures.UrlProtection) == true;
            // Runs last because GetRedirect reads IsItBlocked and Reason from the finished result.
            ret.Redirect = GetRedirect(ret);
            return ret;
        }

        /// <summary>
        /// Takes the redirect base from known entities and, for a blocked result, appends the
        /// reason, for example base + "?reason=DeceptorUrl". With no known-entities manager the
        /// base is null, so string concatenation gives just "?reason=..." for a blocked result and
        /// null otherwise.
        /// </summary>
        public string GetRedirect(IsItBlockedResult blockResult)
        {
            var redirectUrl = _knownEntities?.GetKnownEntity("isitBlockedRedirect");
            if (blockResult.IsItBlocked)
            {
                return redirectUrl + "?reason=" + blockResult.Reason;
            }
            return redirectUrl;
        }

        /// <summary>
        /// Drops the URL from the admin blacklist before whitelisting it, then saves all lists; the
        /// user lists are not touched.
        /// </summary>
        public void AddToWhitelist(string url)
        {
            string strippedUrl = StripUrl(url);
            _blacklistedURLs.Remove(strippedUrl);
            _whitelistedURLs.Add(strippedUrl);
            Persist();
        }

        /// <summary>
        /// Strips the URL exactly as AddToWhitelist did so the stored form matches.
        /// </summary>
        public void RemoveFromWhitelist(string url)
        {
            string strippedUrl = StripUrl(url);
            _whitelistedURLs.Remove(strippedUrl);
            Persist();
        }

        public void ClearWhitelist()
        {
            _whitelistedURLs.Clear();
            Persist();
        }

        /// <summary>
        /// Mirror of AddToWhitelist: removes the URL from the admin whitelist before blacklisting
        /// it, then persists.
        /// </summary>
        public void AddToBlacklist(string url)
        {
            string strippedUrl = StripUrl(url);
            _whitelistedURLs.Remove(strippedUrl);
            _blacklistedURLs.Add(strippedUrl);
            Persist();
        }

        public void RemoveFromBlacklist(string url)
        {
            string strippedUrl = StripUrl(url);
            _blacklistedURLs.Remove(strippedUrl);
            Persist();
        }

        public void ClearBlacklist()
        {
            _blacklistedURLs.Clear();
            Persist();
        }

        /// <summary>
        /// Converts settings items to stripped URLs. An item with a null or empty Url, or one
        /// StripUrl rejects, throws and aborts the whole conversion, so the caller's current sets
        /// stay unchanged.
        /// </summary>
        private ConcurrentHashSet<string> GetSetFromSettings(List<UrlListItem> urlList)
        {
            var newSet = new ConcurrentHashSet<string>();
            foreach (UrlListItem t in urlList)
            {
                string url = t.Url;
                if (string.IsNullOrEmpty(url))
                {
                    throw new Exception(
                        "BlockedUrlManager::GetSetFromSettings()- null value encountered in url list.");
                }
                newSet.Add(StripUrl(url));
            }
            return newSet;
        }

        /// <summary>
        /// Under the instance lock, clears every in-memory list except never-block, then refills
        /// them from the stored record exactly as saved, without stripping again; with no record
        /// all lists stay empty.
        /// </summary>
        private void Restore()
        {
            lock (this)
            {
                _blockedURLs.Clear();
                _whitelistedURLs.Clear();
                _blacklistedURLs.Clear();
                _userBlacklistedURLs.Clear();
                _userWhitelistedURLs.Clear();
                _userWhitelistedURLs.Clear();
                _deceptorURLs.Clear();

                var blockLists = this._db.FindMaxJSONRecordType<BlockedUrlsCollection>(DB_COLLECTION_NAME);

                if (blockLists == null)
                {
                    return;
                }

                foreach (string url in blockLists.BlockedURLs)
                {
                    _blockedURLs.Add(url);
                }

                foreach (string url in blockLists.Whitelist)
                {
                    _whitelistedURLs.Add(url);
                }

                foreach (string url in blockLists.Blacklist)
                {
                    _blacklistedURLs.Add(url);
                }

                foreach (string url in blockLists.UserBlacklist)
                {
                    _userBlacklistedURLs.Add(url);
                }

                foreach (string url in blockLists.UserWhitelist)
                {
                    _userWhitelistedURLs.Add(url);
                }

                foreach (string url in blockLists.UserWhitelist)
                {
                    _userWhitelistedURLs.Add(url);
                }

                foreach (string url in blockLists.DeceptorUrls)
                {
                    _deceptorURLs.Add(url);
                }
            }
        }

        /// <summary>
        /// The snapshot is taken before the lock, and the purge and store happen together under it
        /// so two saves cannot interleave. Handlers call this while already holding the same lock,
        /// and C# monitors are re-entrant, so the nested lock does not deadlock.
        /// </summary>
        private void Persist()
        {
            BlockedUrlsCollection blockUrlsCollection = GetBlockLists();
            lock (this)
            {
                _db.PurgeJSONRecords<BlockedUrlsCollection>(DB_COLLECTION_NAME);
                _db.StoreJSONRecord<BlockedUrlsCollection>(
                    blockUrlsCollection, DB_COLLECTION_NAME);
            }
        }

        /// <summary>
        /// Builds a fresh set from the DnsNeverBlock setting, treating a missing setting as empty,
        /// then swaps the reference in one write. Concurrent readers therefore see either the whole
        /// old set or the whole new one.
        /// </summary>
        private void UpdateNeverblock(AppSettingsContainer settings)
        {
            LogMessage(LogMessageType.Debug,
                "BlockedUrlManager - Updating never block list...");

            var neverBlockList = settings.GetAgentSetting<List<string>>("DnsNeverBlock");
            if (neverBlockList == null)
            {
                neverBlockList = new();
            }

            var neverBlock = new ConcurrentHashSet<string>();

            neverBlockList.ForEach(domain =>
            {
                neverBlock.Add(domain);
            });

            _neverBlock = neverBlock;
        }

        /// <summary>
        /// Reads the deceptor-block switch (default true) and the user blacklist and whitelist. The
        /// switch is assigned before the lists are checked, so it keeps its new value even when the
        /// list update fails. Both new sets are built before the lock, so a null list or a bad URL
        /// is logged and rethrown while the previous user lists remain.
        /// </summary>
        private void OnUserSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Debug, $"BlockedUrlManager - processing {appEvent.EventType}");

                var settings = appEvent?.GetEventData<UserSettingsUpdatedEventData>();

                if (settings == null)
                    throw new Exception("The AppEvent provided null UserSettings.");

                var userSettings = settings.SettingsContainer;
                _deceptorBlocksEnabled = userSettings.GetUserSettingValue<bool>("enabledAgentFeatures.deceptorUrlBlocksEnabled", true);

                var blacklist = userSettings.GetUrlBlacklist();
                var whitelist = userSettings.GetUrlWhitelist();

                if (blacklist == null || whitelist == null)
                {
                    throw new Exception(
                    "BlockedUrlManager::OnUserSettingsUpdated() - url list is null.");
                }

                ConcurrentHashSet<string> newUserBlacklist = GetSetFromSettings(blacklist);
                ConcurrentHashSet<string> newUserWhitelist = GetSetFromSettings(whitelist);
                lock (this)
                {
                    _userWhitelistedURLs = newUserWhitelist;
                    _userBlacklistedURLs = newUserBlacklist;
                    Persist();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                "BlockedUrlManager::OnUserSettingsUpdated() - Blocklist update encountered an error.", ex);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the deceptor set from the keys of the event's URL dictionary. If UrlDeceptors
        /// is not a Dictionary&lt;string, List&lt;DsoDeceptor&gt;&gt;, the new set is empty and the
        /// swap clears every deceptor URL. Missing event data only logs a warning and leaves the
        /// set as it is.
        /// </summary>
        private void OnDeceptorSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Debug, $"BlockedUrlManager - processing {appEvent.EventType}");

                var settings = appEvent?.GetEventData<DeceptorSettings>();

                if(settings == null)
                {
                    LogMessage(LogMessageType.Warning,
                    "BlockedUrlManager::OnDeceptorSettingsUpdated() - No event data was provided or the expected data type does not match.");
                    return;
                }

                LogMessage(LogMessageType.Debug,
                "BlockedUrlManager - Updating deceptor URL's...");

                var dict = settings.UrlDeceptors as Dictionary<string, List<DsoDeceptor>> ?? new Dictionary<string, List<DsoDeceptor>>();
                var newSet = new ConcurrentHashSet<string>();

                foreach (var entry in dict)
                {
                    //Purge invalid urls from the cache.
                    var uri = entry.Key;
                    if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                    {
                        newSet.Add(StripUrl(uri));
                    }
                }

                lock (this)
                {
                    _deceptorURLs = newSet;
                    Persist();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                "BlockedUrlManager::OnDeceptorSettingsUpdated() - Blocklist update encountered an error.", ex);
                throw;
            }
        }

        /// <summary>
        /// Whatever GetEventData returns, null included, replaces the license; with null,
        /// IsItBlocked then reports IsLicensed false.
        /// </summary>
        private void OnLicenseUpdated(object arg1, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Debug, $"BlockedUrlManager - processing {appEvent.EventType}");
                this._userLicense = appEvent?.GetEventData<UserLicense>();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                "BlockedUrlManager::OnDeceptorSettingsUpdated() - Blocklist update encountered an error.", ex);
                throw;
            }
        }

        /// <summary>
        /// Refreshes only the never-block set from the remote settings; missing settings log a
        /// warning and keep the current set.
        /// </summary>
        private void OnAppSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Debug, $"BlockedUrlManager - processing {appEvent.EventType}");

                var appSettings = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>()?.UpdatedSettings;
                
                if (appSettings is null)
                {
                    LogMessage(LogMessageType.Warning,
                        "BlockedUrlManager::OnAppSettingsUpdated() - No updated settings were found in the events data. Cannot proceed.");
                    return;
                }

                UpdateNeverblock(appSettings);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"BlockedUrlManager::OnAppSettingsUpdated()", ex);
                throw;
            }
        }

        public static string StripUrl(string url)
        {
            //Sanitizes the URL so that the string contains only the host and file path
            //Protocol and host queries are removed
            try
            {
                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                return (uri.Host + uri.AbsolutePath).ToLower();
            }
            catch (UriFormatException fmx)
            {
                throw new Exception("BlockedUrlManager::StripUrl - The value '" + url + "' is not valid url", fmx);
            }
            catch(Exception ex)
            {
                throw new Exception($"BlockedUrlManager::StripUrl - Error transforming the url '{url}'", ex);
            }
        }
    }


}

/*
 * Downloads deceptor detector settings from a URL, indexes their deceptors by download link and by
 * browser-extension ID, and stores the result in the database as one compressed record. The
 * manager loads that record in its constructor, so DeceptorSettings can be read before any Update.
 * It stays null if nothing was stored or loading failed. Update skips the download when the URL
 * equals the current one unless forced. It builds the new settings fully before swapping them in
 * and persisting under a lock. DeceptorExtensions calls GetExtensionDeceptorByID during each scan.
 */
using Torvabex.Client.Cloud;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB;
using Torvabex.Client.DB.Persistence;

namespace Agent.Deceptors.Settings;

public class DeceptorSettings
{
    public string UrlSource { get; set; }
    public DeceptorDetectorSettings Current { get; set; }
    /// <summary>
    /// Keys are lowercased direct-download links or wildcard links, and each maps to the deceptors
    /// whose sources list that link.
    /// </summary>
    public Dictionary<string, List<DsoDeceptor>> UrlDeceptors { get; set; }
    /// <summary>
    /// Keys are extension IDs taken from the last path segment of a source link, each mapped to the
    /// extension-type deceptors that list it.
    /// </summary>
    public Dictionary<string, List<DsoDeceptor>> BrowserExtensions { get; set; }

    /// <summary>
    /// Returns the first deceptor listed for the ID. It returns null when the ID is absent or
    /// mapped to a null list.
    /// </summary>
    public DsoDeceptor GetExtensionDeceptorByID(string extensionID) 
    {
        if (BrowserExtensions.TryGetValue(extensionID, out var deceptors)) 
        {
            if (deceptors == null) { return null; }

            return deceptors.FirstOrDefault();
        }

        return null;
    }
}

public class DeceptorSettingsManager : MessageLogSource
{
    const string DECEPTOR_SETTINGS_COLLECTION = "DeceptorSettings_Collection";
    private IDBPersist _db;
    private DeceptorSettings _settings;

    /// <summary>
    /// The constructor restores the stored settings immediately, so UrlSource and DeceptorSettings
    /// reflect the last saved download.
    /// </summary>
    public DeceptorSettingsManager(IDBPersist db, IMessageLog log)
        : base(log)
    {
        _db = db;

        Restore();        
    }

    #region Properties

    public DeceptorSettings DeceptorSettings => _settings;

    public string UrlSource => DeceptorSettings?.UrlSource ?? string.Empty;

    #endregion Properties

    #region public methods

    /// <summary>
    /// An equal URL with forceUpdate false returns without downloading. Download or mapping errors
    /// are logged and rethrown, and the previous settings stay in place.
    /// </summary>
    public async Task Update(string url, AESKeyParams key, bool forceUpdate)
    {
        try
        {
            if (UrlSource == url && !forceUpdate)
            {
                LogMessage(LogMessageType.Debug, $"DeceptorSettingsManager - Settings url '{url}' has not changed. Settings will not be updated.");
                return;
            }

            var settings = await PublicSettingsFile.GetPublicSettings<DeceptorDetectorSettings>(url, key, _log);
            settings.UrlSource = url;
            // The raw JSON is blanked before storing. Both maps are built from the parsed
            // Deceptors list.
            settings.DeceptorsJSON = string.Empty;

            var urlsDict = GetMappedDeceptorUrls(settings, _log);
            var extensiionsDict = GetMappedExtensions(settings, _log);

            // The assignment and the save happen under one lock, so two Updates cannot interleave
            // between swapping and persisting.
            lock (this)
            {
                _settings = new DeceptorSettings { UrlSource = url, Current = settings, BrowserExtensions = extensiionsDict, UrlDeceptors = urlsDict };
                this.Persist();
            }
        }
        catch (Exception ex) 
        {
            LogMessage(LogMessageType.Error, "DeceptorSettingsManager - Error updating settings", ex);
            throw;
        }
    }

    #endregion Public Methods

    #region private methods

    /// <summary>
    /// Errors are logged, not thrown, so a settings object that failed to save stays in memory only
    /// until restart.
    /// </summary>
    private void Persist()
    {
        try
        {
            var compressedSettings = new CompressedRecord(_settings, DECEPTOR_SETTINGS_COLLECTION);

            _db.PurgeJSONRecords<CompressedRecord>(DECEPTOR_SETTINGS_COLLECTION);
            _db.StoreJSONRecord(compressedSettings, DECEPTOR_SETTINGS_COLLECTION);
        }
        catch(Exception ex) 
        {
            LogMessage(LogMessageType.Error, $"DeceptorSettingsManager - Error persisting settings", ex);
        }
    }

    private void Restore()
    {
        try
        {
            var compressedSettings = _db.FindMaxJSONRecordType<CompressedRecord>(DECEPTOR_SETTINGS_COLLECTION);
            // No stored record leaves _settings null.
            _settings = compressedSettings?.GetOriginalValue<DeceptorSettings>();
        }
        catch (Exception ex) 
        {
            LogMessage(LogMessageType.Error, $"DeceptorSettingsManager - Error restoring settings", ex);
        }
    }

    /// <summary>
    /// Null deceptors, null Sources and null source entries are logged and skipped. The exact-link
    /// branch adds a deceptor only if it is not already in the list, while the wildcard branch
    /// appends without that check.
    /// </summary>
    private static Dictionary<string, List<DsoDeceptor>> GetMappedDeceptorUrls(DeceptorDetectorSettings settings, IMessageLog _log)
    {
        var ret = new Dictionary<string, List<DsoDeceptor>>();
        foreach (var deceptor in settings.Deceptors)
        {
            #region Process Deceptor Sources

            if(deceptor == null || deceptor.Sources == null)
            {
                _log?.LogMessage(null, LogMessageType.Debug, $"DeceptorSettingsManager::GetMappedDeceptorUrls() - A DeceptorSetting's Deceptors property contains a null value, or the Sources property is null. Continuing... ");
                continue;
            }

            foreach (var source in deceptor.Sources)
            {
                if (source == null)
                {
                    _log?.LogMessage(null, LogMessageType.Debug, $"DeceptorSettingsManager::GetMappedDeceptorUrls() - The deceptor's Sources property contains a null value. Continuing... ");
                    continue;
                }

                var directDownloadinLink = source.DirectDownloadingLink?.ToLower();
                var directDownloadinLinkWChar = source.DirectDownloadingLinkWildChar?.ToLower();

                if (!string.IsNullOrEmpty(directDownloadinLink))
                {
                    List<DsoDeceptor> targets;
                    if (!ret.TryGetValue(directDownloadinLink, out targets))
                    {
                        targets = new();
                        ret.Add(directDownloadinLink, targets);
                    }

                    if (!targets.Contains(deceptor))
                    {
                        targets.Add(deceptor);
                    }
                }

                if (!string.IsNullOrEmpty(directDownloadinLinkWChar))
                {
                    List<DsoDeceptor> targetsWChar;
                    if (!ret.TryGetValue(directDownloadinLinkWChar, out targetsWChar))
                    {
                        targetsWChar = new();
                        ret.Add(directDownloadinLinkWChar, targetsWChar);
                    }

                    targetsWChar.Add(deceptor);
                }
            }

            #endregion process deceptor sources
        }

        return ret;
    }

    /// <summary>
    /// Only deceptors whose DeceptorType is 'chrome extension' or 'browser extension', in any
    /// letter case, are mapped. Keys are extension IDs rather than full links.
    /// </summary>
    private static Dictionary<string, List<DsoDeceptor>> GetMappedExtensions(DeceptorDetectorSettings settings, IMessageLog _log)
    {
        var ret = new Dictionary<string, List<DsoDeceptor>>();


        foreach (var deceptor in settings.Deceptors) 
        {            
            if (deceptor == null || deceptor.Sources == null)
            {
                _log?.LogMessage(null, LogMessageType.Debug, $"DeceptorSettingsManager::GetMappedExtensions() - A DeceptorSetting's Deceptors property contains a null value or the Sources property is null. Continuing... ");
                continue;
            }

            if (deceptor.DeceptorType.ToLower() != "chrome extension" && deceptor.DeceptorType.ToLower() != "browser extension")
            { //deceptor is not a browser extension type
                continue;
            }

            foreach (var source in deceptor.Sources) 
            {
                if (source == null)
                {
                    _log?.LogMessage(null, LogMessageType.Debug, $"DeceptorSettingsManager::GetMappedExtensions() - The deceptor's Sources property contains a null value. Continuing... ");
                    continue;
                }

                // A link that cannot be parsed gives null, and that source is then skipped.
                var directDownloadinLink = GetBroswerExtensionId(source.DirectDownloadingLink);
                var directDownloadinLinkWChar = GetBroswerExtensionId(source.DirectDownloadingLinkWildChar);

                if (!string.IsNullOrEmpty(directDownloadinLink))
                {
                    List<DsoDeceptor> targets;
                    if (!ret.TryGetValue(directDownloadinLink, out targets))
                    {
                        targets = new();
                        ret.Add(directDownloadinLink, targets);
                    }

                    if (!targets.Contains(deceptor))
                    {
                        targets.Add(deceptor);
                    }
                }

                if (!string.IsNullOrEmpty(directDownloadinLinkWChar))
                {
                    List<DsoDeceptor> targetsWChar;
                    if (!ret.TryGetValue(directDownloadinLinkWChar, out targetsWChar))
                    {
                        targetsWChar = new();
                        ret.Add(directDownloadinLinkWChar, targetsWChar);
                    }

                    targetsWChar.Add(deceptor);
                }
            }
        }

        return ret;
    }

    private static string GetBroswerExtensionId(string url)
    {
        try
        {
            var uri = new Uri(url);
            return uri.Segments.Last().TrimEnd('/');
            //example (edge extension): https://microsoftedge.microsoft.com/addons/detail/extension-name/extension-id
        }
        catch 
        {
            return null;
        }
    }

    #endregion private methods
}

/*
 * Finds the Edge and Chrome extensions installed for one user and attaches a deceptor entry to
 * each. The entry comes from the downloaded deceptor settings first, or otherwise from a locally
 * added map keyed by extension ID. Initialize must run first: it stores the settings manager, app
 * settings and license, reloads the last scan and the local map from the database, then rescans.
 * Each rescan builds a fresh list, swaps it in, writes both collections back to the database and
 * fires DeceptorExtensionsUpdated. Uninstalling deletes the files under the install path of every
 * scan item that matches the ID.
 */
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.Deceptors.Settings;
using Agent.State.Registry;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Model.Licensing;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Agent.Deceptors.Extensions;

public class DeceptorExtensions : MessageLogSource
{
    /// <summary>
    /// Restore reads and Persist rewrites these collection names, so renaming them leaves earlier
    /// stored records unread.
    /// </summary>
    const string DB_EXTENSIONS_COLLECTION_NAME = "DeceptorExtensions_BrowserExtensions";
    const string DB_EXTENSIONS_LOCAL_DECEPTORS_COLLECTION = "DeceptorExtensions_Local_Extensions_Collection";

    private IDBPersist _db;
    private IAppEventDistributor _events;
    private DeceptorSettingsManager _deceptorSettings; 
    volatile private AppSettingsContainer _appSettings;
    volatile private UserLicense _userLicense;
    volatile private bool _isInitialized;
    /// <summary>
    /// The settings have precedence; this map is consulted only for IDs they do not list. Restore
    /// replaces the whole instance, while AddOrUpdate and Clear edit it in place.
    /// </summary>
    volatile private ConcurrentDictionary<string, DsoDeceptor> _localExtensionDeceptors = new();
    /// <summary>
    /// Each rescan assigns a new list rather than editing this one. Readers get a deep copy through
    /// BrowserExtensions.
    /// </summary>
    volatile private List<DeceptorExtensionScanItem> _browserExtensions = new();

    /// <summary>
    /// Handlers are subscribed before Initialize runs, so they can fire early. OnAppSettingsUpdated
    /// guards against this and OnLicenseUpdated does not.
    /// </summary>
    public DeceptorExtensions(IDBPersist db, IAppEventDistributor events, IMessageLog log) : base(log)
    {
        _db = db;
        _events = events;

        _events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);
        _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
    }

    #region App Event Handlers

    /// <summary>
    /// Events that arrive before initialization are dropped, and so is any event whose payload is
    /// missing or of another type. If Initialize failed, _isInitialized stays false and every later
    /// settings event is dropped.
    /// </summary>
    private void OnAppSettingsUpdated(object sender, IAppEvent appEvent)
    {
        try
        {
            if(!_isInitialized)
            {
                LogMessage(LogMessageType.Debug, "DeceptorExtensions - OnAppSettingsUpdated was called before deceptors are initialized. Returning... ");
                return;
            }

            var data = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>();
            if (data?.UpdatedSettings == null)
            {
                LogMessage(LogMessageType.Warning, "DeceptorExtensions::OnAppSettingsUpdated() - No event data was provided or the expected data type does not match.");
                return;
            }

            _appSettings = data.UpdatedSettings;
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions::OnAppSettingsUpdated() - exception caught", ex);
        }
    }

    #endregion App Event Handlers

    #region public methods

    public bool IsInitialized => _isInitialized;
    /// <summary>
    /// Callers get a deep copy, so changes they make never reach the shared list.
    /// </summary>
    public List<DeceptorExtensionScanItem> BrowserExtensions => _browserExtensions?.DeepCopy();

    /// <summary>
    /// Errors are logged and not thrown, and on any failure _isInitialized stays false. Restore
    /// runs before the scan, so a failed scan still leaves the previously stored results loaded.
    /// </summary>
    public async Task Initialize(DeceptorSettingsManager deceptorSettings, AppSettingsContainer appSettings, UserLicense userLicense)
    {
        LogMessage(LogMessageType.Info, "DeceptorExtensions is initializing...");

        try
        {
            _deceptorSettings = deceptorSettings;
            _appSettings = appSettings;
            _userLicense = userLicense;

            Restore();           

            await UpdateDeceptorExtensions();
            _isInitialized = true;
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions::Initialize() - exception caught", ex);
        }        
    }

    /// <summary>
    /// Registers the ID with a fresh GUID and starts a rescan that is not awaited, so a rescan
    /// failure is not seen by the caller. The local map reaches the database only through that
    /// rescan's Persist.
    /// </summary>
    public void AddLocalDeceptorExtension(string extensionID)
    { 
        try
        {
            var defaultDeceptor = new DsoDeceptor() 
            {                   
                Name = extensionID,
                DeceptorId = Guid.NewGuid().ToString(),
                Type ="localDeceptor",
                DeceptorSource = DsoDeceptorSource.Local
            };

            // The add and update paths both return the new object, so the latest call for an ID
            // always wins.
            _localExtensionDeceptors.AddOrUpdate(extensionID, defaultDeceptor, (key, exisisting) => { return defaultDeceptor; });
            
            //no big deal if this operation fails. 
            //if the extension id isn't scanned (found on the system) this will just no nothing. 
            _ = Task.Run(() => UpdateDeceptorExtensions());
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions:: AddLocalDeceptorExtension - Unexpected exception.", ex);
            throw;
        }
    }

    /// <summary>
    /// The background rescan is what saves the now-empty map and clears local entries from the scan
    /// items.
    /// </summary>
    public void ClearLocalDeceptorExtensions()
    {
        try
        {
            _localExtensionDeceptors.Clear();
            
            //no big deal if this operation fails. 
            //if the extension id isn't scanned (found on the system) this will just no nothing. 
            _ = Task.Run(() => UpdateDeceptorExtensions());
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions:: ClearLocalDeceptorExtensions - Unexpected exception.", ex);
            throw;
        }
    }

    /// <summary>
    /// Throws DeceptorDetectorException when no settings are loaded, which includes any call made
    /// before Initialize. Other failures are wrapped in the same type, and a failure before the
    /// swap leaves the previous list in place.
    /// </summary>
    public async Task UpdateDeceptorExtensions()
    {
        try
        {
            var settings = _deceptorSettings?.DeceptorSettings;
            if (settings == null)
            {
                throw new DeceptorDetectorException("DeceptorExtensions::UpdateDeceptorExtensions() - Deceptor settings are null. Cannot update.");
            }

            LogMessage(LogMessageType.Info, $"DeceptorExtensions - Updating deceptive browser extensions...");

            // The scan runs on the thread pool. GetUserAppDataLocalPath throws if it cannot
            // resolve the folder, which aborts the whole update.
            var scan = await Task.Run(() => BrowserExtensionScanner.GetInstalled(GetUserAppDataLocalPath()));
            var newDeceptorExtensions = new List<DeceptorExtensionScanItem>();

            #region find deceptors - ms edge

            foreach (var browserExtension in scan.EdgeExtensions)
            {
                var deceptorExtensionScanItem = new DeceptorExtensionScanItem()
                {
                    BrowserExtensionType = BrowserExtensionType.Edge,
                    ExtensionID = browserExtension.ExtensionID,
                    ExtensionInfo = browserExtension,
                    DeceptorInfo = settings.GetExtensionDeceptorByID(browserExtension.ExtensionID),                    
                };

                // The local map is checked only when the settings give no deceptor. Items with no
                // match at all are still kept, with null DeceptorInfo.
                if(deceptorExtensionScanItem.DeceptorInfo == null && _localExtensionDeceptors.TryGetValue(browserExtension.ExtensionID, out var localDeceptor))
                {
                    deceptorExtensionScanItem.DeceptorInfo = localDeceptor;
                }

                newDeceptorExtensions.Add(deceptorExtensionScanItem);
            }

            #endregion find deceptors - ms edge

            #region find deceptors - chrome browser

            foreach (var browserExtension in scan.ChromeExtensions)
            {
                var deceptorExtensionScanItem = new DeceptorExtensionScanItem()
                {
                    BrowserExtensionType = BrowserExtensionType.Chrome,
                    ExtensionID = browserExtension.ExtensionID,
                    ExtensionInfo = browserExtension,
                    DeceptorInfo = settings.GetExtensionDeceptorByID(browserExtension.ExtensionID),
                };

                if (deceptorExtensionScanItem.DeceptorInfo == null && _localExtensionDeceptors.TryGetValue(browserExtension.ExtensionID, out var localDeceptor))
                {
                    deceptorExtensionScanItem.DeceptorInfo = localDeceptor;
                }

                newDeceptorExtensions.Add(deceptorExtensionScanItem);
            }

            #endregion find deceptors - ms edge

            
            // The field is replaced only after both loops finish, so readers never see a
            // half-built list.
            _browserExtensions = newDeceptorExtensions;
            
            #region persist and event

            // Persist logs its own errors, so a failed save still lets the event fire.
            Persist();
            // The event carries the same list instance that was just stored in _browserExtensions.
            _events.FireEvent(this, AppEventType.DeceptorExtensionsUpdated, new AppEvents.AppEvent<List<DeceptorExtensionScanItem>>(newDeceptorExtensions));

            #endregion persist and event
        }
        catch (DeceptorDetectorException) { throw; }
        catch (Exception ex) 
        {
            throw new DeceptorDetectorException($"DeceptorExtensions::UpdateDeceptorExtensions() - Unexpected exception caught. Message: {ex.Message}", ex);
        }
    }

    #endregion public methods

    #region private methods

    /// <summary>
    /// Splits the registry value UserAgentInstall on backslashes and passes element 1. For example,
    /// 'A\B' splits to 'A' and 'B', and 'B' is used. A value without a backslash throws, which is
    /// logged and rethrown.
    /// </summary>
    private string GetUserAppDataLocalPath() 
    {
        try
        {
            return DirectoryHelper.GetFolderPathForUser(
                Regex.Split(ElsavexAgentRegState.UserAgentInstall, @"\\")[1],
                KnownFoldersByName.AppDataLocal);
        }
        catch(Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions:: GetUserAppDataLocalPath() - Cannot get the AppDataLocal path for the current user", ex);
            throw;
        }        
    }

    /// <summary>
    /// Stores the event data as given, null included.
    /// </summary>
    private void OnLicenseUpdated(object sender, IAppEvent appEvent)
    {
        try
        {
            var eUserLicense = appEvent.GetEventData<UserLicense>();
            _userLicense = eUserLicense;
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions::OnAppSettingsUpdated() - exception caught", ex);
        }
    }

    /// <summary>
    /// Loads the newest stored record of each collection and falls back to empty collections when
    /// none exists. Errors are logged and leave the current values.
    /// </summary>
    private void Restore()
    {
        LogMessage(LogMessageType.Info, $"DeceptorExtensions - restoring...");

        try
        {
            // Restore and Persist share this lock, so a load and a save never interleave.
            lock (this)
            {

                _browserExtensions = _db.FindMaxJSONRecordType<List<DeceptorExtensionScanItem>>(DB_EXTENSIONS_COLLECTION_NAME) ?? new();
                _localExtensionDeceptors = _db.FindMaxJSONRecordType<ConcurrentDictionary<string, DsoDeceptor>>(DB_EXTENSIONS_LOCAL_DECEPTORS_COLLECTION) ?? new();
            }
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions::Restore() - exception caught", ex);
        }
    }

    private void Persist()
    {
        LogMessage(LogMessageType.Info, $"DeceptorExtensions - persisting...");

        try
        {
            // Old records are purged before each new one is stored, under the lock Restore also
            // takes.
            lock (this)
            {
                _db.PurgeJSONRecords<UserSettings>(DB_EXTENSIONS_COLLECTION_NAME);
                _db.StoreJSONRecord(_browserExtensions, DB_EXTENSIONS_COLLECTION_NAME);

                _db.PurgeJSONRecords<ConcurrentDictionary<string, DsoDeceptor>>(DB_EXTENSIONS_LOCAL_DECEPTORS_COLLECTION);
                _db.StoreJSONRecord(_localExtensionDeceptors, DB_EXTENSIONS_LOCAL_DECEPTORS_COLLECTION);
            }
        }
        catch (Exception ex)
        { 
            LogMessage(LogMessageType.Error, $"DeceptorExtensions::Persist() - {ex.Message}", ex);
        }
    }

    #endregion private methods

    

    #region Deceptor Extension Actions

    /// <summary>
    /// A scan item is found for each browser where the ID appears, and everything under each item's
    /// install path is removed. The scan list is not refreshed afterwards.
    /// </summary>
    public void UninstallDeceptorExtension(string extensionId)
    {
        try
        {
            // A null or empty ID throws ArgumentNullException, which the general catch logs and
            // rethrows.
            if(string.IsNullOrEmpty(extensionId))
            {
                throw new ArgumentNullException("DeceptorExtensions:: UninstallDeceptorExtension - The argument 'extensionId' is required");
            }

            LogMessage(LogMessageType.Info, $"DeceptorExtensions is attempting to remove the extension '{extensionId}'...");
                        
            var scanItems = _browserExtensions.FindAll(item => item.ExtensionInfo?.ExtensionID == extensionId);

            // FindAll returns an empty list rather than null, so this check fires when the last
            // scan holds no item with this ID.
            if(scanItems?.Count < 1)
            {
                var msg = $"DeceptorExtensions:: UninstallDeceptorExtension - Cannot remove extension. A scan item with '{extensionId}' cannot be found.";
                LogMessage(LogMessageType.Warning, msg);
                throw new DeceptorDetectorException(msg);
            }

            foreach (var scanItem in scanItems) 
            {
                var dir = Path.GetFullPath(scanItem.ExtensionInfo.InstallPath);
                LogMessage(LogMessageType.Info, $"DeceptorExtensions - deleteing files in directory '{dir}'...");
                var cleanupscan = new DirectoryCleanUpScan(new DirectoryCleanUpPolicy()
                {
                    DirectoryPathName = dir,
                    OlderThan = TimeSpan.MinValue,
                    SearchPattern = "*.*"
                });

                // The clean-up scan runs first, then its files are deleted, then its policy
                // directories.
                cleanupscan.DoCleanUpScan();
                cleanupscan.DeleteCleanUpFiles(true);
                cleanupscan.DeletePolicyDirectories();
            }
        }
        catch (DeceptorDetectorException)
        {
            throw;
        }
        catch (Exception ex) 
        {
            LogMessage(LogMessageType.Error, "DeceptorExtensions:: UninstallDeceptorExtension - Unexpected exception.", ex);
            throw;
        }
    }
    #endregion Deceptor Extension Actions
}

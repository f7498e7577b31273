/*
 * Decides whether a newer agent installer must be downloaded, downloads it and verifies it before
 * adopting it. The installed package's MD5 hash is kept in _data, loaded or built by Initialize
 * and persisted in a database collection. CheckForUpdate reads installer settings from the
 * application settings, fetches the expected hash from a URL, and starts a download when the
 * hashes differ or the update is forced. The settings are held in _pendingData until the
 * downloader reports completion; only a download whose MD5 matches is promoted to _data and
 * persisted. Each outcome is raised both as a .NET event and through the app event distributor,
 * and an internet reconnect after a failed download forces a fresh check.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.DHQ.FileDownloader;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.DB.Persistence;
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json;
using Agent.AppEvents;
using Agent.State;

using Newtonsoft.Json.Linq;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Network;

namespace Agent.ClientUpdate;

/// <summary>
/// Client Update Manager manages the life cycle of download Elsavex update
/// Responsibilities include:
///     1. checking if there is a new update available via application setting;
///     2. preparing temp download destination/location;
///     3. kicking off then monitoring the download;
///     4. raise events to provide updates of the download status;
///     5. make the download file available to its consumers
/// </summary>
public class ClientUpdateManager : IClientUpdateManager
{
    /// <summary>
    /// Persist purges this collection before every store, so it holds the one record that
    /// Initialize reads back.
    /// </summary>
    const string                                        DB_COLLECTION_NAME = "Elsavex_ClientUpdateData";
    private readonly    IMessageLog                     _logger;
    private readonly    IDBPersist                      _persistence;
    private readonly    IAppEventDistributor            _appEventDistributor;
    private readonly    ApplicationSettings             _appSettings;
    private readonly    AgentStateManager               _agentStateManager;
    private readonly    ClientUpdatePackageDownloader   _downloader;
    /// <summary>
    /// Package treated as installed; its hash is the baseline that CheckForUpdate compares against.
    /// Guarded by _lock where it is written.
    /// </summary>
    private             ClientUpdateData                _data;
    /// <summary>
    /// Settings of the package now downloading; they become _data only after the downloaded file's
    /// hash is verified.
    /// </summary>
    private             ClientUpdateData                _pendingData;
    /// <summary>
    /// Written by the download-completion handler and read by the internet-state handler, which may
    /// run on different threads.
    /// </summary>
    private volatile    bool                            _lastUpdateFailed = false;
    public ClientUpdateData UpdateData => this._data;

    public event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadStarting;
    public event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadProgressChanged;
    public event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadCompleted;
    public event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadFailed;
    public event EventHandler<ClientPackageUpdateEventArgs> ClientUpdatePackageDownloadRetry;

    private object _lock = new object();
    
    public ClientUpdateManager(IMessageLog logger, IDBPersist persitence, IAppEventDistributor appEventDistributor, ApplicationSettings applicationSettings, AgentStateManager agentStateManager)
    {
        this._logger                    = logger;
        this._appEventDistributor       = appEventDistributor;
        this._persistence               = persitence;
        this._appSettings               = applicationSettings;
        this._agentStateManager         = agentStateManager;
        
        // One downloader is reused for every download, so these handlers are wired once and read
        // the current package from the sender's PackageInfo.
        this._downloader                = new ClientUpdatePackageDownloader(logger);
        this._downloader.DownloaderStarting         += this._downloader_DownloaderStarting;
        this._downloader.DownloaderCompleted        += this._downloader_DownloaderCompleted;
        this._downloader.DownloaderProgressChanged  += this._downloader_DownloaderProgressChanged;
        this._downloader.Retry                      += this._downloader_Retry;
        
        // Lets a reconnect retry an update whose download failed; see _checkFailedState.
        this._appEventDistributor.Subscribe(AppEventType.InternetStateChanged, this._checkFailedState);
    }

    /// <summary>
    /// Sets the installed-package baseline. A stored record is used as is unless none exists or the
    /// agent has just been updated. In that case the local installer's hash is taken if the file
    /// exists, otherwise the settings' package is taken; the result is persisted. For example, with
    /// updated true and an existing installer, its MD5 becomes the baseline and, except on first
    /// run, the file is deleted.
    /// </summary>
    public void Initialize(string installPackagePath, bool updated)
    {
        ClientUpdateData data = null;

        try
        {
            lock (this._lock)
            {
                data = this._persistence.FindMaxJSONRecordType<ClientUpdateData>(ClientUpdateManager.DB_COLLECTION_NAME);
                // The non-short-circuit | evaluates both sides; the result is the same as with ||.
                if (data == null | updated == true)
                {
                    if (string.IsNullOrEmpty(installPackagePath) == false && File.Exists(installPackagePath) == true)
                    {
                        /*
                         *      No existing data loaded. Generate records from the given parameters.
                         */
                        data                        = new ClientUpdateData();
                        // The hash is taken before any delete below, so the baseline survives
                        // removal of the file.
                        data.InstallPackageHash     = Hasher.FileHashMD5(installPackagePath);
                    
                        /*
                         *      If this is NOT the first run AND Updated true, try to remove the update package.
                         */
                        if (this._agentStateManager.IsFirstRun == false && updated == true)
                        {
                            this._logger.LogMessage(this, LogMessageType.Information, "Attempting to delete the update's installer file...");
                            IOUtility.FileDelete(installPackagePath);
                            if (File.Exists(installPackagePath) == true)
                            {
                                this._logger.LogMessage(this, LogMessageType.Warning, installPackagePath + " could not be deleted.");
                            }
                        }
                    }
                    else
                    {
                        // Without a local installer, the package advertised by the settings
                        // becomes the baseline. CheckForUpdate then finds matching hashes and
                        // downloads nothing until the settings advertise a different hash.
                        data = this.GetUpdateData();
                        this._logger.LogMessage(this, LogMessageType.Monitor, data?.InstallPackageHash + " was retrieved via App Settings! Local installer file could not be located.");
                    }
                    
                    if (data == null)
                    {
                        this._logger.LogMessage(this, LogMessageType.Warning, "ClientUpdateManager::Initialize() - The Update Package data could not be acquired.");
                        // _data stays unset here; CheckForUpdate later falls back to the current
                        // settings.
                        return;
                    }
                    
                    this.Persist(data);
                }
    
                this._data = data;
            }
        }
        catch (IOException ioe)
        {
            // If an IO failure hits after data was built, for example while deleting the
            // installer, the record is still persisted. However, _data is not set because the
            // assignment inside the try was skipped.
            if (data != null)
            {
                this.Persist(data);
            }
            this._logger.LogMessage(this, LogMessageType.Error, "An IO exception occured for the update. The update file may have failed to be deleted.", exception: ioe);
        }
        catch (Exception ex)
        {
            this._logger.LogMessage(ex, LogMessageType.Error, $"ClientUpdateManager::Initialize() - Unexpected error.");
        }
    }

    private ClientUpdateData GetUpdateData()
    {
        // Round-trips the installerSettings JSON value through Newtonsoft to map it onto
        // ClientUpdateData. A missing settings object or property serializes to "null", which
        // deserializes to null.
        ClientUpdateData clientUpdateData = JsonConvert.DeserializeObject<ClientUpdateData>(JsonConvert.SerializeObject(this._appSettings?.AgentSettings?.Property("installerSettings")?.Value));
        if (clientUpdateData == null)
        {
            return null;
        }

        // Blocks the caller until the remote hash arrives, then overwrites any hash in the
        // settings with the value served at InstallPackageFileHashUrl.
        Task.Run( async () => clientUpdateData.InstallPackageHash = await this.GetInstallPackageFileHash(clientUpdateData.InstallPackageFileHashUrl) ).Wait();

        return clientUpdateData;
    }

    /// <summary>
    /// Downloads a JSON document from fileHashUrl and returns its FileHashMD5 property as a string.
    /// </summary>
    private async Task<string> GetInstallPackageFileHash(string fileHashUrl)
    {
        HttpClient httpClient = new HttpClient();
        dynamic json = JToken.Parse(
            await httpClient.GetStringAsync(fileHashUrl));

        return (string)json.FileHashMD5;
    }

    /// <summary>
    /// The gates run in order: first run stops the check unless it is forced, NoUpdates stops it
    /// even when forced, and a missing settings source stops it. Failures are logged, not thrown.
    /// </summary>
    public void CheckForUpdate(bool forceUpdate = false)
    {
        try
        {
            if (this._agentStateManager.IsFirstRun == true && forceUpdate == false)
            {
                string message = string.Format("ClientUpdateManager::CheckForUpdate() - First run = true. No update will be processed.");
                this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Monitor, message);
                return;
            }

            if (this._agentStateManager.NoUpdates == true)
            {
                string message = string.Format("ClientUpdateManager::CheckForUpdate() - Agent has been set to allow NO updates.");
                this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Monitor, message);
                return;
            }

            this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Information, "ClientUpdateManager is checking for updates...");
            
            if (this._appSettings == null)
            {
                string message = string.Format("ClientUpdateManager::CheckForUpdate() - No application settings were provided. Cannot check for agent update");
                this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Warning, message);
                return;
            }

            var settings = this.GetUpdateData();
            if (settings == null)
            {
                string message = string.Format("ClientUpdateManager::CheckForUpdate() - No available settings provider. Cannot check for agent update");
                this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Warning, message);
                return;
            }

            bool update = false;

            // The package is saved to the temp folder; the URL and expected hash are filled only
            // when an update is chosen.
            ClientPackageUpdateInfo info = new ClientPackageUpdateInfo()
            {
                DownloadFilePath = ClientUpdateManager.GetDefaultDownloadLocation(),
                IsForcedUpdate = forceUpdate
            };

            // With no data from Initialize, the settings' package is taken as the installed one,
            // as Initialize does when no installer file is found.
            this._data ??= settings;

            // Example: a baseline hash of A1 and a settings hash of B2 differ, so B2's package is
            // downloaded and B2 becomes the expected hash. With forceUpdate, the download happens
            // even when the hashes match. Equals compares case-sensitively.
            if (forceUpdate == true || settings.InstallPackageHash.Equals(this._data.InstallPackageHash) == false)
            {
                update = true;
                info.Url = settings.InstallPackageUrl;
                info.InstallPackageFileHash = settings.InstallPackageHash;
            }

            if (update == false)
            {
                this._logger.LogMessage(this, LogMessageType.Information, "ClientUpdateManager - No updates are available.");
                return;
            }

            this._logger.LogMessage(this, LogMessageType.Notification, "*********** ClientUpdateManager - Client update package is available.");
            // Stored before the download starts so the completion handler can promote it.
            this._pendingData = settings;
            // Returns without waiting; the outcome arrives through the downloader event handlers.
            this._downloader.DownloadAsync(info);
        }
        catch (Exception ex)
        {
            // The exception is wrapped in ClientUpdateException before it is logged, and it is not
            // rethrown.
            this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Error, "ClientUpdateManager::CheckForUpdate() failed", new ClientUpdateException("ClientUpdateManager::CheckForUpdate() failed", ex));
        }
    }

    /// <summary>
    /// Relays the downloader's retry notice as ClientUpdatePackageDownloadRetry. Unlike the other
    /// outcomes, it fires no app event.
    /// </summary>
    private void _downloader_Retry(object sender, RetryEventArgs e)
    {
        string message = string.Format("ClientUpdateManager::_downloader_Retry() - Client update package download retry exception {0}.", e.Exception);
        this._logger.LogMessage(this, LogMessageType.Monitor, message);
        
        ClientUpdatePackageDownloader downloader = (ClientUpdatePackageDownloader)sender;
        this.ClientUpdatePackageDownloadRetry?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo));
    }

    /// <summary>
    /// Logs and announces the start. Cancel on the event args is left untouched, so the download
    /// proceeds.
    /// </summary>
    private void _downloader_DownloaderStarting(object sender, System.ComponentModel.CancelEventArgs e)
    {
        var downloader = (ClientUpdatePackageDownloader)sender;
        var message = string.Format("ClientUpdateManager::_downloader_DownloaderStarting() - Client update package download has started: {0}.", downloader.PackageInfo.Url);
        this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Information, message);

        this.ClientUpdatePackageDownloadStarting?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo));

        this._appEventDistributor.FireEvent<ClientPackageUpdateInfo>(this, AppEventType.ClientUpdatePackageDownloadStarted, downloader.PackageInfo);
    }

    /// <summary>
    /// Progress goes to .NET subscribers only, with the downloader's progress args attached.
    /// </summary>
    private void _downloader_DownloaderProgressChanged(object sender, DownloaderProgressChangedEventArgs e)
    {
        ClientUpdatePackageDownloader downloader = (ClientUpdatePackageDownloader)sender;
        
        this.ClientUpdatePackageDownloadProgressChanged?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo, e));
    }

    /// <summary>
    /// Verifies a finished download. A matching MD5 makes the pending settings the installed
    /// baseline. A mismatch deletes the file and raises the failed events.
    /// </summary>
    private void _downloader_DownloaderCompleted(object sender, DownloaderCompletedEventArgs e)
    {
        ClientUpdatePackageDownloader downloader = (ClientUpdatePackageDownloader)sender;
        if (e.Successful == true)
        {
            string message = string.Format("ClientUpdateManager::_downloader_DownloaderCompleted() - Download completed successfully for package '{0}'.", downloader.PackageInfo.Url);
            this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Information, message);
            
            // The actual saved path is recorded on the shared package info so that subscribers can
            // find the file.
            downloader.PackageInfo.FilePathName = e.FileFullName;
            string downloadHash = Hasher.FileHashMD5(downloader.PackageInfo.FilePathName);

            if (downloader.PackageInfo.InstallPackageFileHash.Equals(downloadHash) == false)
            {
                message = string.Format($"ClientUpdateManager::_downloader_DownloaderCompleted() - Actual download file hash does not match what was expected.");
                this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Warning, message);
                
                // On a hash mismatch, _data is left unchanged and _lastUpdateFailed is not set.
                // Only a failed transfer makes a reconnect force a new check.
                this.DeleteDownloadedFile(downloader.PackageInfo.FilePathName);

                this.ClientUpdatePackageDownloadFailed?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo));
                this._appEventDistributor.FireEvent<ClientPackageUpdateInfo>(this, AppEventType.ClientUpdatePackageDownloadFailed, downloader.PackageInfo);
            }
            else
            {
                lock (this._lock)
                {
                    // Promotion and persistence happen under the same lock, so Initialize cannot
                    // interleave with this update of _data.
                    this._data = this._pendingData;
                    this.Persist(this._data);
                }

                this.ClientUpdatePackageDownloadCompleted?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo));
                this._appEventDistributor.FireEvent<ClientPackageUpdateInfo>(this, AppEventType.ClientUpdatePackageDownloadCompleted, downloader.PackageInfo);

                // Cleared so that later reconnects do not force another check.
                this._lastUpdateFailed = false;
            }
        }
        else
        {
            string message = string.Format("ClientUpdateManager::_downloader_DownloaderCompleted() - Download failed for package '{0}': {1}.", downloader.PackageInfo.Url, e.Exception?.Message);
            this._logger.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Warning, message);

            // Set before the failed events fire, so the next Connected internet event forces a
            // recheck.
            this._lastUpdateFailed = true;
            this.DeleteDownloadedFile(downloader.PackageInfo.FilePathName);

            this.ClientUpdatePackageDownloadFailed?.Invoke(this, new ClientPackageUpdateEventArgs(downloader.PackageInfo));
            this._appEventDistributor.FireEvent<ClientPackageUpdateInfo>(this, AppEventType.ClientUpdatePackageDownloadFailed, downloader.PackageInfo);
        }
    }

    /// <summary>
    /// Handles internet-state changes. If the last download failed and the internet is now
    /// connected, it runs a forced check. A forced check skips the first-run gate but still honours
    /// NoUpdates. Missing event data is logged as an error.
    /// </summary>
    private void _checkFailedState(object sender, IAppEvent e)
    {
        try
        {
            AgentNetworkStatus status = e.GetEventData<AgentNetworkStatus>();
            if (status == null)
            {
                throw new NullReferenceException($"ClientUpdateManager::_checkFailedState - No event data was found for event {e.EventType}");
            }

            if (this._lastUpdateFailed == true && status.CurrentInternetStatus == InternetStatus.Connected)
            {
                this.CheckForUpdate(true);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogMessage(this, LogMessageType.Error, $"ClientUpdateManager::_checkFailedState", ex);
        }
    }

    private void OnDownloaderCompleted(ClientPackageUpdateInfo info)
    {
        var handler = ClientUpdatePackageDownloadCompleted;
        if (handler != null)
        {
            handler(this, new ClientPackageUpdateEventArgs(info));
        }
    }
    
    /// <summary>
    /// Replaces the stored record with clientUpdateData. C# lock is re-entrant, so calls from code
    /// that already holds _lock do not deadlock. Errors are logged, not thrown.
    /// </summary>
    private void Persist (ClientUpdateData clientUpdateData)
    {
        try
        {
            lock (this._lock)
            {
                this._persistence.PurgeJSONRecords<ClientUpdateData>(ClientUpdateManager.DB_COLLECTION_NAME);
                this._persistence.StoreJSONRecord(clientUpdateData, ClientUpdateManager.DB_COLLECTION_NAME);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogMessage(this, LogMessageType.Error, "ClientUpdateManager::Persist() - " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Deletes the file if it exists; a failure is logged as a warning and not thrown.
    /// </summary>
    private void DeleteDownloadedFile(string filePathName)
    {
        try
        {
            if (File.Exists(filePathName))
            {
                File.Delete(filePathName);
            }
        }
        catch (Exception ex)
        {
            this._logger.LogMessage(this, LogMessageType.Warning, "ClientUpdateManager::_downloader_DownloaderCompleted() - File Delete Exception", ex);
        }
    }

    /// <summary>
    /// Downloads are written to the application's temp folder.
    /// </summary>
    public static string GetDefaultDownloadLocation ()
    {
        return AppDirectories.TempFolderPath;
    }
}

/// <summary>
/// Wraps failures of CheckForUpdate so that they are logged with context.
/// </summary>
public class ClientUpdateException : Exception
{
    public ClientUpdateException() : base()
    {
    }

    public ClientUpdateException(string message) : base(message)
    {
    }

    public ClientUpdateException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

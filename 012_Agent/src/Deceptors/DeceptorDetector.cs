using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.Model.Software;
using Torvabex.Client.Scans.Software;
using Agent.AgentUserSettings;
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.AppEvents.Events;
using Agent.Deceptors.BlockedProcesses;
using Agent.Deceptors.Extensions;
using Agent.Deceptors.Settings;
using Agent.Licensing;
using Agent.Services;
using Agent.State.Registry;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model.Licensing;
using mJitDriverInstaller;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValueProp;

namespace Agent.Deceptors
{
    public class DeceptorDetector : MessageLogSource
    {
        /// <summary>
        /// Manages the download and loading of Deceptor settings.
        /// </summary>
        private DeceptorSettingsManager _deceptorSettings;

        /// <summary>
        /// DeceptorData is the container for persisted Deceptor data downloaded from the cloud.
        /// </summary>
        private Torvabex.Client.Scans.Deceptors.DeceptorData _deceptorData;

        /// <summary>
        /// App Distributor. Allows us to listen for events within the Agent Service and also allows us to
        /// send events back to be consume by other Agent Services.
        /// </summary>
        IAppEventDistributor _events;

        /// <summary>
        /// Logger
        /// </summary>
        private IMessageLog _logger;

        /// <summary>
        /// Database connector for persisting settings, etc.
        /// </summary>
        private IDBPersist _db;

        /// <summary>
        /// The scan manager that does the actual deceptor scans.
        /// </summary>
        private ScanMan _scans;

        /// <summary>
        /// The user's Deceptor license.
        /// </summary>
        private UserLicense? _userLicense;

        /// <summary>
        /// Application settings.
        /// </summary>
        private volatile AppSettingsContainer? _appSettings;

        /// <summary>
        /// User settings container.
        /// </summary>
        private UserSettingsManager? _userSettingsManager;

        /// <summary>
        /// Object for locking.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// The local DsoDeceptors added by the user.
        /// </summary>
        private List<DsoDeceptor> _localDeceptors = new List<DsoDeceptor>();

        /// <summary>
        /// Indicates whether the deceptors are initialized.
        /// </summary>
        private volatile bool _isInitialized;

        /// <summary>
        /// The number of deceptor scans being run.
        /// </summary>
        private int _activeDeceptorScans;

        //caching name
        private readonly string _deceptorSettingsCollectionName = "DsoDeceptorSettings";
        private readonly string _localDeceptorsCollectionName = "LocalDsoDeceptors";

        /// <summary>
        /// Constructor. 
        /// Note that there is no scan parameter because scanning is an opt-in feature. The user must enable it in
        /// settings. By default this object will exist, but it will not be scanning.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="events"></param>
        /// <param name="log"></param>
        public DeceptorDetector(IAppEventDistributor events, ScanMan scans, UserSettingsManager userSettingsManager,
            IDBPersist db, IMessageLog log)
            : base(log)
        {
            _events = events;
            _db = db;
            _scans = scans;
            _userSettingsManager = userSettingsManager;

            _deceptorSettings = new DeceptorSettingsManager(db, log);
            _deceptorData = new Torvabex.Client.Scans.Deceptors.DeceptorData();

            DeceptorExtensions = new DeceptorExtensions(_db, events, _log);
            BlockedProcesses = new BlockedProcessManager(events, _log, _db);
            DeceptorScanMan = new Torvabex.Client.Scans.Deceptors.DeceptorScanMan(_db, _log);

            //hook the deceptors found event
            DeceptorScanMan.ScanTargetFound += DeceptorScanMan_ScanTargetFound;
            // Found targets are fed back to BlockedProcesses, and scan results are raised as
            // DeceptorsFound for other services.
            DeceptorScanMan.DeceptorsFound += DeceptorScanMan_DeceptorsFound;
        }

        #region Public Properties

        /// <summary>
        /// List of added DeceptorTargets.
        /// </summary>
        public List<DeceptorTarget>? AddedDeceptorTargets => DeceptorScanMan?.GetAddedDeceptors();

        /// <summary>
        /// List of DsoDeceptors added by the user.
        /// </summary>
        public List<DsoDeceptor> LocalDsoDeceptors
        {
            get
            {
                lock (_lock)
                {
                    // The copy is taken under _lock so callers never see the list while it is
                    // being changed.
                    return _localDeceptors.DeepCopy();
                }
            }
        }

        /// <summary>
        /// Object containing manage browser and deceptor extension data.
        /// </summary>
        public DeceptorExtensions DeceptorExtensions { get; private set; }

        /// <summary>
        /// Object that manages the enabling and updating of the BlockedProcDrv.
        /// </summary>
        public BlockedProcessManager BlockedProcesses { get; private set; }

        /// <summary>
        /// DeceptorScanMan handles all the scanning of the software data from the software scan
        /// results to find deceptors.
        /// </summary>
        private Torvabex.Client.Scans.Deceptors.DeceptorScanMan DeceptorScanMan { get; set; }

        /// <summary>
        /// The Deceptor settings.
        /// </summary>
        public DeceptorSettings DeceptorSettings => _deceptorSettings.DeceptorSettings;

        /// <summary>
        /// Browser extensions.
        /// </summary>
        public List<DeceptorExtensionScanItem>? BrowserExtensions => DeceptorExtensions?.BrowserExtensions;

        /// <summary>
        /// Indicates whether the user is licensed for Deceptors.
        /// </summary>
        public bool IsLicensed => _userLicense?.IsFeatureLicensed(LicenseTierFeatures.SoftwareProtection) ?? false;

        /// <summary>
        /// Gets the number of active scans.
        /// </summary>
        public int ActiveScanCount => _activeDeceptorScans;
        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the DeceptorDetector.
        /// </summary>
        /// <param name="forceUpdate">if true, the settings will be updated if the client is licensed.</param>
        /// <returns></returns>
        public async Task InitializeAsync(AppSettingsContainer? appSettings, UserLicense? license, bool forceUpdate = false)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector is initializing...");
                
                _userLicense = license;
                // A failed or empty load returns null, so the existing list is kept rather than
                // being replaced with null.
                _localDeceptors = LoadPersistedLocalDeceptors() ?? _localDeceptors;
                _appSettings = appSettings;

                //update the settings. Note: we always update the settings so we can 
                //collect browser extensions, etc.
                await UpdateDeceptorSettings(appSettings, forceUpdate);

                await DeceptorExtensions.Initialize(_deceptorSettings, appSettings, _userLicense);

                DeceptorScanMan.Initialize();

                // BlockedProcesses is handed the current scan object. Every later change to the
                // scan results is followed by UpdateScanResults, so the driver sees the new data.
                BlockedProcesses.Initialize(_deceptorData, DeceptorScanMan.GetDeceptorScan());

                //register for the shutdown event so we can stop Bprocess if stopped
                EventSubscribe();

                // Set last. OnAppSettingsUpdated ignores events until this is true, so a settings
                // change during start-up cannot race the initial load.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::Initialize() - Exception caught!", ex);
                throw;
            }
        }

        private void EventSubscribe()
        {
            _events.Subscribe(AppEventType.ServiceStatusChanged, OnServiceStatusChangedEvent);
            _events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);
            _events.Subscribe(AppEventType.UserSettingsUpdated, OnUserSettingsUpdated);

            _events.Subscribe(AppEventType.SoftwareQuickScanComplete, OnSoftwareScanComplete);
            _events.Subscribe(AppEventType.SoftwareFullScanComplete, OnSoftwareScanComplete);
            _events.Subscribe(AppEventType.SoftwareExtendedScanComplete, OnSoftwareScanComplete);
            _events.Subscribe(AppEventType.LiveDeceptorFound, OnLiveDeceptorFound);
            _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
            _events.Subscribe(AppEventType.AgentPaused, OnAgentPauseResume);
            _events.Subscribe(AppEventType.AgentPauseResumed, OnAgentPauseResume);
        }

        /// <summary>
        /// Starts the DeceptorDetector.
        /// </summary>
        public void Start(bool enableBlockedProcs)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector is starting...");

                StartBlockedProcesses(enableBlockedProcs);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::Start() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Updates the deceptor settings.
        /// </summary>
        /// <param name="appSettings"></param>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public async Task<bool> UpdateDeceptorSettings(AppSettingsContainer appSettings, bool forceUpdate)
        {
            string? url = appSettings.DeceptorSettingsURL;

            // Without a URL nothing is loaded and false is returned. _deceptorData keeps whatever
            // settings it already had.
            if (string.IsNullOrEmpty(url))
            {
                LogMessage(LogMessageType.Warning, "DeceptorExtensions - PublicDeceptorSettingsURL was not found in AppSettings. Cannot load Deceptor settings.");
                return false;
            }

            return await UpdateDeceptorSettings(url, forceUpdate);
        }

        public Dictionary<string, string> GetAppEsteemViolations() => _deceptorData?.GetAppEsteemViolations();

        /// <summary>
        /// Updates the deceptor settings from the supplied URL.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public async Task<bool> UpdateDeceptorSettings(string url, bool forceUpdate)
        {
            try
            {
                // When the URL is unchanged (compared case-insensitively) and no update is forced,
                // nothing is downloaded. The method returns false, so CheckForUpdates does not
                // start a rescan.
                if ( !forceUpdate && url.ToLower() == _deceptorSettings.UrlSource.ToLower())
                {
                    LogMessage(LogMessageType.Info, "DeceptorExtensions - The PublicDeceptorSettingsURL has not changed. Settings will not be updated.");
                    // After a restart the URL still matches but _deceptorData is empty, so the
                    // filtered set is rebuilt from the settings already held by the manager.
                    if(!_deceptorData.HasDeceptorSettings())
                    {
                        if(_deceptorSettings?.DeceptorSettings?.Current != null)
                            _deceptorData.SetDeceptorSettings(_deceptorSettings.DeceptorSettings.Current, _localDeceptors, true); //always regenerate set in case of restart
                    }
                    return false;
                }

                //get the values used to encrypt the JSON file.
                AESKeyParams keyParams = new AESKeyParams(
                                             PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16),
                                             PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32)
                                         );

                // The update must finish before the settings are filtered into _deceptorData and
                // before DeceptorSettingsUpdated fires. Listeners therefore always receive
                // settings that have already been applied.
                await _deceptorSettings.Update(url, keyParams, false);

                //filter and cache the current settings
                _deceptorData.SetDeceptorSettings(_deceptorSettings.DeceptorSettings.Current, _localDeceptors, true);

                _events.FireEvent(this, AppEventType.DeceptorSettingsUpdated, _deceptorSettings.DeceptorSettings);

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDtector::UpdateDeceptorSettings - Exception caught updating settings", ex);
                // Any failure returns false, and callers treat that the same as "no change", so no
                // rescan follows.
                return false;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Start Blocked Processes
        /// </summary>
        protected bool StartBlockedProcesses(bool enableBlockedProcs)
        {
            try
            {
                // Without the driver, nothing is started and no deceptor scan check is made.
                if (DriverInstaller.IsDriverInstalled())
                {
                    LogMessage(LogMessageType.Info, "DeceptorDetector - starting blocked process detection...");
                }
                else
                {
                    LogMessage(LogMessageType.Info, "DeceptorDetector - The JitDriver is not installed. Blocked processes will not be started.");
                    return false;
                }

                //AFTER the BProc driver is enabled, the deceptor scan is started (or is run by scan complete event.)
                BlockedProcesses.Start(enableBlockedProcs, true);

                // Runs only after BlockedProcesses.Start, so any scan it triggers updates a driver
                // that is already running.
                CheckDeceptorScan();

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::StartBlockedProcesses() - Exception caught!", ex);
                return false;
            }
        }

        private void DeceptorScanMan_ScanTargetFound(object? sender, Torvabex.Client.Scans.Model.Deceptors.DeceptorTarget e)
        {
            try
            {
                LogMessage(LogMessageType.Important, $"DeceptorDetector - DeceptorTarget '{e.LocalFilePathName}' found during scan");
                DeceptorScanMan.AddDeceptorTarget(e);
                BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::DeceptorScanMan_ScanTargetFound() - Exception caught!", ex);
                throw;
            }
        }

        private void DeceptorScanMan_DeceptorsFound(object? sender, Torvabex.Client.Scans.Deceptors.DeceptorScanResults e)
        {
            try
            {
                LogMessage(LogMessageType.Important, $"DeceptorDetector - Deceptor found during deceptor scan '{e.ScanType}'.");
                _events.FireEvent(this, AppEventType.DeceptorsFound, e);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::DeceptorScanMan_ScanTargetFound() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Verifies the existence of a valid DeceptorScan. If necessary a complete
        /// DeceptorScan is initiated.
        /// </summary>
        private void CheckDeceptorScan()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector::CheckDeceptorScan() - Checking for DeceptorScan");

                //check that we have a full DeceptorScan
                if (!DeceptorScanMan.HasScanData() ||
                    DeceptorScanMan.GetNumberScanResults() < 3)
                {
                    // A missing scan is made up only for these start reasons and never on the
                    // first run. Otherwise the scan is left to the software-scan-complete events.
                    if ((ElsavexAgentRegState.LastStartReason == StartReason.UserStart ||
                         ElsavexAgentRegState.LastStartReason == StartReason.TaskStart ||
                         ElsavexAgentRegState.LastStartReason == StartReason.MonitorStart ||
                         ElsavexAgentRegState.LastStartReason == StartReason.UpdateStart) &&
                        !ElsavexAgentRegState.IsFirstRun)
                    {
                        // When the full software scan lists no installed exes, the software scans
                        // are started instead. Their completion events then drive the deceptor
                        // scans.
                        if ((_scans?.GetSoftwareScanDocument(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareFullScan)?.NumberInstalledExes ?? 0) < 1)
                        {
                            LogMessage(LogMessageType.Detail, "DeceptorDetector::CheckDeceptorScan() - No SoftwareScan is available. Starting a full scan");
                            _scans?.StartBackgroundSoftwareScans(ScanReason.DeceptorDetector);
                        }
                        else //the leading issue is that the driver wasn't loaded, but we could be here for other reasons.
                        {
                            LogMessage(LogMessageType.Detail, "DeceptorDetector::CheckDeceptorScan() - Incomplete DeceptorScan data was found. Starting a global scan.");
                            StartGlobalDeceptorScan();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::CheckDeceptorScan() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Stops the DeceptorDetector.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector is stopping...");

                DeceptorScanMan?.StopScans(false);
                BlockedProcesses?.Stop();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::Stop() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Clears the blocked processes and/or whitelist.
        /// </summary>
        /// <param name="clearProcesses"></param>
        /// <param name="clearWhiteList"></param>
        public void ClearAddedBlockedProcs(bool clearProcesses, bool clearWhiteList, bool clearAddedCerts)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector is clearing blocked procs...");

                BlockedProcesses.ClearAddedBlockedProcs(clearProcesses, clearWhiteList, clearAddedCerts);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::ClearBlockedProcs() - Exception caught!", ex);
                throw;
            }
        }

        public void ClearDeceptorScan()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector is clearing the DeceptorScan results...");

                DeceptorScanMan.ClearScanResults();

                //has to be done after/here because the scan results are ref'd by reference vs copy
                BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::ClearBlockedProcs() - Exception caught!", ex);
                throw;
            }
        }


        /// <summary>
        /// Starts the DeceptorScan
        /// </summary>
        public void StartGlobalDeceptorScan()
        {
            // we don't want event handlers on UI threads NOT to return, so we offload it.
            Task.Run(() =>
            {
                try
                {
                    LogMessage(LogMessageType.Info, "DeceptorDetector is starting a global scan...");

                    DateTime scanStart = DateTime.UtcNow;

                    // Extensions are refreshed first so each completion count includes the current
                    // browser extensions.
                    DeceptorExtensions.UpdateDeceptorExtensions().Wait();

                    if (!_deceptorData.HasDeceptorSettings())
                    {
                        LogMessage(LogMessageType.Warning, "DeceptorDetector::StartGlobalDeceptorScan() - No settings are available. Cannot start global deceptor scan.");
                        return;
                    }

                    if (_scans == null)
                    {
                        LogMessage(LogMessageType.Warning, "DeceptorDetector::StartGlobalDeceptorScan() - No scan data is available.");
                        return;
                    }

                    // Running scans are stopped before the three scans below reuse the scan
                    // manager.
                    DeceptorScanMan.StopScans(true);
                    {
                        SoftwareScanResults? scanResults;

                        // Scan types run in order: quick, full, extended. A type with no software
                        // results is skipped without stopping the others. BlockedProcesses is
                        // updated after each one, so blocking uses partial results early.
                        if ((scanResults = _scans.GetSoftwareScanResults(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareQuickScan)) != null)
                        {
                            FireDeceptorScanStarting(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareQuickScan);
                            var scanInfo = DeceptorScanMan.DoScan(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareQuickScan, scanResults, _deceptorData);
                            scanInfo.ScanReason = "Global";
                            FireDeceptorScanComplete(scanInfo);

                            BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
                        }
                        else
                        {
                            LogMessage(LogMessageType.Warning, "DeceptorDetector::StartGlobalDeceptorScan() - No SoftwareQuickScan is available. Skipping scan.");
                        }

                        if ((scanResults = _scans.GetSoftwareScanResults(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareFullScan)) != null)
                        {
                            FireDeceptorScanStarting(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareFullScan);
                            var scanInfo = DeceptorScanMan.DoScan(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareFullScan, scanResults, _deceptorData);
                            scanInfo.ScanReason = "Global";
                            FireDeceptorScanComplete(scanInfo);

                            BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
                        }
                        else
                        {
                            LogMessage(LogMessageType.Warning, "DeceptorDetector::StartGlobalDeceptorScan() - No SoftwareFullScan is available. Skipping scan.");
                        }

                        if ((scanResults = _scans.GetSoftwareScanResults(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareExtendedScan)) != null)
                        {
                            FireDeceptorScanStarting(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareExtendedScan);
                            var scanInfo = DeceptorScanMan.DoScan(Torvabex.Client.Scans.Software.SoftwareScanTypes.SoftwareExtendedScan, scanResults, _deceptorData);
                            scanInfo.ScanReason = "Global";
                            FireDeceptorScanComplete(scanInfo);

                            BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
                        }
                        else
                        {
                            LogMessage(LogMessageType.Warning, "DeceptorDetector::StartGlobalDeceptorScan() - No SoftwareExtendedScan is available. Skipping scan.");
                        }

                        // Fired even when some or all of the types were skipped.
                        FireGlobalDeceptorScanComplete(scanStart);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error, "DeceptorDetector::StartGlobalDeceptorScan() - Exception caught!", ex);
                    throw;
                }
            });
        }

        private void FireDeceptorScanStarting(Torvabex.Client.Scans.Software.SoftwareScanTypes scanType)
        {
            // Every increment here must be matched by the decrement in FireDeceptorScanComplete.
            // Otherwise ActiveScanCount stays above zero.
            Interlocked.Increment(ref _activeDeceptorScans);
            _events?.FireEvent(this, AppEventType.DeceptorDetectorScanStarting,
                new DeceptorScanInfo
                {
                    ScanTypeName = Torvabex.Client.Scans.Deceptors.DeceptorScanMan.GetScanTypeName(scanType),
                    StartTime = DateTime.UtcNow
                });
        }

        private void FireDeceptorScanComplete(DeceptorScanInfo scanInfo)
        {
            var scanResults = GetDeceptorScan();
            scanInfo.NumberSoftwareDeceptors = scanResults.DeceptorTargets?.Count ?? 0;
            // Only extensions that carry DeceptorInfo count as deceptors.
            scanInfo.NumberExtensionDeceptors = scanResults.BrowserExtensions?.Where(e => e.DeceptorInfo != null).Count() ?? 0;
            scanInfo.TotalDeceptorCount = scanInfo.NumberSoftwareDeceptors + scanInfo.NumberExtensionDeceptors;

            Interlocked.Decrement(ref _activeDeceptorScans);
            _events?.FireEvent(this, AppEventType.DeceptorDetectorScanComplete, scanInfo);
        }

        private void FireGlobalDeceptorScanComplete(DateTime startTime)
        {
            // Counts are taken from the combined scan after all three types have run.
            var scanResults = GetDeceptorScan();
            var scanInfo = new DeceptorScanInfo
            {
                ScanTypeName = Torvabex.Client.Scans.Deceptors.DeceptorScanMan.GetScanTypeName(SoftwareScanTypes.SoftwareAllScans),
                AppEsteemSource = _deceptorData?.AppEsteemMD5,
                FoundDeceptors = scanResults.DeceptorTargets?.Count ?? 0,
                NumberExtensionDeceptors = scanResults.BrowserExtensions?.Where(e => e.DeceptorInfo != null).Count() ?? 0,
                StartTime = startTime, //the Deceptor software scan starts before this is called, so we need to provide this
                StopTime = DateTime.UtcNow,
            };
            scanInfo.TotalDeceptorCount = scanInfo.FoundDeceptors + scanInfo.NumberExtensionDeceptors;
            // Duration covers all three scans. For example, a start at 10:00:00 and a stop at
            // 10:00:45 gives 45 seconds.
            scanInfo.Duration = scanInfo.StopTime - scanInfo.StartTime;

            //don't decrement and don't check for 0 here!
            _events?.FireEvent(this, AppEventType.GlobalDeceptorScanComplete, scanInfo);
        }

        /// <summary>
        /// Checks for new settings. If new settings are found the DeceptorScan is reset and the global DeceptorScan is started.
        /// </summary>
        /// <param name="forceUpdate"></param>
        /// <returns></returns>
        public async Task CheckForUpdates(bool forceUpdate)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector::RefreshSettingsAsync - Refreshing deceptor settings.");

                //Update the settings... If they have changed...
                if (await UpdateDeceptorSettings(_appSettings, forceUpdate))
                {
                    LogMessage(LogMessageType.Info, "DeceptorDetector::RefreshSettingsAsync - Deceptor Detector settings have changed. Starting Global DeceptorScan.");

                    //new settings means the white list data is no longer valid
                    DeceptorScanMan.FilterAddedDeceptors(_deceptorData);
                    StartGlobalDeceptorScan();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::RefreshSettingsAsync() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Called on service uninstall.
        /// </summary>
        /// <param name="persistence"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static bool DoUninstall(IDBPersist persistence, IMessageLog? log)
        {
            try
            {
                // Exceptions are logged and reported as false, never thrown, so an uninstall can
                // continue.
                BlockedProcessManager.DoUninstall();

                if (log != null)
                {
                    log.LogMessage(null, LogMessageType.Info,
                        "DeceptorDetector::DoUninstall() - BlockedProcessManager has been uninstalled.");
                }

                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.LogMessage(null, LogMessageType.Error,
                        "DeceptorDetector::DoUninstall() - Unexpected exception caught.", ex);
                }

                return false;
            }
        }

        /// <summary>
        /// Loads the deceptor settings.
        /// </summary>
        /// <returns></returns>
        private DeceptorDetectorSettings? LoadPersistedDeceptorSettings()
        {
            try
            {
                lock (_lock)
                {
                    // Only the newest stored record is read.
                    return _db?.FindMaxJSONRecordType<DeceptorDetectorSettings>(_deceptorSettingsCollectionName);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::LoadDeceptorSettings() - Exception caught!", ex);
                return null;
            }
        }

        /// <summary>
        /// Loads the deceptor settings.
        /// </summary>
        /// <returns></returns>
        private List<DsoDeceptor>? LoadPersistedLocalDeceptors()
        {
            try
            {
                lock (_lock)
                {
                    return _db?.FindMaxJSONRecordType<List<DsoDeceptor>>(_localDeceptorsCollectionName);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::LoadPersistedLocalDeceptors() - Exception caught!", ex);
                return null;
            }
        }

        /// <summary>
        /// Called by DSO Intelligence VA. Adds a file to the list of deceptors and initiates the blocking process for find files.
        /// </summary>
        /// <param name="filePathName"></param>
        public bool AddDeceptorTarget(string filePathName, string tag, DeceptorTargetType type)
        {
            // A missing file throws before anything is changed.
            if (!File.Exists(filePathName))
            {
                throw new FileNotFoundException($"DeceptorDetector::AddDeceptorTarget() - The file '{filePathName}' does not exist!");
            }

            var success = true;

            try
            {
                var target = new DeceptorTarget(new InstalledExe(filePathName, null), type);
                List<DsoDeceptor> extendedMatches = new List<DsoDeceptor>();

                // FindDeceptors fills extendedMatches and returns whether an extended match was
                // found.
                target.ExtendedMatch = _deceptorData.FindDeceptors(target, extendedMatches);

                if (extendedMatches.Count > 0)
                {
                    extendedMatches.ForEach(d => target.AddDeceptor(d));
                }
                else //we have to add one so the driver gets it in the second phase.
                {
                    target.AddDeceptor(Torvabex.Client.Scans.Deceptors.DeceptorData.CreateLocalDeceptor(filePathName, tag, _deceptorData));
                }

                //add to the scan results list
                if (!DeceptorScanMan.AddDeceptorTarget(target))
                {
                    LogMessage(LogMessageType.Detail, $"DeceptorDetector::AddDeceptorTarget() - '{filePathName}' already exists in the deceptor scan results and will not be added.");
                    success = false;
                }
                else
                {
                    BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());

                    // creates an event to process the deceptor, with extra version/company checks
                    if (type != default(DeceptorTargetType))
                    {
                        _events.FireEvent(this, AppEventType.DeceptorScanReconciled, target);
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::AddDeceptor() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Called by DSO Intelligence VA. Adds a file to the list of deceptors and initiates the blocking process for find files.
        /// </summary>
        /// <param name="filePathName"></param>
        public void AddLocalDsoDeceptor(string filePathName, string tag)
        {
            if (!File.Exists(filePathName))
            {
                throw new FileNotFoundException($"DeceptorDetector::AddLocalDsoDeceptor() - The file '{filePathName}' does not exist!");
            }

            try
            {
                // The deceptor is added to _deceptorData first, then to the persisted list.
                var deceptor = _deceptorData.AddLocalDsoDeceptor(filePathName, tag);

                lock (_lock)
                {
                    _localDeceptors.Add(deceptor);

                    //we only need the latest
                    _db.PurgeJSONRecords<List<DsoDeceptor>>(_localDeceptorsCollectionName);
                    _db.StoreJSONRecord(_localDeceptors, _localDeceptorsCollectionName);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::AddLocalDsoDeceptor() - Exception caught!", ex);
                throw;
            }
        }
        
        public void ClearAddedDeceptorTargets()
        {
            try
            {
                DeceptorScanMan.ClearAddedDeceptorTargets();
                BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::AddDeceptor() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Clears the LocalDsoDeceptors added by the user.
        /// </summary>
        public void ClearLocalDsoDeceptors()
        {
            try
            {
                lock (_lock)
                {
                    _localDeceptors.Clear();

                    //we only need the latest
                    _db.PurgeJSONRecords<List<DsoDeceptor>>(_localDeceptorsCollectionName);
                    _db.StoreJSONRecord(_localDeceptors, _localDeceptorsCollectionName);
                }

                // Runs after the lock is released. The in-memory settings data is cleared
                // separately from the persisted list.
                _deceptorData.ClearLocalDsoDeceptors();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::AddDeceptor() - Exception caught!", ex);
                throw;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles the ServiceStatusChanged event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventData"></param>
        private void OnServiceStatusChangedEvent(object? sender, IAppEvent eventData)
        {
            try
            {
                var args = eventData.GetEventData<AppStateChangedEventData>();
                if (args == null)
                    return;

                // Blocking is turned off for stopping, stopped and error states. Other states
                // leave it unchanged.
                if (args.NewState == AppState.Stopping ||
                    args.NewState == AppState.Stopped ||
                    args.NewState == AppState.Error)
                {
                    LogMessage(LogMessageType.Info, $"Agent state changed to {args?.NewState}. Disabling blocked processes.");
                    BlockedProcesses.DisableBlockedProcs(false);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::OnUserShutdownEvent() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Called by the license client when the client license has been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventData"></param>
        private void OnLicenseUpdated(object? sender, IAppEvent eventData)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector - License has changed. Updating blocked processes state...");

                // A payload of the wrong type leaves _userLicense null, which IsLicensed treats as
                // not licensed.
                _userLicense = eventData.GetEventData<UserLicense>();
                UpdateBlockProcessesState();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::OnUserShutdownEvent() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Called when the remote app settings have been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="appEvent"></param>
        private void OnAppSettingsUpdated(object? sender, IAppEvent appEvent)
        {
            try
            {
                if (!_isInitialized)
                {
                    LogMessage(LogMessageType.Detail,
                        "DeceptorDetector - OnAppSettingsUpdated was called before deceptors are initialized. Returning... ");
                    return;
                }

                RemoteAppSettingsUpdatedEventData? settings = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>();
                if (settings?.UpdatedSettings == null)
                {
                    LogMessage(LogMessageType.Warning, "DeceptorExtensions::OnAppSettingsUpdated() - No event data was provided or the expected data type does not match.");
                    return;
                }

                // we don't want event handlers on UI threads NOT to return, so we offload it.
                Task.Run(async () =>
                {
                    try
                    {
                        // The settings are replaced before CheckForUpdates, which reads
                        // _appSettings for the URL.
                        _appSettings = settings.UpdatedSettings;

                        //pass to deceptor data to handle AppEsteem settings changes
                        _deceptorData.SetExtendedMatch(true);

                        await CheckForUpdates(false);

                        // Runs after the update so blocking reflects both the new settings and the
                        // current license.
                        UpdateBlockProcessesState();
                    }
                    catch (Exception ex)
                    {
                        LogMessage(LogMessageType.Error, "DeceptorExtensions::OnAppSettingsUpdated() - exception caught updating deceptor settings.", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorExtensions::OnAppSettingsUpdated() - exception caught", ex);
            }
        }

        /// <summary>
        /// Called then the agent is paused or resumed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="appEvent"></param>
        private void OnAgentPauseResume(object? sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector - Agent Pause/Resume state has changed...");

                if (appEvent.EventType == AppEventType.AgentPaused)
                {
                    BlockedProcesses.DisableBlockedProcs(false);
                }
                else if(appEvent.EventType == AppEventType.AgentPauseResumed)
                {
                    // Resuming always enables blocking here, without the license and user-setting
                    // checks in UpdateBlockProcessesState.
                    BlockedProcesses.EnableBlockedProcs(true);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::OnAgentPauseResume() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Called when the user settings have been updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="appEvent"></param>
        private void OnUserSettingsUpdated(object? sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector - User settings have changed. Updating blocked processes state...");
                UpdateBlockProcessesState();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorDetector::OnUserSettingsUpdated() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Updates the state of the watched files, enabling/disabling blocked processes depending on the user's settings
        /// and license status.
        /// </summary>
        private void UpdateBlockProcessesState()
        {
            // Without the driver the blocking state is left untouched.
            if (!DriverInstaller.IsDriverInstalled())
            {
                return;
            }

            // Blocking is enabled only when the user is both licensed and has the user setting on.
            // A missing license, missing settings or a missing value all count as false.
            var isLicensed = _userLicense?.IsFeatureLicensed(LicenseTierFeatures.SoftwareProtection) ?? false;
            var isUserEnabled = _userSettingsManager?.UserSettingsContainer?.GetUserSettingValue<bool>("enabledAgentFeatures.enableDeceptorBlocks") ?? false;

            //if the user is licensed and has enabled Deceptor Blocks, turn on blocked processes.
            if (isLicensed && isUserEnabled)
            {
                LogMessage(LogMessageType.Info, "DeceptorDetector - Enabling blocked processes (User is licensed and has enabled deceptor services.)");
                BlockedProcesses.EnableBlockedProcs(true);
                
                return;
            }

            LogMessage(LogMessageType.Info, "DeceptorDetector - Disabling blocked processes (User is not licensed and/or has disabled deceptor services.)");
            // The user is not licensed or has disabled for deceptor blocks, turn blocking off.
            BlockedProcesses.DisableBlockedProcs(false);
        }

        /// <summary>
        /// Called on software scan complete. We want to run a DeceptorScan when the software scan is done, so we trigger
        /// a DeceptorScan here. We use an event vs direct loading because the the software scan results are stored here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventData"></param>
        private void OnSoftwareScanComplete(object? sender, IAppEvent eventData)
        {
            try
            {
                //Most of this scanning process does not take too long and we don't want
                //this to slow down the post-Scan task, so we spin it up in another thread
                if (!DriverInstaller.IsDriverInstalled())
                {
                    LogMessage(LogMessageType.Info,
                        $"DeceptorDetector::OnSoftwareScanComplete() " +
                        $"The event '{eventData.EventType} has been received, but the JitDriver is not installed. " +
                        "No deceptor scans will be run.");
                    return;
                }

                // we don't want event handlers on UI threads NOT to return, so we offload it.
                Task.Run(() =>
                {
                    try
                    {
                        SoftwareScanResults? scanResults = null;
                        // Any other event type leaves scanResults null and no scan runs.
                        switch (eventData.EventType)
                        {
                            case AppEventType.SoftwareQuickScanComplete:
                                scanResults = _scans?.GetSoftwareScanResults(SoftwareScanTypes.SoftwareQuickScan);
                                break;
                            case AppEventType.SoftwareFullScanComplete:
                                scanResults = _scans?.GetSoftwareScanResults(SoftwareScanTypes.SoftwareFullScan);
                                break;
                            case AppEventType.SoftwareExtendedScanComplete:
                                scanResults = _scans?.GetSoftwareScanResults(SoftwareScanTypes.SoftwareExtendedScan);
                                break;
                        }

                        if (scanResults != null)
                        {
                            // Without settings the software results are ignored. A later global
                            // scan picks them up.
                            if (_deceptorData.HasDeceptorSettings())
                            {
                                //Software results -> DeceptorScan
                                FireDeceptorScanStarting(scanResults.SoftwareScanType);
                                var scanInfo = DeceptorScanMan.DoScan(scanResults.SoftwareScanType, scanResults, _deceptorData);
                                FireDeceptorScanComplete(scanInfo);
                                BlockedProcesses.UpdateScanResults(DeceptorScanMan.GetDeceptorScan());
                            }
                            else
                            {
                                LogMessage(LogMessageType.Warning,
                                    "DeceptorDetector::OnSoftwareScanComplete() - No Decceptor settings available. Cannot start deceptor scan.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage(LogMessageType.Error,
                            $"DeceptorDetector: Exception caught running scan for " +
                            $"'{eventData.EventType}'", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error,
                    $"DeceptorDetector: Exception caught in handler for ServiceEvent: " +
                    $"'{eventData.EventType}'", ex);
            }
        }

        /// <summary>
        /// Called when a "live" process is blocked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventData"></param>
        private void OnLiveDeceptorFound(object? sender, IAppEvent eventData)
        {
            try
            {
                // The process may have exited by now. A null or wrong-typed payload is logged and
                // ignored.
                BlockedProcessRecord? dsEvent = eventData.GetEventData<BlockedProcessRecord>();
                // there are possible events where the process has already closed by the time this runs, 
                // but there should be no net effect (the LiveProcResults dictionary will exist by then, and be newly created if necessary)
                if (dsEvent == null)
                {
                    LogMessage(LogMessageType.Warning, "DeceptorDetector::OnLiveDeceptorFound() - MeltaTiaEvent payload is null");
                    return;
                }

                // This could be a chip-off, in which case the file doesn't really exist and no new live process will be procured.
                // Therefore we need to use the parent and validate (split process decoys)
                var deceptorFileName = (dsEvent.BlockType == BlockedProcessType.LiveKillParent) ? dsEvent.ParentDeceptorFilePathName : dsEvent.ImageFilePathName;

                // AddDeceptorTarget throws if the file is gone. The catch below logs that case and
                // stops there.
                AddDeceptorTarget(deceptorFileName, "LiveDeceptorFound",
                    DeceptorTargetType.Reconciled);
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, "Exception caught in DeceptorDetector::OnLiveDeceptorFound()", ex);
                return;
            }
        }

        /// <summary>
        /// Resets all the data of the DeceptorDetector.
        /// </summary>
        public void ResetAll()
        {
            try
            {
                // _lock is re-entered by ClearLocalDsoDeceptors below. That is allowed, because
                // lock is re-entrant on the same thread.
                lock (_lock)
                {
                    // Scans are stopped before the results are cleared and restarted afterwards,
                    // so no scan writes into half-cleared data.
                    DeceptorScanMan.StopScans(false);
                    ClearAddedBlockedProcs(true, true, true);
                    ClearAddedDeceptorTargets();
                    ClearDeceptorScan();
                    ClearLocalDsoDeceptors();

                    BlockedProcesses?.ClearValidatedLiveApps();

                    DeceptorScanMan.Start();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "Exception caught in DeceptorDetector::ResetAll()", ex);
            }
        }

        /// <summary>
        /// Indicates whether a file is a Deceptor.
        /// </summary>
        /// <param name="filePathName"></param>
        /// <returns></returns>
        public bool IsDeceptor(string filePathName) //used during tag chip off.
        {
            // A null or empty path is never a deceptor.
            if (string.IsNullOrEmpty(filePathName))
                return false;

            var targetInfo = new DeceptorTargetInfo(new InstalledExe(filePathName, null));

            DeceptorScan? deceptorScan = DeceptorScanMan?.GetDeceptorScan();
            // A target matches on its MD5 and local path as found by the scan.
            DeceptorTarget? scanResult = deceptorScan?.FindDeceptorTarget(targetInfo.LocalMD5, targetInfo.LocalFilePathName);
            return scanResult != null;
        }

        /// <summary>
        /// Finds a deceptor target and any indicators of deceptor activity and returns the results in a FindDeceptorResults
        /// object.
        /// </summary>
        /// <param name="filePathName"></param>
        /// <returns></returns>
        public FindDeceptorResults FindDeceptor(string filePathName)
        {
            var targetInfo = new DeceptorTargetInfo(new InstalledExe(filePathName, null));

            DeceptorScan? deceptorScan = DeceptorScanMan?.GetDeceptorScan();
            var results = new FindDeceptorResults
                              {
                                  AppEsteemMD5Source = _deceptorData?.AppEsteemMD5,
                                  TargetInfo = targetInfo,
                                  DeceptorScanMatch = deceptorScan.FindDeceptorTarget(targetInfo.LocalMD5, targetInfo.LocalFilePathName),
                              };
            // False when _deceptorData is null. Any matches are added to results.DsoDeceptors.
            results.DsoExtendedMatch = _deceptorData?.FindDeceptors(targetInfo, results.DsoDeceptors) ?? false;

            return results;
        }

        public DeceptorScan GetDeceptorScan()
        {
            DeceptorScan deceptorScan = DeceptorScanMan?.GetDeceptorScan();
            // The scan object is returned with the current browser extensions attached to it.
            deceptorScan.BrowserExtensions = BrowserExtensions;
            return deceptorScan;
        }

        /// <summary>
        /// Gets the objects representing all found deceptors.
        /// </summary>
        /// <returns></returns>
        public FoundDeceptors GetFoundDeceptors()
        {
            DeceptorScan deceptorScan = GetDeceptorScan();
            // Only flagged extensions are returned, and an empty list is used instead of null.
            var browserExtensions = deceptorScan.BrowserExtensions?.FindAll(d => d.DeceptorInfo != null);
            return new FoundDeceptors
                       {
                           BrowserExtensionDeceptors = browserExtensions ?? new List<DeceptorExtensionScanItem>(),
                           DeceptorTargets = deceptorScan.DeceptorTargets
                       };
        }

        /// <summary>
        /// Gets any AppEsteem violations for the file associated with the specified file path.
        /// </summary>
        /// <param name="filePathName"></param>
        /// <returns></returns>
        public DeceptorTargetViolations? GetDeceptorTargetViolations(string filePathName)
        {
            var target = DeceptorScanMan.FindDeceptorTarget(filePathName);
            // Returns null when the file is not among the scan's targets.
            if (target == null)
                return null;

            var violations = new DeceptorTargetViolations {
                TargetMD5 = target.LocalMD5,
                FilePathName = target.LocalFilePathName,
                AppEsteemNonDeceptorViolations = new Dictionary<string, string>(),
                AppEsteemViolations = new Dictionary<string, string>()
            };

            target.Deceptors?.ForEach(deceptor => {
                deceptor.AppEsteemViolations.ForEach(v => {
                    var violation = _deceptorData?.GetAppEsteemViolationDescription(v);
                    // Violations with no description are dropped. A violation listed by several
                    // deceptors is added once.
                    if (!string.IsNullOrEmpty(violation) && !violations.AppEsteemViolations.TryGetValue(v, out _))
                    {
                        violations.AppEsteemViolations.Add(v, violation);
                    }
                });

                deceptor.AppEsteemNonDeceptorViolations.ForEach(v => {
                    var violation = _deceptorData?.GetAppEsteemViolationDescription(v);
                    if (!string.IsNullOrEmpty(violation) && !violations.AppEsteemNonDeceptorViolations.TryGetValue(v, out _))
                    {
                        violations.AppEsteemNonDeceptorViolations.Add(v, violation);
                    }
                });
            });

            return violations;
        }

        #endregion
    }
}

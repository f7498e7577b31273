/*
 * Coordinates the agent's startup, command-line handling, uninstall and shutdown, and owns the
 * managers built along the way. The constructor stores the injected app, arguments, event
 * distributor, database and log, creates the command distributor and scheduled tasks, and copies
 * frontUrl and channel from the command line into ElsavexAgentRegState. ProcessAppStart then
 * builds the subsystems in a fixed order, because later managers take earlier ones (Front client,
 * settings, license, known entities, user agent proxy, scan manager, deceptor detector) as
 * constructor arguments. ProcessAppExit stops what was built through null-conditional calls, and
 * ProcessUninstall takes a separate path that rebuilds only licensing and settings before removing
 * the install.
 */
namespace Agent.Controllers
{
    using Agent.AgentUserSettings;
    using Agent.AppEvents;
    using Agent.AppEvents.Throttling;
    using Agent.AppSettings;
    using Agent.BlockedURLs;
    using Agent.ClientUpdate;
    using Agent.Deceptors;
    using Agent.Installers;
    using Agent.Licensing;
    using Agent.ManagedProcesses;
    using Agent.ElsavexExtensions;
    using Agent.ServiceCommands;
    using Agent.ServiceCommands.Commands;
    using Agent.Services;
    using Agent.State;
    using Agent.State.Registry;
    using Agent.UserAgent;
    using Torvabex.Client.Common;
    using Torvabex.Client.Common.Logging;
    using Torvabex.Client.DB.Persistence;
    using Torvabex.Client.Scans.Helpers;
    using JetBrains.Annotations;
    using Elsavex.Front.SDK;
    using Elsavex.Front.SDK.Helpers;
    using Elsavex.Front.SDK.Init;
    using Elsavex.Front.SDK.Model.Licensing;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.ServiceProcess;
    using System.Threading.Tasks;
    using Agent.AppSettings;
    using Torvabex.Client.Common.DHQ;
    using Agent.Services;
    
    /// <summary>
    /// Controller that handles all initialization and services used by ElsavexAgent
    /// </summary>
    public class AppController : MessageLogSource
    {
        #region Variables

        /// <summary>
        /// Persistence layer set once in the constructor and passed to nearly every manager this
        /// controller builds.
        /// </summary>
        private IDBPersist _db;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AppController" /> class.
        /// </summary>
        /// <param name="app">The <see cref="App"/>.</param>
        /// <param name="args">The args.</param>
        /// <param name="events"></param>
        /// <param name="db"></param>
        /// <param name="log"></param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public AppController(
            App app,
            CommandLineArgs args,
            IAppEventDistributor events,
            IDBPersist db,
            IMessageLog log
        )
            : base(log)
        {
            // AppInstance is assigned first because the StateManager property reads through it,
            // and ScheduledTasks is constructed with StateManager a few lines below.
            this.AppInstance = app;
            this.CommandLine = args;
            this.AppEvents = events;
            _db = db;
            // Commands is created here and not during startup, so ShowUI can fire commands and
            // ScheduledTasks.StartAllTasks receives the same distributor at the end of
            // ProcessAppStart.
            this.Commands = new ServiceCommandDistributor<App>(this.AppInstance, _log);
            //Create these out now, so they have a reference to them. Some of them subscribe to events and need to exist before we start
            this.ScheduledTasks = new ScheduledTasks(_db, AppEvents, StateManager, _log);
            // Runs with validate left true and needs CommandLine already assigned; a missing Front
            // URL or channel throws InitializationException out of the constructor unless
            // "uninstall" is on the command line.
            UpdateRegState();
        }

        #region Properties

        /// <summary>
        /// Gets the app.
        /// </summary>
        /// <value>
        /// The app.
        /// </value>
        public App AppInstance { get; }

        /// <summary>
        /// Gets the state manager.
        /// </summary>
        /// <value>
        /// The state manager.
        /// </value>
        public AgentStateManager StateManager => this.AppInstance?.StateManager;

        /// <summary>
        /// Gets the product information.
        /// </summary>
        /// <value>
        /// The product information.
        /// </value>
        public ProductInfo ProductInfo => App.ProductInfo;

        /// <summary>
        /// Gets the command line.
        /// </summary>
        /// <value>
        /// The command line.
        /// </value>
        public CommandLineArgs CommandLine { get; private set; }

        /// <summary>
        /// Gets the front.
        /// </summary>
        /// <value>
        /// The front.
        /// </value>
        public FrontClient Front { get; private set; }

        /// <summary>
        /// Gets the event manager
        /// </summary>
        public IAppEventDistributor AppEvents { get; private set; }

        /// <summary>
        /// Throttling for event logging that only logs specific events within certain parameters.
        /// </summary>
        public EventThrottler EventThrottler { get; private set; }

        /// <summary>
        /// Used to act on and update <see cref="AppSettingsContainer"/>
        /// </summary>
        public AppSettingsManager SettingsManager { get; private set; }

        /// <summary>
        /// Handles known entities, such as all url's that map to our Front, local and remote resources.
        /// </summary>
        public KnownEntitiesManager KnownEntitiesManager { get; private set; }

        /// <summary>
        /// Contains agent specific information such as 'enabled previews', 'supported languages', 'app timeouts', etc.
        /// </summary>
        public AppSettingsContainer AppSettings => SettingsManager?.AppSettings;

        /// <summary>
        /// Gets a proxy object used to communicate with the user agent, if it's in a different process.
        /// </summary>
        public UserAgentProxy UserAgentProxy { get; private set; }

        /// <summary>
        /// Gets the Comm Controller.
        /// </summary>
        public CommController CommController { get; private set; }

        /// <summary>
        /// Gets or sets the user settings manager.
        /// </summary>
        /// <value>
        /// The user settings manager.
        /// </value>
        public UserSettingsManager UserSettingsManager { get; private set; }

        /// <summary>
        /// Gets the elsavex updater.
        /// </summary>
        public ClientUpdateManager ClientUpdateManager { get; private set; }

        /// <summary>
        /// Gets the license manager.
        /// </summary>
        /// <value>
        /// The license manager.
        /// </value>
        public LicenseManager LicenseManager { get; private set; }

        /// <summary>
        /// Gets the deceptor manager.
        /// </summary>
        /// <value>
        /// The deceptor manager.
        /// </value>
        public DeceptorDetector DeceptorDetector { get; private set; }

        /// <summary>
        /// Gets the managed process manager.
        /// </summary>
        /// <value>
        /// The managed process manager.
        /// </value>
        internal ManagedProcessManager ManagedProcesses { get; private set; }

        /// <summary>
        /// Gets the blocked url manager.
        /// </summary>
        /// <value>
        /// The blocked url manager.
        /// </value>
        public BlockedUrlManager BlockedUrls { get; private set; }

        /// <summary>
        /// Gets the Service Commands.
        /// </summary>
        /// <value>
        /// The commands.
        /// </value>
        public ServiceCommandDistributor<App> Commands { get; private set; }

        /// <summary>
        /// Built in the constructor, started at the end of ProcessAppStart and shut down in
        /// ProcessAppExit.
        /// </summary>
        public ScheduledTasks ScheduledTasks { get; private set; }

        /// <summary>
        /// Null until ProcessAppStart reaches its construction, which is why ProcessAppExit calls
        /// it through the null-conditional operator.
        /// </summary>
        public ScanMan ScanMan { get; private set; }

        /// <summary>
        /// Assigned by InitializeConnectionState; it stays null if that constructor throws, since
        /// the failure is only logged.
        /// </summary>
        public AgentNetworkMonitor NetworkMonitor { get; private set; }

        /// <summary>
        /// Created during ProcessAppStart after BlockedUrls, using the KnownEntitiesManager built
        /// earlier.
        /// </summary>
        public ElsavexExtensionManager ElsavexExtensionManager { get; private set; }

        /// <summary>
        /// Read from AppInstance on every access rather than stored here.
        /// </summary>
        public bool StartedWithInternet => AppInstance.StartedWithInternet;

        #endregion

        #region Methods

        /// <summary>
        /// Runs the full startup sequence; the order of steps carries the dependencies between
        /// managers, so moving a construction earlier can hand a null or stale object to the next
        /// one.
        /// </summary>
        public async Task ProcessAppStart()
        {
            // Steps that catch and log their own errors let startup continue;
            // InitializeFrontClient, InitializeRemoteAppSettings and InitializeUserSettings throw
            // InitializationException, and CheckInstalls has no handler of its own, so those
            // failures end startup here.
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - processing App start up...");

                // Any exception from the driver, watchdog or DNS install checks reaches the
                // general catch below and is rethrown.
                CheckInstalls();

                // Must precede InitializeLicense and the AppSettingsManager construction, which
                // read Front.Licenses and Front.Settings.
                InitializeFrontClient();

                // Writes version and start-reason values into ElsavexAgentRegState and fires the
                // install or update event before licensing is set up.
                ProcessArgs();

                // A failure here is only logged and leaves LicenseManager null; later steps read
                // LicenseManager.CurrentLicense directly, so the error then surfaces at that later
                // step.
                InitializeLicense();

                // Starts the DNS and watchdog services; failures are logged and startup goes on.
                StartServices();

                // AppSettings stays null until this manager exists, so every later use of
                // AppSettings depends on this line.
                SettingsManager = new AppSettingsManager(
                    Front.Settings,
                    AppEvents,
                    _db,
                   _log
                );

                // Created before remote settings are fetched so DeceptorDetector and the first-run
                // scans below can use it.
                ScanMan = new ScanMan(AppEvents, _db, StateManager, _log);

                // A failed settings fetch is rethrown as InitializationException, which is caught
                // by the first handler and rethrown, so none of the steps after this one run.
                await InitializeRemoteAppSettings();

                // initializes the caching layer
                EventThrottler = new EventThrottler(
                    AppEvents,
                    _db,
                    _log
                );
                // Initialized only after the remote settings fetch so it works from the refreshed
                // AppSettings.
                EventThrottler.Initialize(AppSettings);

                // fire cache events
                KnownEntitiesManager = new KnownEntitiesManager(AppSettings.CurrentSettings, this.AppEvents, this._log);

                // Receives this controller and the KnownEntitiesManager built just above; the user
                // agent itself is only started near the end of startup.
                UserAgentProxy = new UserAgentProxy(this, StateManager, KnownEntitiesManager, AppEvents, _log);

                // Takes the license current at this point; the later CheckLicense call runs after
                // this constructor has already received it.
                BlockedUrls = new BlockedUrlManager(
                    AppSettings,
                    _db,
                    AppEvents,
                    LicenseManager.CurrentLicense,
                    KnownEntitiesManager,
                    _log
                );

                //Does the native message host need re-installing
                CheckNativeHostInstall(CommandLine["installNativeHost"].Bool() || StateManager.IsFirstRun);

                //Setup and start our extension management
                ElsavexExtensionManager = new ElsavexExtensionManager(KnownEntitiesManager, AppEvents, _log);

                // start up our comm controller which handles the handshake
                CommController = new CommController(
                    this.AppInstance,
                    this._db,
                    AppEvents,
                    this.UserAgentProxy,
                    this._log
                );
                // Awaited so the comm controller finishes its start before user settings are
                // initialized, as the comment below requires.
                await CommController.ProcessAppStart(
                    this.SettingsManager,
                    this.LicenseManager.CurrentLicense,
                    false
                );

                // initialize user settings - this should be called after the comm controller to allow extensions to initialize first
                await InitializeUserSettings();

                // Placed after the settings manager exists because ClientUpdateManager receives
                // the current settings from it.
                InitializeUpdates();

                // Needs ScanMan and the UserSettingsManager, so it must come after
                // InitializeUserSettings.
                DeceptorDetector = new DeceptorDetector(
                    AppEvents,
                    this.ScanMan,
                    this.UserSettingsManager,
                    this._db,
                    this._log
                );

                // Takes DeceptorDetector.BlockedProcesses, so it has to be built after the
                // deceptor detector.
                this.ManagedProcesses = new ManagedProcessManager(
                    AppEvents,
                    DeceptorDetector.BlockedProcesses,
                    this._db,
                    this._log
                );

                // Called without a bootstrapper path, so BootstrapHelper searches using only the
                // command line; errors are logged inside CheckLicense.
                await CheckLicense();

                // Deceptor and managed-process initialization each catch their own exceptions, so
                // a failure in one does not stop the other.
                await InitDeceptors();

                await InitManagedProcesses();

                // Starts network monitoring; a failure is only logged.
                InitializeConnectionState();

                // The user agent is started only after settings, license, deceptors and network
                // monitoring are in place.
                await UserAgentProxy.SetupAndStartUserAgent();

                // The null-forgiving operator only silences nullability analysis; ScanMan is
                // assigned earlier in this same method.
                this.ScanMan!.UpdateSystemInfoScan(); 

                // This uses the stored ElsavexAgentRegState.IsFirstRun, while the native host
                // check above uses StateManager.IsFirstRun.
                if (ElsavexAgentRegState.IsFirstRun)
                {
                    // Clears the installer start signal and ends the splash process before the
                    // first-run scans begin.
                    CloseNSIS();

                    //We kick off this scan on the first time the app ever runs.
                    //Since the DB might be cleared now, we need to refresh our inventory
                    ScanMan.StartBackgroundSoftwareScans(ScanReason.FirstRun);
                    // Started together with the software scans, both tagged with
                    // ScanReason.FirstRun.
                    ScanMan.StartFileCleanUpScan(ScanReason.FirstRun);
                }

                // A false result from StartAllTasks is logged as a warning only; ProcessAppStart
                // still completes normally.
                if (!this.ScheduledTasks.StartAllTasks(this.Commands, AppSettings))
                {
                    LogMessage(LogMessageType.WARNING, $"{nameof(AppController)}::{nameof(ProcessAppStart)}() - Scheduled tasks did not start correctly. See log.");
                }
            }
            catch (InitializationException ex)
            {
                // The bare throw keeps the original stack trace and lets the caller of
                // ProcessAppStart decide how to end the process.
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(ProcessAppStart)}() - Initialization exception caught. Cannot proceed", ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged with a different message and rethrown in the same
                // way.
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(ProcessAppStart)}() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, so startup continues even if deceptor setup fails.
        /// </summary>
        private async Task InitDeceptors()
        {
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Initializing DeceptorDetector...");
                //Always init these
                await DeceptorDetector.InitializeAsync(AppSettings, LicenseManager.CurrentLicense);
                // Start receives whether the HoneypotIntegration feature is licensed, so the
                // detector starts either way and the license decides only that flag.
                DeceptorDetector.Start(LicenseManager.IsFeatureLicensed(LicenseTierFeatures.HoneypotIntegration));
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(InitDeceptors)}() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// InitializeAsync is awaited before Start so the manager starts from loaded settings; any
        /// failure skips Start and is only logged.
        /// </summary>
        private async Task InitManagedProcesses()
        {
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Initializing managed processes...");

                await ManagedProcesses.InitializeAsync(AppSettings);

                ManagedProcesses.Start();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(InitManagedProcesses)}() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Both service starts share one try block, so an exception from the DNS start also skips
        /// the watchdog start.
        /// </summary>
        private void StartServices()
        {
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Starting services...");
                // The presence of the "dnsConsole" key alone decides the flag; its value is not
                // read.
                ElsavexServiceController.StartDnsService(CommandLine.ContainsKey("dnsConsole"), _log);
                
                //Did they want to skip the watchdog 
                if (!CommandLine.ContainsKey("noWatchdog"))
                {
                    // The watchdog gets the raw process arguments from
                    // Environment.GetCommandLineArgs, not the parsed CommandLine.
                    ElsavexServiceController.StartWatchdogService(Environment.GetCommandLineArgs(), _log);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(StartServices)}() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Stops the watchdog before the DNS service; called only from ProcessAppExit.
        /// </summary>
        private void StopServices()
        {
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Stopping services...");
                ElsavexServiceController.StopWatchdogService(_log);
                ElsavexServiceController.StopWindowsDnsService(_log);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(StopServices)}() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// A failure here is logged only, leaving ClientUpdateManager null or uninitialized while
        /// startup continues.
        /// </summary>
        private void InitializeUpdates()
        {
            try
            {
                LogMessage(LogMessageType.INFO, $"AppContoller::{nameof(InitializeUpdates)}() - initializing ClientUpdateManager...");
                var updated = false;
                if (this.CommandLine.ContainsKey("updated"))
                {
                    // bool.TryParse sets updated to false on failure, so "updated=True" yields
                    // true while "updated=yes" yields false.
                    bool.TryParse(this.CommandLine["updated"], out updated);
                }

                ClientUpdateManager = new ClientUpdateManager(
                    this._log,
                    this._db,
                    AppEvents,
                    this.SettingsManager?.AppSettings?.CurrentSettings,
                    this.AppInstance?.StateManager
                );
                // The install package path and the parsed updated flag are handed over after
                // construction.
                this.ClientUpdateManager.Initialize(this.CommandLine["installPackagePath"], updated);

            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::" + nameof(InitializeUpdates) + "()", ex);
            }
        }

        /// <summary>
        /// Builds the license manager from the Front licensing client and the stored state.
        /// </summary>
        private void InitializeLicense()
        {
            try
            {
                //The state manager should set the right initial license on init, so use that one.
                LogMessage(LogMessageType.INFO, "AppController - Initializing license...");
                LicenseManager = new LicenseManager(this._db, this.Front.Licenses, this.StateManager, AppEvents, _log);
                // Pushes the manager's current license into the state manager so other components
                // read the same license.
                this.StateManager.SetLicense(LicenseManager.CurrentLicense);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(InitializeLicense)}()", ex);
            }
        }

        /// <summary>
        /// Kicks off any named locations
        /// </summary>
        /// <param name="namedLocation"></param>
        public void ProcessNamedLocation(string namedLocation)
        {
            // Errors from showing the browser are logged and not rethrown.
            try
            {
                if (!string.IsNullOrEmpty(namedLocation))
                {
                    // Goes through CommController's proxy, so nothing happens while CommController
                    // is null; a null UUID is sent as an empty string.
                    this.CommController?.UserAgentProxy?.ShowBrowser(string.Empty, namedLocation, "Startup", true, new Dictionary<string, string> { { "UUID", ElsavexAgentRegState.UUID ?? string.Empty } });
                }
                else
                {
                    LogMessage(LogMessageType.DEBUG, $"{nameof(AppController)}::{nameof(ProcessNamedLocation)}() - namedLocation is null or empty.");
                }
               
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::" + nameof(ProcessNamedLocation) + "()", ex);
            }
        }

        /// <summary>
        /// Checks the license for this client or picks up the bootstrapper token if one is present.
        /// </summary>
        public async Task CheckLicense(string bootstrapperPath = null)
        {
            // The license check runs only when a bootstrapper token is found or the stored
            // registration key is valid; with neither, it is skipped with a debug message.
            try
            {
                // find the bootstrapper token, if we have it
                var bsToken = BootstrapHelper.FindBootstrapperToken(this.CommandLine, this._log, bootstrapperPath);
                // The registration key is read from the state manager, not from the command line.
                var regKey = this.StateManager.Registration;
                if (!string.IsNullOrEmpty(bsToken) || LicenseManager.IsValidRegKey(regKey))
                {
                    await this.LicenseManager.CheckLicense(bsToken);
                }
                else
                {
                    LogMessage(LogMessageType.DEBUG, $"{nameof(AppController)}::{nameof(CheckLicense)}() - No valid regKey " +
                        $"or bootstrapper token was found. Skipping license check.");
                }

            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::" + nameof(CheckLicense) + "()", ex);
            }
        }

        /// <summary>
        /// Gracefully shuts down services (and other things as needed).
        /// </summary>
        public void ProcessAppExit()
        {
            // Shuts down in a single try block, so an exception in one step skips every step after
            // it; the null-conditional calls let it run after a startup that stopped partway.
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Processing app exit...");
                NetworkMonitor?.Stop();
                DeceptorDetector?.Stop();
                this.ManagedProcesses?.Stop();
                this.ScanMan?.StopAllScans();
                this.ScheduledTasks?.Shutdown();
                this.SettingsManager?.CancelPendingTasks();
                // StopServices has no null check because it uses static calls and catches its own
                // exceptions.
                StopServices();
                // The comm controller is stopped last, after services and background work are
                // halted.
                CommController?.StopAll(true);

            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::" + nameof(ProcessAppExit) + "()", ex);
            }
        }

        /// <summary>
        /// The "noupdates", "updated" and "install" branches are exclusive through else-if, so with
        /// both "noupdates" and "updated" present only "noupdates" is applied; "startReason" is
        /// handled independently.
        /// </summary>
        public void ProcessArgs()
        {
            try
            {
                if (this.CommandLine.ContainsKey("noupdates"))
                {
                    if (this.AppInstance?.StateManager?.NoUpdates is not null)
                    {
                        this.AppInstance.StateManager.NoUpdates = true;
                    }
                    else
                    {
                        LogMessage(LogMessageType.WARNING, $"{nameof(AppController)}::{nameof(ProcessAppExit)}() - StateManager was null");
                    }
                }
                else if (this.CommandLine.ContainsKey("updated"))
                {
                    // Records the update time before the version fields change.
                    ElsavexAgentRegState.LastUpdatedDateUtc = DateTime.UtcNow;
                    // Copies the current version into PreviousAgentVersion before it is
                    // overwritten on the next line; swapping these two lines would make both
                    // fields hold the new version.
                    ElsavexAgentRegState.PreviousAgentVersion = ElsavexAgentRegState.AgentVersion;
                    // The new version comes from the file version of the installed executable at
                    // AgentInstallPathName.
                    ElsavexAgentRegState.AgentVersion = FileVersionInfo.GetVersionInfo(ElsavexAgentRegState.AgentInstallPathName)?.FileVersion;
                    AppEvents.FireEvent(this, AppEventType.AgentUpdated, new AppEvents.EventData.SoftwareUpdatedEventData
                    {
                        ChannelID = ElsavexAgentRegState.CurrentChannel,
                        UUID = ElsavexAgentRegState.UUID,
                        RegistrationKey = $"{StateManager?.Registration}",
                        ProductID = App.ProductInfo?.ProductId ?? (int)ProductsEnum.UnknownOrNA,
                        MachineID = StateManager?.MachineId,
                        AppVersion = ElsavexAgentRegState.AgentVersion,
                        PreviousAgentVersion = ElsavexAgentRegState.PreviousAgentVersion,
                        UpdateDateUtc = DateTime.Now,
                        CommandLineArg = CommandLine["updated"]
                    });
                }
                else if (this.CommandLine.ContainsKey("install"))
                {
                    // On install only the current version is refreshed; no previous version is
                    // recorded.
                    ElsavexAgentRegState.AgentVersion = FileVersionInfo.GetVersionInfo(ElsavexAgentRegState.AgentInstallPathName)?.FileVersion;
                    AppEvents.FireEvent(this, AppEventType.Installing, new AppEvents.EventData.SoftwareInstallingEventData
                    {
                        ChannelID = ElsavexAgentRegState.CurrentChannel,
                        UUID = ElsavexAgentRegState.UUID,
                        RegistrationKey = $"{StateManager?.Registration}",
                        ProductID = App.ProductInfo?.ProductId ?? (int)ProductsEnum.UnknownOrNA,
                        MachineID = StateManager?.MachineId,
                        AppVersion = StateManager?.AppVersion,
                        InstallDateUtc = DateTime.Now,
                        CommandLineArg = CommandLine["install"],
                        OS = (int)OSUtility.GetOperatingSystemInfo().OperatingSystemEnum
                    });
                }

                // Enum.IsDefined with a string matches member names exactly and case-sensitively,
                // so a numeric value such as "3" or a wrongly cased name is ignored and Enum.Parse
                // is never reached with an invalid value.
                if (CommandLine.ContainsKey("startReason") && Enum.IsDefined(typeof(StartReason), CommandLine["startReason"]))
                {
                    ElsavexAgentRegState.LastStartReason = (StartReason)Enum.Parse(typeof(StartReason), CommandLine["startReason"]);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::ProcessInstallOrUpdateArgs()", ex);
            }
        }

        /// <summary>
        /// Delegates to the App instance and throws if AppInstance is null.
        /// </summary>
        public void Shutdown()
        {
            AppInstance.Shutdown();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Leaves Front null when no URL is stored and "uninstall" is present; ProcessUninstall
        /// tests Front for null for that case.
        /// </summary>
        private void InitializeFrontClient()
        {
            //Create our front client
            var frontUrl = ElsavexAgentRegState.FrontUrl;
            if (string.IsNullOrEmpty(frontUrl))
            {
                //if we're uninstalling, just return, we don't need a front here.
                if (CommandLine.ContainsKey("uninstall"))
                    return;

                // Thrown outside any try block here, so it propagates straight to ProcessAppStart
                // or ProcessUninstall.
                throw new InitializationException("No Front URL was found. Cannot proceed.");
            }

            // Retries are capped at three through MaxRetryCount, and the URL comes from the stored
            // state set by UpdateRegState.
            var conInfo = new ConnectionInfo
            {
                ApiKey = "<FRONT_API_KEY>",
                BaseServiceUrl = frontUrl,
                EncryptApiKey = false,
                MaxRetryCount = 3
            };

            // The environment info is built from StateManager, so the state manager must exist
            // before this point.
            this.Front = new FrontClient(conInfo, new FrontEnvironmentInfo(StateManager));
        }

        /// <summary>
        /// Turns any failure into InitializationException so ProcessAppStart's first handler treats
        /// it as fatal.
        /// </summary>
        private async Task InitializeRemoteAppSettings()
        {
            //Get our app settings from Front
            try
            {
                // The channel comes from the state UpdateRegState filled in the constructor.
                await SettingsManager.UpdateAppSettings(ElsavexAgentRegState.CurrentChannel, true);
            }
            catch (Exception ex)
            {
                var message = $"{nameof(AppController)}::{nameof(InitializeRemoteAppSettings)}() - Failed to get remote app settings from Front";
                LogMessage(LogMessageType.ERROR, message, ex);
                throw new InitializationException(message, ex);
            }


        }

        /// <summary>
        /// Initializes the user settings.
        /// </summary>
        private async Task InitializeUserSettings()
        {
            // Wraps construction and the refresh in one handler, so a failure in either stops
            // startup as an InitializationException.
            try
            {
                UserSettingsManager = new UserSettingsManager(
                    Front.Settings,
                    StateManager,
                    _db,
                    AppEvents,
                    _log
                );
                // Awaited so DeceptorDetector, which is built next in ProcessAppStart, receives a
                // manager whose settings have been refreshed.
                await UserSettingsManager.RefreshUserSettings();
            }
            catch (Exception ex)
            {
                var message = $"{nameof(AppController)}::{nameof(InitializeUserSettings)}() - Failed to initialize user settings.";
                LogMessage(LogMessageType.ERROR, message, ex);
                throw new InitializationException(message, ex);
            }
        }

        /// <summary>
        /// Builds and starts the network monitor; failures are logged and startup continues without
        /// it.
        /// </summary>
        private void InitializeConnectionState()
        {
            try
            {
                NetworkMonitor = new AgentNetworkMonitor(
                    AppInstance,
                    _db,
                    SettingsManager,
                    AppEvents,
                    _log
                );
                this.NetworkMonitor.Start();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(InitializeConnectionState)}() - Failed to start the AgentNetworkMonitor", ex);
            }
        }

        /// <summary>
        /// The "installJit" value is converted to a flag for the driver install check; the watchdog
        /// and DNS checks take only the log.
        /// </summary>
        private void CheckInstalls()
        {
            LogMessage(LogMessageType.INFO, "AppController - Checking local installs...");

            LocalInstaller.CheckDriverInstall(CommandLine["installJit"].Bool(), _log);
            LocalInstaller.CheckWatchdogInstall(_log);
            LocalInstaller.CheckDnsInstall(_log);
        }

        /// <summary>
        /// forceInstall is true when the "installNativeHost" flag is set or on the state manager's
        /// first run.
        /// </summary>
        private void CheckNativeHostInstall(bool forceInstall)
        {
            try
            {
                LogMessage(LogMessageType.INFO, "AppController - Checking native messaging host install...");

                // A missing or empty "elsavexExtensionIds" list ends the check without touching
                // the native host install.
                var extensionIds = AppSettings.GetAgentSetting<List<string>>("elsavexExtensionIds", null);
                if (extensionIds is null || extensionIds.Count < 1)
                {
                    LogMessage(LogMessageType.DEBUG, $"AppController - No extension ID's were found in AppSettings." +
                        " Use the 'NativeMessageHost Install Utility' to register local extensions.");
                    return;
                }
                // The IDs are joined with commas, so ["a", "b"] is logged as "a,b".
                LogMessage(LogMessageType.INFO, $"AppController - Installing the following extension IDs " +
                    $"with the native messaging host: {string.Join(',', extensionIds.ToArray())}");

                // Hands the ID list and the force flag to the local installer.
                LocalInstaller.CheckNativeMessageHostInstall(extensionIds, forceInstall, _log);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(CheckNativeHostInstall)}()", ex);
            }
        }

        /// <summary>
        /// Updates the registry state from the command line.
        /// </summary>
        /// <param name="validate"></param>
        /// <exception cref="InitializationException"></exception>
        private void UpdateRegState(bool validate = true)
        {
            #region Common Settings

            // Command-line values overwrite the stored values, so a URL or channel given once
            // stays in effect for later runs without the argument.
            if (CommandLine.ContainsKey("frontUrl"))
            {
                ElsavexAgentRegState.FrontUrl = CommandLine["frontUrl"];
            }

            if (CommandLine.ContainsKey("channel"))
            {
                ElsavexAgentRegState.CurrentChannel = CommandLine["channel"];
            }

            #endregion
            // For example, with no stored channel and no "channel" argument this throws unless
            // "uninstall" is present; an existing stored value passes even when no argument is
            // given.
            if (validate)
            {
                if (string.IsNullOrEmpty(ElsavexAgentRegState.FrontUrl) && !CommandLine.ContainsKey("uninstall"))
                {
                    throw new InitializationException("No Front URL could be found");
                }

                if (string.IsNullOrEmpty(ElsavexAgentRegState.CurrentChannel) && !CommandLine.ContainsKey("uninstall"))
                {
                    throw new InitializationException("No channel could be found");
                }
            }
        }

        /// <summary>
        /// Errors are logged and swallowed so the caller's first-run or uninstall flow continues.
        /// </summary>
        private void CloseNSIS()
        {
            try
            {
                LogMessage(LogMessageType.INFO, $"AppController - Closing NSIS Installer and Splash");

                // if we don't clear this reg value, programs like TeamViewer that use NSIS cause us to pop up the installer again
                ElsavexAgentRegState.DeleteValue("NSISStartSignal");
                // The stored value is treated as a process name; an empty value ends the method
                // and leaves the value stored.
                string nsisSplash = ElsavexAgentRegState.GetValueAsString("NSISSplash");
                if (string.IsNullOrEmpty(nsisSplash))
                    return;

                // Only the first matching process is killed; any others with the same name keep
                // running.
                var procs = Process.GetProcessesByName(nsisSplash);
                if (procs is not null && procs.Length !=0)
                    procs[0].Kill();
                // Deleted only after the kill attempt, so an exception while killing leaves the
                // value stored.
                ElsavexAgentRegState.DeleteValue("NSISSplash");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + "::" + nameof(CloseNSIS)
                    + "() - exception caught processing CloseNSIS", ex);
            }
        }

        /// <summary>
        /// Errors from any step are logged and end the remaining uninstall steps.
        /// </summary>
        public void ProcessUninstall()
        {
            try
            {
                LogMessage(LogMessageType.INFO, $"AppController - uninstalling...");

                // May leave Front null when no URL is stored, which the null test below handles.
                InitializeFrontClient();

                // The uninstall event is fired before licensing and settings are restored, using
                // whatever state already exists.
                AppEvents.FireEvent(this, AppEventType.Uninstalling, new AppEvents.EventData.SoftwareUninstallingEventData
                {
                    ChannelID = ElsavexAgentRegState.CurrentChannel,
                    UUID = ElsavexAgentRegState.UUID,
                    RegistrationKey = $"{StateManager?.Registration}",
                    ProductID = App.ProductInfo?.ProductId ?? (int)ProductsEnum.UnknownOrNA,
                    MachineID = StateManager?.MachineId ?? String.Empty,
                    AppVersion = StateManager?.AppVersion ?? String.Empty,
                    UninstallDateUtc = DateTime.Now,
                    InstallDateUtc = ElsavexAgentRegState.InstallDateUtc,
                    OS = (int)OSUtility.GetOperatingSystemInfo().OperatingSystemEnum
                });

                // this is only true if we can connect ot Front, if we're in offline mode don't reinit
                if (Front != null)
                {
                    // restore licensing as much as possible since were uninstalling
                    LicenseManager = new LicenseManager(_db, this.Front.Licenses, this.StateManager, AppEvents, _log);
                    // Restores the license before it is pushed into the state manager on the next
                    // line.
                    LicenseManager.RestoreLicense();
                    StateManager.SetLicense(LicenseManager.CurrentLicense);
                    // Rebuilds the settings manager for uninstall and restores its settings
                    // instead of fetching them remotely as startup does.
                    SettingsManager = new AppSettingsManager(
                         Front.Settings,
                         this.AppEvents,
                         this._db,
                        this._log
                    );

                    // Restored settings feed the KnownEntitiesManager built next, which supplies
                    // the uninstall page.
                    SettingsManager.Restore();
                    // When Front is null this is skipped, so KnownEntitiesManager keeps any
                    // earlier value and may be null.
                    KnownEntitiesManager = new KnownEntitiesManager(AppSettings.CurrentSettings, this.AppEvents, this._log);
                }

                // restore the deceptors without logging, whether we're offline or not since we're uninstalling 
                DeceptorDetector.DoUninstall(this._db, this._log);

                //Remove the installation
                LocalInstaller.ProcessUninstall(_log);

                // With no KnownEntitiesManager, the null-conditional passes null as the uninstall
                // page.
                UserAgentProxy.Uninstall(KnownEntitiesManager?.GetKnownEntity("uninstallpage"), StateManager.GetCommonQueryArgs());

                // Clears the installer registry values and splash process as the last uninstall
                // step.
                CloseNSIS();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, nameof(AppController) + " - exception caught processing uninstall", ex);
            }
        }

        /// <summary>
        /// Processes the windows session change.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="sessionReason">The session reason.</param>
        internal void ProcessWindowsSessionChange(uint sessionId, string sessionReason)
        {
            // Forwards the session change to the user agent proxy before logging; it throws if
            // UserAgentProxy has not been built yet.
            UserAgentProxy.CheckStartUpSession(sessionId, sessionReason);

            LogMessage(LogMessageType.INFO, nameof(AppController) + $" - Processing Windows session change with " +
                $"session: {sessionId} and reason: {sessionReason}");

        }

        /// <summary>
        /// Fires a show-UI command instead of calling the user agent directly; failures are only
        /// logged.
        /// </summary>
        internal void ShowUI()
        {
            try
            {
                // Sends "userRequest" with the browser set to Unknown; nothing is sent if Commands
                // is null.
                this.Commands?.FireCommand(this, new ShowUICommand("userRequest", false, Browsers.Unknown));
                LogMessage(LogMessageType.INFO, $"{nameof(AppController)}::{nameof(ShowUI)}() - Show UI command has been fired.");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.ERROR, $"{nameof(AppController)}::{nameof(ShowUI)}() - unexpected exception.", ex);
            }
        }
        #endregion
    }
}

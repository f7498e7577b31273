/*
 * Process lifecycle for the agent. The static constructor parses the command line, exits for
 * disallowed users and runs StaticInit. Initialize then builds persistence, the event distributor,
 * the state manager and the controller, and OnStartup runs either the start path or the uninstall
 * path. Every change to CurrentAppState passes through DoStateChange, which persists the state to
 * the registry and broadcasts it. Command lines from later launches arrive in ProcessSingletonArgs
 * and are dispatched to the controller. Exit and explicit shutdown both end in ProcessExit, which
 * does nothing once uninstall has begun.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.Controllers;
using Agent.Logging;
using Agent.State;
using Agent.State.Registry;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Network;
using Torvabex.Client.Common.SingleInstance;
using Torvabex.Client.Common.SystemLayer;
using Torvabex.Client.Common.UrlProtocol;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Windowing.WPF;
using Torvabex.DNS.Service.SDK;
using Elsavex.Client.Common.Logging;
using Elsavex.Client.Common.UrlProtocols;
using ValueProp;
using MessageType = Torvabex.Client.Common.Logging.LogMessageType;

namespace Agent
{
    public partial class App : Application, IMessageLog
    {
        /// <summary>
        /// Order matters here. CheckForSystemUser reads CommandLineArgs, which
        /// ProcessRawCommandLine sets. StaticInit's log header reads the install path and
        /// InstanceId, which are assigned just before it.
        /// </summary>
        static App()
        {
            ProcessRawCommandLine();
            CheckForSystemUser();

            ElsavexAgentRegState.AgentInstallPathName = Process.GetCurrentProcess().MainModule.FileName;
            InstanceId = Guid.NewGuid();

            Autogenous.InitAutogenousObjects();
            StaticInit();
        }

        /// <summary>
        /// The flag starts true. CheckInternetStatus clears it during OnStartup when the connection
        /// test fails.
        /// </summary>
        public App()
        {
            StartedWithInternet = true;
		}

        /// <summary>
        /// Exits with code 0 when a non-system user starts the process outside debug mode. It does
        /// not exit if the command line carries uninstall, allowNonSystem, namedLocation, shutdown
        /// or a non-empty bootstrapperpath. Any exception thrown during the check also exits.
        /// </summary>
        public static void CheckForSystemUser()
        {
            try
            {
                // Only allow the service to be started as the system user
                if (!WindowsSession.IsSystemUser()
                    && !IsDebug
                    && !CommandLineArgs.ContainsKey("uninstall")
                    && !CommandLineArgs.ContainsKey("allowNonSystem")
                    && !CommandLineArgs.ContainsKey("namedLocation")
                    && !CommandLineArgs.ContainsKey("shutdown")
                    && string.IsNullOrEmpty(CommandLineArgs["bootstrapperpath"])
                )
                {
                    Environment.Exit(0);
                }
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Must run before Run, since OnStartup calls into AppController, which is created only
        /// here.
        /// </summary>
        public void Initialize()
        {
            RegisterUrlProtocol();
            ElsavexAgentRegState.InstanceId = InstanceId;
            // _events is still null at this point, so this change to Running is written to
            // registry state but not broadcast. Later changes, Initializing and then Initialized,
            // are fired through the distributor.
            CurrentAppState = AppState.Running;

            _dbPersist = new DBPersist(DBPersist.GetDefaultDBFilePathName("agentPersist.db"));
            _events = new AppEventDistributor<App>(this, this);

            StateManager = new AgentStateManager(CommandLineArgs, _dbPersist, InstanceId, _events, this);

            LogMessage(this, MessageType.Info, $"{nameof(App)}::{nameof(Initialize)}() - IsFirstRun = {StateManager.IsFirstRun}");

            CurrentAppState = AppState.Initializing;
            AppController = new AppController(this, CommandLineArgs, _events, _dbPersist, (Loggregator)_logs);
            CurrentAppState = AppState.Initialized;
		}

        private void RegisterUrlProtocol()
        {
            try
            {
                // Uses the current directory, which SetWorkingDirectory set to the executable's
                // folder. A failure is logged and startup continues.
                ElsavexUrlProtocols.Register(Environment.CurrentDirectory, _logs);
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(RegisterUrlProtocol)}() - Could not register custom URL protocol", ex);
            }
        }

        private void UnregisterUrlProtocol()
        {
            try
            {
                ElsavexUrlProtocols.Unregister(_logs);
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(UnregisterUrlProtocol)}()", ex);
            }
        }

        public void ShutdownApp(int exitCode = 0)
        {
            try
            {
                LogMessage(this, MessageType.Debug, $"{nameof(App)}::{nameof(ShutdownApp)}() has been called...");
                ProcessExit();
                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(ShutdownApp)}() - Exception caught processing Shutdown()", ex);
            }
        }

        public static CommandLineArgs CommandLineArgs { get; private set; }
        public AppController AppController { get; private set; }
        public AgentStateManager StateManager { get; private set; }
        public bool StartedWithInternet { get; private set; }
        /// <summary>
        /// The setter goes through DoStateChange, so assigning the property also persists the state
        /// and fires ServiceStatusChanged. The getter only reads the volatile field.
        /// </summary>
        public AppState CurrentAppState
        {
            get => _runState;
            set => DoStateChange(value);
        }

        

        /// <summary>
        /// Because the method is async void, exceptions after the first await go to the
        /// dispatcher's unhandled-exception handler. Connectivity is checked before the state moves
        /// to Starting. The uninstall path returns before ProcessAppStart, so Started is never
        /// reached on that path.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _console.ConsoleWriteLine(MessageType.Info, $"App is processing {nameof(OnStartup)}()...");
            // A shutdown launch must not run startup logic; with no instance to forward to, it ends here.
            if (CommandLineArgs.ContainsKey("shutdown")) { Shutdown(); return; }
            
            await CheckInternetStatus();
            CurrentAppState = AppState.Starting;
            if (CommandLineArgs.ContainsKey("uninstall"))
            {
                OnUninstall();
                return;
            }
            await AppController.ProcessAppStart();
            CurrentAppState = AppState.Started;
        }

        /// <summary>
        /// Sets StartedWithInternet to false for any status other than Connected. A connected
        /// result leaves the default true in place.
        /// </summary>
        private async Task CheckInternetStatus()
        {
            var inetStatus = await NetworkStatus.MSConnectionTest(3);
            if (inetStatus != InternetStatus.Connected)
            {
                LogMessage(this, MessageType.Warning, $"{nameof(AppController)} - The application is starting with no internet.");
                StartedWithInternet = false;
            }
        }

        /// <summary>
        /// Teardown goes in this order: URL protocol, controller, registry keys, database, then
        /// logging and files. Logging is stopped and _logs set to null before the log folders are
        /// purged, so later messages reach only the console. Directories are removed from innermost
        /// to outermost, and DeleteIfEmpty leaves a folder in place if it still holds anything.
        /// Shutdown runs in finally even after an error, and the resulting OnExit calls
        /// ProcessExit, which returns at once because the state is Uninstalling.
        /// </summary>
        private void OnUninstall()
        {
            try
            {
                LogMessage(this, MessageType.Info, "Application is uninstalling...");
                CurrentAppState = AppState.Uninstalling;
                UnregisterUrlProtocol();
                AppController.ProcessUninstall();
                ElsavexAgentRegState.DeleteAllKeys(false);
                DnsServiceRegState.DeleteAllKeys(true);
                _dbPersist.DeleteDatabase(false);

                _logs?.Stop();
                _logs = null;

                FileLogger.PurgeLogFolders(AppDirectories.LogFolderPath, ProductInfo.AppName);
                DirectoryHelper.DeleteDirectory(AppDirectories.TempFolderPath);
                DirectoryHelper.DeleteIfEmpty(AppDirectories.TempFolderPath);
                DirectoryHelper.DeleteIfEmpty(AppDirectories.AppFolderPath);
                DirectoryHelper.DeleteIfEmpty(AppDirectories.CompanyFolderPath);
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(OnUninstall)}() - exception caught", ex);
            }
            finally
            {
                Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogMessage(this, MessageType.Info, $"Application::{nameof(OnExit)}() has been called...");
            ProcessExit();
        }

        /// <summary>
        /// Shared by OnExit and ShutdownApp. It returns immediately during uninstall, because
        /// OnUninstall has already stopped logging and removed state. Otherwise it moves through
        /// Stopping to Stopped around the controller's exit work and the log stop.
        /// </summary>
        private void ProcessExit()
        {
            try
            {
                LogMessage(this, MessageType.Info, $"Application::{nameof(ProcessExit)}() has been called...");
                if (CurrentAppState == AppState.Uninstalling) return;
                CurrentAppState = AppState.Stopping;
                AppController?.ProcessAppExit();
                _logs?.Stop();
                CurrentAppState = AppState.Stopped;
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(ProcessExit)}() - Exception caught", ex);
            }
        }

        /// <summary>
        /// When the arguments contain a URI with the custom scheme and its authority is showui in
        /// any letter case, a showUI key is added. Later checks then see the same flag as a plain
        /// command-line switch.
        /// </summary>
        private static void ProcessRawCommandLine()
        {
            const string mavUrlProtocol = "elsavex+safe";
            
            try
            {
                var rawCmdLineArgs = Environment.GetCommandLineArgs();
                CommandLineArgs = new CommandLineArgs(rawCmdLineArgs);

                if (UrlProtocol.TryGetUriFromArgs(mavUrlProtocol, rawCmdLineArgs, out var uri))
                {
                    GlobalLogMessage(null, MessageType.Info, $"Elsavex Url protocol : '{mavUrlProtocol}' found on command line. " +
                        $"uri: '{uri.OriginalString}'");
                    if (uri.Authority.ToLower() == "showui")
                    {
                        GlobalLogMessage(null, MessageType.Info, $"showUI authority found in Elsavex Url protocol. Appending traditional command line args");
                        CommandLineArgs.AddKey("showUI");
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalLogMessage(null, MessageType.Error, $"{nameof(App)}::ProcessCommandLineArgs()", ex);
            }
        }

        /// <summary>
        /// Starts when the singleton detects a new instance has been started. processes the args
        /// passed in from the new instance
        /// </summary>
        public void ProcessSingletonArgs(string[] args)
        {
            CommandLineArgs singleton_args;
            try
            {
                LogMessage(this, MessageType.Debug, $"Remote command line received: {string.Join(',', args)}");
                singleton_args = new CommandLineArgs(args);

                // A non-empty bootstrapper path starts a license check on the thread pool without
                // waiting for it, so the remaining keys are still processed.
                if (singleton_args.ContainsKey("bootstrapperpath") && !string.IsNullOrEmpty(singleton_args["bootstrapperpath"]))
                {
                    _ = Task.Run(async () => await AppController.CheckLicense(singleton_args["bootstrapperpath"]));
                }

                // A shutdown key ends processing here, and no other key in the same command line
                // is handled.
                if (singleton_args.ContainsKey("shutdown"))
                {
                    LogMessage(this, MessageType.Info, $"Shutdown command received on remote command line. Exiting...");
                    ShutdownApp();
                    return;
                }

                if (singleton_args.ContainsKey("sessionChanged"))
                {

                    // If sessionChanged is not a valid unsigned integer, sessionId is 0 and the
                    // controller is still called with it.
                    var _ = uint.TryParse(singleton_args["sessionChanged"], out var sessionId);
                    var reason = singleton_args["sessionReason"];
                    AppController.ProcessWindowsSessionChange(sessionId, reason);
                }

                UrlProtocol.TryGetUriFromArgs("elsavex+safe", args, out var uri);
                // The non-short-circuit | evaluates both sides. The UI opens for a showui switch
                // or for a URI authority that contains showui after lowercasing.
                if (singleton_args.ContainsKey("showui") | uri?.Authority?.ToLower().Contains("showui") == true)
                {
                    AppController.ShowUI();
                }

                if (singleton_args.ContainsKey("namedLocation"))
                {
                    AppController?.ProcessNamedLocation(singleton_args["namedLocation"]);
                }
            }
            catch (Exception ex)
            {
                LogMessage(this, MessageType.Error, $"{nameof(App)}::{nameof(ProcessSingletonArgs)}() - Exception caught processing remote command line", ex);
            }
        }

        public void LogMessage(object caller, MessageType messageLogType, string message, Exception exception = null)
        {
            GlobalLogMessage(caller, messageLogType, message, exception);
        }

        /// <summary>
        /// The old state is read from registry state, not from _runState, so the first change in a
        /// process reports whatever value is already stored there. The lock keeps the field write
        /// and the registry write together. The event fires after the lock is released, and it is
        /// skipped while _events is still null.
        /// </summary>
        private void DoStateChange(AppState newState)
        {
            var data = new AppStateChangedEventData();
            lock (this)
            {
                data.OldState = ElsavexAgentRegState.ServiceState;
                data.NewState = newState;
                _runState = newState;
                ElsavexAgentRegState.ServiceState = newState;
            }
            _events?.FireEvent(this, AppEventType.ServiceStatusChanged, data);
        }
    }
}

/*
 * Static startup and logging for the application process. StaticInit loads product metadata, which
 * sets the app directory names, and then builds the log aggregator with a Sentry observer. It also
 * creates the console window and moves the working directory to the executable's folder.
 * GlobalLogMessage is the shared sink: it writes to the aggregator when one exists and mirrors to
 * the console when it is visible. _logs and _console stay null until StaticInit assigns them, and
 * every use checks them with ?.
 */
using Agent.Logging;
using Agent.AppEvents;
using Agent.State.Registry;
using Torvabex.Client.Common;
using Torvabex.Client.DB.Persistence;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using IO = System.IO;
using ValueProp;
using Elsavex.Client.Common.Logging;
using Torvabex.Client.Windowing.WPF;
using MessageType = Torvabex.Client.Common.Logging.LogMessageType;
using System.Diagnostics;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.SystemLayer;
using System.Linq;

namespace Agent
{
    public partial class App : Application
    {
        private static ConsoleWindowHost _console;
        private static volatile Loggregator _logs;
        private IDBPersist _dbPersist;
        private IAppEventDistributor _events;
        private volatile AppState _runState;

        /// <summary>
        /// Order matters here. InitializeLogs reads ProductInfo.AppName and the log folder path,
        /// and both are set by InitProductInfo, so product info must load first.
        /// </summary>
        private static void StaticInit()
        {
            InitProductInfo();
            InitializeLogs();
            GlobalLogMessage(null, MessageType.Info, "Elsavex Agent is starting...");
            string[] args = Environment.GetCommandLineArgs();
            GlobalLogMessage(null, MessageType.Info, $"Starting with raw commandline: {string.Join(" ", args)}");

            _console = new ConsoleWindowHost("Elsavex Agent", 150);
            // A process in the system session never shows the console. Any other process shows it
            // only when IsDebug is true, and the property below fixes IsDebug to false.
            if (!WindowsSession.IsSystemUser() && IsDebug)
            {
                _console.Show();
            }
            SetWorkingDirectory();
        }

        /// <summary>
        /// Returns null only when IsDebug is true and nonDebug is false. Otherwise both branches
        /// build the same key from the two stored value properties.
        /// </summary>
        public static AESKeyParams GetEncryptionKey(bool nonDebug = false)
        {
            if (nonDebug)
            {
                return new AESKeyParams(
                PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16),
                PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32)
                );
            }
            else if (!IsDebug)
            {
                return new AESKeyParams(
                PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16),
                PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32)
                );
            }
            
            return null;
        }

        /// <summary>
        /// Prefers the external product info library. On a load exception or a null result it falls
        /// back to the embedded JSON resource and records this assembly as the source. An exception
        /// anywhere in the block leaves ProductInfo null.
        /// </summary>
        private static void InitProductInfo()
        {
            try
            {
                Exception ex = null;
                var load = ProductInfo.FromLocalDirectory(ref ex, "ProductInfo.dll", "ProductInfo.Resource1");
                if (ex != null)
                {
                    GlobalLogMessage(null, MessageType.Error, $"{nameof(InitProductInfo)}() - Exception caught loading ProductInfo. Will use local resource.", ex);
                }
                if (load == null)
                {
                    load = ProductInfo.FromJson(Resource1.ProductInfo);
                    load.Source = $"{Assembly.GetExecutingAssembly().FullName} : Resources1.ProductInfo";
                }
                GlobalLogMessage(null, MessageType.Info, $"ProductInfo loaded: {Environment.NewLine} {load.ToJson()}", ex);
                ProductInfo = load;

                // Directory names must be set here, because InitializeLogs next reads
                // AppDirectories.LogFolderPath.
                AppDirectories.InitializeAppDirectoryNames(load);
            }
            catch
            {
                ProductInfo = null;
            }
        }

        private static void InitSentry()
        {
            try
            {
                var env = GetSentryEnv();
                var dsn = "<SENTRY_DSN>";
                Sentry.SentrySdk.Init(options =>
                {
                    options.Dsn = dsn;
                    options.Environment = env;
                    options.AutoSessionTracking = true;
                    options.IsGlobalModeEnabled = true;
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The value is chosen in this order: a sentryEnv command-line value, then the value stored
        /// in registry state, then a fixed name chosen by IsDebug. The result is written back. A
        /// run given a sentryEnv value therefore keeps that value on later runs that omit the
        /// argument.
        /// </summary>
        public static string GetSentryEnv()
        {
            string retval = null;

            if (CommandLineArgs.ContainsKey("sentryEnv"))
            {
                retval = CommandLineArgs["sentryEnv"];
            }
            else if (!string.IsNullOrEmpty(ElsavexAgentRegState.SentryEnv))
            {
                retval = ElsavexAgentRegState.SentryEnv;
            }
            else
            {
                // if for some reason, the env wasn't established, default to debug or release
                retval = IsDebug ? "Local_Test" : "Production";
            }

            ElsavexAgentRegState.SentryEnv = retval;
            return retval;
        }

        /// <summary>
        /// InitSentry runs before the aggregator and its SentryLogObserver are created. The
        /// aggregator is then initialised with the log folder and app name from product info, the
        /// header from GetStandardLogHeader and the key from GetEncryptionKey.
        /// </summary>
        private static void InitializeLogs()
        {
            InitSentry();
            _logs = new Loggregator();
            _logs.AddLogObserver(new SentryLogObserver());
            _logs.Initialize(
                AppDirectories.LogFolderPath,
                ProductInfo.AppName,
                GetStandardLogHeader(),
                GetEncryptionKey()
                );
        }

        /// <summary>
        /// Reads InstanceId and the install path from registry state, so both must be set before
        /// InitializeLogs runs. The static constructor assigns them before StaticInit. If
        /// FileVersion is null, the version line ends right after its label.
        /// </summary>
        public static string GetStandardLogHeader()
        {

            var sb = new StringBuilder(" **** Standard Log Info ****\r\n\r\n");
            var cmdLine = string.Join(" ", Environment.GetCommandLineArgs());
            sb.AppendLine($"CommandLine: {cmdLine}");
            sb.AppendLine($"InstanceId: {InstanceId}");
            sb.AppendLine($"StartTime: {DateTime.UtcNow}");

            sb.AppendLine($"Application Version:" +
                FileVersionInfo.GetVersionInfo(ElsavexAgentRegState.AgentInstallPathName)?.FileVersion);
            sb.AppendLine($"Runtime Version: {Environment.Version}");
            sb.AppendLine($"Framework Description: {RuntimeInformation.FrameworkDescription}");

            return sb.ToString();
        }

        /// <summary>
        /// RegisterUrlProtocol later passes Environment.CurrentDirectory, so it depends on this
        /// step having pointed the working directory at the executable's folder.
        /// </summary>
        private static void SetWorkingDirectory()
        {
            var workingDirPath = IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            GlobalLogMessage(null, MessageType.Info, $"Overriding the current working directory to '{workingDirPath}'");
            IO.Directory.SetCurrentDirectory(workingDirPath);
        }

        /// <summary>
        /// The log write is synchronous, but each console write runs on its own thread-pool task,
        /// so console lines can appear out of order. On the console, exception text is cut to its
        /// first 200 characters: a 350-character exception string shows characters 0 to 199.
        /// </summary>
        public static void GlobalLogMessage(object caller, MessageType messageLogType, string message, Exception exception = null)
        {
            _logs?.LogMessage(caller, messageLogType, message, exception);

            _ = Task.Run(() =>
            {
                if (_console?.Visibility == Visibility.Visible)
                {
                    if (exception != null)
                    {
                        message = $"Exception caught: '{message}'";
                    }
                    _console.ConsoleWriteLine(messageLogType, $"{DateTime.Now}, {message}");
                    if (exception != null)
                    {
                        if (exception.ToString().Length > 200)
                        {
                            _console.ConsoleWriteLine(messageLogType, exception.ToString().Substring(0, 200));
                        }
                        else
                        {
                            _console.ConsoleWriteLine(messageLogType, exception.ToString());
                        }
                    }

                }
            });

        }

        public IMessageLog Logger => _logs;

        public static bool IsDebug => false;
        public static Guid InstanceId { get; private set; }
        public static ProductInfo ProductInfo { get; private set; }
    }
}

/*
 * Starts or forwards commands to the Elsavex agent. The constructor rewrites the arguments into
 * key:"value" or -flag form and keeps them in _args. Initialize creates the file logger and checks
 * the DNS and watchdog installs, ending the process if the watchdog check fails. Start looks for
 * an Elsavex process running from this executable's directory. Depending on what it finds, it then
 * asks the watchdog to show the UI, forwards the arguments to Elsavex.exe, starts the watchdog
 * service or runs an uninstall. Each of these paths reads _args, and most log through _log, so the
 * calls must follow that order.
 */
using Agent.Services;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Elsavex.StartUp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using InstallerLocal = Agent.Installers.LocalInstaller;

namespace Elsavex.StartUp
{
    internal class StartUpApp : IMessageLog
    {
        private const string AGENT = "Elsavex";
        private const string APP_NAME = "Elsavex.StartUp";
        private const string SHOW_UI = "-showui";

        private FileLogger? _log;
        private string[]? _args;
        private ProductInfo? _productInfo;

        public StartUpApp(string[] args)
        {
            InitCmdLn(args);
        }

        public void Initialize()
        {
            try
            {
                InitLogs();

                LogMessage(this, LogMessageType.Information, $"Installing all services...");
                
                // The DNS check result is ignored; only a failed watchdog check stops startup.
                InstallerLocal.CheckDnsInstall(this);
                if (!InstallerLocal.CheckWatchdogInstall(this))
                {
                    throw new Exception($"{APP_NAME}::{nameof(Initialize)}() - The Watchdog could not be installed!");
                }
            }
            catch (Exception e)
            {
                LogMessage(this, LogMessageType.Error, $"{APP_NAME}::{nameof(Initialize)}() ", e);

                // We need to do an exit here at startup failure.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Rewrites the caller's array in place. An argument with no ':' or '=' gives an empty key,
        /// so "uninstall" becomes "-uninstall". The text is split at the first ':' or '=', so
        /// "mode=fast" becomes mode:"fast". A leading separator also gives an empty key, so "=x"
        /// becomes "-x".
        /// </summary>
        private void InitCmdLn(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // A failed match reports index 0, which makes the key empty and the value the
                // whole argument.
                Match match = Regex.Match(args[i], "[:=]");
                string key = args[i][..match.Index];
                string value = match.Success ? args[i][(match.Index + 1)..] : args[i];

                if (string.IsNullOrEmpty(key))
                {
                    args[i] = "-" + value;
                    continue;
                }

                args[i] = key + ":\"" + value + "\"";
            }
            _args = args;
        }

        private void InitLogs()
        {
            _productInfo = StartupHelper.InitializeAppDirectories(APP_NAME);
            AppDirectories.InitializeAppDirectoryNames(_productInfo);
            // Falls back to the constant app name if no product info was returned.
            _log = new FileLogger(AppDirectories.LogFolderPath, _productInfo?.AppName ?? APP_NAME);
        }

        public void Start()
        {
            try
            {
                LogMessage(this, LogMessageType.Information, $"{APP_NAME}::{nameof(Start)}() - starting watchdog...");
                CommandLineArgs cla = new CommandLineArgs(_args);
                string pthAgent = Path.GetDirectoryName(Environment.ProcessPath)!;
                // Only an Elsavex process whose executable sits in the same folder as this
                // launcher counts as the running agent.
                Process? prcAgent = Process.GetProcessesByName(AGENT).Where(proc => Path.GetDirectoryName(proc.MainModule!.FileName) == pthAgent).FirstOrDefault();
                // If the agent is running and "uninstall" was passed, neither branch below
                // matches, and Start does nothing.
                if (prcAgent != null && !cla.ContainsKey("uninstall"))
                {
                    if (!File.Exists(Path.Combine($"{pthAgent}", "Elsavex.exe")))
                    {
                        throw new Exception("File not found.");
                    }

                    // With no arguments, the running agent is asked through its watchdog to show
                    // its UI. Any other arguments are handed to a new Elsavex.exe instance.
                    if (cla.Count == 0)
                    {
                        // Start the agent with following capabilities UI, REINSTALL  
                        ElsavexServiceController.StartWatchdogAndExecuteCommand(129, [SHOW_UI]);
                    }
                    else
                    {
                        PassToAgent();
                    }

                }
                else if (prcAgent == null)
                {
                    // No agent is running here, so the watchdog service is started, or the
                    // uninstall path runs.
                    if (_args!.Length == 0)
                    {
                        // No command line arguments means the agent will be launched
                        // with following capabilities UI, REINSTALL
                        ElsavexServiceController.StartWatchdogService([SHOW_UI], this);

                    }
                    else if (cla.ContainsKey("uninstall"))
                    {
                        ElsavexUninstall();
                    }
                    else
                    {
                        ElsavexServiceController.StartWatchdogService(_args, this);
                    }
                }

            }
            catch(Exception e)
            {
                LogMessage(this, LogMessageType.Error, $"{APP_NAME}::{nameof(Start)}() ", e);
            }
        }

        public void PassToAgent()
        {
            try
            {
                // The returned process is discarded, so this does not wait for the agent. Only
                // errors thrown while starting it are logged.
                _  = PassRemoteCommands();
            }
            catch(Exception e)
            {
                LogMessage(this, LogMessageType.Error, $"{nameof(StartUpApp)}::{nameof(PassToAgent)}() ", e);
            }
        }

        public void ElsavexUninstall()
        {
            try
            {
                // The logger is stopped before anything else, and every exception in this method
                // is swallowed without logging.
                _log!.Stop();
                Process prcAgent = PassRemoteCommands();
                // The launched instance gets up to ten seconds to finish before it is killed.
                prcAgent.WaitForExit(TimeSpan.FromSeconds(10));
                if(!prcAgent.HasExited){
                    prcAgent.Kill();
                }
            }
            catch
            {
            }
        }

        private Process PassRemoteCommands()
        {
            string pathPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath!)!, "Elsavex.exe");
            string arguments = string.Empty;
            // Each argument is followed by a space, so ["-uninstall"] becomes "-uninstall ".
            _args!.ToList().ForEach(arg => arguments += arg + " ");
            Process prcAgent = new()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = pathPath,
                    Arguments = arguments
                }
            };
            prcAgent.Start();
            return prcAgent;
        }


        public void LogMessage(object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            // Depends on InitLogs having run first; before that, _log is null.
            _log!.LogMessage(new FileLogMsg(messageLogType, message, exception),true);
        }

    }
}

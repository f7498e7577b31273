/*
 * Installs, removes, queries and starts Windows services by name, and defines the exception type
 * and the fixed service names that the installer code shares. Install and uninstall run sc.exe
 * through ManageService and then check the result with IsInstalled, because the sc.exe exit code
 * is never read. Start reads the current ServiceController status, picks a path for that state and
 * hands the actual start and wait to TryStartService. The install methods turn failures into
 * ElsavexServiceInstallerException, while Start and OnCustomCommand wrap failures in a plain
 * Exception.
 */
using Agent.Services;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Elsavex.Client.Common;
using Elsavex.Client.Common.Services;
using System.Diagnostics;
using System.ServiceProcess;

namespace Agent.Installers
{
    /// <summary>
    /// Library conatining functionality to configure and drive worker services
    /// on Elsavex under Windows.
    /// </summary>
    public class ElsavexServiceInstallerException: Exception
    {
        public ElsavexServiceInstallerException()
            : base()
        { }
        public ElsavexServiceInstallerException(string message)
            : base(message)
        { }
        public ElsavexServiceInstallerException(string message, Exception inner)
            : base(message, inner)
        { }
    }

    /// <summary>
    /// Static service names.
    /// </summary>
    internal static class ElsavexServiceNames
    {
        /// <summary>
        /// These names are passed to CheckInstall, so each one is used three ways: as the sc.exe
        /// service name, as the file stem of the executable that InstallService looks for (name +
        /// ".exe"), and as the display name that IsInstalled matches.
        /// </summary>
        public static string DNS_WORKER_SERVICE_NAME
        {
            get { return "Elsavex.DNS.WorkerService"; }
        }
        public static string WATCHDOG_SERVICE_NAME
        {
            get { return "Elsavex.Watchdog"; }
        }
        public static string DNS_SERVICE_CONSOLE_NAME
        {
            get { return "Torvabex.DNS.ServiceConsole.exe"; }
        }
        /// <summary>
        /// LocalInstaller uses these two as the names of log folders to purge; unlike the
        /// properties above, they are plain static fields and can be reassigned at run time.
        /// </summary>
        public static string ELSAVEX_STARTUP = "Elsavex.Startup";
        public static string ELSAVEX_SHUTDOWN = "Elsavex.Shutdown";
    }

    /// <summary>
    /// Holds only static helpers, and each call creates its own ServiceController or sc.exe
    /// process, so no service state is cached between calls.
    /// </summary>
    public class ElsavexWorkerServiceInstaller
    {
        /// <summary>
        /// Check if the specified service is installed. Installs if not detected.
        /// </summary>
        /// <param name="serviceName">service name (display name, seen in windows)</param>
        /// <param name="log">Log for logging, optional.</param>
        /// <param name="directory">optional directory to reduce overhead when the service was cached during the call.</param>
        /// <returns></returns>
        public static bool CheckInstall(string serviceName, string directory, IMessageLog log)
        {
            try
            {
                // If the service is already present, this returns true without looking at the
                // directory.
                if (IsInstalled(serviceName))
                {
                    log?.LogMessage(null, LogMessageType.Information, $"ElsavexServiceInstaller::CheckInstall() - {serviceName} is already installed. Returning.");
                    return true;
                }
                log?.LogMessage(null, LogMessageType.Information, $"ElsavexServiceInstaller::CheckInstall() - Installing service '{serviceName}'");
                // If directory is null or empty, InstallService falls back to the folder of the
                // running process.
                return InstallService(serviceName, directory);
            }
            catch (ElsavexServiceInstallerException)
            {
                // Installer exceptions that are already wrapped, such as a missing executable, are
                // rethrown unchanged so they are not wrapped twice; every other exception is
                // logged and wrapped below.
                throw;
            }
            catch (Exception excy)
            {
                log?.LogMessage(null, LogMessageType.Failure, $"ElsavexServiceInstaller::CheckInstall() - " +
                    $"Exception caught check install for {serviceName} and directory {directory} .", excy);
                throw new ElsavexServiceInstallerException($"WorkerInstaller::{nameof(CheckInstall)}()", excy);
            }
        }

        /// <summary>
        /// Use this to install windows services for microsoft .net expressions.
        /// </summary>
        /// <param name="serviceName">The name of the service (i.e. Hosting.Service)</param>
        /// <param name="directory">If provided, from the provided directory. if null, from system path, the same folder as Elsavex.</param>
        /// <returns>bool install attempted (test installed after, don't assume successful).</returns>
        public static bool InstallService(string serviceName, string directory = null)
        {
            try
            {
                // Repeated here so that calling InstallService directly is also a no-op for a
                // service that is already installed.
                if (IsInstalled(serviceName))
                    return true;

                if (string.IsNullOrEmpty(directory))
                    directory = Path.GetDirectoryName(Environment.ProcessPath);
                var path = Path.Combine(directory, serviceName + ".exe");
                if (!File.Exists(path))
                    throw new ElsavexServiceInstallerException($"WorkerInstaller::{nameof(InstallService)}() " +
                        $"- Could not find {serviceName} at {directory}");

                // sc.exe requires a space after each option's equals sign; start= auto starts the
                // service at boot, and depend= winmgmt makes the WMI service start first.
                var commandLine = new System.Text.StringBuilder();
                commandLine
                    .Append($"create  \"{serviceName}\" ")
                    .Append($"binpath= \"{path}\" ")
                    .Append("start= auto ")
                    .Append("depend= winmgmt");

                // The bool that ManageService returns is discarded; success is judged only by
                // whether the service now shows up in the service list.
                ManageService(commandLine.ToString());

                // sc create with no display name sets the display name to the service name, and
                // that display name is what IsInstalled compares against.
                return IsInstalled(serviceName);
            }
            catch (ElsavexServiceInstallerException)
            {
                throw;
            }
            catch (Exception excy)
            {
                throw new ElsavexServiceInstallerException($"WorkerInstaller::{nameof(InstallService)}() ", excy);
            }
        }

        public static void Uninstall(string serviceName)
        {
            try
            {
                // Uninstalling a service that is not present does nothing instead of raising an
                // error.
                if (!IsInstalled(serviceName))
                    return;

                var commandLine = new System.Text.StringBuilder();
                commandLine
                    .Append($"delete \"{serviceName}\"");

                ManageService(commandLine.ToString());
                // sc delete on a running service only marks it for deletion and leaves it listed,
                // so this check throws unless the caller stopped the service first.
                if (IsInstalled(serviceName))
                    throw new ElsavexServiceInstallerException($"WorkerInstaller::{nameof(Uninstall)}() - The service {serviceName} could not be uninstalled");
            }
            catch (ElsavexServiceInstallerException)
            {
                throw;
            }
            catch (Exception excy)
            {
                throw new ElsavexServiceInstallerException($"WorkerInstaller::{nameof(Uninstall)}() - failed during uninstall attempt of '{serviceName}'.", excy);
            }
        }

        public static bool IsInstalled(string serviceName)
        {
            // Lists every service on the local machine and compares DisplayName with ordinal,
            // case-sensitive equality, so a name that differs only in letter case counts as not
            // installed.
            return ServiceController.GetServices(Environment.MachineName).Any(service => service.DisplayName == serviceName);
        }

        public static void OnCustomCommand(string serviceName, int commandID, string[] customCommands)
        {
            try
            {
                // Start runs first: a stopped or paused service is started with customCommands as
                // its start arguments, and commandID is not sent; only a service that was already
                // running receives the custom command.
                var result = Start(serviceName, customCommands);
                if (result.Equals(StartServiceResult.AlreadyRunning))
                {
                    // Windows accepts custom control codes only in the range 128 to 255.
                    using (var scElsavexService = new ServiceController(serviceName))
                        scElsavexService.ExecuteCommand(commandID);
                }

                return;

            }
            catch (Exception excy)
            {
                // Unlike the install methods, this method surfaces any failure as a plain
                // Exception.
                throw new Exception($"WorkerInstaller::{nameof(OnCustomCommand)} - Unexpected exception.", excy);
            }
        }

        /// <summary>
        /// Convenience method to start a windows service.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="args">If applicable, command line arguements for OnStart() handler.</param>
        public static StartServiceResult Start(string serviceName, string[] args = null)
        {
            ServiceController sc = null;
            try
            {
                sc = new ServiceController(serviceName);
                // Unknown is only a placeholder, because every switch branch overwrites it.
                StartServiceResult result = StartServiceResult.Unknown;

                switch (sc.Status)
                {
                    case ServiceControllerStatus.Running:
                        result = StartServiceResult.AlreadyRunning;
                        break;
                    case ServiceControllerStatus.Stopped:
                        if (TryStartService(sc, args))
                            result = StartServiceResult.Started;
                        else
                            result = StartServiceResult.Failed;
                        break;
                    case ServiceControllerStatus.StartPending:
                        // If Running is not reached within 30 seconds, WaitForStatus throws a
                        // TimeoutException, which the catch below wraps.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        if (sc.Status == ServiceControllerStatus.Running)
                            result = StartServiceResult.Started;
                        else
                            result = StartServiceResult.Failed;
                        break;
                    case ServiceControllerStatus.StopPending:
                        // Lets an in-progress stop finish and then starts the service again.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        if (sc.Status == ServiceControllerStatus.StopPending)
                            result = StartServiceResult.Failed;
                        else
                        {
                            if (TryStartService(sc, args))
                                result = StartServiceResult.Started;
                            else
                                result = StartServiceResult.Failed;
                        }
                        break;
                    case ServiceControllerStatus.Paused:
                        if (TryStartService(sc, args))
                            result = StartServiceResult.Started;
                        else
                            result = StartServiceResult.Failed;
                        break;

                    // The remaining states, ContinuePending and PausePending, are reported as
                    // Failed without waiting.
                    default:
                        result = StartServiceResult.Failed;
                        break;
                }
                // sc is disposed both here and in the catch because no using block covers it.
                sc.Dispose();
                return result;
            }
            catch (Exception exxer)
            {
                sc?.Dispose();
                throw new Exception($"WorkerInstaller::{nameof(Start)}()", exxer);
            }
        }

        /// <summary>
        /// Attempt to start the windows service.
        /// </summary>
        /// <param name="sc"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        static bool TryStartService(ServiceController sc, string[] args = null)
        {
            try
            {
                // An empty array is treated like null, so the service starts with no arguments.
                if (args != null && args.Length > 0)
                    sc.Start(args);
                else
                    sc.Start();

                // A timeout throws here, and the bare catch turns that, and any failure of Start,
                // into false.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                if (sc.Status == ServiceControllerStatus.Running)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Manage the command line Windows service with 'sc'.
        /// </summary>
        /// <param name="commandLine"></param>
        static bool ManageService(string commandLine)
        {
            // Runs sc.exe with no window and the given arguments; its output and exit code are not
            // captured.
            var process = new System.Diagnostics.Process();
            process.StartInfo = new ProcessStartInfo("sc.exe")
            {
                CreateNoWindow = true,
                Arguments = commandLine
            };

            process.Start();

            // Waits at most 6000 ms and kills a hung sc.exe, then returns false; if Kill throws,
            // the empty catch falls through to return true.
            if (!process.WaitForExit(6000))
            {
                try
                {
                    process.Kill();
                    return false;
                }
                catch { }
            }

            return true;
        }
    }
}

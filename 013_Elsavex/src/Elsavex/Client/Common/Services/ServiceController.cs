/*
 * Starts, stops and queries the Elsavex Windows services, and launches the DNS service console as
 * an ordinary process. GetServiceStatus reads service state through WMI, while starting, stopping
 * and custom commands go through System.ServiceProcess.ServiceController. StartService turns the
 * current state into a StartServiceResult and calls TryStartService where a start is needed. The
 * public Start wrappers then log that result through LogDnsServiceResult to the IMessageLog they
 * are given. Service and executable names come from ElsavexServiceNames.
 */
using Torvabex.Client.Common.Logging;
using System.Diagnostics;
using System.ServiceProcess;

namespace Elsavex.Client.Common.Services
{
    /// <summary>
    /// Windows Service Controller sufficient for use with number of services (eg. DNS, TorvabexWatchdog).
    /// (Note: This may need to be alter if used to start Monitor.W]indows Service)
    /// </summary>
    public class ElsavexServiceController
    {
        /// <summary>
        /// args go to StartService and reach the service's start call only when non-empty. The
        /// outcome is logged and returned, and exceptions from StartService pass to the caller.
        /// </summary>
        public static StartServiceResult StartWatchdogService(string[] args, IMessageLog log)
        {
            LogMessage(log, null, LogMessageType.Info, $"{nameof(ElsavexServiceController)} - Starting Watchdog Service...");

            StartServiceResult startResult = StartService(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, args);
            LogDnsServiceResult(null, startResult, ElsavexServiceNames.WATCHDOG_SERVICE_NAME, $"{nameof(ElsavexServiceController)}::{nameof(StartWatchdogService)}", log);

            return startResult;
        }

        /// <summary>
        /// Starts a Filter Service.
        /// </summary>
        /// <param name="useServiceConsole">Whether to use the DNS service console or the filter service directly.</param>
        /// <returns><see cref="StartServiceResult"/></returns>
        public static StartServiceResult StartDnsService(bool useServiceConsole, IMessageLog log)
        {
            if (useServiceConsole)
            {
                return StartDnsServiceConsole(log);
            }
            else
            {
                return StartWindowsDnsService(log);
            }
        }

        public static StartServiceResult StartWindowsDnsService(IMessageLog log)
        {
            LogMessage(log, null, LogMessageType.Info, $"{nameof(ElsavexServiceController)} - Starting Windows DNS Service...");

            StartServiceResult startResult = StartService(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME);

            LogDnsServiceResult(null, startResult, ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, $"{nameof(ElsavexServiceController)}::{nameof(StartWindowsDnsService)}", log);
            return startResult;
        }

        public static StartServiceResult StartDnsServiceConsole(IMessageLog log)
        {
            try
            {
                LogMessage(log, null, LogMessageType.Info, $"{nameof(ElsavexServiceController)} - Starting the DNS Service Console...");

                StartServiceResult retVal = StartServiceResult.NotSet;

                // Use executable name rather than service name.
                string exeName = ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME;

                // Process names carry no extension, so "Torvabex.DNS.ServiceConsole.exe" is looked
                // up as "Torvabex.DNS.ServiceConsole".
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName));

                if (processes.Count() > 0)
                {
                    foreach (Process process in processes)
                    {
                        // One live instance is enough to report AlreadyRunning, and the loop stops
                        // there; entries that have already exited are skipped.
                        if (!process.HasExited)
                        {
                            retVal = StartServiceResult.AlreadyRunning;
                            break;
                        }
                    }
                }

                if (retVal != StartServiceResult.AlreadyRunning)
                {
                    // The bare file name is checked relative to the current directory, so NotFound
                    // depends on the calling process's working directory.
                    if (!File.Exists(exeName))
                    {
                        retVal = StartServiceResult.NotFound;
                    }
                    else
                    {
                        Process? process = Process.Start(exeName);
                        // Process.Start may return null, and null or an instance that has already
                        // exited both count as Failed. The check is immediate, so a console that
                        // exits a moment later still reports Started.
                        if (process?.HasExited == false)
                        {
                            retVal = StartServiceResult.Started;
                        }
                        else
                        {
                            retVal = StartServiceResult.Failed;
                        }
                    }
                }

                LogDnsServiceResult(null, retVal, ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME, $"{nameof(ElsavexServiceController)}::{nameof(StartDnsServiceConsole)}", log);
                return retVal;
            }
            catch (Exception ex)
            {
                // Any failure here, including one from Process.Start, is rethrown with only the
                // original message text.
                throw new Exception($"{nameof(ElsavexServiceController)} - Failed to start {ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME} - " + $"{ex.Message}");
            }
        }

        public static bool StopWindowsDnsService(IMessageLog log, int? timeoutSeconds = null)
        {
            // Without a timeout, TryToStop waits its default of 30 seconds.
            if (timeoutSeconds != null)
            {
                return TryToStop(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, log, (int)timeoutSeconds);
            }
            else
            {
                return TryToStop(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, log);
            }
        }

        /// <summary>
        /// Works like StopWindowsDnsService but for the watchdog service, with the same 30-second
        /// default wait.
        /// </summary>
        public static bool StopWatchdogService(IMessageLog log, int? timeoutSeconds = null)
        {
            if (timeoutSeconds != null)
            {
                return TryToStop(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, log, (int)timeoutSeconds);
            }
            else
            {
                return TryToStop(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, log);
            }
        }

		/// <summary>
		/// Maps the state from GetServiceStatus to a result. Running gives AlreadyRunning, Stopped
		/// and Paused attempt a start, StartPending and StopPending wait one second and check
		/// again, and any other state gives Failed. GetServiceStatus reports a service it cannot
		/// find as Stopped, so a missing service goes through TryStartService and ends as Failed,
		/// never NotFound.
		/// </summary>
		public static StartServiceResult StartService(string serviceName, string[]? args = null)
        {
            try
            {
                ServiceControllerStatus serviceStatus = GetServiceStatus(serviceName);
                StartServiceResult retVal = StartServiceResult.NotSet;

                // If codes are equal, service is already running
                if (serviceStatus == ServiceControllerStatus.Running)
                {
                    retVal = StartServiceResult.AlreadyRunning;
                }

                // Service is stopped. Try to start it
                else if (serviceStatus == ServiceControllerStatus.Stopped)
                {
                    if (TryStartService(serviceName, args))
                    {
                        retVal = StartServiceResult.Started;
                    }
                    else
                    {
                        retVal = StartServiceResult.Failed;
                    }
                }

                // Service is starting. Needs more time. Wait and try again
                else if (serviceStatus == ServiceControllerStatus.StartPending)
                {
                    // There is a single one-second wait, so a service still starting after that is
                    // reported as Failed even if it reaches Running later.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    if (GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                    {
                        retVal = StartServiceResult.Started;
                    }
                    else
                    {
                        retVal = StartServiceResult.Failed;
                    }
                }

                // Service is stopping. Needs more time. Wait and try start
                else if (serviceStatus == ServiceControllerStatus.StopPending)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    // Still stopping after one second gives Failed; any other state leads to a
                    // start attempt.
                    if (GetServiceStatus(serviceName) == ServiceControllerStatus.StopPending)
                    {
                        retVal = StartServiceResult.Failed;
                    }
                    else
                    {
                        if (TryStartService(serviceName, args))
                        {
                            retVal = StartServiceResult.Started;
                        }
                        else
                        {
                            retVal = StartServiceResult.Failed;
                        }
                    }
                }

                // Service is paused. Resume work.
                else if (serviceStatus == ServiceControllerStatus.Paused)
                {
                    if (TryStartService(serviceName, args))
                    {
                        retVal = StartServiceResult.Started;
                    }
                    else
                    {
                        retVal = StartServiceResult.Failed;
                    }
                }
                else
                {
                    retVal = StartServiceResult.Failed;
                }

                return retVal;
            }
            catch (Exception ex)
            {
				// Exceptions are wrapped, with the original kept as the inner exception.
				throw new Exception($"{nameof(ElsavexServiceController)}::StartService()", ex);
			}
		}
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Backslashes and single quotes are escaped for the WQL string literal, so a name such
            // as a'b becomes a\'b inside the quotes.
            string escapedServiceName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");
            string queryForServiceStatus = $"SELECT * FROM Win32_Service WHERE Name = '{escapedServiceName}'";

            // Stopped is the default, returned when no service matches and for WMI states other
            // than the four handled below, such as Paused.
            ServiceControllerStatus retVal = ServiceControllerStatus.Stopped;

			using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(queryForServiceStatus))
            {
                foreach (System.Management.ManagementObject service in searcher.Get())
                {
                    string state = ((System.Management.ManagementObject)service)["State"].ToString()!;

                    switch (state)
                    {
                        case ("Running"):
                            {
                                retVal = ServiceControllerStatus.Running;
                                break;
                            }
                        case ("Stopped"):
                            {
                                retVal = ServiceControllerStatus.Stopped;
                                break;
                            }
                        case ("Start Pending"):
                            {
                                retVal = ServiceControllerStatus.StartPending;
                                break;
                            }
                        case ("Stop Pending"):
                            {
                                retVal = ServiceControllerStatus.StopPending;
                                break;
                            }

                        default: break;
                    }

                    // Only the first matching row is read, because a service name matches at most
                    // one service.
                    break;
                }
            }
            return retVal;
        }

        private static bool TryStartService(string serviceName, string[]? args = null)
        {
            try
            {
                bool retVal = false;

                // Start arguments are passed only when there are any. WaitForStatus throws after
                // 30 seconds, and that or any other exception, such as from a service that does
                // not exist, yields false with nothing logged.
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    if (args != null && args.Length > 0)
                    {
                        serviceController.Start(args);
                    }
                    else
                    {
                        serviceController.Start();
                    }
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        retVal = true;
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                return retVal;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryToStop(string serviceName, IMessageLog log, int timeoutSeconds = 30)
        {
            try
            {
                LogMessage(log, null, LogMessageType.Info, $"{nameof(ElsavexServiceController)}::{nameof(TryToStop)}() - {serviceName} stopping...");

                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // A service that is already stopped is not sent Stop, and the method returns
                    // true straight away.
                    if (sc is not null
                    && sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        // On timeout WaitForStatus throws, so the catch below logs an Error and
                        // returns false.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                    }
                    return sc is not null && sc.Status == ServiceControllerStatus.Stopped;
                }
            }
            catch (Exception exception)
            {
                LogMessage(log, null, LogMessageType.Error, $"{nameof(ElsavexServiceController)}::{nameof(TryToStop)}() - {serviceName} error.", exception);
                return false;
            }
        }

        /// <summary>
        /// If the watchdog service is running, will execute the watchdog command otherwise will do nothing.
        /// Will launch the watchdog with the supplied custom watchdog commands
        /// </summary>
        /// <param name="commandID">The watchdog command ID</param>
        public static void StartWatchdogAndExecuteCommand(int commandID, string[]? customCommands)
        {
            try
            {
                // customCommands become start arguments. The command ID is sent only if the
                // service was already running, so a service this call has just started gets its
                // start arguments but not the command.
                StartServiceResult startResult = StartService(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, customCommands);
                if (startResult.Equals(StartServiceResult.AlreadyRunning))
                {
                    using (ServiceController sc = new ServiceController(ElsavexServiceNames.WATCHDOG_SERVICE_NAME))
                    {
                        // Windows accepts custom command codes from 128 to 255. Other values make
                        // ExecuteCommand fail, and the wrapped exception is thrown.
                        sc.ExecuteCommand(commandID);
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception("WorkerInstaller::OnCustomWatchdogCommand - Unexpected exception.", exc);
            }
        }

        /// <summary>
        /// If the watchdog service is running, will execute the watchdog command otherwise will do nothing.
        /// </summary>
        /// <param name="commandID">The watchdog command ID</param>
        /// <returns>if the watchdog service is running, true otherwise false.</returns>
        public static bool ExecuteWatchdogCommand(int commandID)
        {
            try
            {
                using (ServiceController sc = new ServiceController(ElsavexServiceNames.WATCHDOG_SERVICE_NAME))
                {
                    // Status is read directly from the service here rather than through WMI. A
                    // service that does not exist makes this throw, and the exception is rethrown
                    // wrapped, while any state other than Running gives false.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.ExecuteCommand(commandID);
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception($"WorkerInstaller::{nameof(ExecuteWatchdogCommand)} - Unexpected exception.", exc);
            }
            return false;
        }

        public static void LogDnsServiceResult(object caller, StartServiceResult result, string serviceName, string messageHeader, IMessageLog log)
        {
            // Failed is logged as Failure, NotFound as Warn, and AlreadyRunning and Started as
            // Debug; NotSet and Unknown log nothing. Only the Failed entry carries caller as its
            // sender.
            switch (result)
            {
                case StartServiceResult.Failed:
                    LogMessage(log, caller, LogMessageType.Failure, $"{messageHeader} - Failed to start {serviceName}.");
                    break;

                case StartServiceResult.NotFound:
                    LogMessage(log, null, LogMessageType.Warn, $"{messageHeader} - {serviceName} could not be found.");
                    break;

                case StartServiceResult.AlreadyRunning:
                    LogMessage(log, null, LogMessageType.Debug, $"{messageHeader} - {serviceName} is already running.");
                    break;

                case StartServiceResult.Started:
                    LogMessage(log, null, LogMessageType.Debug, $"{messageHeader} - {serviceName} was started.");
                    break;

                default:
                    break;
            }
        }

        public static void LogMessage(IMessageLog log, object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            // log is used without a null check, so every caller in this class must pass a logger.
            log.LogMessage(sender, messageLogType, message, exception);
        }
    }

    /// <summary>
    /// Holds the Windows service names used with the service APIs, plus the file name of the DNS
    /// console, which is launched as a process rather than as a service.
    /// </summary>
    internal static class ElsavexServiceNames
    {
        public static string DNS_WORKER_SERVICE_NAME
        {
            get
            {
                return "Elsavex.DNS.WorkerService";
            }
        }

        public static string WATCHDOG_SERVICE_NAME
        {
            get
            {
                return "Elsavex.Watchdog";
            }
        }

        public static string DNS_SERVICE_CONSOLE_NAME
        {
            get
            {
                // Used both as a relative file path for File.Exists and Process.Start and, without
                // its extension, as a process name.
                return "Torvabex.DNS.ServiceConsole.exe";
            }
        }

        public static string ELSAVEX_STARTUP = "Elsavex.Startup";

        public static string ELSAVEX_SHUTDOWN = "Elsavex.Shutdown";
    }
}

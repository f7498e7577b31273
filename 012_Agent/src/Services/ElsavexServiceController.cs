/*
 * Starts, stops and queries the Windows services and the console process behind the DNS worker and
 * the watchdog, and reports each start outcome to an IMessageLog. Status reads go through a WMI
 * query on Win32_Service, while starting, stopping and sending custom commands go through
 * ServiceController. StartService maps the current state to a StartServiceResult and starts the
 * service only from certain states. The public Start* wrappers pass that result to
 * LogDnsServiceResult before returning it. The console variant looks for a live process by name
 * and launches the executable itself, and every log write goes through LogMessage.
 */
using Torvabex.Client.Common.Logging;
using Elsavex.Client.Common.Services;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Agent.Installers;
using ElsavexLogMessageType = Torvabex.Client.Common.Logging.LogMessageType;
using System;

namespace Agent.Services
{
    public class ElsavexServiceController{

        /// <summary>
        /// Starts the watchdog service, passing args as its start parameters, then logs and returns
        /// the outcome. Exceptions from StartService propagate to the caller wrapped in a new
        /// Exception.
        /// </summary>
        public static StartServiceResult StartWatchdogService(string[] args, IMessageLog log)
        {
            LogMessage(log, null, ElsavexLogMessageType.Debug, "ElsavexServiceController - Starting Watchdog Service...");

            var result = StartService(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, args);

            LogDnsServiceResult(null, result, ElsavexServiceNames.WATCHDOG_SERVICE_NAME, "ElsavexServiceController::StartWatchdogService", log);

            return result;
        }

        /// <summary>
        /// Picks between launching the DNS console executable as a plain process and starting the
        /// installed DNS worker Windows service. Both paths log their result before returning it.
        /// </summary>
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
            LogMessage(log, null, ElsavexLogMessageType.Debug, "ElsavexServiceController - Starting Windows DNS Service...");

            // Called without start arguments, so TryStartService calls the parameterless
            // ServiceController.Start.
            var result = StartService(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME);

            LogDnsServiceResult(null, result, ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, "ElsavexServiceController::StartWindowsDnsService", log);

            return result;
        }

        /// <summary>
        /// Treats the console as already running if any process with the executable's base name has
        /// not exited. Otherwise it launches the file and reports Started only if the new process
        /// is still alive right after launch.
        /// </summary>
        public static StartServiceResult StartDnsServiceConsole(IMessageLog log)
        {
            try
            {
                LogMessage(log, null, ElsavexLogMessageType.Debug, "ElsavexServiceController - Starting the DNS Service Console...");
 
                StartServiceResult startResult;
                bool alreadyRunning = false;

                var fileName = ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME;

                // Process names carry no extension, so the configured file name is stripped before
                // the lookup. For example, "X.exe" is matched as "X".
                var processId = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fileName));

                if (processId.Count() > 0)
                {
                    foreach (var process in processId)
                    {
                        // A process returned by the lookup can exit before this check, so a single
                        // live instance is enough to skip launching another copy.
                        if (!process.HasExited)
                        {
                            alreadyRunning = true;
                            break;
                        }
                    }
                }

                if (alreadyRunning)
                {
                    startResult = StartServiceResult.AlreadyRunning;
                }
                else if (!File.Exists(fileName))
                {
                    startResult = StartServiceResult.NotFound;
                }
                else if (Process.Start(fileName)?.HasExited == false)
                {
                    startResult = StartServiceResult.Started;
                }
                else
                {
                    startResult = StartServiceResult.Failed;
                }

                LogDnsServiceResult(null, startResult, ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME, "ElsavexServiceController::StartDnsServiceConsole", log);

                return startResult;
            }
            catch (Exception ex)
            {
                // The new exception keeps only the original message text and does not attach the
                // original exception as its inner exception.
                throw new Exception("ElsavexServiceController - Failed to start " + ElsavexServiceNames.DNS_SERVICE_CONSOLE_NAME + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the DNS worker service ends in the Stopped state within the
        /// default 30 second wait.
        /// </summary>
        public static bool StopWindowsDnsService(IMessageLog log)
        {
            return TryToStop(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, log);
        }

        public static bool StopWatchdogService(IMessageLog log)
        {
            return TryToStop(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, log);
        }

        /// <summary>
        /// Chooses the action from the status that GetServiceStatus reports. Running returns
        /// AlreadyRunning without touching the service. Stopped and Paused attempt a start. The two
        /// pending states wait one second and check again. Any other status returns Failed. Any
        /// exception is rethrown wrapped, with the original as its inner exception.
        /// </summary>
        public static StartServiceResult StartService(string serviceName, string[] args = null)
        {
            try
            {
                ServiceControllerStatus serviceStatus = ElsavexServiceController.GetServiceStatus(serviceName);
                // A placeholder that every branch of the switch below overwrites before the
                // return.
                StartServiceResult result = (StartServiceResult)(-1);

                switch (serviceStatus)
                {
                    case ServiceControllerStatus.Running:

                        result = StartServiceResult.AlreadyRunning;
                        break;

                    case ServiceControllerStatus.Stopped:

                        if (ElsavexServiceController.TryStartService(serviceName, args))
                        {
                            result = StartServiceResult.Started;
                        }
                        else
                        {
                            result = StartServiceResult.Failed;
                        }

                        break;

                    case ServiceControllerStatus.StartPending:

                        // Gives a service that is already starting one second, and then checks
                        // once. Started is reported only if it has reached Running by then.
                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        if (ElsavexServiceController.GetServiceStatus(serviceName) == ServiceControllerStatus.Running)
                        {
                            result = StartServiceResult.Started;
                        }
                        else
                        {
                            result = StartServiceResult.Failed;
                        }

                        break;

                    case ServiceControllerStatus.StopPending:

                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        // If the service is still stopping after the one second wait, no start is
                        // attempted. Otherwise a start is tried from whatever state it has
                        // reached.
                        if (ElsavexServiceController.GetServiceStatus(serviceName) == ServiceControllerStatus.StopPending)
                        {
                            result = StartServiceResult.Failed;

                            break;
                        }

                        if (ElsavexServiceController.TryStartService(serviceName, args))
                        {
                            result = StartServiceResult.Started;
                        }
                        else
                        {
                            result = StartServiceResult.Failed;
                        }

                        break;
                    case ServiceControllerStatus.Paused:

                        if (ElsavexServiceController.TryStartService(serviceName, args))
                        {
                            result = StartServiceResult.Started;
                        }
                        else
                        {
                            result = StartServiceResult.Failed;
                        }

                        break;

                    default:
                        result = StartServiceResult.Failed;
                        break;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("ElsavexServiceController::StartService()", ex);
            }
        }

        /// <summary>
        /// Reads the service state through WMI rather than ServiceController. If the query returns
        /// no record, or returns a state string not listed below, the result stays Stopped.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Backslashes are escaped before quotes so that the backslashes added for quotes are
            // not doubled again. For example, a'b becomes a\'b inside the WQL string literal.
            var escapedServiceName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");

            var wmiQuery = "SELECT * FROM Win32_Service WHERE Name = '" + escapedServiceName + "'";

            var result = ServiceControllerStatus.Stopped;

            using (var wmiSearcher = new ManagementObjectSearcher(wmiQuery))
            {
                var statusRecords = wmiSearcher.Get();

                // Win32_Service names are unique, so at most one record is expected. If several
                // came back, the state of the last one would win.
                foreach (var statusRecord in statusRecords)
                {
                    ManagementObject statusOpbject = (ManagementObject)statusRecord;

                    var serviceStatus = statusOpbject["State"].ToString();
                    switch (serviceStatus)
                    {
                        case "Running":
                            {
                                result = ServiceControllerStatus.Running;
                                break;
                            }
                        case "Stopped":
                            {
                                result = ServiceControllerStatus.Stopped;
                                break;
                            }
                        case "Start Pending":
                            {
                                result = ServiceControllerStatus.StartPending;
                                break;
                            }
                        case "Stop Pending":
                            {
                                result = ServiceControllerStatus.StopPending;
                                break;
                            }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Any failure returns false instead of throwing, including a start that throws or a
        /// service that does not reach Running within 30 seconds.
        /// </summary>
        private static bool TryStartService(string serviceName, string[] args = null)
        {
            try
            {
                bool started = false;

                using (var service = new ServiceController(serviceName))
                {
                    // A null or empty args array uses the parameterless Start, so an empty array
                    // sends no start parameters.
                    if ((args != null)&& (args.Length > 0))
                    {
                        service.Start(args);
                    }
                    else
                    {
                        service.Start();
                    }

                    // WaitForStatus throws System.ServiceProcess.TimeoutException after 30
                    // seconds. The catch below turns that into false.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        started = true;
                    }
                    else
                    {
                        started = false;
                    }
                }

                return started;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Issues Stop only when the service is not already Stopped, then waits up to
        /// timeoutSeconds. A timeout, an unknown service name or a service that refuses to stop
        /// throws, is logged as Error, and returns false.
        /// </summary>
        public static bool TryToStop(string serviceName, IMessageLog log, int timeoutSeconds = 30)
        {
            try
            {
                LogMessage(log, null, ElsavexLogMessageType.Debug, "ElsavexServiceController::TryToStop() - " + serviceName + " stopping...");

                using (var service = new ServiceController(serviceName))
                {
                    if (service is not null && service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                    }

                    // Also covers a service that was already Stopped, which returns true without a
                    // Stop call.
                    return service.Status == ServiceControllerStatus.Stopped;
                }
            }
            catch (Exception ex)
            {
                LogMessage(log, null, ElsavexLogMessageType.Error, "ElsavexServiceController::TryToStop() - " + serviceName + " error.", ex);
                return false;
            }
        }

        /// <summary>
        /// If the watchdog was not running, StartService starts it with customCommands as its start
        /// arguments and no command is sent. The command is sent only when the watchdog was already
        /// running.
        /// </summary>
        public static void StartWatchdogAndExecuteCommand(int commandID, string[] customCommands)
        {
            try
            {
                var startServiceResult = StartService(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, customCommands);

                if (startServiceResult.Equals(StartServiceResult.AlreadyRunning))
                {
                    using (var watchdogService = new ServiceController(ElsavexServiceNames.WATCHDOG_SERVICE_NAME))
                    {
                        // Windows accepts only custom command codes from 128 to 255. Any other
                        // code makes ExecuteCommand throw, which is wrapped by the catch below.
                        watchdogService.ExecuteCommand(commandID);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("WorkerInstaller::OnCustomWatchdogCommand - Unexpected exception.", ex);
            }
        }

        /// <summary>
        /// Returns false without sending anything when the watchdog is in any state other than
        /// Running. Errors such as an unknown service or a rejected command code are rethrown
        /// wrapped.
        /// </summary>
        public static bool ExecuteWatchdogCommand(int commandID)
        {
            try
            {
                using (var watchdogService = new ServiceController(ElsavexServiceNames.WATCHDOG_SERVICE_NAME))
                {
                    if (watchdogService.Status == ServiceControllerStatus.Running)
                    {
                        watchdogService.ExecuteCommand(commandID);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("WorkerInstaller::ExecuteWatchdogCommand - Unexpected exception.", ex);
            }

            return false;
        }

        /// <summary>
        /// Maps each start outcome to a log level: Failed is logged as Exception, NotFound as
        /// Warning, and AlreadyRunning and Started as MajorEvent. A value matching none of these
        /// cases logs nothing.
        /// </summary>
        public static void LogDnsServiceResult(object caller, StartServiceResult result, string serviceName, string messageHeader, IMessageLog log)
        {
            switch (result)
            {
                case StartServiceResult.Failed:
                    // Only the failure entry is attributed to caller. The other cases pass null as
                    // the sender.
                    LogMessage(log, caller, ElsavexLogMessageType.Exception, messageHeader + " - Failed to start " + serviceName + ".");
                    break;

                case StartServiceResult.NotFound:
                    LogMessage(log, null, ElsavexLogMessageType.Warning, messageHeader + " - " + serviceName + " could not be found.");
                    break;

                case StartServiceResult.AlreadyRunning:
                    LogMessage(log, null, ElsavexLogMessageType.MajorEvent, messageHeader + " - " + serviceName + " is already running.");
                    break;

                case StartServiceResult.Started:
                    LogMessage(log, null, ElsavexLogMessageType.MajorEvent, messageHeader + " - " + serviceName + " was started.");
                    break;

            }
        }

        /// <summary>
        /// A thin pass-through to the log. A null log throws NullReferenceException here, so every
        /// public method that logs needs a non-null IMessageLog.
        /// </summary>
        public static void LogMessage(IMessageLog log, object sender, ElsavexLogMessageType messageLogType, string message, Exception exception = null)
        {
            log.LogMessage(sender, messageLogType, message, exception);
        }
    }
}

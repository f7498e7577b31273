/*
 * Runs the machine setup and teardown steps for the agent: the JitDriver, the native messaging
 * host, the DNS worker and watchdog Windows services, their start modes, and leftover log folders.
 * Each Check method checks first and installs only when the item is missing or when install is
 * forced, handing the work to DriverInstaller, NativeMessagingHost and
 * ElsavexWorkerServiceInstaller. Most methods catch and log their own exceptions, so
 * ProcessUninstall can keep running its later removal steps after one fails. The two service
 * install checks instead rethrow as LocalInstallerException. No state is kept between calls.
 */
using Agent.Services;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using JitDriverLib;
using Elsavex.Client.Common;
using Elsavex.NativeMessaging.SDK;
using mJitDriverInstaller;
using System.Diagnostics;
using System.Management;

namespace Agent.Installers
{
    /// <summary>
    /// Functions that perform install/setup duties on the end user's machine.
    /// </summary>
    public class LocalInstaller
    {
        /// <summary>
        /// Function checks for/performs installation of the JitDriver.
        /// </summary>
        /// <param name="forceInstall">if true the driver will be installed regardless of prior installations.</param>
        /// <param name="log">IMessageLog instance to use for logging.</param>
        /// <returns>bool succeeded/failed</returns>
        public static bool CheckDriverInstall(bool forceInstall, IMessageLog log)
        {
            try
            {
                // Stays null when forceInstall is set, because the short-circuit in the condition
                // below then skips the preliminary check.
                DriverInstallResults driverInstallResults = null;

                // if there was a check forced, skip the preliminary check
                if (forceInstall || !(driverInstallResults = DriverInstaller.CheckDriverInstalled(false)).Succceeded)
                {
                    // Reached either when install is forced or when the preliminary check failed;
                    // the log level tells the two cases apart.
                    if (forceInstall)
                        log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller::{nameof(CheckDriverInstall)} - Installing the JitDriver...");
                    else
                        log?.LogMessage(null, LogMessageType.Warning, $"LocalInstaller::{nameof(CheckDriverInstall)} - The JitDriver was not found, or could not be started, and will be re-installed.");

                    DriverInstallResults driverInstallAttempted = null;

                    log?.LogMessage(null, LogMessageType.Information, "LocalInstaller - Installing the the JitDriver...");

                    // The result carries Error and Exception details, which are logged separately
                    // before its Succceeded flag decides the next step.
                    driverInstallAttempted = DriverInstaller.InstallLocalDriver();

                    if (!string.IsNullOrEmpty(driverInstallAttempted?.Error))
                        log?.LogMessage(null, LogMessageType.Error, $"LocalInstaller::{nameof(CheckDriverInstall)} - {driverInstallAttempted.Error}");

                    if (driverInstallAttempted?.Exception != null)
                        log?.LogMessage(null, LogMessageType.Error, $"LocalInstaller::{nameof(CheckDriverInstall)} - {driverInstallAttempted.Exception.Message}");

                    if (driverInstallAttempted.Succceeded)
                    {
                        // A successful install is confirmed with a fresh check, and that check,
                        // not the install result, becomes the return value.
                        driverInstallResults = DriverInstaller.CheckDriverInstalled(false);
                        if (driverInstallResults?.Succceeded == true)
                            log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller::{nameof(CheckDriverInstall)} - The JitDriver has been installed.");

                        // Runs after any successful install, even when the fresh check did not
                        // report success.
                        JitDriver.AddRunningProcess(Process.GetCurrentProcess());
                    }
                    else
                        log?.LogMessage(null, LogMessageType.Error, $"LocalInstaller::{nameof(CheckDriverInstall)} - The JitDriver failed to install. Error was: {driverInstallAttempted?.Error}");
                }
                else
                    log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller::{nameof(CheckDriverInstall)}() - The JitDriver already exists and will not be reinstalled.");

                // Worked cases: not forced and already installed returns the preliminary true;
                // forced with a failed install leaves the variable null and returns false; not
                // forced with a failed install returns the preliminary check's false.
                return driverInstallResults?.Succceeded == true;
            }
            catch (Exception excy)
            {
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(CheckDriverInstall)}() - Exception caught.", excy);
            }

            // Reached only after an exception, which is logged and reported as false instead of
            // being rethrown.
            return false;
        }

        public static void UninstallJitDriver(IMessageLog log)
        {
            try
            {
                // This method and the two start-mode helpers call log without the null-conditional
                // operator, unlike most of the class, so they need a non-null log.
                log.LogMessage(null, LogMessageType.Information, "LocalInstaller is uninstalling the JitDriver...");
                DriverInstaller.UninstallDriver();
            }
            catch (Exception ex)
            {
                log.LogMessage(null, LogMessageType.Failure, "Exception caught uninstalling the JitDriver", ex);
            }
        }

        public static void CheckNativeMessageHostInstall(List<string> extensionIds, bool forceInstall, IMessageLog log)
        {
            try
            {
                // The host name literal used below must match the one in
                // UninstallNativeMessageHost so that removal finds what was installed.
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - Checking the NativeMessagingHost install...");
                // if there was a check forced, skip the preliminary check
                if (forceInstall || !NativeMessagingHost.IsInstalled("elsavex.nativemessaginghost"))
                {
                    if (forceInstall)
                        log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - Force installing the NativeMessagingHost...");
                    else
                        log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - The NativeMessagingHost install could not be verified. Installing...");

                    // extensionIds goes straight to NativeMessagingHost.Install; a false result is
                    // only logged, and the method returns normally.
                    var nativeMessagingHostInstall = NativeMessagingHost.Install(extensionIds, "elsavex.nativemessaginghost");
                    if (!nativeMessagingHostInstall)
                    {
                        log?.LogMessage(null, LogMessageType.Error, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - Could not install the NativeMessagingHost. See the message host's local log output.");
                    }
                    else
                        log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - The native messaging host has been installed.");
                }
                else
                    log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - The native messaging host is already installed. Returning.");
            }
            catch (Exception excy)
            {
                // Exceptions and install failures both end in a log entry with no return value, so
                // callers cannot tell success from failure.
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(CheckNativeMessageHostInstall)} - Exception caught.", excy);
            }
        }


        public static void UninstallNativeMessageHost(IMessageLog log)
        {
            try
            {
                // log that we're doing this
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller - Uninstalling the NativeMessagingHost...");
                // Uses the same host name as the install check; the message that follows is logged
                // whenever Uninstall returns without throwing.
                NativeMessagingHost.Uninstall("elsavex.nativemessaginghost");
                // log that we've done this
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller - The NativeMessagingHost has been uninstalled.");
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Failure, "LocalInstaller::UninstallNatvieMessageHost - Exception caught.", ex);
            }
        }

        public static void CheckDnsInstall(IMessageLog log)
        {
            try
            {
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is checking the DnsService...");
                // With a null directory, CheckInstall looks for the service executable beside the
                // running process.
                var mServiceName = ElsavexServiceNames.DNS_WORKER_SERVICE_NAME;
                var serviceInstalled = ElsavexWorkerServiceInstaller.CheckInstall(mServiceName, null, log);
                // false means sc.exe ran but the service was still not listed afterwards; this is
                // logged as a warning, not thrown.
                if (serviceInstalled)
                    log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller - {mServiceName} is installed");
                else
                    log?.LogMessage(null, LogMessageType.Warning, $"LocalInstaller - CheckInstall for {mServiceName} returned false. The service may not be installed correctly. See logs.");
            }
            catch (LocalInstallerException)
            {
                // Only installer exceptions are translated, but CheckInstall already wraps every
                // other exception in ElsavexServiceInstallerException, so in practice any failure
                // reaches the caller as LocalInstallerException.
                throw;
            }
            catch (ElsavexServiceInstallerException mskex)
            {
                throw new LocalInstallerException($"LocalInstaller - Exception caught checking the DnsService install.", mskex);
            }
        }

        public static bool CheckWatchdogInstall(IMessageLog log)
        {
            try
            {
                // Follows the same flow as CheckDnsInstall, but also returns the result so the
                // caller can act on it.
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is checking the Watchdog service...");
                var mServiceName = ElsavexServiceNames.WATCHDOG_SERVICE_NAME;
                var serviceInstalled = ElsavexWorkerServiceInstaller.CheckInstall(mServiceName, null, log);
                if (serviceInstalled)
                {
                    log?.LogMessage(null, LogMessageType.Success, $"LocalInstaller - {mServiceName} is installed");
                    return true;
                }
                else
                {
                    log?.LogMessage(null, LogMessageType.Warning, $"LocalInstaller - CheckInstall for {mServiceName} returned false. The service may not be installed correctly. See logs.");
                    return false;
                }
            }
            catch (LocalInstallerException)
            {
                throw;
            }
            catch (ElsavexServiceInstallerException mskex)
            {
                throw new LocalInstallerException($"LocalInstaller - Exception caught checking the Watchdog Service install.", mskex);
            }
        }

        public static void UninstallDnsService(IMessageLog log)
        {
            try
            {
                // log that we're stopping the Dns Service
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is stopping the DnsService...");
                // Stopping comes first because Uninstall throws if the service is still listed
                // after sc delete, which is what happens to a running service.
                ElsavexServiceController.StopWindowsDnsService(log);

                // log that we're uninstalling the Dns Service
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is uninstalling the DnsService...");
                ElsavexWorkerServiceInstaller.Uninstall(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME);

                // Runs only if both the stop and the uninstall succeed; an exception from either
                // jumps to the catch and skips this step.
                RunDnsUninstall(log);
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(UninstallDnsService)}() - Exception caught uninstalling the DnsService", ex);
            }
        }

        private static void RunDnsUninstall(IMessageLog log)
        {
            try
            {
                // Now uninstall the Dns Service
                log?.LogMessage(null, LogMessageType.Information, $"Starting DnsUninstall...");
                // Waits up to 3000 ms; the process is neither killed nor checked afterwards, so a
                // slow uninstaller keeps running after this method returns.
                var dnsProcess = Process.Start(ElsavexAppNames.DnsUninstall.ExeName);
                dnsProcess.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                // The failure is logged under the name UninstallDnsService, which is the only
                // caller of this helper.
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(UninstallDnsService)}() - Exception caught uninstalling the DnsService", ex);
            }
        }

        public static void UninstallWatchdogService(IMessageLog log)
        {
            try
            {
                // log that we're stopping the Watchdog Service
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is stopping the Watchdog Service...");
                // Steps run as stop, uninstall, then purge logs, so the folders are purged only
                // after the service is removed; any exception skips the steps that remain.
                ElsavexServiceController.StopWatchdogService(log);
                // log that we're uninstalling the Watchdog Service
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is uninstalling the Watchdog Service...");
                ElsavexWorkerServiceInstaller.Uninstall(ElsavexServiceNames.WATCHDOG_SERVICE_NAME);
                // Delete this service's logs
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is deleting Watchdog Service logs...");
                // Passes the watchdog service name as the folder name to purge under the shared
                // log root.
                FileLogger.PurgeLogFolders(AppDirectories.LogFolderPath, ElsavexServiceNames.WATCHDOG_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(UninstallWatchdogService)}() - Exception caught uninstalling the Watchdog Service", ex);
            }
        }

        public static void CheckStartServiceSettings(System.ServiceProcess.ServiceStartMode startMode, IMessageLog log)
        {
            // Each call catches its own exceptions, so a failure on the watchdog service does not
            // stop the DNS service from being updated.
            CheckStartWithWindows(ElsavexServiceNames.WATCHDOG_SERVICE_NAME, startMode, log);
            CheckStartWithWindows(ElsavexServiceNames.DNS_WORKER_SERVICE_NAME, startMode, log);
        }

        public static void CheckStartWithWindows(string serviceName, System.ServiceProcess.ServiceStartMode startMode, IMessageLog log)
        {
            try
            {
                // Reading StartType for a service that does not exist throws
                // InvalidOperationException, which lands in the catch and is logged.
                using (var serviceController = new System.ServiceProcess.ServiceController(serviceName))
                {
                    // WMI is used only when the current start type differs, so repeating a call
                    // with the same mode changes nothing.
                    if (serviceController.StartType != startMode)
                        ChangeStartWithWindows(serviceName, startMode, log);
                }
            }
            catch (Exception ex)
            {
                log.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(CheckStartWithWindows)}() - {serviceName}", ex);
            }
        }

        private static void ChangeStartWithWindows(string serviceName, System.ServiceProcess.ServiceStartMode startMode, IMessageLog log)
        {
            try
            {
                // Builds a WMI object path for Win32_Service keyed by Name, which is the service's
                // key name, not its display name.
                using (var managementObject = new ManagementObject("Win32_Service.Name='" + serviceName + "'"))
                {
                    var managementBaseObject = managementObject.GetMethodParameters("ChangeStartMode");
                    managementBaseObject["StartMode"] = startMode;
                    // The return code of the WMI method is not read, so only exceptions reach the
                    // log.
                    managementObject.InvokeMethod("ChangeStartMode", managementBaseObject, null);
                }
            }
            catch (Exception ex)
            {
                log.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(ChangeStartWithWindows)}() -  {serviceName}", ex);
            }
        }

        /// <summary>
        /// Removes the log folders of Elsavex.Startup and Elsavex.Shutdown; failures are logged
        /// only.
        /// </summary>
        public static void ClearAdditionalLogs(IMessageLog log)
        {
            try
            {
                // Delete this service's logs
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is deleting Elsavex.StartUp logs...");
                // An exception during the first purge skips the second one.
                FileLogger.PurgeLogFolders(AppDirectories.LogFolderPath, ElsavexServiceNames.ELSAVEX_STARTUP);
                log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is deleting Elsavex.Shutdown logs...");
                FileLogger.PurgeLogFolders(AppDirectories.LogFolderPath, ElsavexServiceNames.ELSAVEX_SHUTDOWN);
            }
            catch (Exception ex)
            {
                log?.LogMessage(null, LogMessageType.Failure, $"LocalInstaller::{nameof(ClearAdditionalLogs)}() - Exception caught when clearing logs", ex);
            }
        }

        public static void ProcessUninstall(IMessageLog log)
        {
            log?.LogMessage(null, LogMessageType.Information, $"LocalInstaller is uninstalling...");

            // Steps run in this fixed order, and each one catches its own exceptions, so a failed
            // step does not prevent the later ones.
            UninstallJitDriver(log);
            UninstallWatchdogService(log);
            UninstallDnsService(log);
            UninstallNativeMessageHost(log);
            ClearAdditionalLogs(log);
        }
    }
}

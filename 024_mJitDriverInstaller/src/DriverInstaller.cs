/*
 * Installs, checks and removes a kernel driver service by running an installer executable carried
 * as an embedded resource. CheckDriverInstalled looks for the device service and starts it, or
 * falls back to InstallLocalDriver, which first confirms that the source .sys file sits beside the
 * assembly. UninstallDriver runs the same installer with -U and then deletes mJitDriver.sys from
 * the system drivers folder. ExecuteInstaller writes the installer to a temporary file, relays its
 * output through InstallerStandardOut and parses a JSON report into DriverInstallResults; each
 * caller turns a null report into a failure result.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace mJitDriverInstaller
{
    public class DriverInstaller
    {
        public static readonly string JIT_DRIVER_NAME = "mJitDriver";
        /// <summary>
        /// The file name removed from the system drivers folder on uninstall.
        /// </summary>
        public static readonly string JIT_DRIVER_NAME_WITH_EXT = JIT_DRIVER_NAME + ".sys";
        /// <summary>
        /// Only its existence beside the assembly is checked before installing; the path is not
        /// passed to the installer.
        /// </summary>
        public static readonly string JIT_SOURCE_DRIVER_NAME_WITH_EXT = "JitDriver.sys";

        [DllImport("kernel32", EntryPoint ="MoveFileEx")]
        public extern static int MoveFileEx(string lpExistingFileName, string? lpNewFileName, int dwFlags);

        public static bool IsDebug
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Starting with an empty delegate lets ExecuteInstaller raise the event without a null
        /// check when nobody has subscribed.
        /// </summary>
        public static event EventHandler<string> InstallerStandardOut = delegate { };
        public static bool IsDriverInstalled()
        {
            // Passes false so this check never installs anything; comparing to true also treats a
            // null result as not installed.
            return CheckDriverInstalled(false)?.Succceeded == true; 
        }


        public static DriverInstallResults? CheckDriverInstalled(bool installIfNotFound)
        {
            // Only device-driver services are scanned, and the match is on the name defined in
            // JitDriverLib.
            foreach (var svc in ServiceController.GetDevices())
            {
                if(svc.ServiceName == JitDriverLib.JitDriver.JIT_DRIVER_NAME)
                {
                    try
                    {
                        if(svc.Status != ServiceControllerStatus.Running)
                        {
                            svc.Start();
                            // If the service is not running within three seconds, WaitForStatus
                            // throws, and the catch below reports that the driver could not be
                            // started.
                            svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(3));
                        }
                        return new DriverInstallResults()
                        {
                            IsInstalling = false,
                            Succceeded = true
                        };
                    }
                    catch (Exception ex)
                    {
                        return new DriverInstallResults()
                        {
                            IsInstalling = false,
                            Succceeded = false,
                            Error = "The driver could not be started",
                        };
                    }
                }
            }

            if (!installIfNotFound)
            {
                return new DriverInstallResults()
                {
                    IsInstalling = false,
                    Succceeded = false,
                    Error = "The JitDriver could not be found.",
                };
            }

            // Reached only when no device service matched the name and the caller asked for
            // installation.
            return InstallLocalDriver();

        }

        public static DriverInstallResults? InstallLocalDriver()
        {
            DriverInstallResults? results = null;
            var appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var driverDllPath = Path.Combine(appPath, JIT_SOURCE_DRIVER_NAME_WITH_EXT);
            try
            {
                if (!File.Exists(driverDllPath))
                {
                    throw new Exception("The driver was not be found at '" + appPath + "'");
                }

                // The driver is started only after the parsed report says the install succeeded.
                results = ExecuteInstaller(true);
                if(results?.Succceeded == true)
                {
                    JitDriverLib.JitDriverServiceConrol.StartDriver();
                }

            }
            catch (Exception ex)
            {
                results = new DriverInstallResults()
                {
                    IsInstalling = true,
                    Succceeded = false,
                    Error = "Exception caught installing the JitDriver.",
                    Exception = ex,
                };
            }

            // A null here means the installer printed no report line, so a generic failure is
            // returned instead of null.
            return results ?? new DriverInstallResults() {
                IsInstalling = true,
                Succceeded = false,
                Error = "The JitDriver could not be installed, or installer output could not be parsed.",
            };
        }

        /// <summary>
        /// Returns true only if File.Delete did not throw.
        /// </summary>
        private static bool DeleteFile(string filePathName)
        {
            try
            {
                File.Delete(filePathName);
                return true;
            }
            catch 
            {
                if(File.Exists(filePathName))
                {
                    // When the file is still present, it is handed to MoveFileEx with no
                    // destination; callers still get false because it was not removed now.
                    MoveFileEx(filePathName, null, 4);
                }
                return false;
            }
        }

        public static DriverInstallResults? UninstallDriver()
        {
            DriverInstallResults? results = null;
            try
            {
                results = ExecuteInstaller(false);
                // Runs whatever the installer reported, so the driver file is removed even if the
                // uninstall report says it failed.
                DeleteFile(Environment.SystemDirectory + "\\drivers\\" + JIT_DRIVER_NAME_WITH_EXT);
            }
            catch (Exception ex)
            {
                return new DriverInstallResults()
                {
                    IsInstalling = false,
                    Succceeded = false,
                    Error = "Exception caught uninstalling the JitDriver.",
                    Exception = ex,
                };
            }

            return results ?? new DriverInstallResults()
            {
                IsInstalling = false,
                Succceeded = false,
                Error = "The JitDriver may not have uninstalled. The installer output could not be parsed.",
            };
        }

        private static DriverInstallResults? ExecuteInstaller(bool isInstalling, int timeout = 10000)
        {
            Process? process;

            var appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            // The random name keeps this temporary copy apart from other files in the application
            // folder.
            var fileName = Path.GetRandomFileName();
            var fullPath = Path.Combine(appPath, fileName);

            DriverInstallResults? result = null;
            try
            {
                // CreateNew throws rather than overwrite a file that already has this name, and
                // that lands in the catch below.
                using (var fileStream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] resource = mJitDriverInstaller.Properties.Resources.DriverInstall;
                    fileStream.Write(resource, 0, resource.Length);
                }

                process = new Process();
                process.StartInfo.Arguments = isInstalling ? null : "-U";
                process.StartInfo.FileName = fullPath;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardInput = true;
                // The driver is stopped before both install and uninstall so the installer can
                // replace or remove it.
                JitDriverLib.JitDriverServiceConrol.StopDriver();
                process.Start();
                // The watcher runs beside the read loop and kills the installer after the timeout,
                // which ends its output stream so the loop below can finish.
                Task.Run(() => {
                    try {
                        process.WaitForExit(timeout);
                        if(process.HasExited == false)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    { 
                    }
                });

                while (!process.StandardOutput.EndOfStream)
                {
                    var line = process.StandardOutput.ReadLine()!;
                    // Each line goes to subscribers before being checked, so the report line is
                    // relayed too.
                    InstallerStandardOut(null, line);
                    if (line.Contains("REPORT:"))
                    {
                        // The rest of the output is appended because the JSON may span several
                        // lines; after ReadToEnd the stream is at its end and the loop stops.
                        line += process.StandardOutput.ReadToEnd();
                        // Splitting on the first colon keeps any colons inside the JSON; for
                        // example "REPORT: {\"Succceeded\":true}" yields the JSON text as the
                        // second part.
                        var parts = line.Split(new char[] { ':' }, 2);
                        if (parts.Length != 2)
                        {
                            break;
                        }
                        // Backslashes become forward slashes so Windows paths in the report are
                        // not read as JSON escape sequences.
                        var resultStr = parts[1].Trim().Replace('\\', '/');
                        result = JsonConvert.DeserializeObject<DriverInstallResults>(resultStr);

                    }
                }
            }
            catch (Exception ex)
            {
                result = new DriverInstallResults()
                {
                    Error = ex.Message,
                    Exception = ex,
                    IsInstalling = isInstalling,
                    Succceeded = false,
                };
            }
            finally
            {
                // The temporary installer is removed whether the run succeeded, failed or threw.
                DeleteFile(fullPath);
            }
            return result;
        }
    }

    /// <summary>
    /// Carries the outcome of an install, uninstall or check, either built here or deserialized
    /// from the installer's report.
    /// </summary>
    public class DriverInstallResults
    {
        public bool IsInstalling { get; set; }
        public bool Succceeded { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Set only within this assembly, when an exception was caught during installation or
        /// uninstallation.
        /// </summary>
        public Exception? Exception { get; internal set; }
    }
}

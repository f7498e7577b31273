/*
 * Static helpers that install, inspect and remove a native messaging host registration under the
 * two registry paths built by ChromeRegKey and EdgeRegKey; the default value of each key points at
 * a JSON manifest file. IsInstalled and CheckManifest read those keys from HKEY_LOCAL_MACHINE and
 * require that both the manifest and the executable it names exist, while the Get methods return
 * the parsed manifest or its path. Install runs the host executable with -install arguments and
 * then judges the result with IsInstalled. Uninstall deletes the manifests and keys, kills running
 * host processes and removes the host's log folder.
 */
using Torvabex.Client.Common;
using Torvabex.Client.Common.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Elsavex.NativeMessaging.SDK
{
    public class NativeMessagingHost
    {
        public static string ChromeRegKey(string hostName = "elsavex.nativemessaginghost")
        {
            return "Software\\Google\\Chrome\\NativeMessagingHosts\\" + hostName;
        }

        public static string EdgeRegKey(string hostName = "elsavex.nativemessaginghost")
        {
            return "Software\\Microsoft\\Edge\\NativeMessagingHosts\\" + hostName;
        }

        /// <summary>
        /// Returns true only when both registrations pass CheckManifest. Any exception, such as
        /// unreadable manifest JSON or a registry access error, yields false.
        /// </summary>
        public static bool IsInstalled(string hostName = "elsavex.nativemessaginghost")
        {
            try
            {
                if (CheckManifest(ChromeRegKey(hostName)) == false) return false;
                if (CheckManifest(EdgeRegKey(hostName)) == false) return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the key's default (unnamed) value as the manifest path, parses that file, and
        /// checks that its path field names an existing file. Each missing piece returns false,
        /// while a parse error propagates to the caller.
        /// </summary>
        public static bool CheckManifest(string regKey)
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(regKey))
            {
                if (key == null)
                {
                    return false;
                }

                string? manifestPath = key.GetValue(string.Empty) as string;
                if (string.IsNullOrEmpty(manifestPath))
                {
                    return false;
                }

                if (File.Exists(manifestPath) == false)
                {
                    return false;
                }

                NativeMessagingManifest manifest = JsonConvert.DeserializeObject<NativeMessagingManifest>(File.ReadAllText(manifestPath))!;
                if (File.Exists(manifest.path) == false)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Kills every process returned for hostName; any failure, such as a process that has
        /// already exited, is ignored.
        /// </summary>
        public static void TryShutdownAll(string hostName = "elsavex.nativemessaginghost") 
        { 
            foreach(var process in Process.GetProcessesByName(hostName))
            {
                try
                {
                    process.Kill();
                }
                catch { }
            }
        }

        /// <summary>
        /// Unlike CheckManifest, this does not check the manifest's path field. It returns null for
        /// a missing key, value or file, but a malformed file still throws.
        /// </summary>
        public static NativeMessagingManifest? GetChromeManifest(string hostName = "elsavex.nativemessaginghost")
        {
            NativeMessagingManifest? manifest = null;
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(ChromeRegKey(hostName)))
            {
                if (key == null)
                {
                    return null;
                }

                string? manifestPath = key.GetValue(string.Empty) as string;
                if (string.IsNullOrEmpty(manifestPath))
                {
                    return null;
                }

                if (File.Exists(manifestPath) == false)
                {
                    return null;
                }

                manifest = JsonConvert.DeserializeObject<NativeMessagingManifest>(File.ReadAllText(manifestPath));
            }
            return manifest;
        }

        /// <summary>
        /// Performs the same lookup as GetChromeManifest, under the EdgeRegKey path.
        /// </summary>
        public static NativeMessagingManifest? GetEdgeManifest(string hostName = "elsavex.nativemessaginghost")
        {
            NativeMessagingManifest? manifest = null;
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(EdgeRegKey(hostName)))
            {
                if (key == null)
                {
                    return null;
                }

                string? manifestPath = key.GetValue(string.Empty) as string;
                if (string.IsNullOrEmpty(manifestPath))
                {
                    return null;
                }

                if (File.Exists(manifestPath) == false)
                {
                    return null;
                }

                manifest = JsonConvert.DeserializeObject<NativeMessagingManifest>(File.ReadAllText(manifestPath));
            }
            return manifest;
        }

        /// <summary>
        /// Returns the registered path without checking that the file exists. The result is null
        /// when the key is absent or its default value is not a string.
        /// </summary>
        public static string? GetChromeManifestFilePathName(string hostName = "elsavex.nativemessaginghost")
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(ChromeRegKey(hostName)))
            {
                if (key == null)
                {
                    return null;
                }

                string? manifestPath = key.GetValue(string.Empty) as string;
                return manifestPath;
            }
        }

        public static string? GetEdgeManifestFilePathName(string hostName = "elsavex.nativemessaginghost")
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(EdgeRegKey(hostName)))
            {
                if (key == null)
                {
                    return null;
                }

                string? manifestPath = key.GetValue(string.Empty) as string;
                return manifestPath;
            }
        }

        public static bool Install(List<string> extensionIDs, string hostName = "elsavex.nativemessaginghost", 
            string? directory = null)
        {
            // A null or empty directory falls back to the folder of the running executable, and
            // the host executable must be named hostName plus .exe in that folder.
            if (string.IsNullOrEmpty(directory))
            {
                directory = Path.GetDirectoryName(Environment.ProcessPath);
            }
            string exeName = hostName + ".exe";
            string hostPathName = Path.Combine(directory, exeName);
            if (File.Exists(hostPathName) == false)
            {
                throw new Exception("Could not find " + exeName + " at " + directory);
            }

            // Double quotes and trailing backslashes are removed because both values are wrapped
            // in quotes on the command line, where a backslash before the closing quote would
            // escape that quote. For example, ids abc and def\ become abc,def.
            string safeHostName = hostName.Replace("\"", string.Empty).TrimEnd('\\');
            string safeExtensionIds = string.Join<string>(',', extensionIDs).Replace("\"", string.Empty).TrimEnd('\\');

            ProcessStartInfo psi = new ProcessStartInfo(hostPathName);
            psi.CreateNoWindow = true;
            // For host name h and ids x and y, the arguments are -install -hostName="h"
            // -extensionIds="x,y".
            psi.Arguments = $"-install -hostName=\"{safeHostName}\" " +
                $"-extensionIds=\"{safeExtensionIds}\"";

            var process = new Process();
            process.StartInfo = psi;
            process.Start();
            // Waits up to 6 seconds and kills a host that is still running after that. The outcome
            // is judged only by IsInstalled, not by the exit code.
            if (process.WaitForExit(6000) == false)
            {
                try
                {
                    process.Kill();
                }
                catch { }
            }
            return IsInstalled(hostName);
        }

        /// <summary>
        /// Each browser-specific uninstall already kills host processes, so TryShutdownAll here is
        /// a final pass, and logs are deleted last.
        /// </summary>
        public static void Uninstall(string hostName = "elsavex.nativemessaginghost")
        {
            UninstallChrome(hostName);
            UninstallEdge(hostName);
            TryShutdownAll(hostName);
            DeleteLogs();
        }

        public static void DeleteLogs()
        {
            // The log folder is derived from this product description: InitializeAppDirectoryNames
            // prepares AppDirectories, and the folder is UserLogFolderPath followed by AppName.
            ProductInfo _productInfo = new ProductInfo 
            {
                 ProductId = 7,
                 AppName = "Elsavex.NativeMessagingHost", AppNameShort = "NativeMessageHost",
                 ExeName = "Elsavex.NativeMessageHost.exe", 
                 CompanyFullName = "Torvabex, LP", CompanyNameShort = "Torvabex"
            };
            AppDirectories.InitializeAppDirectoryNames(_productInfo);
            string logFolder = AppDirectories.UserLogFolderPath + "/" + _productInfo.AppName;
            if (Directory.Exists(logFolder))
            {
                DirectoryHelper.DeleteDirectory(logFolder);
                DirectoryHelper.DeleteIfEmpty(logFolder);
            }
        }

        public static void UninstallChrome(string hostName = "elsavex.nativemessaginghost")
        {
            // The ! only silences the nullable warning. File.Exists returns false for a null path,
            // so nothing is deleted in that case.
            string manifestFile = GetChromeManifestFilePathName(hostName)!;
            if (File.Exists(manifestFile)) File.Delete(manifestFile);
            try
            {
                // Both deletions share one try block, so an exception from the first one skips the
                // second, and every exception is ignored.
                Registry.LocalMachine.DeleteSubKeyTree(ChromeRegKey(hostName));
                Registry.CurrentUser.DeleteSubKeyTree(ChromeRegKey(hostName));
            }
            catch { }
            TryShutdownAll(hostName);
        }

        public static void UninstallEdge(string hostName = "elsavex.nativemessaginghost")
        {
            string manifestFile = GetEdgeManifestFilePathName(hostName)!;
            if (File.Exists(manifestFile)) File.Delete(manifestFile);
            try
            {
                // As in UninstallChrome, a failure deleting the HKEY_LOCAL_MACHINE key skips the
                // HKEY_CURRENT_USER deletion.
                Registry.LocalMachine.DeleteSubKeyTree(EdgeRegKey(hostName));
                Registry.CurrentUser.DeleteSubKeyTree(EdgeRegKey(hostName));
            }
            catch { }
            TryShutdownAll(hostName);
        }
    }
}

/*
 * Acts as the entry point that either installs the native messaging host or serves a browser
 * launch. The static constructor records the executable name and opens a per-process log before
 * Main runs. With an "install" argument, Install writes a JSON manifest next to the executable and
 * stores its path as the default value of the Chrome and Edge keys under HKEY_LOCAL_MACHINE.
 * Without it, Validate requires an allowed extension id on the command line and a Chrome or Edge
 * ancestor process, then NativeMessagingApp.Run relays messages, using the executable name as the
 * port registry key name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Torvabex.Client.Common;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Win32;

using Elsavex.NativeMessaging.SDK;

using SdkNativeMessagingHost = Elsavex.NativeMessaging.SDK.NativeMessagingHost;

namespace Elsavex.NativeMessagingHost
{
    /// <summary>
    /// This is a native messaging host app for a browser extension. MSDN Doc: https://docs.microsoft.com/en-us/microsoft-edge/extensions/guide/native-messaging
    /// 
    /// How to use:
    /// 1) Install the extension from the store.
    /// 2) Build this application and copy it to a folder used only by this app.
    /// 3) Start a command prompt as Admin in that app folder and run
    ///    Elsavex.NativeMessageHost.exe install extensionIds=<extension ids from step 1> hostName=<host name>
    /// 
    /// The manifest location is registered in
    /// HKEY_LOCAL_MACHINE\Software\Google\Chrome\NativeMessagingHosts\<host name>
    /// (Default) = full path to the .json manifest
    /// </summary>
    class Program
    {
        /// <summary>
        /// Used when install gets no host name and when the local manifest can't supply one.
        /// </summary>
        private const string DefaultHostName = "elsavex.nativemessaginghost";

        /// <summary>
        /// Used in the log file name and passed to NativeMessagingApp.Run as the registry key name
        /// for the active port.
        /// </summary>
        private static string _exeName; // Filename without extension
        /// <summary>
        /// Stays null if InitLog fails; LogLocal checks for null, so logging then does nothing.
        /// </summary>
        private static LocalLogFile _log; // Shared log file

        /// <summary>
        /// Runs before Main, so the log exists for Main's first message.
        /// </summary>
        static Program()
        {

            // Create a new log file with the exe name + process number + time stamp
            _exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath);
            // Must come before the log call below, since LogLocal needs _log.
            InitLog();
            LogLocal($"{new CommandLineArgs(Environment.GetCommandLineArgs()).ToString(-1, -1)}\r\n");
        }

        static bool Validate()
        {

            // The && means the parent process is checked only when the command line passes.
            return ValidateCommandline() && ValidateParentProcess();
        }

        /// <summary>
        /// Validate the parent process is trusted. This is primitive validation: one of the parent processes
        /// must be Edge or Chrome.
        /// </summary>
        /// <returns></returns>
        static bool ValidateParentProcess()
        {
            try
            {
                var processSnapInfo = ProcExplorer.GetProcessTreeSnapInfo((uint)Process.GetCurrentProcess().Id);
                // A missing snapshot counts as valid, unlike an exception, which counts as
                // failure.
                if (processSnapInfo is null)
                {
                    return true;
                }
                // Walks upward from the current process through each ancestor until the chain
                // ends.
                while (processSnapInfo is not null)
                {
                    // Lowercased so the match ignores case, and Contains means a path ending in
                    // "msedge.exe" also matches "edge.exe".
                    var filepath = processSnapInfo.ProcessSnapshot.GetMainModuleFilePathName().ToLower();
                    if (filepath.Contains("edge.exe") || filepath.Contains("chrome.exe"))
                    {
                        return true;
                    }
                    processSnapInfo = processSnapInfo.ParentProcessInfo;
                }
                // Reached only after every ancestor was checked with no match.
                LogLocal($"The parent process could not be validated\r\n");
                return false;
            }
            catch
            {
                // Any exception while walking the tree fails validation.
                return false;
            }
        }

        /// <summary>
        /// Validate the command line by verifying it contains an extension ID taken from the allowed origins
        /// of the installed Chrome or Edge manifest.
        /// </summary>
        /// <returns></returns>
        static bool ValidateCommandline()
        {
            // For Edge Browser Extension or Chrome Extension?
            try
            {
                // The command line as one string; ids are found by substring search within it.
                var commandLine = new CommandLineArgs(Environment.GetCommandLineArgs()).ToString(-1, -1);
                var extensionIds = new List<string>();

                // The host name is read from the local manifest, so lookups use the same name
                // install registered.
                var hostName = GetInstalledHostName();
                var manifest = SdkNativeMessagingHost.GetChromeManifest(hostName);
                if (manifest is not null)
                {
                    if (manifest.allowed_origins?.Count > 0)
                    {
                        foreach (var allowed_origin in manifest.allowed_origins)
                        {
                            var parts = allowed_origin.Split("//");
                            extensionIds.Add(parts[1].TrimEnd('/'));
                        }
                    }
                }
                // Edge's manifest is read as well, and its ids are added to the same list.
                manifest = SdkNativeMessagingHost.GetEdgeManifest(hostName);

                if (manifest is not null)
                {
                    if (manifest.allowed_origins?.Count > 0)
                    {
                        foreach (var allowed_origin in manifest.allowed_origins)
                        {
                            var parts = allowed_origin.Split("//");
                            extensionIds.Add(parts[1].TrimEnd('/'));
                        }
                    }
                }

                foreach (var id in extensionIds)
                {
                    // The first id found anywhere in the command line passes validation.
                    if (commandLine.Contains(id))
                    {
                        return true;
                    }
                }

            }
            catch { }

            // Reached when no id matched, no manifest listed origins, or any step threw.
            LogLocal("The command line could not be validated");
            return false;
        }

        /// <summary>
        /// Read the host name from the manifest written next to the executable at install time.
        /// </summary>
        private static string GetInstalledHostName()
        {
            try
            {
                var fullPath = Environment.ProcessPath;
                // The same path Install writes: the executable's folder plus its name with
                // ".json".
                var manifestPath = $@"{Path.GetDirectoryName(fullPath)}\{Path.GetFileNameWithoutExtension(fullPath)}.json";
                var localManifest = JsonConvert.DeserializeObject<NativeMessagingManifest>(File.ReadAllText(manifestPath));
                // A missing file, bad JSON or empty name all end at the default below.
                if (!String.IsNullOrEmpty(localManifest?.name))
                {
                    return localManifest.name;
                }
            }
            catch { }
            return DefaultHostName;
        }

        /// <summary>
        /// Set at the start of InitLog.
        /// </summary>
        public static ProductInfo ProductInfo { get; private set; }

        private static void InitLog()
        {
            try
            {
                // AppDirectories.InitializeAppDirectoryNames receives this object before
                // UserLogFolderPath is read.
                ProductInfo = new ProductInfo()
                {
                    ProductId = 7,
                    AppName = "Elsavex.NativeMessagingHost",
                    AppNameShort = "NativeMessageHost",
                    ExeName = "Elsavex.NativeMessageHost.exe",
                    CompanyFullName = "Torvabex, LP",
                    CompanyNameShort = "Torvabex"
                };

                AppDirectories.InitializeAppDirectoryNames(ProductInfo);
                // CreateDirectory returns the folder if it already exists, so repeat launches
                // reuse it.
                DirectoryInfo logDirectory = Directory.CreateDirectory(AppDirectories.UserLogFolderPath + "/" + ProductInfo.AppName);

                int processId = Process.GetCurrentProcess().Id;
                // One file per process, for example "Elsavex.NativeMessageHost_4120.log", so
                // concurrent hosts don't share a file; true clears any earlier content.
                _log = new LocalLogFile($"{logDirectory.FullName}/{_exeName}_{processId}.log", true);
            }
            catch (Exception)
            {
            }

            return;
        }

        static void Main(string[] args)
        {
            try
            {
                LogLocal("NativeMessagingHost is starting...", true);
                
                var commandlineArgs = new CommandLineArgs(args);
                // The "install" key picks install mode; anything else is treated as a browser
                // launch.
                if (commandlineArgs.ContainsKey("install"))
                {
                    Install(commandlineArgs);
                }
                else
                {
                    // A failed check only logs and returns, so the process ends without starting
                    // the relay.
                    if (!Validate())
                    {
                        return;
                    }

                    NativeMessagingApp nativeMessagingApp = new NativeMessagingApp(_log);
                    // Run blocks until stdin closes or fails, so the exit message below follows
                    // the end of the session.
                    nativeMessagingApp.Run(_exeName);
                }
                // The false reaches LocalLogFile's newLine parameter through this class's
                // LogLocal, so no newline is added.
                LogLocal("NativeMessagingHost is exiting", false);
            }
            catch (Exception e)
            {
                LogLocal(e.ToString(), false);
            }


            return;
        }

        /// <summary>
        /// Install the NativeMessagingHost using the 'extensionIds' (a comma separated list) and the optional 'hostName'
        /// command line values.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        private static void Install(CommandLineArgs commandlineArgs)
        {
            try
            {
                LogLocal("Installing the native messaging host.");

                // A missing key and an empty value are both rejected before anything is written.
                if (!commandlineArgs.ContainsKey("extensionIds") || String.IsNullOrEmpty(commandlineArgs["extensionIds"]))
                {
                    LogLocal("No value was provided for 'extensionIds'. Cannot install.");
                    return;
                }

                // Only logs; install goes on with the default name.
                if (!commandlineArgs.ContainsKey("hostName") || String.IsNullOrEmpty(commandlineArgs["hostName"]))
                {
                    LogLocal("No value was provided for 'hostName'. The default name '" + DefaultHostName + "' will be used.");
                }
                var name = commandlineArgs["hostName"];
                // A null or empty value falls back to the default; anything else is trimmed.
                name = String.IsNullOrEmpty(name) ? DefaultHostName : name.Trim();

                // Example: "a, b" gives "a" and " b"; the spaces are trimmed when origins are
                // built.
                var extensionIds = new List<string>(commandlineArgs["extensionIds"].Split(','));


                // One name serves as both the registry key name and the manifest name; only the
                // manifest copy is lowercased.
                Install(name, name, extensionIds);

                return;
            }
            catch (Exception ex)
            {
                LogLocal(ex.ToString(), false);
                return;
            }
        }

        /// <summary>
        /// Write the .json manifest next to the executable and register its location for Chrome and Edge.
        /// </summary>
        public static void Install(
            string nativeHostKeyName,
            string hostPortName,
            List<string> extensionIds)
        {

            var fullPath = Environment.ProcessPath;
            var dirPath = Path.GetDirectoryName(fullPath);
            var exeName = Path.GetFileNameWithoutExtension(fullPath);
            // The same path GetInstalledHostName reads at launch.
            var manifestPath = $@"{dirPath}\{exeName}.json";

            LogLocal($"Creating manifest file: '{manifestPath} for extensionIDs :" +
                $" '{String.Join(",", extensionIds)}'");

            var manifest = new NativeMessagingManifest
            {
                name = hostPortName.ToLower(),
                description = "Native messaging host",
                path = fullPath,
                type = "stdio",
                allowed_origins = new List<string>()
                };
            extensionIds.ForEach(id =>
                manifest.allowed_origins.Add("chrome-extension://" +
                    id.Trim() + "/"));
            var manifestJson = JsonConvert.SerializeObject(manifest, Formatting.Indented);

            LogLocal($"Creating " + manifestPath + " with contents " + manifestJson);
            // Any existing manifest at this path is overwritten.
            File.WriteAllText(manifestPath, manifestJson);

            var chromeKeyPath = @"Software\Google\Chrome\NativeMessagingHosts\" + nativeHostKeyName;
            var edgeKeyPath = @"Software\Microsoft\Edge\NativeMessagingHosts\" + nativeHostKeyName;

            LogLocal("CHROME: Adding the manifest location to the registry '" + chromeKeyPath + "'");
            // Writing under HKEY_LOCAL_MACHINE needs elevated rights; a failure throws to the
            // install method that parses arguments, which logs it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(chromeKeyPath))
            {
                // String.Empty targets the key's default value, which holds the manifest path.
                key.SetValue(String.Empty, manifestPath);
                // Built only for the log message below.
                var newkeypath = key.ToString() + "\\" + nativeHostKeyName;
                key.Close();
                LogLocal($"Registry key value set: '{newkeypath}' with value '{manifestPath}'");
            }

            LogLocal("EDGE: Adding the manifest location to the registry '" + edgeKeyPath + "'");
            // Same registration for Edge, pointing at the same manifest file.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(edgeKeyPath))
            {
                key.SetValue(String.Empty, manifestPath);
                var newkeypath = key.ToString() + "\\" + nativeHostKeyName;
                key.Close();
                LogLocal($"Registry key value set: '{newkeypath}' with value '{manifestPath}'");
            }
        }

        private static void LogLocal(string message, bool clearPreviousLogs = false)
        {
            // The second argument becomes newLine in LocalLogFile.LogLocal, and earlier logs are
            // never cleared.
            _log?.LogLocal(message, clearPreviousLogs, false);
        }
    }
}

using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.AppSettings;
using Torvabex.Client.Common.Logging;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Agent.ElsavexExtensions
{
    #region model classes
    /// Class: ElsavexExtensionInstallInfo
    /// <summary>
    /// extension install info used to install the extensions from known entities service 
    /// </summary>
	public class ElsavexExtensionInstallInfo
    {
        public ElsavexExtensionInstallInfo(){}

        /// <summary>
        /// "Installed" means a registry subkey for the extension id was found. "Available" means
        /// its folder exists under the local profile. The two are independent.
        /// </summary>
        public bool ChromeExtensionInstalled => !string.IsNullOrEmpty(ChromeExtensionInstallInfo?.RegistryExtensionPath);
        public bool ChromeExtensionAvailable => !string.IsNullOrEmpty(ChromeExtensionInstallInfo?.DirectoryPathName);
        public bool EdgeExtensionInstalled => !string.IsNullOrEmpty(EdgeExtensionInstallInfo?.RegistryExtensionPath); 
        public bool EdgeExtensionAvailable => !string.IsNullOrEmpty(EdgeExtensionInstallInfo?.DirectoryPathName);
        public BrowserExtensionInstallInfo ChromeExtensionInstallInfo { get; set; }
        public BrowserExtensionInstallInfo EdgeExtensionInstallInfo { get; set; }
    }

    /// <summary>
    /// This holds install info for one browser. Any field may be null when the known-entity lookup
    /// or the directory and registry probes find nothing.
    /// </summary>
    public class BrowserExtensionInstallInfo
    {
        public string InstallURL { get; set; }
        public string ExtensionUpdateURL { get; set; }
        public string ExtensionID { get; set; }
        public string DirectoryPathName { get; set; }
        public string RegistryExtensionPath { get; set; }
    }

	public class ExtensionInstallPaths
	{
        //registry keys for installed extensions
        public static string ChromeExtensionRegistryPath
        {
			get {
                // On a 64-bit OS the path points under Wow6432Node, and it is opened through the
                // 64-bit registry view. Path.Combine with a single argument returns the string
                // unchanged.
                return Environment.Is64BitOperatingSystem ? Path.Combine(@"Software\Wow6432Node\Google\Chrome\Extensions") : Path.Combine(@"Software\Google\Chrome\Extensions");
            }
        }
        
        public static string EdgeExtensionRegistryPath
        {
            get
            {
                return Environment.Is64BitOperatingSystem ? Path.Combine(@"Software\Wow6432Node\Microsoft\Edge\Extensions") : Path.Combine(@"Software\Microsoft\Edge\Extensions");
            }
        }

        //local appdata subdirectory paths for installed extensions
        public static string ChromeExtensionsSubPath => @"\google\chrome\user data\default\extensions";
        /// <summary>
        /// These sub-paths begin with a backslash because they are appended to the local app data
        /// path by string concatenation, not by Path.Combine.
        /// </summary>
        public static string EdgeExtensionsSubPath => @"\microsoft\edge\user data\default\extensions";

        //local paths for extensions directories
        public static string ChromeExtensionPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToLower() + ChromeExtensionsSubPath;
        /// <summary>
        /// The app data root is lower-cased, but the sub-path is already lower case.
        /// Directory.Exists on Windows compares paths case-insensitively anyway.
        /// </summary>
        public static string EdgeExtensionPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToLower() + EdgeExtensionsSubPath;
    }

    #endregion





    //Manage the registry keys and installs for elsavex chrome and edge extensions
    /// Class: ElsavexExtensionManager
	public class ElsavexExtensionManager : Torvabex.Client.Common.Logging.MessageLogSource
    {
        private KnownEntitiesManager _knownEnties;
        private IAppEventDistributor _events;

        public ElsavexExtensionManager(KnownEntitiesManager knownEnties, IAppEventDistributor events, IMessageLog log) : base(log) 
        {
            _knownEnties = knownEnties;
            _events = events;
        }

        #region public methods

        //Get extension install info for chrome and edge from known entities service 
        /// Function: GetElsavexExtensionInstallInfo
        ///<returns>ElsavexExtensionInstallInfo</returns>
        public ElsavexExtensionInstallInfo GetElsavexExtensionInstallInfo()
        {
            try
            {
                // Each browser lookup catches its own errors and returns null. The combined object
                // can therefore carry a null ChromeExtensionInstallInfo or
                // EdgeExtensionInstallInfo.
                return new ElsavexExtensionInstallInfo { ChromeExtensionInstallInfo = GetChromeExtensionInstallInfo(), EdgeExtensionInstallInfo = GetEdgeExtensionInstallInfo() };
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::GetBrowserInstallerInfo()", ex);
                return null;
            }
        }

        //Get the chrome extension install info
        /// Function: GetChromeExtensionInstallInfo
        ///<returns>BrowserExtensionInstallInfo</returns>
        public BrowserExtensionInstallInfo GetChromeExtensionInstallInfo()
        {
            try
            {
                BrowserExtensionInstallInfo result = new BrowserExtensionInstallInfo();
                // The install URL and the extension id come from the same "chromeextension"
                // entity. The id is the last segment of that URL.
                result.ExtensionID = GetExtensionIDFromKnownEntities("chromeextension");
                result.ExtensionUpdateURL = _knownEnties?.GetKnownEntity("chrome_update_url");
                result.InstallURL = _knownEnties?.GetKnownEntity("chromeextension");

                // With no extension id, the directory and registry fields stay null, so both
                // Installed and Available report false.
                if (!string.IsNullOrEmpty(result.ExtensionID))
                {
                    string filepath = Path.Combine(ExtensionInstallPaths.ChromeExtensionPath, result.ExtensionID);
                    result.DirectoryPathName = Directory.Exists(filepath) ? filepath : null;

                    // The Extensions key is opened writable even though it is only read here. The
                    // registry path lookup is done only when the parent key exists.
                    var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)
                        .OpenSubKey(ExtensionInstallPaths.ChromeExtensionRegistryPath, true)?.OpenSubKey(result.ExtensionID);
                    if (key != null)
                    {
                        // key.Name is the full registry path including the hive name, which is why
                        // it is stored as the "path".
                        result.RegistryExtensionPath = key.Name;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::GetChromeExtensionInstallInfo()", ex);
                return null;
            }
        }

        //Get the edge extension install info
        /// Function: GetEdgeExtensionInstallInfo
        ///<returns>BrowserExtensionInstallInfo</returns>
        public BrowserExtensionInstallInfo GetEdgeExtensionInstallInfo()
        {
            try
            {
                BrowserExtensionInstallInfo result = new BrowserExtensionInstallInfo();
                result.ExtensionID = GetExtensionIDFromKnownEntities("edgeextension");
                result.ExtensionUpdateURL = _knownEnties?.GetKnownEntity("edge_update_url");
                result.InstallURL = _knownEnties?.GetKnownEntity("edgeextension");

                if (!string.IsNullOrEmpty(result.ExtensionID))
                {
                    string filepath = Path.Combine(ExtensionInstallPaths.EdgeExtensionPath, result.ExtensionID);
                    result.DirectoryPathName = Directory.Exists(filepath) ? filepath : null;

                    var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)
                        .OpenSubKey(ExtensionInstallPaths.EdgeExtensionRegistryPath, true)?.OpenSubKey(result.ExtensionID);
                    // This is the same probe as for Chrome, but it assigns null directly when the
                    // subkey is missing.
                    result.RegistryExtensionPath = key?.Name;
                }

                return result;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::GetEdgeExtensionInstallInfo()", ex);
                return null;
            }
        }


        //Install the elsavex browser extensions for chrome and edge using known entity service 
        /// Function: InstallBrowserExtensions
        public void InstallBrowserExtensions()
        {
            try
            {
                // Each browser is handled in its own try block, so a Chrome failure does not block
                // the Edge install. The event fires either way.
                InstallBrowserExtension("chromeextension", false);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::InstallBrowserExtensions() - Chrome extension failed to install", ex);
            }
            
            try
            {
                InstallBrowserExtension("edgeextension", false);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::InstallBrowserExtensions() - Edge extension failed to install", ex);
            }

            // The event carries freshly probed install info, not the outcome of the calls above.
            // It may hold nulls if the probing itself failed.
            _events?.FireEvent(this, new ElsavexExtensionInstalledEvent(GetElsavexExtensionInstallInfo()));
        }

        //Uninstall the elsavex browser extensions
        /// Function: UninstallBrowserExtensions
        public void UninstallBrowserExtensions()
        {
            try
            {
                InstallBrowserExtension("chromeextension", true);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::() - Chrome extension failed to uninstall", ex);
            }

            try
            {
                InstallBrowserExtension("edgeextension", true);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "ElsavexExtensionManager::UninstallBrowserExtensions() - Edge extension failed to uninstall", ex);
            }

            _events?.FireEvent(this, new ElsavexExtensionUninstalledEvent(GetElsavexExtensionInstallInfo()));
        }

        #endregion



        #region Helper methods


        //Install the a elsavex browser extension based on entity name using known entities service to obtain the install info
        /// Function: InstallBrowserExtension
        ///<param name="entityName">string</param>
        ///<param name="uninstall">bool</param>
        private void InstallBrowserExtension(string entityName, bool uninstall)
        {
            // An install always removes the existing key first and then rewrites it, so a changed
            // update URL replaces the stale value.
            switch (entityName)
            {
                //if uninstall bool is true, uninstall the extension
                case "chromeextension":
                        if (uninstall) { UninstallChromeExtension(); }
                        else
                        {
                            UninstallChromeExtension();
                            InstallChromeExtension();
                        }
                    break;
                case "edgeextension":
                        if (uninstall) { UninstallEdgeExtension(); }
                        else 
                        {
                            UninstallEdgeExtension();
                            InstallEdgeExtension(); 
                        }
                    break;
                default:
                    // Only the two browser entity names are accepted. Any other name throws to the
                    // caller, where it is logged per browser.
                    throw new Exception($"ElsavexExtensionManager::InstallBrowserExtension() - The entity name '{entityName}' is not supported. Expected entity names are 'chromeextension' and 'edgeextension'.");

            }
        }



        //Install the chrome extension based on the known entity info
        /// Function: InstallChromeExtension
        private bool InstallChromeExtension()
        {
            try
            {
                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::InstallChromeExtension() ...");

                //get the extension install info
                string extensionId = GetExtensionIDFromKnownEntities("chromeextension");
                string updateURL = _knownEnties.GetKnownEntity("chrome_update_url");

                // A missing id or update URL throws, and that error propagates to
                // InstallBrowserExtensions. This happens after the uninstall has already removed
                // any old key.
                if (string.IsNullOrEmpty(extensionId) || string.IsNullOrEmpty(updateURL))
                {
                    throw new Exception($"ElsavexExtensionManager::InstallChromeExtension() - One of the known entity names for 'chromeextension' or 'chrome_update_url' could not be found. ");
                }

                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                //Check if Chrome browser is in the app paths. 
                var chromeRegistryKeyValue = registryKey.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\chrome.exe");

                // If Chrome is not registered under App Paths, the install is skipped and no key
                // is written. Because uninstall ran first, the extension is left unregistered.
                if (chromeRegistryKeyValue == null)
                {
                    LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::InstallChromeExtension() - Chrome is not installed skipping install");
                    //Abort install, leaving the regitry empty so that the extension is not installed
                    return false;
                }

                //get/create a registry subkey located in "HKEY_LOCAL_MACHINE\Software\Wow6432Node\Google\Chrome\Extensions". If HKLM does not exist, create it
                RegistryKey hkeyRoot = registryKey.OpenSubKey(ExtensionInstallPaths.ChromeExtensionRegistryPath, true);
                if (hkeyRoot == null)
                {
                    hkeyRoot = registryKey.CreateSubKey(ExtensionInstallPaths.ChromeExtensionRegistryPath);
                }

                // CreateSubKey opens the key if it exists, so repeated installs overwrite
                // update_url instead of failing.
                var hkey = hkeyRoot.CreateSubKey(extensionId);//creates the key if it doesnt exist
                hkey.SetValue("update_url", updateURL);

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"Exception caught in ElsavexExtensionManager::InstallChromeExtension", ex);
                throw;
            }
        }

        //Install the edge extension based on the known entity info
        /// Function: InstallEdgeExtension
        private void InstallEdgeExtension()
        {
            try
            {
                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::InstallEdgeExtension()...");

                //get the extension install info
                string extensionId = GetExtensionIDFromKnownEntities("edgeextension");
                string updateURL = _knownEnties.GetKnownEntity("edge_update_url");

                if (string.IsNullOrEmpty(extensionId) || string.IsNullOrEmpty(updateURL))
                {
                    throw new Exception($"ElsavexExtensionManager::InstallEdgeExtension() - One of the known entity names for 'edgeextension' or 'edge_update_url' could not be found. ");
                }

                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                //get/create a registry subkey located in "HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions" if on 64 bit or @"Software\Microsoft\Edge\Extensions" if on 32 bit / x86
                RegistryKey hkeyRoot = registryKey.OpenSubKey(ExtensionInstallPaths.EdgeExtensionRegistryPath, true);
                if (hkeyRoot == null)
                {
                    hkeyRoot = registryKey.CreateSubKey(ExtensionInstallPaths.EdgeExtensionRegistryPath);
                }

                //write the reg key using the extension id and update url. this is the minimum needed to install the extension
                //NOTE: couldnt find the extension update URL using the backend known entity services, so hardcoding is hardcoding it 
                var hkey = hkeyRoot.CreateSubKey(extensionId);//creates the key if it doesnt exist
                // Edge takes its update_url from this fixed store address. The edge_update_url
                // entity is only used to require that it is present.
                hkey.SetValue("update_url","https://edge.microsoft.com/extensionwebstorebase/v1/crx");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"Exception caught in ElsavexExtensionManager::InstallEdgeExtension", ex);
                throw;
            }
        }

        //Uinstall the edge extension based on backend known entity info
        /// Function: UninstallEdgeExtension
        private bool UninstallEdgeExtension()
        {
            try
            {
                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::UninstallEdgeExtension()...");

                //get the extension install info
                string extensionId = GetExtensionIDFromKnownEntities("edgeextension");

                // Uninstall throws on a missing id, but the catch below turns that into a false
                // result. An install then still goes on to the install step.
                if (string.IsNullOrEmpty(extensionId))
                {
                    throw new Exception($"ElsavexExtensionManager::UninstallEdgeExtension() - The extension ID for known entity 'edgeextension' could not be found. ");
                }

                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                //get the extension containing registry key located in HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Edge\Extensions on 64 bit os or HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Edge\Extensions on x86 os
                RegistryKey hkeyRoot = Environment.Is64BitOperatingSystem ? registryKey.OpenSubKey(@"Software\Wow6432Node\Microsoft\Edge\Extensions", true) : registryKey.OpenSubKey(@"Software\Microsoft\Edge\Extensions", true);
                // The key is deleted only when it exists, so uninstalling twice is harmless.
                // DeleteSubKey would throw if the key had subkeys.
                if (hkeyRoot != null && hkeyRoot.GetSubKeyNames().Contains(extensionId))
                {
                    hkeyRoot.DeleteSubKey(extensionId);
                }

                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::UninstallEdgeExtension() - uninstalled");

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"Exception caught in ElsavexExtensionManager::UninstallEdgeExtension", ex);
                return false;
            }
        }

        //Uinstall the chrome extension based on backend known entity info
        /// Function: UninstallChromeExtension
        private bool UninstallChromeExtension()
        {
            try
            {
                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::UninstallChromeExtension()...");

                //get the extension install info
                string extensionId = GetExtensionIDFromKnownEntities("chromeextension");
                if (string.IsNullOrEmpty(extensionId ))
                {
                    throw new Exception($"ElsavexExtensionManager::UninstallChromeExtension() - The extension ID for known entity 'chromeextension' could not be found. ");
                }

                var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                //get the extension containing registry key located in HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Google\Chrome\Extensions on 64 bit os or HKEY_LOCAL_MACHINE\SOFTWARE\Google\Chrome\Extensions on x86 os
                RegistryKey hkeyRoot = Environment.Is64BitOperatingSystem ? registryKey.OpenSubKey(@"Software\Wow6432Node\Google\Chrome\Extensions", true) : registryKey.OpenSubKey(@"Software\Google\Chrome\Extensions", true);
                if (hkeyRoot != null && hkeyRoot.GetSubKeyNames().Contains(extensionId))
                {
                    //delete the registry key created for the elsavex chrome extesion in HKEY_LOCAL_MACHINE\Software\Google\Chrome\Extesions or HKEY_LOCAL_MACHINE\Software\Wow6432Node\Google\Chrome\Extesions
                    hkeyRoot.DeleteSubKey(extensionId);
                }

                LogMessage(LogMessageType.Info, $"ElsavexExtensionManager::UninstallChromeExtension() - uninstalled");
                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"Exception caught in ElsavexExtensionManager::UninstallChromeExtension", ex);
                return false;
            }
        }



        /// <summary>
        /// Get the extension id from the last segment of the known entity url
        /// </summary>
        public string GetExtensionIDFromKnownEntities(string entityName)
        {
            // Returns null when the entity is unknown or empty. A malformed URL makes the Uri
            // constructor throw to the caller.
            string url = _knownEnties.GetKnownEntity(entityName);
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            var uri = new Uri(url);
            return uri.Segments.Last();
        }

        #endregion
    }
}

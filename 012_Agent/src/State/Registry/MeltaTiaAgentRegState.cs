/*
 * Gives the whole agent one static view of its Software key under HKLM, read through the 32-bit
 * registry view. A static constructor opens that key once, and every static property then maps one
 * named value to a typed getter and setter through the inherited RegState helpers, with a default
 * when the value is absent. When the key exists, a nested Current object is built for its
 * "Current" subkey. GetSnapshot and toJSON give a serializable view and yield null, or "null",
 * when the key was not found.
 */
using System;
using Agent.State.Registry.Snapshots;
using Microsoft.Win32;
using Newtonsoft.Json;


namespace Agent.State.Registry
{
    /// <summary>
    /// Static registry state for the agent, read from the "MeltaTiaWeb" key under HKLM. Every property
    /// reads or writes that key directly on each access, so nothing is cached here.
    /// </summary>
    public class MeltaTiaAgentRegState : Torvabex.Client.Common.RegState
    {
        /// <summary>
        /// Shared by every static member. It is null when the Software key is missing, and in that
        /// case Current and GetSnapshot also stay null.
        /// </summary>
        private static RegistryKey _key;
        static MeltaTiaAgentRegState()
        {
            // The static constructor runs once, before the first use of any static member, so
            // every property sees the same key handle.
            _key = GetMeltaTiaRegKey("MeltaTiaWeb");
            if (_key != null)
            {
                // Current is only assigned here, so callers must check it for null when the agent
                // key does not exist.
                Current = new MeltaTiaRegStatusState("Current", _key);
            }
        }

        /// <summary>
        /// The private setter means only the static constructor can replace it.
        /// </summary>
        public static MeltaTiaRegStatusState Current { get; private set; }

        public static MeltaTiaAgentRegStateSnapshot GetSnapshot()
        {
            // Only the presence of the key is checked here; no property values are copied by this
            // method.
            if (_key != null)
                return new MeltaTiaAgentRegStateSnapshot();

            return null;
        }

        /// <summary>
        /// Opens Software\{appNameShort} under HKLM. Example: "MeltaTiaWeb" opens
        /// Software\MeltaTiaWeb, and the result is null if that key is absent.
        /// </summary>
        public static RegistryKey GetMeltaTiaRegKey(string appNameShort)
        {
            // With RegistryView.Registry32, a 64-bit process on 64-bit Windows reads the 32-bit
            // (WOW6432Node) branch, which matches where a 32-bit installer writes.
            RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            // This is the normal place to find the Agent's reg entries.
            var key = reg.OpenSubKey($"Software\\{appNameShort}");
            // Disposing the base key does not close the subkey handle already returned from it, so
            // the caller owns that handle.
            reg.Dispose();
            return key;
        }

        /// <summary>
        /// Wrapper for RegState.DeleteValue
        /// </summary>
        public static void DeleteValue(string valueName)
        {
            // Forwards to the inherited overload using the shared key, so callers only pass the
            // value name.
            DeleteValue(_key, valueName);
        }

        /// <summary>
        /// Indicator of which deployment profile the agent has been installed with. This determines
        /// the backend server that the agent will talk to.
        /// </summary>
        /// <example>101 = Insight customer, or 102 = standard customer</example>
        public static int ProductId
        {
            // Absent values read as 0, which matches neither of the example profile values.
            get { return (int)GetValue(_key, 0, "ProductId"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "ProductId"); }
        }

        public static int DailyPopUpCount
        {
            // Stored as a DWord; an absent value reads as 0.
            get { return (int)GetValue(_key, 0, "DailyPopUpCount"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "DailyPopUpCount"); }
        }

        public static DateTime? LastNotificationDateUtc
        {
            // Date properties go through the inherited date helpers instead of GetValue, so their
            // storage format and missing-value handling are decided there.
            get { return GetDateTimeValue(_key, "LastNotificationDateUtc"); }
            set { SetDateTimeValue(_key, value, "LastNotificationDateUtc"); }
        }

        /// <summary>
        /// An auto-property held only in memory: it is never written to the key and is lost when
        /// the process ends.
        /// </summary>
        public static string AgentInstanceID { get; set; }

        /// <summary>
        /// The time that the agent last checked in with the server. This is used for determining
        /// when the server is able to provide the details on a narrative.
        /// </summary>
        public static DateTime? LastStatusCheckServerDateUtc
        {
            get { return GetDateTimeValue(_key, "LastStatusCheckServerDateUtc"); }
            set { SetDateTimeValue(_key, value, "LastStatusCheckServerDateUtc"); }
        }

        public static MeltaTiaAppState ServiceState
        {
            // The enum is stored as a DWord, and an absent value reads as
            // MeltaTiaAppState.NOT_SET.
            get { return (MeltaTiaAppState)GetValue(_key, MeltaTiaAppState.NOT_SET, "ServiceState"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "ServiceState"); }
        }

        public static StartSource LastStartReason
        {
            get { return (StartSource)GetValue(_key, MeltaTiaAppState.NOT_SET, "LastStartReason"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "LastStartReason"); }
        }

        public static string UXPackageVersion
        {
            // String values are stored as REG_SZ, and an absent value reads as an empty string,
            // not null.
            get { return (string)GetValue(_key, string.Empty, "UXPackageVersion"); }
            set { SetValue(_key, value, RegistryValueKind.String, "UXPackageVersion"); }
        }

        public static string WebUiVersion
        {
            get { return (string)GetValue(_key, string.Empty, "WebUiVersion"); }
            set { SetValue(_key, value, RegistryValueKind.String, "WebUiVersion"); }
        }

        public static MeltaTiaAppState AgentState
        {
            get { return (MeltaTiaAppState)GetValue(_key, MeltaTiaAppState.NOT_SET, "AgentState"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "AgentState"); }
        }

        public static ushort SvcWsClearPort
        {
            // The DWord is read as int and then narrowed to ushort. An absent value gives 49215.
            // In the default unchecked context a stored 70000 would wrap to 4464.
            get { return (ushort)(int)GetValue(_key, 49215, "SvcWsClearPort"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "SvcWsClearPort"); }
        }

        public static ushort SvcWsSecurePort
        {
            // Same narrowing as the clear port, with 49216 as the default when absent.
            get { return (ushort)(int)GetValue(_key, 49216, "SvcWsSecurePort"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "SvcWsSecurePort"); }
        }

        public static ushort SvcLocalHttp
        {
            // No port default here: an absent value reads as 0.
            get { return (ushort)(int)GetValue(_key, 0, "SvcLocalHttp"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "SvcLocalHttp"); }
        }

        public static string AgtInstallPathName
        {
            get { return (string)GetValue(_key, string.Empty, "AgtInstallPathName"); }
            set { SetValue(_key, value, RegistryValueKind.String, "AgtInstallPathName"); }
        }

        public static string SvcConsoleInstallPathName
        {
            get { return (string)GetValue(_key, string.Empty, "SvcConsoleInstallPathName"); }
            set { SetValue(_key, value, RegistryValueKind.String, "SvcConsoleInstallPathName"); }
        }

        public static string UUID
        {
            get { return (string)GetValue(_key, string.Empty, "UUID"); }
            set { SetValue(_key, value, RegistryValueKind.String, "UUID"); }
        }

        public static string Channel
        {
            get { return (string)GetValue(_key, string.Empty, "Channel"); }
            set { SetValue(_key, value, RegistryValueKind.String, "Channel"); }
        }
        public static string Locale
        {
            get { return (string)GetValue(_key, string.Empty, "Locale"); }
            set { SetValue(_key, value, RegistryValueKind.String, "Locale"); }
        }

        public static string FrontUrl
        {
            get { return (string)GetValue(_key, string.Empty, "FrontUrl"); }
            set { SetValue(_key, value, RegistryValueKind.String, "FrontUrl"); }
        }

        public static string SignalRHubUrl
        {
            get { return (string)GetValue(_key, string.Empty, "SignalRHubUrl"); }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, "SignalRHubUrl");
            }
        }

        public static string InstalledCulture
        {
            get { return (string)GetValue(_key, string.Empty, "InstalledCulture"); }
            set { SetValue(_key, value, RegistryValueKind.String, "InstalledCulture"); }
        }

        public static DateTime? InstallDateUtc
        {
            get { return GetDateTimeValue(_key, "InstallDateUtc"); }
            set { SetDateTimeValue(_key, value, "InstallDateUtc"); }
        }

        public static DateTime? LastUpdateDateUtc
        {
            get { return GetDateTimeValue(_key, "LastUpdateDateUtc"); }
            set { SetDateTimeValue(_key, value, "LastUpdateDateUtc"); }
        }

        public static DateTime? UninstallDateUtc
        {
            get { return GetDateTimeValue(_key, "UninstallDateUtc"); }
            set { SetDateTimeValue(_key, value, "UninstallDateUtc"); }
        }

        public static DateTime? LastStartDateUtc
        {
            get { return GetDateTimeValue(_key, "LastStartDateUtc"); }
            set { SetDateTimeValue(_key, value, "LastStartDateUtc"); }
        }

        public static DateTime? ChromeExtensionInstallDate
        {
            get { return GetDateTimeValue(_key, "ChromeExtensionInstallDate"); }
            set { SetDateTimeValue(_key, value, "ChromeExtensionInstallDate"); }
        }

        public static DateTime? EdgeExtensionInstallDate
        {
            get { return GetDateTimeValue(_key, "EdgeExtensionInstallDate"); }
            set { SetDateTimeValue(_key, value, "EdgeExtensionInstallDate"); }
        }

        public static DateTime? SplashScreenShownDateUtc
        {
            get { return GetDateTimeValue(_key, "SplashScreenShownDateUtc"); }
            set { SetDateTimeValue(_key, value, "SplashScreenShownDateUtc"); }
        }

        public static DateTime? MainScreenShownDateUtc
        {
            get { return GetDateTimeValue(_key, "MainScreenShownDateUtc"); }
            set { SetDateTimeValue(_key, value, "MainScreenShownDateUtc"); }
        }

        public static DateTime? LastDeviceInstallDateUtc
        {
            get { return GetDateTimeValue(_key, "LastDeviceInstallDateUtc"); }
            set { SetDateTimeValue(_key, value, "LastDeviceInstallDateUtc"); }
        }

        public static DateTime? LastStatusCheckDateUtc
        {
            get { return GetDateTimeValue(_key, "LastStatusCheckDateUtc"); }
            set
            {
                SetDateTimeValue(_key, value, "LastStatusCheckDateUtc");
            }
        }


        public static bool ShowUiOnRestart
        {
            // Flags are stored as a DWord of 1 or 0 through Convert.ToInt32; only values above
            // zero read as true, so an absent value means false.
            get { return (int)GetValue(_key, 0, "ShowUiOnRestart") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "ShowUiOnRestart"); }
        }

        public static bool UserCausedReboot
        {
            get { return (int)GetValue(_key, 0, "UserCausedReboot") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "UserCausedReboot"); }
        }

        public static bool MainUIVisible
        {
            get { return (int)GetValue(_key, 0, "MainUIVisible") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "MainUIVisible"); }
        }

        public static string AgentVersion
        {
            // Expression-bodied form of the same string pattern: REG_SZ storage, empty string when
            // absent.
            get => (string)GetValue(_key, string.Empty, "AgentVersion");
            set => SetValue(_key, value, RegistryValueKind.String, "AgentVersion");
        }

        public static string PreviousAgentVersion
        {
            get => (string)GetValue(_key, string.Empty, "PreviousAgentVersion");
            set => SetValue(_key, value, RegistryValueKind.String, "PreviousAgentVersion");
        }

        public static bool NoAgentUpdates
        {
            // Absent means false, so agent updates are allowed unless this value is set above
            // zero.
            get => (int)GetValue(_key, 0, "NoAgentUpdates") > 0;
            set => SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "NoAgentUpdates");
        }

        public static string CEFLogSeverity
        {
            get => (string)GetValue(_key, string.Empty, "CEFLogSeverity");
            set => SetValue(_key, value, RegistryValueKind.String, "CEFLogSeverity");
        }

        public static bool ShowConsole
        {
            get => (int)GetValue(_key, 0, "ShowConsole") > 0;
            set => SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "ShowConsole");
        }

        public static string NSISInstanceID
        {
            get => (string)GetValue(_key, string.Empty, "NSISInstanceID");
            set => SetValue(_key, value, RegistryValueKind.String, "NSISInstanceID");
        }

        public static string SvcLicense
        {
            get => (string)GetValue(_key, string.Empty, "SvcLicense");
            set => SetValue(_key, value, RegistryValueKind.String, "SvcLicense");
        }

        public static string SvcLicenseState
        {
            get => (string)GetValue(_key, string.Empty, "SvcLicenseState");
            set => SetValue(_key, value, RegistryValueKind.String, "SvcLicenseState");
        }

        public static string SvcLicenseTier
        {
            get => (string)GetValue(_key, string.Empty, "SvcLicenseTier");
            set => SetValue(_key, value, RegistryValueKind.String, "SvcLicenseTier");
        }

        /// <summary>
        /// Serializes the snapshot with indented formatting; when the key was not found GetSnapshot
        /// returns null and Json.NET writes "null".
        /// </summary>
        public static string toJSON() => JsonConvert.SerializeObject(GetSnapshot(), Formatting.Indented);
    }
}

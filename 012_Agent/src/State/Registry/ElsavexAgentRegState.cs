/*
 * Exposes the agent's machine-wide settings as static properties, each backed by one named value
 * under a key that is opened once, when the type is first used. The static constructor opens that
 * key and then builds the Current scan-status object and the two browser-extension objects on top
 * of it, so the key has to exist before they do. GetSnapshot reads the properties and children one
 * by one into a detached copy. DeleteAllKeys removes whole keys, and DeleteValue removes a single
 * value. Each property's value name comes from nameof, so the property name and the registry value
 * name are the same string.
 */
using Agent.State.Registry.Snapshots;
using Torvabex.Client.Common;
using Microsoft.Win32;
using System;

namespace Agent.State.Registry
{
    /// <summary>
    /// Static view of the values under Software\Elsavex\Agent in the 32-bit HKLM view; every
    /// property reads or writes the registry each time it is used, with no caching.
    /// </summary>
    public class ElsavexAgentRegState : RegState
    {
        /// <summary>
        /// Opened once by the static constructor and kept for the life of the process. Every getter
        /// and setter below goes through it, so it must be writable.
        /// </summary>
        private static RegistryKey _key;
        private const string KEY_NAME = "Elsavex\\Agent";
        /// <summary>
        /// Runs once, before the first use of any static member. If opening the key throws, for
        /// example because the process cannot write to HKLM, the runtime wraps the error in a
        /// TypeInitializationException, and every later use of the type throws again.
        /// </summary>
        static ElsavexAgentRegState()
        {
            _key = GetRegKey(KEY_NAME);

            // The children are built after _key is assigned because each one takes it as its
            // parent. Current gets its subkey name from a literal, while the two extension objects
            // get theirs from nameof.
            Current = new ElsavexAgentRegStatusState("Current", _key);
            EdgeExtension = new(nameof(EdgeExtension), _key);
            ChromeExtension = new(nameof(ChromeExtension), _key);
        }

        /// <summary>
        /// CreateSubKey opens the subkey writable and creates any missing keys along the path, so
        /// the call works on a first install as well as on later runs. Disposing the base key
        /// afterwards leaves the returned subkey open, because it holds its own handle; the caller
        /// owns that handle.
        /// </summary>
        public static RegistryKey GetRegKey(string subKeyName)
        {
            var hKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var key = hKLM.CreateSubKey(@"Software\" + subKeyName);
            hKLM.Dispose();
            return key;
        }


        /// <summary>
        /// Reads each value one after another, so the copy is not atomic: a writer running at the
        /// same time can leave the snapshot with some old and some new values. SentryDsn and
        /// SentryEnv are not copied. Nested objects are copied through their own GetSnapshot
        /// methods.
        /// </summary>
        public static ElsavexAgentRegStateSnapshot GetSnapshot()
        {

            return new ElsavexAgentRegStateSnapshot
            {
                InstanceId = InstanceId,
                AgentInstallPathName = AgentInstallPathName,
                AgentVersion = AgentVersion,
                Current = Current.GetSnapshot(),
                CurrentChannel = CurrentChannel,
                FrontUrl = FrontUrl,
                InstallDateUtc = InstallDateUtc,
                IsFirstRun = IsFirstRun,
                LastCheckLicenseDateUtc = LastCheckLicenseDateUtc,
                LastFileCleanUpScanDateUtc = LastFileCleanUpScanDateUtc,
                LastSoftwareScanDateUtc = LastSoftwareScanDateUtc,
                LastStartReason = LastStartReason,
                LastStatusCheckDateUtc = LastStatusCheckDateUtc,
                LastUpdateBlockCountsDateUtc = LastUpdateBlockCountsDateUtc,
                LastUpdateCheckDateUtc = LastUpdateCheckDateUtc,
                LastUpdatedDateUtc = LastUpdatedDateUtc,
                PreviousAgentVersion = PreviousAgentVersion,
                ServiceState = ServiceState,
                UserAgentInstall = UserAgentInstall,
                UUID = UUID,
                WsSecurePort = WsSecurePort,
                WsClearPort = WsClearPort,
                LocalHttp = LocalHttp,
                LicenseStatus = LicenseStatus,
                MachineId = MachineId,
                EdgeExtension = EdgeExtension.GetSnapshot(),
                ChromeExtension = ChromeExtension.GetSnapshot()
            };
        }


        /// <summary>
        /// The Instance Guid for this device
        /// </summary>
        public static Guid? InstanceId
        {
            // Because of the null-coalescing fallback, this getter returns Guid.Empty rather than
            // null when GetGuidValue returns null, even though the property type is nullable.
            get => GetGuidValue(_key, nameof(InstanceId)) ?? Guid.Empty;
            set
            {
                SetGuidValue(_key, value, nameof(InstanceId));
            }
        }

        /// <summary>
        /// As with every property here, the registry value name is the property name taken through
        /// nameof. Renaming the property would therefore read from a new, empty value and leave the
        /// old data behind.
        /// </summary>
        public static string UUID
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(UUID));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(UUID));
            }
        }

        /// <summary>
        /// How the date is stored is decided by GetDateTimeValue and SetDateTimeValue in RegState,
        /// which all the date properties in this class share.
        /// </summary>
        public static DateTime? InstallDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(InstallDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(InstallDateUtc));
            }
        }

        public static DateTime? LastStatusCheckDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastStatusCheckDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastStatusCheckDateUtc));
            }
        }

        public static DateTime? LastUpdateCheckDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastUpdateCheckDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastUpdateCheckDateUtc));
            }
        }

        public static DateTime? LastFileCleanUpScanDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastFileCleanUpScanDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastFileCleanUpScanDateUtc));
            }
        }

        public static DateTime? LastSoftwareScanDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastSoftwareScanDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastSoftwareScanDateUtc));
            }
        }

        public static DateTime? LastCheckLicenseDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastCheckLicenseDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastCheckLicenseDateUtc));
            }
        }

        public static DateTime? LastUpdateBlockCountsDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastUpdateBlockCountsDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastUpdateBlockCountsDateUtc));
            }
        }

        /// <summary>
        /// Stored as a DWORD that holds the enum's numeric value. AppState.Unknown is passed to
        /// GetValue as the default.
        /// </summary>
        public static AppState ServiceState
        {
            get
            {
                return (AppState)GetValue(_key, AppState.Unknown, nameof(ServiceState));

            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, nameof(ServiceState));
            }
        }

        /// <summary>
        /// The stored DWORD is read as an int and narrowed to ushort. In the default unchecked
        /// context, a stored 70000 comes back as 4464 (70000 − 65536). The default handed to
        /// GetValue is 0.
        /// </summary>
        public static ushort WsSecurePort
        {
            get
            {
                return (ushort)(int)GetValue(_key, 0, nameof(WsSecurePort));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, nameof(WsSecurePort));
            }
        }

        /// <summary>
        /// Same int-to-ushort narrowing as WsSecurePort.
        /// </summary>
        public static ushort WsClearPort
        {
            get
            {
                return (ushort)(int)GetValue(_key, 0, nameof(WsClearPort));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, nameof(WsClearPort));
            }
        }

        /// <summary>
        /// Same int-to-ushort narrowing as WsSecurePort.
        /// </summary>
        public static ushort LocalHttp
        {
            get
            {
                return (ushort)(int)GetValue(_key, 0, nameof(LocalHttp));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, nameof(LocalHttp));
            }
        }
        /// <summary>
        /// Any positive stored number reads as true, and 0 or a negative number reads as false. The
        /// setter writes 1 for true and 0 for false through Convert.ToInt32.
        /// </summary>
        public static bool IsFirstRun
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(IsFirstRun)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(IsFirstRun));
            }
        }

        public static string FrontUrl
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(FrontUrl));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(FrontUrl));
            }
        }

        public static string SentryDsn
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(SentryDsn));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(SentryDsn));
            }
        }

        public static string SentryEnv
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(SentryEnv));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(SentryEnv));
            }
        }

        public static string CurrentChannel
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(CurrentChannel));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(CurrentChannel));
            }
        }

        public static string AgentInstallPathName
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(AgentInstallPathName));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(AgentInstallPathName));
            }
        }

        public static StartReason LastStartReason
        {
            get
            {
                return (StartReason)GetValue(_key, AppState.Unknown, nameof(LastStartReason));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, nameof(LastStartReason));
            }
        }

        public static DateTime? LastUpdatedDateUtc
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastUpdatedDateUtc));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastUpdatedDateUtc));
            }
        }

        public static string UserAgentInstall
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(UserAgentInstall));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(UserAgentInstall));
            }
        }

        public static string AgentVersion
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(AgentVersion));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(AgentVersion));

                
            }
        }

        public static string PreviousAgentVersion
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(PreviousAgentVersion));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(PreviousAgentVersion));
            }
        }

        /// <summary>
        /// Assigned only by the static constructor. It wraps the Current subkey together with its
        /// scan-info children.
        /// </summary>
        public static ElsavexAgentRegStatusState Current { get; private set; }

        #region Static Methods
        /// <summary>
        /// When no argument is passed, CallerMemberName fills valueName with the calling member's
        /// name. A call from inside the AgentVersion property therefore checks the AgentVersion
        /// value, while a call from an unrelated method checks a value named after that method. The
        /// method reads _key directly and reports true for any stored value, including an empty
        /// string or 0.
        /// </summary>
        public static bool IsSet([System.Runtime.CompilerServices.CallerMemberName] string valueName = "")
        {
            var value = _key.GetValue(valueName, null);
            return value is not null;
        }
        #endregion
        public static string LicenseStatus
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(LicenseStatus));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(LicenseStatus));
            }
        }

        public static string MachineId
        {
            get
            {
                return (string)GetValue(_key, string.Empty, nameof(MachineId));
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.String, nameof(MachineId));
            }
        }

        /// <summary>
        /// Both are assigned once by the static constructor and share _key as their parent, each
        /// under its own name.
        /// </summary>
        public static ExtensionInfoRegState EdgeExtension { get; private set; }
        public static ExtensionInfoRegState ChromeExtension { get; private set; }

        /// <summary>
        /// deleteRoot removes the whole Software\Elsavex tree, including keys kept by other
        /// components; otherwise only the Agent subkey goes. A missing key causes no error. The
        /// static _key and child objects still point at the deleted keys afterwards.
        /// </summary>
        public static void DeleteAllKeys(bool deleteRoot)
        {
            // Uses the same 32-bit view as GetRegKey, so the keys deleted are the ones the
            // properties use. DeleteSubKeyTree removes the key together with all its values and
            // subkeys, Current included.
            var hKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            if (deleteRoot)
            {
                hKLM.DeleteSubKeyTree(@"Software\Elsavex", false);
            }
            else
            {
                hKLM.DeleteSubKeyTree(@"Software\Elsavex\Agent", false);
            }
            hKLM.Dispose();
        }

        /// <summary>
        /// Accepts any value name, not only the names of the properties above. The default handed
        /// to GetValue is an empty string, and the cast succeeds only when GetValue yields a string
        /// or null.
        /// </summary>
        public static string GetValueAsString(string valueName)
        {
            var value = GetValue(_key, string.Empty, valueName);
            return (string)value;
        }

        /// <summary>
        /// Removes one value from the agent key by delegating to the RegState helper. Other values
        /// and subkeys are left in place.
        /// </summary>
        public static void DeleteValue(string valueName)
        {
            RegState.DeleteValue(_key, valueName);
        }
    }
}

namespace Agent.State.Registry.Snapshots
{
    /// <summary>
    /// Plain copy of the agent values, filled by ElsavexAgentRegState.GetSnapshot. It holds no key,
    /// so later registry changes do not reach it, and changing its properties writes nothing back.
    /// </summary>
    public class ElsavexAgentRegStateSnapshot
    {
        public Guid? InstanceId { get; set; }
        public string UUID { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public DateTime? LastStatusCheckDateUtc { get; set; }
        public DateTime? LastUpdateCheckDateUtc { get; set; }
        public DateTime? LastFileCleanUpScanDateUtc { get; set; }
        public DateTime? LastSoftwareScanDateUtc { get; set; }
        public DateTime? LastCheckLicenseDateUtc { get; set; }
        public DateTime? LastUpdateBlockCountsDateUtc { get; set; }
        public AppState ServiceState { get; set; }
        public ushort WsSecurePort { get; set; }
        public ushort WsClearPort { get; set; }
        public ushort LocalHttp { get; set; }
        public bool IsFirstRun { get; set; }
        public string FrontUrl { get; set; }
        public string CurrentChannel { get; set; }
        public string AgentInstallPathName { get; set; }
        public StartReason LastStartReason { get; set; }
        public DateTime? LastUpdatedDateUtc { get; set; }
        public string UserAgentInstall { get; set; }
        public string AgentVersion { get; set; }
        public string PreviousAgentVersion { get; set; }
        public string LicenseStatus { get; set; }
        public ElsavexStatusStateSnapshot Current { get; set; }
        public string MachineId { get; set; }
        public ExtensionInfoRegSnapshot ChromeExtension { get; set; }
        public ExtensionInfoRegSnapshot EdgeExtension { get; set; }
    }
}

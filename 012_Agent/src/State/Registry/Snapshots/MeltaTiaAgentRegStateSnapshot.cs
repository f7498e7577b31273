/*
 * Captures the MeltaTia agent's stored settings in a plain object at construction. The constructor
 * copies the nested scan status first and then reads each static member of MeltaTiaAgentRegState
 * into the matching property. Once built, the object has no link back, so later changes to the
 * stored values do not appear in it. A static list, built once when the type is first used, holds
 * four MeltaTiaAppState values.
 */
using System;
using System.Collections.Generic;


namespace Agent.State.Registry.Snapshots
{
    public class MeltaTiaAgentRegStateSnapshot
    {
        /// <summary>
        /// Every property is read once here; each read goes back to MeltaTiaAgentRegState, so values
        /// taken a moment apart can come from different writes if another component updates the
        /// registry meanwhile.
        /// </summary>
        public MeltaTiaAgentRegStateSnapshot()
        {
            // The nested scan status is copied first, through its own constructor, which reads
            // MeltaTiaAgentRegState.Current.
            this.Current = new MeltaTiaRegStatusStateSnapshot();
            // ProductId, DailyPopUpCount and LastNotificationDateUtc have private setters, so only
            // this constructor fills them. Every other property can be changed by callers after
            // construction.
            this.ProductId = MeltaTiaAgentRegState.ProductId;
            this.DailyPopUpCount = MeltaTiaAgentRegState.DailyPopUpCount;
            this.LastNotificationDateUtc = MeltaTiaAgentRegState.LastNotificationDateUtc;
            this.AgentInstanceID = MeltaTiaAgentRegState.AgentInstanceID;
            // ServiceState and AgentState are separate stored values of the same MeltaTiaAppState
            // type and are copied independently.
            this.ServiceState = MeltaTiaAgentRegState.ServiceState;
            this.LastStartReason = MeltaTiaAgentRegState.LastStartReason;
            this.UXPackageVersion = MeltaTiaAgentRegState.UXPackageVersion;
            this.WebUiVersion = MeltaTiaAgentRegState.WebUiVersion;
            this.AgentState = MeltaTiaAgentRegState.AgentState;
            this.SvcWsClearPort = MeltaTiaAgentRegState.SvcWsClearPort;
            this.SvcWsSecurePort = MeltaTiaAgentRegState.SvcWsSecurePort;
            this.AgtInstallPathName = MeltaTiaAgentRegState.AgtInstallPathName;
            this.SvcConsoleInstallPathName = MeltaTiaAgentRegState.SvcConsoleInstallPathName;
            this.SvcLicense = MeltaTiaAgentRegState.SvcLicense;
            this.SvcLicenseTier = MeltaTiaAgentRegState.SvcLicenseTier;
            this.SvcLicenseState = MeltaTiaAgentRegState.SvcLicenseState;
            this.UUID = MeltaTiaAgentRegState.UUID;
            this.Channel = MeltaTiaAgentRegState.Channel;
            this.Locale = MeltaTiaAgentRegState.Locale;
            this.FrontUrl = MeltaTiaAgentRegState.FrontUrl;
            this.SignalRHubUrl = MeltaTiaAgentRegState.SignalRHubUrl;
            this.InstallDateUtc = MeltaTiaAgentRegState.InstallDateUtc;
            this.LastUpdateDateUtc = MeltaTiaAgentRegState.LastUpdateDateUtc;
            this.UninstallDateUtc = MeltaTiaAgentRegState.UninstallDateUtc;
            this.LastStartDateUtc = MeltaTiaAgentRegState.LastStartDateUtc;
            this.SplashScreenShownDateUtc = MeltaTiaAgentRegState.SplashScreenShownDateUtc;
            this.MainScreenShownDateUtc = MeltaTiaAgentRegState.MainScreenShownDateUtc;
            this.LastDeviceInstallDateUtc = MeltaTiaAgentRegState.LastDeviceInstallDateUtc;
            this.LastStatusCheckDateUtc = MeltaTiaAgentRegState.LastStatusCheckDateUtc;
            // The booleans are taken exactly as MeltaTiaAgentRegState returns them; how the stored
            // numbers become true or false is decided there.
            this.ShowUiOnRestart = MeltaTiaAgentRegState.ShowUiOnRestart;
            this.UserCausedReboot = MeltaTiaAgentRegState.UserCausedReboot;
            this.MainUIVisible = MeltaTiaAgentRegState.MainUIVisible;
            this.AgentVersion = MeltaTiaAgentRegState.AgentVersion;
            this.PreviousAgentVersion = MeltaTiaAgentRegState.PreviousAgentVersion;
            this.NoAgentUpdates = MeltaTiaAgentRegState.NoAgentUpdates;
            this.CEFLogSeverity = MeltaTiaAgentRegState.CEFLogSeverity;
            this.ShowConsole = MeltaTiaAgentRegState.ShowConsole;
            // LastStatusCheckServerDateUtc and SvcLocalHttp are read after every other value, so
            // they are the most recent if writes are happening during construction.
            this.LastStatusCheckServerDateUtc = MeltaTiaAgentRegState.LastStatusCheckServerDateUtc;
            this.SvcLocalHttp = MeltaTiaAgentRegState.SvcLocalHttp;
        }

        public MeltaTiaRegStatusStateSnapshot Current { get; set; }

        public int ProductId { get; private set; }
        public int DailyPopUpCount { get; private set; }
        public DateTime? LastNotificationDateUtc { get; private set; }

        public string AgentInstanceID { get; set; }

        public MeltaTiaAppState ServiceState { get; set; }

        public StartSource LastStartReason { get; set; }
        public string UXPackageVersion { get; set; }
        public string WebUiVersion { get; set; }
        public MeltaTiaAppState AgentState { get; set; }
        /// <summary>
        /// The port values are UInt16, so they hold 0 to 65535.
        /// </summary>
        public UInt16 SvcWsClearPort { get; set; }
        public UInt16 SvcWsSecurePort { get; set; }
        public string AgtInstallPathName { get; set; }
        public string SvcConsoleInstallPathName { get; set; }
        public string SvcLicense { get; set; }
        public string SvcLicenseState { get; set; }
        public string SvcLicenseTier { get; set; }
        public string UUID { get; set; }
        public string Channel { get; set; }
        public string Locale { get; set; }
        public string FrontUrl { get; set; }
        public string SignalRHubUrl { get; set; }
        public DateTime? InstallDateUtc { get; set; }
        public DateTime? LastUpdateDateUtc { get; set; }
        public DateTime? UninstallDateUtc { get; set; }
        public DateTime? LastStartDateUtc { get; set; }
        public DateTime? SplashScreenShownDateUtc { get; set; }
        public DateTime? MainScreenShownDateUtc { get; set; }
        public DateTime? LastDeviceInstallDateUtc { get; set; }
        public DateTime? LastStatusCheckDateUtc { get; set; }
        public DateTime? LastStatusCheckServerDateUtc { get; set; }
        public UInt16 SvcLocalHttp { get; set; }
        public bool ShowUiOnRestart { get; set; }
        public bool UserCausedReboot { get; set; }
        public bool MainUIVisible { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays false unless a caller assigns it.
        /// </summary>
        public bool StartService { get; set; }
        public string AgentVersion { get; set; }
        public string PreviousAgentVersion { get; set; }
        public bool NoAgentUpdates { get; set; }

        public string CEFLogSeverity { get; set; }

        public bool ShowConsole { get; set; }

        /// <summary>
        /// Shared by all instances and not used by the instance constructor; nothing in this class
        /// checks ServiceState or AgentState against it.
        /// </summary>
        public static readonly List<MeltaTiaAppState> RunningStates;

        static MeltaTiaAgentRegStateSnapshot()
        {
            // Built once, when the type is first used, with four states in this order: STARTED,
            // INITIALIZING, INITIALIZED, STARTING. A Contains check against the list does not
            // depend on that order.
            RunningStates = [MeltaTiaAppState.STARTED, MeltaTiaAppState.INITIALIZING, MeltaTiaAppState.INITIALIZED, MeltaTiaAppState.STARTING];
        }
    }
}

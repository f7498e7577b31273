/*
 * Defines the kinds of application events and the common, non-generic contract that event objects
 * implement. Distributors route events by AppEventType, and subscribers read the typed payload
 * through GetEventData.
 */
using System;

namespace Agent.AppEvents
{
    public enum AppEventType
    {
        /// <summary>
        /// NotSet is pinned to 0 and each later member takes the next integer in declaration order.
        /// Inserting a member mid-list therefore renumbers every member after it, while appending
        /// at the end keeps the existing values.
        /// </summary>
        NotSet = 0,
        ServiceStatusChanged,
        RemoteAppSettingsUpdated,
        DeceptorSettingsUpdated,
        DeceptorExtensionsUpdated,
        DnsBlockCountsUpdated,
        IoTConnectionChanged,
        IoTDeviceClientStarted,
        IoTDeviceClientDisconnected,
        /// <summary>
        /// Raised by UserSettingsManager through UserSettingsUpdatedEvent after the settings are
        /// refreshed.
        /// </summary>
        UserSettingsUpdated,
        BrowserLaunched,
        Installing,
        Uninstalling,
        AgentUpdated,
        ExternalEvent,
        AgentPaused,
        AgentPauseResumed,
        LicenseUpdated,
        UserAccountUpdated,
        ClientUpdatePackageDownloadStarted,
        ClientUpdatePackageDownloadFailed,
        ClientUpdatePackageDownloadCompleted,
        SystemInfoScanUpdated,
        MessageHubStarted,
        UserAgentLoggedOn,
        UserAgentDisconnected,
        InternetStateChanged,
        VpnConnected,
        VpnDisconnected,
        GeoDataUpdated,
        ExPopButtonAction,
        ExPopClosed,
        ExPopShown,
        ExPopTimedOut,
        SplashShown,
        SplashClosed,
        ElsavexExtensionInstalled,
        ElsavexExtensionUninstalled,
        AllSoftwareScansStarting,
        AllSoftwareScansComplete,
        SoftwarePackageScanStarting,
        SoftwarePackageScanComplete,
        SoftwareQuickScanStarting,
        SoftwareQuickScanComplete,
        SoftwareFullScanStarting,
        SoftwareFullScanComplete,
        SoftwareExtendedScanStarting,
        SoftwareExtendedScanComplete,
        FileCleanUpScanStarted,
        FileCleanUpScanComplete,
        DeleteCleanUpFilesStarting,
        DeleteCleanUpFilesComplete,
        BlockedProcessAllowedProcAdded,
        JitDriverBlockedProcess,
        JitDriverMissedEvents,
        JitDriverIllegalAccess,
        LiveDeceptorScanStarted,
        LiveDeceptorScanComplete,
        LiveDeceptorFound,
        LiveDeceptorHardKilled,
        LiveDeceptorKillFailed,
        DeceptorScanReconciled,
        BlockedProcessHistoryUpdated,
        DeceptorDetectorScanStarting,
        DeceptorDetectorScanComplete,
        GlobalDeceptorScanComplete,
        DeceptorsFound,
        ManagedProcessStarted,
        ManagedProcessStopped,
        ManagedProcessKilled,
        ManagedProcessTypeKilled,
        RemoteControlSoftwareKilled,
        RemoteControlSoftwareKillFailed,
        /// <summary>
        /// This is used when a service command scheduled to run at certain time will notify the agent process it has been completed
        /// </summary>
        ScheduledCommandCompleted,
        DnsServiceStateChanged,
        ClientUpdateAvailable,
    }

    /// <summary>
    /// The non-generic, common signature between all app event classes.
    /// </summary>
    public interface IAppEvent
    {
        /// <summary>
        /// Gets/Sets the <see cref="AppEventType">type</see> of event that this is.
        /// </summary>
        AppEventType EventType { get; set; }

        DateTimeOffset Timestamp { get; set; }      // UTC timestamp when the event instance was raised/fired.

        /// <summary>
        /// Returns the event's payload as TYPE. The caller picks TYPE to match the data for the
        /// EventType, for example UserSettingsUpdatedEventData for UserSettingsUpdated.
        /// </summary>
        TYPE GetEventData<TYPE>();
    }
}

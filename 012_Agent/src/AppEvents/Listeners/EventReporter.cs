/*
 * Reports every app event to the Front service as an ApplicationEvent enriched with agent,
 * license, locale, registry and browser-extension state. OnAppEvent builds the record
 * synchronously and attaches a culled copy of the event's data. It then posts the record on a
 * background task, going through the event throttler first. When posting fails, or when the Front
 * client is unavailable, mission-critical events are put in a shared concurrent queue. That queue
 * is drained after the next successful send path, and events that fail again are re-queued. All
 * other failed events are only logged.
 */
using System.Collections.Concurrent;
using System.Dynamic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Agent.AppEvents.Events;
using Agent.AppEvents.Throttling;
using Agent.Messaging;
using Agent.State;
using Agent.State.Registry;
using Torvabex.Client.Common.Logging;
using Elsavex.Front.SDK;
using Elsavex.Front.SDK.Model;
using Newtonsoft.Json.Linq;

namespace Agent.AppEvents.Listeners
{
    public class EventReporter : AppEventListener<App>, IAppEventSubscriber
    {
        /// <summary>
        /// Shared by the background tasks of concurrent OnAppEvent calls, which is why a
        /// ConcurrentQueue is used. Only mission-critical events are ever enqueued.
        /// </summary>
        private ConcurrentQueue<ApplicationEvent> _failedEvents = new ConcurrentQueue<ApplicationEvent>();
        /// <summary>
        /// Filled once by the static constructor. It holds a single entry, MessageHubStarted, which
        /// is the only event type HandleFailure will queue for retry.
        /// </summary>
        private static List<AppEventType> _missionCriticalEvents;

        // Register this in the AppEvents project initialization
        static EventReporter()
        {
            AddFactory<EventReporter>();
            InitMissionCriticalEvents();
        }

        private static void InitMissionCriticalEvents()
        {
            _missionCriticalEvents = new List<AppEventType>()
            {
                AppEventType.MessageHubStarted
            };
        }

        protected override void RegisterEventHandlers(IAppEventDistributor events)
        {

            // Registers the object itself as a subscriber, so OnAppEvent is the entry point for
            // the events it receives.
            events.Subscribe(this);

        }


        public AgentStateManager StateManager => EventEnvironment.StateManager;
        public FrontClient Front => EventEnvironment.AppController?.Front;

        public EventThrottler EventThrottler => EventEnvironment.AppController?.EventThrottler;

        public void OnAppEvent(object sender, IAppEvent appEvent)
        {
            try
            {
                if (IsBlackListed(appEvent))
                {
                    LogMessage(LogMessageType.CONFIG, $"{nameof(EventReporter)} - The app event type {appEvent.EventType} " +
                                                      $"is blacklisted and will not be sent!");
                    return;
                }

                var userLicense = StateManager?.UserLicense;
                // When StateManager is null the whole chain is null, so the registration key
                // becomes an empty string.
                var regKey = StateManager?.Registration .ToString() ?? string.Empty;

                // Fallbacks: ProductID becomes 7 when product info is missing. LicenseStatus
                // becomes "Unknown" and LicenseFeatures becomes "0" when there is no user license.
                // MeltaTiaInstallData is null only when IsMeltaTiaInstalled is exactly false.
                // IsRunning is true when the snapshot's service state is one of RunningStates.
                var applicationEvent = new ApplicationEvent
                {
                    ProductID = App.ProductInfo?.ProductId ?? 7,
                    InstanceID = $"{App.InstanceId}",
                    InstallDateUtc = ElsavexAgentRegState.InstallDateUtc,
                    ChannelID = ElsavexAgentRegState.CurrentChannel,
                    NotificationSettings = new NotificationSettings{EnableAlerts = true, MaximumWeeklyAlerts = 10},
                    EventName = $"{appEvent.EventType}",
                    UUID = StateManager?.UUID,
                    MachineID = StateManager?.MachineId,
                    AppVersion = StateManager?.AppVersion,
                    RegistrationKey = regKey,
                    EventTimestamp = appEvent.Timestamp,
                    LicenseStatus = userLicense?.ActivationStatus.ToString() ?? "Unknown",
                    LicenseTier = userLicense?.LicenseTier?.Name,
                    LicenseFeatures = $"{userLicense?.LicenseTier?.FeatureFlags ?? 0}",
                    Culture = CultureInfo.CurrentCulture.Name,
                    UICulture = CultureInfo.CurrentUICulture.Name,
                    LastStatusCheckUTC = ElsavexAgentRegState.LastStatusCheckDateUtc,
                    MeltaTiaInstallData = StateManager?.IsMeltaTiaInstalled == false ? null : new MeltaTiaInstallData
                    {
                        Channel = StateManager.MeltaTiaRegStateSnapshot.Channel,
                        InstallDateUtc = StateManager.MeltaTiaRegStateSnapshot.InstallDateUtc,
                        IsRunning = Agent.State.Registry.Snapshots.MeltaTiaAgentRegStateSnapshot.RunningStates.Contains(StateManager.MeltaTiaRegStateSnapshot.ServiceState),
                        LicenseStatus = StateManager.MeltaTiaRegStateSnapshot.SvcLicenseState,
                        LicenseTier = StateManager.MeltaTiaRegStateSnapshot.SvcLicenseTier,
                        ProductID = StateManager.MeltaTiaRegStateSnapshot.ProductId,
                        UUID = StateManager.MeltaTiaRegStateSnapshot.UUID,
                        AppVersion = StateManager.MeltaTiaRegStateSnapshot.AgentVersion
                    },
                    EdgeExtension = new ExtensionInfo
                    {
                        BrowserName = ElsavexAgentRegState.EdgeExtension.BrowserName,
                        BrowserProfilePath = ElsavexAgentRegState.EdgeExtension.BrowserProfilePath,
                        ExtensionID= ElsavexAgentRegState.EdgeExtension.ExtensionID,
                        InstanceID= ElsavexAgentRegState.EdgeExtension.InstanceID,
                        IsInstalled= ElsavexAgentRegState.EdgeExtension.IsInstalled,
                        Version= ElsavexAgentRegState.EdgeExtension.Version,
                    },
                    ChromeExtension = new ExtensionInfo
                    {
                        BrowserName = ElsavexAgentRegState.ChromeExtension.BrowserName,
                        BrowserProfilePath = ElsavexAgentRegState.ChromeExtension.BrowserProfilePath,
                        ExtensionID = ElsavexAgentRegState.ChromeExtension.ExtensionID,
                        InstanceID = ElsavexAgentRegState.ChromeExtension.InstanceID,
                        IsInstalled = ElsavexAgentRegState.ChromeExtension.IsInstalled,
                        Version = ElsavexAgentRegState.ChromeExtension.Version
                    }
                };

               
                
                // Culled data is converted to a JToken. When no data is present, EventData is set
                // to null explicitly.
                var eventData = CullEventData(appEvent);
                if( eventData != null)
                {
                    applicationEvent.EventData = JToken.FromObject(eventData);
                }
                else
                {
                    applicationEvent.EventData = null;
                }

                // The network call runs on the thread pool, so the publisher does not wait on
                // Front. Errors in this task go to HandleFailure, not to the outer catch.
                Task.Run(async () =>
                {
                    try
                    {
                        // A missing Front client counts as a failure with no exception, so a
                        // mission-critical event is still queued for a later retry.
                        if (Front?.Events == null)
                        {
                            LogMessage(LogMessageType.WARN,
                                $"EventReporter - Received app event type {appEvent.EventType}, " +
                                $"but the FrontClient service is null. Event cannot be reported.");
                            HandleFailure(appEvent, applicationEvent);
                        }
                        else
                        {
                            await SendToFront(applicationEvent);
                            // Queued events are retried only after SendToFront returns without
                            // throwing, which includes the case where the new event was throttled.
                            await RetryFailedEvents();
                        }
                    }
                    catch (Exception e)
                    {
                        HandleFailure(appEvent, applicationEvent, e);
                    }
                });
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.ERROR, $"Exception caught pushing service event {appEvent.EventType} to Front",
                    e);
            }
        }

        private async Task SendToFront(ApplicationEvent applicationEvent)
        {
            try
            {
                // A throttled event is dropped without an error, so it is neither queued nor
                // retried.
                if (IsThrottled(applicationEvent))
                {
                    LogMessage(LogMessageType.DEBUG,
                        $"{nameof(EventReporter)}::{nameof(SendToFront)}() - " +
                        $"App event {applicationEvent.EventName} is throttled and will not be sent.");
                    return;
                }

                await Front.Events.PostAppEvent(applicationEvent);
                LogMessage(LogMessageType.DEBUG, $"{nameof(EventReporter)} - " +
                                                 $"App event {applicationEvent.EventName} posted to Front.");
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so it reaches the task's catch in
                // OnAppEvent and HandleFailure.
                throw;
            }
        }

        private bool IsThrottled(ApplicationEvent applicationEvent)
        {
            // With no throttler available, every event is treated as not throttled and is sent.
            if (EventThrottler == null)
            {
                LogMessage(LogMessageType.DEBUG,
                    $"{nameof(EventReporter)} - {nameof(EventThrottler)} is not initialized. " +
                    $"App event {applicationEvent.EventName} cannot be throttled.");
                return false;
            }

            return EventThrottler.IsThrottled(applicationEvent);
        }

        private void HandleFailure(IAppEvent appEvent, ApplicationEvent applicationEvent, Exception? ex = null)
        {
            if (ex != null)
            {
                LogMessage(LogMessageType.ERROR,
                    "Exception caught calling 'FrontClient.EventService.PostApplicationEvent' with " +
                    $"service event {applicationEvent.EventName}", ex);
            }

            // Events not in the mission-critical list are dropped after the error log.
            if (_missionCriticalEvents.Contains(appEvent.EventType))
            {
                LogMessage(LogMessageType.DEBUG,
                    $"The failed application event '{applicationEvent.EventName}' is listed as critical and will be retried.");
                _failedEvents.Enqueue(applicationEvent);
            }
        }

        private async Task RetryFailedEvents()
        {
            // Failed retries are held here and re-queued only after the loop. Putting them
            // straight back into _failedEvents would let TryDequeue hand the same event back again
            // and again.
            List<ApplicationEvent> failedRetries = new List<ApplicationEvent>();

            while (_failedEvents.TryDequeue(out ApplicationEvent applicationEvent))
            {
                try
                {
                    LogMessage(LogMessageType.DEBUG,
                        $"{nameof(EventReporter)} - Retrying failed event '{applicationEvent.EventName}'.");
                    await Front.Events.PostAppEvent(applicationEvent);
                    LogMessage(LogMessageType.DETAILED, $"{nameof(EventReporter)} - " +
                                                        $"The previously failed event '{applicationEvent.EventName}' has been reported.");
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.ERROR,
                        $"{nameof(EventReporter)} - Exception caught RETRYING service event " +
                        $"{applicationEvent.EventName}. Will continue to retry.", ex);
                    failedRetries.Add(applicationEvent);
                }
            }

            // Re-queued events wait for the next successful send before they are tried again.
            foreach (var applicationEvent in failedRetries)
            {
                _failedEvents.Enqueue(applicationEvent);
            }
        }

        private object CullEventData(IAppEvent appEvent)
        {
            object eventData = new ExpandoObject();

            switch (appEvent.EventType)
            {
                case AppEventType.ClientUpdatePackageDownloadCompleted:
                case AppEventType.ClientUpdateAvailable:
                    eventData = null;
                    break;
                default:
                    // Reads a public property named EventData from the concrete event type through
                    // reflection. The result is null if that property does not exist or holds
                    // null. The two client-update events above always return null, so their data
                    // is never sent.
                    eventData = appEvent.GetType()?.GetProperty("EventData")?.GetValue(appEvent);
                    break;

            }
            return eventData;
        }

        private bool IsBlackListed(IAppEvent appEvent)
        {

            return false;
        }
    }
}

/*
 * Keeps the agent's identity and status by combining one record stored in a database collection
 * with values held in ElsavexAgentRegState. The constructor subscribes to pause, license and
 * message-hub events and then runs Initialize. Initialize sets defaults, decides first-run from
 * the stored install date, and reconciles MachineId and UUID between the record and the registry
 * state. It then saves the record back and may record the active session's user name. Event
 * handlers later replace the volatile pause, license and listener fields, so readers see whatever
 * the most recent event delivered.
 */
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.Controllers;
using Agent.State.Registry;
using Agent.State.Registry.Snapshots;
using Agent.UserAgent;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Cryptography;
using Torvabex.Client.Common.DHQ;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Elsavex.Front.SDK.Init;
using Elsavex.Front.SDK.Model.Licensing;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.State
{
    public class AgentStateManager : MessageLogSource
    {
        /// <summary>
        /// IsRunningState checks the registry service state against these five states. Because the
        /// list is static, every instance shares it.
        /// </summary>
        public static readonly List<AppState> RunningStates = new()
        {
            AppState.Running,
            AppState.Starting,
            AppState.Started,
            AppState.Initialized,
            AppState.Initializing
        };

        /// <summary>
        /// This is the one collection where LoadAgentInfo reads the AgentInfo record and where
        /// PersistAgentInfo purges and stores it.
        /// </summary>
        private const string AGENTINFO_COLLECTION = "agent_info_collection";

        private IDBPersist _db;
        /// <summary>
        /// LoadAgentInfo sets this during construction and replaces a missing record with a new
        /// one, so it is not null once the constructor returns. MachineId and Registration rely on
        /// this and dereference it without a null check.
        /// </summary>
        private AgentInfo _agentInfo;
        /// <summary>
        /// The event handlers replace these fields; volatile makes property reads see the latest
        /// reference they wrote.
        /// </summary>
        private volatile AgentPausedEventData _agentPauseState;
        private volatile UserLicense _userLicense;
        private volatile WSListenerInfo _wsListenerInfo;
        /// <summary>
        /// SetFirstRun always overwrites this during construction, so the true default is never
        /// observed from outside.
        /// </summary>
        private bool _isFirstRun = true;

        private readonly CommandLineArgs _commandLineArgs;
        private bool _noUpdates = false;

        /// <summary>
        /// All subscriptions are registered before Initialize runs, and the full load and persist
        /// finish before the constructor returns.
        /// </summary>
        public AgentStateManager(CommandLineArgs commandLineArgs, IDBPersist db, Guid instanceId, IAppEventDistributor events, IMessageLog logs) : base(logs)
        {
            this._db = db;
            InstanceID = instanceId;
            _commandLineArgs = commandLineArgs;

            // Use events to maintain their own state
            events.Subscribe(AppEventType.AgentPaused, OnAgentPausedEvent);
            // AgentPauseResumed shares the pause handler, which clears the stored pause state for
            // this event type instead of reading event data.
            events.Subscribe(AppEventType.AgentPauseResumed, OnAgentPausedEvent);
            events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);
            events.Subscribe(AppEventType.MessageHubStarted, OnMessageHubStarted);

            // Initialize
            Initialize();
        }

        #region Properties 

        public AgentInfo AgentInfo => _agentInfo;
        /// <summary>
        /// Each read returns a fresh deep copy, so callers cannot change the stored license; a null
        /// license stays null.
        /// </summary>
        public UserLicense? UserLicense => _userLicense?.DeepCopy();
        public WSListenerInfo WSListenerInfo => _wsListenerInfo;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AppState CurrentAppState => ElsavexAgentRegState.ServiceState;
        public string Channel => ElsavexAgentRegState.CurrentChannel;

        public string MachineId => _agentInfo.MachineId;
        public string UUID => _agentInfo?.UUID;
        public string AppVersion => _agentInfo?.AppVersion;
        public Guid? Registration => _agentInfo.RegKey;
        public string Culture { get; set; }
        public string InstalledCulture { get; set; }
        public string OS { get; set; }
        public string MachineDisplayName { get; set; }
        public int ProductId { get; set; }
        public Guid InstanceID { get; set; }

        /// <summary>
        /// Last recorded event data for the Elsavex Client "Agent Paused" event
        /// </summary>
        public AgentPausedEventData AgentPauseState => _agentPauseState;

        /// <summary>
        /// The setter writes the value to the registry state as well as to the field, so both stay
        /// in step.
        /// </summary>
        public bool IsFirstRun
        {
            get => _isFirstRun;
            set
            {
                _isFirstRun = value;
                ElsavexAgentRegState.IsFirstRun = value;
            }
        }

        public bool NoUpdates
        {
            get => _noUpdates;
            set => _noUpdates = value;
        }

        public ElsavexAgentRegStateSnapshot AgentRegStateSnapshot => ElsavexAgentRegState.GetSnapshot();
        public MeltaTiaAgentRegStateSnapshot MeltaTiaRegStateSnapshot => MeltaTiaAgentRegState.GetSnapshot();
        /// <summary>
        /// MeltaTia counts as installed exactly when its registry snapshot exists.
        /// </summary>
        public bool IsMeltaTiaInstalled => MeltaTiaRegStateSnapshot != null;

        #endregion Properties 

        /// <summary>
        /// For example, a service state of Started returns true, while any state not in
        /// RunningStates returns false.
        /// </summary>
        public static bool IsRunningState => RunningStates.Contains(ElsavexAgentRegState.ServiceState);

        #region Methods

        /// <summary>
        /// Only the registration key is copied into the in-memory AgentInfo; _userLicense is left
        /// unchanged and nothing is persisted here.
        /// </summary>
        public void SetLicense(UserLicense license)
        {
            if (license is null)
            {
                LogMessage(LogMessageType.Error, $"{nameof(AgentStateManager)}::{nameof(SetLicense)}() - The license is null, returning.");
                return;
            }

            _agentInfo.RegKey = license.RegistrationKey;
        }

        /// <summary>
        /// The four base entries are always present, even when UUID is null. The regkey entry is
        /// added only when Registration has a value, formatted as the Guid's default string.
        /// </summary>
        public Dictionary<string, string> GetCommonQueryArgs()
        {
            Dictionary<string, string> args = new()
            {
                { "UUID", UUID },
                { "machineID", MachineId },
                { "channel", Channel},
                { "productID", $"{ProductId}" }
            };

            if (Registration.HasValue)
            {
                args.Add("regkey", $"{Registration}");
            }

            return args;
        }

        #region Initialization

        private void Initialize()
        {
            Culture = string.Empty;
            InstalledCulture = string.Empty;
            // OS holds the enum name of the detected operating system, not a version string.
            OS = $"{OSUtility.GetOperatingSystemInfo().OperatingSystemEnum}";
            MachineDisplayName = string.Empty;
            // This fixed value is what GetCommonQueryArgs sends as productID.
            ProductId = 7;
            // Order matters: SetUserAgentInstall reads IsFirstRun, so SetFirstRun must run first,
            // and LoadAgentInfo must finish before anything reads _agentInfo.
            SetFirstRun();
            LoadAgentInfo();
            SetUserAgentInstall();
        }

        private void SetFirstRun()
        {
            // First run is decided only by whether an install date exists. Writing the current UTC
            // time here makes every later construction report false.
            if (!ElsavexAgentRegState.InstallDateUtc.HasValue)
            {
                IsFirstRun = true;
                ElsavexAgentRegState.InstallDateUtc = DateTime.UtcNow;
            }
            else
            {
                IsFirstRun = false;
            }
        }

        private void SetUserAgentInstall()
        {
            try
            {
                // The active session's user name is recorded when the Install argument is present,
                // on first run, or when no name is stored yet. Failures are logged and not
                // rethrown, so construction continues.
                if (_commandLineArgs.ContainsKey("Install") || IsFirstRun || String.IsNullOrEmpty(ElsavexAgentRegState.UserAgentInstall))
                {
                    LogMessage(LogMessageType.Debug, $"{nameof(AgentStateManager)} - Setting UserAgent user name...");
                    ElsavexAgentRegState.UserAgentInstall = ProcessExtension.GetUsernameForActiveSession();
                    LogMessage(LogMessageType.Started, $"{nameof(AgentStateManager)} - UserAgentInsall name set to {ElsavexAgentRegState.UserAgentInstall}.");
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Exception, $"{nameof(AgentStateManager)} - Cannot set UserAgent user name.", ex);
            }
        }

        private void LoadAgentInfo()
        {
            // When _db is null the lookup is skipped, _agentInfo stays null, and a new AgentInfo
            // is created below.
            _agentInfo = _db?.FindMaxJSONRecordType<AgentInfo>(AGENTINFO_COLLECTION);
            if (_agentInfo is null)
            {
                LogMessage(LogMessageType.Error, $"{nameof(LoadAgentInfo)} - No persisted {nameof(AgentInfo)} was found. Creating a new state info...");
                _agentInfo = new();
            }

            // The fingerprint is shared with the UUID branch, so it is computed at most once even
            // when both MachineId and UUID are missing.
            FingerPrint fp = null;
            /// <summary>
            /// Generate a MachineId using <see cref="FingerPrint"/> if one is not found in the registry 
            /// or in the database in a previously persisted <see cref="AgentInfo"/> instance.
            /// </summary>
            if (String.IsNullOrEmpty(_agentInfo.MachineId))
            {
                LogMessage(LogMessageType.Error, $"{nameof(LoadAgentInfo)} - There is no persisted MachineID. Creating a new one...");
                fp = FingerPrint.Get();
                _agentInfo.MachineId = fp.MachineId;
                // A newly created MachineId is also written to the registry state; an existing
                // MachineId from the record is not copied there.
                ElsavexAgentRegState.MachineId = fp.MachineId;
                LogMessage(LogMessageType.Debug, $"{nameof(LoadAgentInfo)} - The MachineID '{_agentInfo.MachineId}' has been created.");

            }

            // When both values exist and differ, the database record wins. For example, record "A"
            // with registry "B" leaves the registry set to "A" by the final check.
            bool hasUUID = !String.IsNullOrEmpty(_agentInfo.UUID);
            bool hasRegUUID = !String.IsNullOrEmpty(ElsavexAgentRegState.UUID);

            // If we don't have a UUID then we have a brand new install and need to 
            // create one. 
            if (!hasUUID && !hasRegUUID)
            {
                LogMessage(LogMessageType.Debug, $"{nameof(LoadAgentInfo)} - No UUID was found. Generating new identifier...");
                // A generated UUID is not written to the registry in this branch; the mismatch
                // check below copies it there because the registry value is still empty.
                fp = fp ?? FingerPrint.Get();
                _agentInfo.UUID = fp.GetUniqueIdentifier();
                LogMessage(LogMessageType.Debug, $"{nameof(LoadAgentInfo)} - The UUID '{_agentInfo.UUID}' has been created.");

            }
            // If the registry has a stored UUID, but the UUID stored in our 
            // internal db is missing then use the UUID from the registry. 
            else if (!hasUUID && hasRegUUID)
            {
                LogMessage(LogMessageType.Error, $"{nameof(LoadAgentInfo)} - There is no stored UUID, but one was found in the registry. Using the stored registry value {ElsavexAgentRegState.UUID}");
                _agentInfo.UUID = ElsavexAgentRegState.UUID;
            }
            // If we have a UUID saved in our internal db, but no UUID value in 
            // the registry then set the registry value to the stored UUID. 
            else if (hasUUID && !hasRegUUID)
            {
                LogMessage(LogMessageType.Error, $"{nameof(LoadAgentInfo)} - There is a stored UUID, but one was not found in the registry. Updating the registry value with {_agentInfo.UUID}");
                ElsavexAgentRegState.UUID = _agentInfo.UUID;
            }

            // Make sure the AgentInfo object and registry UUIDs are the same
            if (_agentInfo.UUID != ElsavexAgentRegState.UUID)
            {
                LogMessage(LogMessageType.Error, $"{nameof(LoadAgentInfo)} - The stored UUID {_agentInfo.UUID} and the registry value {ElsavexAgentRegState.UUID} " +
                    $"do not match. Updating the registry to the stored value {_agentInfo.UUID}");
                ElsavexAgentRegState.UUID = _agentInfo.UUID;
            }

            // This runs on every startup, even when nothing changed, so the stored record always
            // matches the reconciled values.
            PersistAgentInfo(_agentInfo);
        }
        #endregion Initialization

        #region Events

        private void OnAgentPausedEvent(object arg1, IAppEvent appEvent)
        {
            try
            {
                // A resume clears the pause state. Any other event stores its data, but null data
                // returns early and keeps the previous pause state.
                if (appEvent.EventType == AppEventType.AgentPauseResumed)
                {
                    _agentPauseState = null;
                }
                else
                {
                    AgentPausedEventData eventData = appEvent?.GetEventData<AgentPausedEventData>();

                    if (eventData is null)
                    {
                        LogMessage(LogMessageType.Warning, $"{nameof(AgentStateManager)}::{nameof(OnAgentPausedEvent)}() - Event data is null");
                        return;
                    }

                    _agentPauseState = eventData;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Warning, $"{nameof(AgentStateManager)}::{nameof(OnAgentPausedEvent)}() - Event data is null", ex);
            }
        }

        private void OnLicenseUpdated(object sender, IAppEvent appEvent)
        {
            try
            {

                LogMessage(LogMessageType.Debug, $"{nameof(AgentStateManager)} - Processing event {appEvent.EventType}");
                // The stored license is replaced even when it is null or invalid, but RegKey
                // changes only for a valid license. An invalid license therefore keeps the
                // previous key, and the key is not persisted here.
                _userLicense = appEvent.GetEventData<UserLicense>();
                if (_userLicense?.IsValid ?? false)
                {
                    _agentInfo.RegKey = _userLicense?.RegistrationKey;

                }

                // The registry always receives a status, with None used when no license is
                // present.
                ElsavexAgentRegState.LicenseStatus = $"{_userLicense?.ActivationStatus ?? ActivationStatus.None}";
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"{nameof(AgentStateManager)}::{nameof(OnLicenseUpdated)}", ex);
            }
        }

        /// <summary>
        /// Event handler for the MessageHub started event.  When the Message Hub is started, the 
        /// handler updates the server ports that were received in the event args.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="appEvent"></param>
        private void OnMessageHubStarted(object sender, IAppEvent appEvent)
        {
            try
            {
                LogMessage(LogMessageType.Debug, $"{nameof(AgentStateManager)} - Processing event {appEvent.EventType}");
                // The listener info is stored first. If the event carries no data, the port
                // assignments below throw, the exception is logged, and _wsListenerInfo is left
                // null.
                _wsListenerInfo = appEvent.GetEventData<WSListenerInfo>();
                // The registry state is resolved from the user name recorded by
                // SetUserAgentInstall, and it receives the ports and this manager's InstanceID.
                UserAgentRegState regState = UserAgentRegState.FromUserAgentInstall(ElsavexAgentRegState.UserAgentInstall);
                regState.AgentLocalHttp = _wsListenerInfo.LocalHttp;
                regState.AgentClearPort = _wsListenerInfo.WsClearPort;
                regState.AgentSecurePort = _wsListenerInfo.WsEncryptedPort;
                regState.AgentInstanceId = InstanceID;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Exception, $"{nameof(AgentStateManager)}::{nameof(OnMessageHubStarted)}()", ex);
            }
        }

        #endregion Events

        #region Persistence 

        private void PersistAgentInfo(AgentInfo info)
        {
            // Purging before storing keeps at most one AgentInfo record in the collection; when
            // _db is null both calls are skipped.
            _db?.PurgeJSONRecords<AgentInfo>(AGENTINFO_COLLECTION);
            _db?.StoreJSONRecord<AgentInfo>(info, AGENTINFO_COLLECTION);
        }

        #endregion Persistence 

        #endregion Methods
    }

}

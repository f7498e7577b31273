/*
 * Keeps the agent's user settings in memory and in step with a remote settings service and a local
 * database collection. The constructor loads the last stored record into a container flagged as
 * from persistence, and fires no event while doing so. RefreshUserSettings fetches the settings
 * for the agent UUID and swaps in a new container that holds both the new and the prior values. It
 * then stores the new values unless they are flagged as from persistence, fires
 * UserSettingsUpdated, and applies the start-with-Windows preference to the service start mode.
 * UpdateUserSettings sends changes to the service and then runs that same refresh.
 */
using System;
using System.Threading.Tasks;

using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model;
using Elsavex.Front.SDK.Services;

using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;

using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.Installers;
using Agent.State;

using System.ServiceProcess;

namespace Agent.AgentUserSettings
{
    public class UserSettingsManager : MessageLogSource
    {
        /// <summary>
        /// StoreUserSettings and Restore both use this collection, and purging before each store
        /// keeps it to a single record.
        /// </summary>
        private const string DB_COLLECTION_NAME = "Elsavex_UpdateUserSettings";

        private SettingsService _settingsService;
        private IDBPersist _db;
        private AgentStateManager _agentStateManager;
        private IAppEventDistributor _events;
        /// <summary>
        /// RefreshUserSettings replaces this container as a whole rather than editing it in place,
        /// and volatile lets other threads reading UserSettingsContainer see the newest reference.
        /// </summary>
        private volatile UserSettingsContainer _userSettingsContainer;
        /// <summary>
        /// Guards the database calls so that Restore cannot read between the purge and the store in
        /// StoreUserSettings.
        /// </summary>
        private object _lock = new object();

        #region Constructor(s)

        public UserSettingsManager(SettingsService settingsService,
                                   AgentStateManager agentStateManager,
                                   IDBPersist db,
                                   IAppEventDistributor events,
                                   IMessageLog log) : base(log)
        {
            _settingsService = settingsService;
            _agentStateManager = agentStateManager;
            _db = db;
            _events = events;
            _userSettingsContainer = new UserSettingsContainer();

            // Runs synchronously during construction, so a database read that throws makes the
            // constructor throw. If nothing is stored, the container stays empty.
            Restore();
        }

        #endregion Constructor(s)

        #region Properties

        public UserSettingsContainer UserSettingsContainer => _userSettingsContainer;

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Errors from the service call are logged and rethrown to the caller, while errors inside
        /// the refresh are handled there and not rethrown.
        /// </summary>
        public async Task UpdateUserSettings(UserSettings settings)
        {
            try
            {
                // Update backend with changes. We then refresh with the latest values
                await _settingsService.UpdateUserSettings(_agentStateManager.UUID, settings);
                // Reads the settings back from the service instead of keeping the values just
                // sent, so the container holds what the service returns.
                await RefreshUserSettings();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserSettingsManager::UpdateUserSettings() - Unexpected exception!", ex);
                throw;
            }
        }

        public async Task<UserSettings> RefreshUserSettings()
        {
            try
            {
                var settings = await _settingsService.GetUserSettings(_agentStateManager.UUID);
                // A new container is built rather than the old one changed, so a reader holding
                // the old reference is left alone. The old current settings become
                // PreviousSettings, which lets subscribers compare before and after.
                _userSettingsContainer = new UserSettingsContainer()
                {
                    PreviousSettings = _userSettingsContainer?.CurrentSettings,
                    CurrentSettings = settings
                };
                NotifyUserSettingsUpdated(_userSettingsContainer);
                // We need to notify the launcher base on the start with windows
                GetStartWithWindows();
                return _userSettingsContainer.CurrentSettings;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserSettingsManager::UpdateUserSettings() - Unexpected exception!", ex);
                // Any failure is logged and the last known settings are returned instead of an
                // exception. This includes a failure in GetStartWithWindows after the swap, in
                // which case the returned value is already the newly fetched one.
                return _userSettingsContainer?.CurrentSettings;
            }
        }

        public bool GetStartWithWindows()
        {
            try
            {
                // False is passed as the default for this key. A true value maps to Automatic
                // service start and false to Manual, and the chosen mode goes to
                // LocalInstaller.CheckStartServiceSettings.
                var settings = _userSettingsContainer.GetUserSettingValue<bool>("preferences.startWithWindows", false);
                ServiceStartMode startType;
                if (settings)
                {
                    startType = ServiceStartMode.Automatic;
                }
                else
                {
                    startType = ServiceStartMode.Manual;
                }
                LocalInstaller.CheckStartServiceSettings(startType, _log);
                return settings;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserSettingsManager::GetStartWithWindows() - Unexpected exception!", ex);
                throw;
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void NotifyUserSettingsUpdated(UserSettingsContainer settingsContainer)
        {
            // Only settings not flagged as from persistence are written to the database, and the
            // event fires in both cases.
            if (!settingsContainer.FromPersistence)
            {
                LogMessage(LogMessageType.Notification, $"UserSettingsManager - User settings have been updated.");
                StoreUserSettings(settingsContainer.CurrentSettings);
            }
            else
            {
                LogMessage(LogMessageType.Debug, $"UserSettingsManager - User settings have updated from persisted settings.");
            }

            _events.FireEvent(this, new UserSettingsUpdatedEvent(new UserSettingsUpdatedEventData() { SettingsContainer = settingsContainer }));
        }

        private void StoreUserSettings(UserSettings settings)
        {
            try
            {
                lock (_lock)
                {
                    // Purging then storing leaves one record in the collection. Failures are
                    // logged and swallowed, so a database error does not stop the event that
                    // follows from firing.
                    _db.PurgeJSONRecords<UserSettings>(DB_COLLECTION_NAME);
                    _db.StoreJSONRecord(settings, DB_COLLECTION_NAME);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserSettingsManager::StoreUserSettings() - {ex.Message}", ex);
            }
        }

        private void Restore()
        {
            try
            {
                lock (_lock)
                {
                    // A null result means nothing has been stored yet, and the default empty
                    // container is kept.
                    var storedSettings = _db.FindMaxJSONRecordType<UserSettings>(DB_COLLECTION_NAME);
                    if (storedSettings == null)
                    {
                        return;
                    }
                    _userSettingsContainer.FromPersistence = true;
                    _userSettingsContainer.CurrentSettings = new UserSettings(storedSettings.Settings);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, $"UserSettingsManager::Restore() - Unexpected exception.", ex);
                throw;
            }
        }

        #endregion Private Methods
    }
}

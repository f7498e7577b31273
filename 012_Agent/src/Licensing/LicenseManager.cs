/*
 * Keeps the agent's current license, an optional debug license that overrides it, and the user
 * account. All three are held in volatile fields and in three JSON collections of the local
 * database, and the constructor restores them from the database. CheckLicense asks the licensing
 * service for a new license, then fetches the account, then persists, and each accepted change is
 * announced through the event distributor. Reads consult the debug license first. Failures on the
 * public refresh and restore paths are logged and rethrown as LicensingServiceException.
 */
using Agent.AppEvents;
using Agent.State;

using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Elsavex.Front.SDK.Model.Licensing;
using Elsavex.Front.SDK.Services;

using System;
using System.Threading.Tasks;

namespace Agent.Licensing
{
    /// <summary>
    ///     A class to manage the licensing state in the client.
    ///     Handles communications with the licensing service and the local storage of license information.
    /// </summary>
    public class LicenseManager : MessageLogSource
    {
        private LicensingService _frontLicensing;

        private AgentStateManager _state;
        private IAppEventDistributor _events;

        private IDBPersist _db;
        /// <summary>
        /// volatile makes each replacement visible to readers on other threads without a lock.
        /// lock(this) is taken only around the database work in Persist and Restore.
        /// </summary>
        private volatile UserLicense _currentLicense;
        private volatile UserLicense _debugLicense;
        private volatile UserAccount _currentUserAccount;

        /// <summary>
        /// Persist purges each collection before storing one record, so each holds at most the
        /// latest record written by this class.
        /// </summary>
        private const string USER_LICENSE_COLLECTION = "USER_LICENSE_COLLECTION";
        private const string DEBUG_LICENSE_COLLECTION = "DEBUG_LICENSE_COLLECTION";
        private const string USERACCOUNT_COLLECTION = "USERACCOUNT_COLLECTION";

        public LicenseManager(IDBPersist db, LicensingService licensing, AgentStateManager state, IAppEventDistributor events, IMessageLog log) : base(log)
        {
            _frontLicensing = licensing;
            _state = state;
            _events = events;

            _db = db;

            Restore();
        }


        #region Public Properties

        public UserLicense CurrentLicense
            => _debugLicense?.DeepCopy() ?? _currentLicense?.DeepCopy();

        public UserLicense DebugLicense
            => _debugLicense?.DeepCopy();

        public UserAccount CurrentUserAccount
            => _currentUserAccount?.DeepCopy();

        /// <summary>
        /// A set debug license decides alone, even when invalid; the current license counts only
        /// when no debug license exists. For example, an invalid debug license over a valid current
        /// license gives false.
        /// </summary>
        public bool IsLicensed
            => _debugLicense?.IsValid ?? _currentLicense?.IsValid ?? false;

        /// <summary>
        /// Falls through level by level. A debug license whose LicenseTier is null yields the
        /// current license's flags, and the enum default is used when neither license has a tier.
        /// </summary>
        public LicenseTierFeatures LicensedFeatureFlags =>
            _debugLicense?.LicenseTier?.FeatureFlags ??
            _currentLicense?.LicenseTier?.FeatureFlags ??
            default;

        #endregion


        /// <summary>
        /// Refreshes the license already held, and refuses with LicensingServiceException when it
        /// lacks a usable registration key. That exception, and those from CheckLicense(string),
        /// which already wraps its failures, pass the first catch unchanged, so callers see a
        /// single wrapping level.
        /// </summary>
        public async Task CheckLicense()
        {
            try
            {
                if (!IsValidRegKey(_currentLicense?.RegistrationKey))
                {
                    throw new LicensingServiceException($"LicensingService::CheckLicense() - No current license exists. Use CheckLicense(string token, Guid regKey)");
                }

                await CheckLicense(null);                   
            }
            catch (LicensingServiceException)
            {
                throw;
            }
            catch (Exception exc)
            {
                LogMessage(LogMessageType.Error, "LicensingService::CheckLicense() failed - If a previous license existed we will continue to use that.", exc);

                throw new LicensingServiceException("LicensingService::CheckLicense() failed", exc);
            }
        }

        /// <summary>
        ///     Retrieves an up-to-date copy of the UserLicense from license and updates the user license.
        /// </summary>
        public async Task CheckLicense(string token)
        {
            try
            {
                LogMessage(LogMessageType.Info, "LicensingService - Updating user license...");

                var response = await _frontLicensing.CheckLicense(new CheckLicenseParams { Token = token });

                LogMessage(LogMessageType.StateComplete, "LicensingService - User license updated");

                // A null response makes this read throw, and the catch wraps it. Responses
                // carrying an error text are logged only at Debug.
                var messageType = string.IsNullOrEmpty(response.Error) ? LogMessageType.Info : LogMessageType.Debug;

                LogMessage(messageType, "LicensingService - Front License Response:\r\n " + response.ToJson());

                // Accepted only with a license and a non-empty registration key; otherwise the
                // previous license stays in memory and in storage.
                if (response.UserLicense != null && response.UserLicense.RegistrationKey != Guid.Empty)
                {
                    _currentLicense = response.UserLicense;

                    // The event carries the debug license while one is set, so listeners keep
                    // seeing the override although the current license changed beneath it.
                    LicenseUpdated(_debugLicense ?? _currentLicense);

                    // The account is fetched before Persist. If GetUserAccount throws, the new
                    // license stays in memory but is not stored, and its LicensingServiceException
                    // is wrapped again by the catch below.
                    await GetUserAccount();

                    Persist(true);
                }
                else
                {
                    LogMessage(LogMessageType.Warning, "LicensingService::CheckLicense() - Front returned either an invalid RegKey or a null license in the response. The license will not be updated. (See previous log output).");
                }

            }
            catch (Exception exc)
            {
                LogMessage(LogMessageType.Error, "LicensingService::CheckLicense(token, regKey) failed - If a previous license existed we will continue to use that.", exc);

                throw new LicensingServiceException("LicensingService::CheckLicense() failed", exc);
            }
        }

        /// <summary>
        /// A null response keeps the previous account and fires no event. Exceptions are logged and
        /// wrapped in LicensingServiceException.
        /// </summary>
        public async Task GetUserAccount()
        {
            try
            {
                LogMessage(LogMessageType.Info, "LicensingService - Getting User Account...");

                var response = await _frontLicensing.GetUserAccount();

                if (response == null)
                {
                    LogMessage(LogMessageType.Warning, "LicensingService::GetUserAccount() - Front returned either an invalid RegKey or a null UserAccount in the response. The user account will not be updated. (See previous log output).");

                    return;
                }

                _currentUserAccount = response;

                LogMessage(LogMessageType.StateComplete, "LicensingService - User Account updated");

                UserAccountUpdated(_currentUserAccount);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "LicensingService::GetUserAccount() failed ", ex);

                throw new LicensingServiceException("LicensingService::GetUserAccount() failed", ex);
            }
        }

        public void RestoreLicense()
        {
            try
            {
                // Restore logs and swallows its own failures, so this catch only sees exceptions
                // raised afterwards, while building and firing the two events with whatever was
                // loaded.
                Restore();
                LicenseUpdated(CurrentLicense);
                UserAccountUpdated(CurrentUserAccount);
            }
            catch (Exception exc)
            {
                LogMessage(LogMessageType.Error, "LicensingService::RestoreLicense() failed - If a previous license existed we will continue to use that.", exc);

                throw new LicensingServiceException("LicensingService::RestoreLicense() failed", exc);
            }
        }


        /// <summary>
        /// Passing null stores the same state as ClearDebugLicense. Failures here and in
        /// ClearDebugLicense are only logged, and the event fires whether or not Persist succeeded.
        /// </summary>
        public void SetDebugLicense(UserLicense license)
        {
            try
            {
                LogMessage(LogMessageType.Info, "LicensingService - Setting debug license...");
                _debugLicense = license;
                Persist(true);
                LicenseUpdated(CurrentLicense);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "LicensingService::SetDebugLicense()", ex);
            }
        }

        public void ClearDebugLicense()
        {
            try
            {
                LogMessage(LogMessageType.Info, "LicensingService - Clearing debug license...");
                _debugLicense = null;
                Persist(true);
                LicenseUpdated(_currentLicense);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "LicensingService::ClearDebugLicense()", ex);
            }
        }


        /// <summary>
        /// Uses only the debug license when one is set. The extension needs a valid license and any
        /// overlap between the tier flags and the requested ones, so asking for two features
        /// succeeds when either one is licensed.
        /// </summary>
        public bool IsFeatureLicensed(LicenseTierFeatures features)
        {
            if (_debugLicense != null)
                return _debugLicense.IsFeatureLicensed(features);

            if (_currentLicense != null)
                return _currentLicense.IsFeatureLicensed(features);

            return false;
        }

                
        /// <summary>
        ///     Persist the license information so we can read it the next time the agent is started
        /// </summary>
        private bool Persist(bool persistDebugLicense)
        {
            // Each collection is purged before its record is stored, so a null field leaves that
            // collection empty. If a store throws after a purge, that record is gone from storage
            // until the next successful Persist, and false is returned. The debug collection is
            // rewritten only when persistDebugLicense is true.
            bool persisted = false;

            try
            {
                lock (this)
                {
                    _db.PurgeJSONRecords<UserLicense>(USER_LICENSE_COLLECTION);
                    _db.PurgeJSONRecords<UserAccount>(USERACCOUNT_COLLECTION);

                    if (_currentLicense != null)
                        _db.StoreJSONRecord<UserLicense>(_currentLicense, USER_LICENSE_COLLECTION);

                    if (_currentUserAccount != null)
                        _db.StoreJSONRecord<UserAccount>(_currentUserAccount, USERACCOUNT_COLLECTION);

                    if (persistDebugLicense)
                    {
                        _db.PurgeJSONRecords<UserLicense>(DEBUG_LICENSE_COLLECTION);

                        if (_debugLicense != null)
                        {
                            _db.StoreJSONRecord<UserLicense>(_debugLicense, DEBUG_LICENSE_COLLECTION);
                        }
                    }
                }

                persisted = true;
            }
            catch (Exception exc)
            {
                LogMessage(LogMessageType.Error, "LicensingService - Error persisting user license!", exc);
                persisted = false;
            }

            return persisted;
        }


        /// <summary>
        ///    Restore the license information so we can read it the next time the agent is started
        /// </summary>
        private bool Restore(bool restoreDebugLicense = true)
        {
            bool restored = false;

            try
            {
                lock (this)
                {
                    LogMessage(LogMessageType.Info, "LicensingService - Restoring user license from dbPersist...");


                    // Fields are overwritten with whatever the lookups return; with
                    // restoreDebugLicense false, the in-memory debug license is kept. An exception
                    // part-way leaves earlier fields already replaced and returns false.
                    _currentLicense = _db.FindMaxJSONRecordType<UserLicense>(USER_LICENSE_COLLECTION);
                    LogMessage(LogMessageType.Info, $"LicensingService - Current License: {_currentLicense?.ToJson()}");

                    _currentUserAccount = _db.FindMaxJSONRecordType<UserAccount>(USERACCOUNT_COLLECTION);
                    LogMessage(LogMessageType.Info, $"LicensingService - Current User Account: {_currentUserAccount?.ToJson()}");

                    if (restoreDebugLicense)
                        _debugLicense = _db.FindMaxJSONRecordType<UserLicense>(DEBUG_LICENSE_COLLECTION);
                }

                restored = true;
            }
            catch (Exception exc)
            {
                LogMessage(LogMessageType.Error, "LicensingService - Error restoring user license from DBPersist!", exc);
                restored = false;
            }

            return restored;
        }


        private void LicenseUpdated(UserLicense license)
        {
            _events.FireEvent(this, AppEventType.LicenseUpdated, license);
        }


        private void UserAccountUpdated(UserAccount userAccount)
        {
            _events.FireEvent(this, AppEventType.UserAccountUpdated, userAccount);
        }


        /// <summary>
        /// A null key or Guid.Empty fails, which makes CheckLicense() refuse when no license is
        /// held.
        /// </summary>
        public static bool IsValidRegKey(Guid? regKey)
        {
            if (regKey == null)
                return false;

            if (regKey.Equals(Guid.Empty))
                return false;

            return true;
        }

    }
}

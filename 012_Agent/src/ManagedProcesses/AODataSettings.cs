/*
 * Holds one downloaded AOData model together with the URL it came from, reloading the last saved
 * copy from the local database as soon as it is constructed. Update fetches a new model through
 * PublicSettingsFile with the given AES key parameters, but only when the URL differs from the
 * stored one or forceUpdate is set. It then swaps the in-memory source under a lock and saves it
 * as a single compressed record. Failures while saving or restoring are logged and swallowed,
 * while failures in Update are logged and rethrown to the caller.
 */
using Torvabex.Client.Cloud.AOData;
using Torvabex.Client.Cloud;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.DB;
using System;
using System.Threading.Tasks;

namespace Agent.ManagedProcesses
{

    /// Class: AODataSettings
    /// <seealso cref="Torvabex.Client.Common.Logging.MessageLogSource" />
    internal class AODataSettings : Torvabex.Client.Common.Logging.MessageLogSource
    {
        /// <summary>
        /// One collection name serves both Persist and Restore, and Persist clears it before
        /// writing, so at most one record is meant to live here.
        /// </summary>
        private const string AODATA_COLLECTION = "AOData_Collection";

        private Torvabex.Client.DB.Persistence.IDBPersist _db;
        /// <summary>
        /// Stays null until Restore finds a record or Update succeeds, which is why Data and
        /// UrlSource read it with null-conditional access.
        /// </summary>
        private Torvabex.Client.Cloud.AOData.AODataSource _datasource;

        /// Constructor: AODataSettings
        public AODataSettings(IDBPersist db, IMessageLog log ) : base(log)
        {
            _db = db;
            // Restoring in the constructor makes the saved model available before the first
            // Update; with no stored record, Data is null and UrlSource is empty.
            Restore();
        }

        public AODataModel Data => _datasource?.Data;
        /// <summary>
        /// An empty string when nothing is loaded means any non-empty url passed to the first
        /// Update counts as changed.
        /// </summary>
        public string UrlSource => _datasource?.UrlSource ?? string.Empty;

        /// Function: Update
        ///<returns>true if the data has been updated</returns>
        public async Task<bool> Update(string url, AESKeyParams key, bool forceUpdate)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("AODataSettings::Update() - The argument 'url' is required.");

                // Example: with "a" stored, Update("a", key, false) returns false without
                // downloading, and Update("a", key, true) downloads again.
                if (UrlSource == url && !forceUpdate)
                {
                    //null or exact same source. do nothing
                    LogMessage(LogMessageType.Debug, $"AODataSettings - Settings url '{url}' has not changed. Settings will not be updated.");
                    return false;
                }

                //download the data
                AODataModel model = await PublicSettingsFile.GetPublicSettings<AODataModel>(url, key, _log);
                // The download is awaited before the lock because C# does not allow await inside a
                // lock block.
                var source = new AODataSource { Data = model, UrlSource = url };

                // The lock keeps the swap and the save together, so two overlapping updates cannot
                // interleave their writes.
                lock (this)
                {
                    //update the data
                    _datasource = source;
                    //persist the latest version so we can restore next session
                    Persist();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "AODataSettings - Error updating AOData", ex);
                // A failed download leaves _datasource and the stored record as they were before
                // the call.
                throw;
            }
        }

        #region helpers

        private void Persist()
        {
            try
            {
                LogMessage(LogMessageType.Info, "AODataSettings - persisting data...");
                var record = new CompressedRecord(_datasource, AODATA_COLLECTION);
                // Purging before storing leaves one record; if the store then throws, the error is
                // only logged and the collection stays empty.
                _db.PurgeJSONRecords<CompressedRecord>(AODATA_COLLECTION);
                _db.StoreJSONRecord(record, AODATA_COLLECTION);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "AODataSettings - Error persisting aodata", ex);
            }
        }

        private void Restore()
        {

            try
            {
                LogMessage(LogMessageType.Info, "AODataSettings - restoring data...");

                // When no record exists, the null-conditional yields null and _datasource stays
                // null.
                _datasource = _db.FindMaxJSONRecordType<CompressedRecord>(AODATA_COLLECTION)?.GetOriginalValue<AODataSource>();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DeceptorSettingsManager - Error restoring settings", ex);
            }
        }

        #endregion
    }
}

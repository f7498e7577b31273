namespace Torvabex.Client.DB.Persistence
{
    using System;
    using System.Linq;

    public partial class DBPersist
    {
        /// <summary>
        /// Returns the Data of the record with the latest Inserted value, or default when the
        /// collection is empty.
        /// </summary>
        public TYPE FindMaxJSONRecordType<TYPE>(string collectionName)
        {
            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);
                var record = col.Query().OrderByDescending(x => x.Inserted).FirstOrDefault();
                return (record != null) ? record.Data : default(TYPE);
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }
    }
}

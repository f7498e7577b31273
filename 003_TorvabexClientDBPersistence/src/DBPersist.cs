/*
 * Wraps a password-protected LiteDB file behind one ReaderWriterLockSlim. Reset, Shrink and
 * DeleteDatabase take the write lock to swap or remove the LiteDatabase held in _db. The insert,
 * query and delete methods take the read lock and work on collections through that instance.
 * Construction opens the file through NewDBInstance and then rebuilds it; if the rebuild fails,
 * the file is deleted and a fresh one is opened. Typed values can be wrapped in JSONRecord
 * envelopes carrying an ID, an insert time and an optional lifetime, which the upsert, max and
 * purge methods read. After Reset and Shrink, any leftover '-backup.db' sibling file is removed.
 */
namespace Torvabex.Client.DB.Persistence
{
    using LiteDB;
    using LiteDB.Engine;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Contract for the persistence store; it restates Dispose from IDisposable, and DBPersist
    /// implements the members over LiteDB collections named by the caller.
    /// </summary>
    public interface IDBPersist : IDisposable
    {
        string FileName { get; }
        void Dispose();
        bool DropCollection(string collectionName);
        /// <summary>
        /// ensureIndexes names fields to index before the query runs; a null expression returns
        /// every document in the collection.
        /// </summary>
        List<TYPE> Find<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<TYPE, bool>> expression = null,
            string[] ensureIndexes = null);
        /// <summary>
        /// Returns only the Data payloads of the matching JSONRecord envelopes, not the envelopes
        /// themselves.
        /// </summary>
        List<TYPE> FindJSONRecordTypes<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<JSONRecord<TYPE>, bool>> expression = null,
            string[] ensureIndexes = null);
        TYPE FindMaxJSONRecordType<TYPE>(string collectionName);
        BsonDocument FindMaxJSONRecordType(string collectionName);
        int GetRecordCount<TYPE>(string collectionName, Query query = null);
        void Reset();
        void Shrink();
        void DeleteDatabase(bool reset = false);
        int PurgeExpiredJSONRecords<TYPE>(string collectionName);
        int PurgeJSONRecords<TYPE>(string collectionName, string[] ensureIndexes = null);
        int PurgeRecords<TYPE>(string collectionName, System.Linq.Expressions.Expression<Func<TYPE, bool>> expression = null, string[] ensureIndexes = null);
        void StoreJSONRecord<TYPE>(TYPE data, string collectionName, TimeSpan? expiration = null);
        /// <summary>
        /// Returns the envelopes that were built, so the caller gets the generated ID of each
        /// stored item.
        /// </summary>
        List<JSONRecord<TYPE>> StoreJSONRecords<TYPE>(List<TYPE> list, string collectionName, TimeSpan? expiration = null);
        void StoreObject<TYPE>(TYPE data, string collectionName);
        void UpsertJSONRecord<TYPE>(string collectionName, TYPE data, System.Linq.Expressions.Expression<Func<JSONRecord<TYPE>, bool>> expression = null, string[] ensureIndexes = null, TimeSpan? expiration = null);
    }

    public partial class DBPersist : IDBPersist
    {
        /// <summary>
        /// Recursion is required: UpsertJSONRecord re-enters the read lock through FindJSONRecords,
        /// Shrink reaches DeleteDatabase under the write lock, and DeleteDatabase(true) calls Reset
        /// while still holding it.
        /// </summary>
        private ReaderWriterLockSlim _rwLock = new(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Static, so every instance opens and rebuilds its file with the same password: the
        /// uppercase SHA-256 hex of a fixed DateTime's ToString output.
        /// </summary>
        private static string _password = Hasher.HashSHA256(new DateTime(1975, 5, 25).ToString());
        /// <summary>
        /// Null after DeleteDatabase(false) until Reset runs again, and every collection method
        /// dereferences it directly, so Reset must come first.
        /// </summary>
        private LiteDatabase _db;
        private volatile bool _isCorrupted;
        /// <summary>
        /// Set by Dispose(bool) so that _db is disposed at most once.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Runs once before the first instance is built; the settings go on BsonMapper.Global, so
        /// they apply to every LiteDatabase in the process that uses the global mapper.
        /// </summary>
        static DBPersist()
        {
            // Keeps empty strings stored as empty strings instead of turning them into null.
            BsonMapper.Global.EmptyStringToNull = false;
            
            // JObject values are stored as their JSON text and rebuilt with JObject.Parse when
            // read back.
            BsonMapper.Global.RegisterType<JObject>
            (
                (JObject obj) => obj.ToString(),
                (BsonValue bson) => JObject.Parse(bson.AsString)
            );
        }

        public DBPersist(string fileName)
        {
            FileName = fileName;
            // Reset opens the file first and Shrink then rebuilds it; if rebuilding throws, the
            // file is deleted and recreated, so a file that cannot be rebuilt is replaced by an
            // empty one.
            Reset();
            Shrink();
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~DBPersist()
        {
            Dispose(false);
        }

        public string FileName { get; private set; }

        /// <summary>
        /// Disposes the old instance before opening a new one for FileName, so the file is released
        /// before it is reopened; any failure is wrapped in an exception that carries a Reset
        /// message.
        /// </summary>
        public void Reset()
        {
            try
            {
                _rwLock.EnterWriteLock();
                _db?.Dispose();
                _db = NewDBInstance(FileName);
            }
            catch (Exception e)
            {
                throw new Exception("DBPersist::Reset() - Error resetting database.", e);
            }
            finally
            {
                // The check is needed because EnterWriteLock may have thrown before the lock was
                // taken, and exiting a lock that is not held would throw.
                if (_rwLock.IsWriteLockHeld)
                    _rwLock.ExitWriteLock();

                // remove auto generated backup files by DB Partial Rebuilder class
                // that is called due to unexpected shut down of database
                DestroyAutoBackups(FileName);
            }
        }

        /// <summary>
        /// Rebuilds the open file with the same password, which compacts it; when _db is null,
        /// nothing is rebuilt.
        /// </summary>
        public void Shrink()
        {
            try
            {
                _rwLock.EnterWriteLock();
                RebuildOptions options = new() { Password = _password };
                _db?.Rebuild(options);
            }
            catch (Exception)
            {
                // Any rebuild failure deletes the file and reopens an empty database; this
                // re-enters the write lock that is already held here.
                DeleteDatabase(true);
            }
            finally
            {
                if (_rwLock.IsWriteLockHeld)
                    _rwLock.ExitWriteLock();

                // Runs even after a failed rebuild, so the '-backup.db' sibling is removed either
                // way.
                DestroyAutoBackups(FileName);
            }
        }

        /// <summary>
        /// Inserts data as-is into the named collection, which LiteDB creates on first use; null
        /// data is rejected before the lock is taken.
        /// </summary>
        public void StoreObject<TYPE>(TYPE data, string collectionName)
        {
            if (data == null)
                throw new ArgumentNullException("The argument 'data' cannot be null.");

            try
            {
                // Only the read lock is taken, so inserts from several threads can run together;
                // they are held off only while Reset, Shrink or DeleteDatabase replace or remove
                // the instance.
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<TYPE>(collectionName);
                try { col.Insert(data); }
                catch (Exception e)
                {
                    // Insert failures are wrapped in a plain Exception, so the
                    // InvalidCastException handler below only sees casts thrown outside Insert,
                    // such as from GetCollection.
                    throw new Exception("Error inserting object into local DB", e);
                }
            }
            catch (InvalidCastException e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Overwrites Data and Expiration on every envelope that matches expression, or inserts one
        /// new envelope when none match. A null expression matches the whole collection, so with 3
        /// stored records all 3 end up holding the same data. Existing envelopes keep their ID and
        /// Inserted, so a new expiration counts from the original insert time in
        /// PurgeExpiredJSONRecords.
        /// </summary>
        public void UpsertJSONRecord<TYPE>(
            string collectionName,
            TYPE data,
            System.Linq.Expressions.Expression<Func<JSONRecord<TYPE>, bool>>? expression = null,
            string[]? ensureIndexes = null,
            TimeSpan? expiration = null

        )
        {
            if (data == null)
                throw new ArgumentNullException("The argument 'data' cannot be null.");

            try
            {
                _rwLock.EnterReadLock();

                // FindJSONRecords takes the read lock again on this thread, which the recursive
                // lock policy allows.
                List<JSONRecord<TYPE>>? existing = FindJSONRecords(collectionName, expression, ensureIndexes);
                if (existing.Count < 1)
                {
                    // The new envelope gets a fresh Guid ID, so the Upsert below inserts it rather
                    // than replacing anything.
                    existing.Add(new JSONRecord<TYPE>(data, expiration));
                }

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);

                try
                {
                    existing.ForEach(item =>
                    {
                        item.Expiration = expiration;
                        item.Data = data;
                        col.Upsert(item);
                    });
                }
                catch (Exception e)
                {
                    throw new Exception("Error inserting object into local DB", e);
                }
            }
            catch (InvalidCastException e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Wraps data in a new JSONRecord with a new ID, a UTC insert time and an optional
        /// lifetime, then inserts it; unlike UpsertJSONRecord, it never replaces an existing
        /// record.
        /// </summary>
        public void StoreJSONRecord<TYPE>(TYPE data, string collectionName, TimeSpan? expiration = null)
        {
            if (data == null)
                throw new ArgumentNullException("The argument 'data' cannot be null.");

            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);
                var record = new JSONRecord<TYPE>(data, expiration);
                try { col.Insert(record); }
                catch (Exception e)
                {
                    throw new Exception("Error inserting object into local DB", e);
                }
            }
            catch (InvalidCastException e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Builds every envelope first, then inserts them all with one InsertBulk call in batches
        /// of 5000; for example, 12,000 items go in as 5000, 5000 and 2000. The returned envelopes
        /// carry the IDs that were stored.
        /// </summary>
        public List<JSONRecord<TYPE>> StoreJSONRecords<TYPE>(List<TYPE> list, string collectionName, TimeSpan? expiration = null)
        {
            if (list == null)
                throw new ArgumentNullException("The argument 'list' cannot be null.");

            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);
                var records = new List<JSONRecord<TYPE>>();
                list.ForEach(item =>
                {
                    records.Add(new JSONRecord<TYPE>(item, expiration));
                });

                try { col.InsertBulk(records, 5000); }
                catch (Exception e)
                {
                    throw new Exception("Error inserting object into local DB", e);
                }

                return records;
            }
            catch (InvalidCastException e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Counts the whole collection when query is null, and otherwise only the documents that
        /// match the query.
        /// </summary>
        public int GetRecordCount<TYPE>(string collectionName, Query? query = null)
        {
            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<TYPE>(collectionName);
                return query != null? col.Count(query): col.Count();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns every document when expression is null and only the matches otherwise; an empty
        /// collection returns a new empty list without running a query.
        /// </summary>
        public List<TYPE> Find<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<TYPE, bool>> expression = null,
            string[] ensureIndexes = null)
        {
            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<TYPE>(collectionName);

                if (ensureIndexes != null)
                {
                    // ensure indexes if provided
                    foreach (string idx in ensureIndexes)
                        col.EnsureIndex(idx);
                }

                // In this nested conditional, Count() > 0 chooses between querying and an empty
                // list, then expression == null chooses FindAll over Find; ToList materialises the
                // results before finally releases the read lock.
                return (col.Count() > 0) ? (expression == null) ? col.FindAll().ToList() : col.Find(expression).ToList() : new List<TYPE>();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Follows the same query path as Find but over JSONRecord envelopes, so the expression can
        /// filter on ID, Inserted or Expiration as well as Data, while only Data is returned.
        /// </summary>
        public List<TYPE> FindJSONRecordTypes<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<JSONRecord<TYPE>, bool>> expression = null,
            string[] ensureIndexes = null)
        {
            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);

                if (ensureIndexes != null)
                {
                    // ensure indexes if provided
                    foreach (string idx in ensureIndexes)
                        col.EnsureIndex(idx);
                }

                var list = new List<TYPE>();
                if (col.Count() > 0)
                {
                    var results = (expression == null) ? col.FindAll() : col.Find(expression);
                    // Results are copied into the list while the read lock is still held.
                    foreach (var result in results)
                        list.Add(result.Data);
                }

                return list;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns whole envelopes; UpsertJSONRecord uses this variant because it needs the
        /// existing IDs to upsert over the stored documents.
        /// </summary>
        private List<JSONRecord<TYPE>> FindJSONRecords<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<JSONRecord<TYPE>, bool>> expression = null,
            string[] ensureIndexes = null)
        {
            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);

                if (ensureIndexes != null)
                {
                    // ensure indexes if provided
                    foreach (string idx in ensureIndexes)
                        col.EnsureIndex(idx);
                }

                return (col.Count() > 0) ? (expression == null) ? col.FindAll().ToList() : col.Find(expression).ToList() : new List<JSONRecord<TYPE>>();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the last document in FindAll's order, or default for an empty collection;
        /// Count() and Last() each enumerate the results.
        /// </summary>
        private TYPE? FindMaxRecord<TYPE>(string collectionName)
        {
            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<TYPE>(collectionName);
                var docs = col.FindAll();
                return (docs.Count() > 0) ? docs.Last() : default(TYPE);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Reads the collection untyped and returns the raw document with the latest Inserted
        /// value, or null when the collection is empty.
        /// </summary>
        public BsonDocument FindMaxJSONRecordType(string collectionName)
        {
            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection(collectionName);
                // A non-unique index on Inserted is created only when documents exist, so Max and
                // the equality lookup below query an indexed field.
                if (col.Count() > 0)
                    col.EnsureIndex("Inserted", false);

                int count = col.Count();
                // Max throws on an empty collection, so an empty one returns null first.
                if (count == 0)
                    return null;
                DateTime maxDate = col.Max("Inserted").AsDateTime;
                // If several documents share the newest Inserted value, FindOne returns just one
                // of them.
                return col.FindOne(Query.EQ("Inserted", maxDate));
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Deletes the envelopes whose lifetime is over and returns how many deletions succeeded;
        /// an empty collection returns 0 without a query.
        /// </summary>
        public int PurgeExpiredJSONRecords<TYPE>(string collectionName)
        {
            try
            {
                _rwLock.EnterReadLock();

                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);
                if (col.Count() > 0)
                {
                    int count = 0;
                    // The filter runs in memory: a record is removed when Inserted plus Expiration
                    // is earlier than DateTime.Now, so a 30-minute lifetime ends 30 minutes after
                    // Inserted; records with a null Expiration also match and are removed.
                    var list = col.Find(Query.All(), 0, Int32.MaxValue)
                        .Where(item => item.Expiration == null? true: ((item.Inserted.Add((TimeSpan)item.Expiration)) < DateTime.Now));
                    foreach (var rec in list)
                    {
                        // Only deletions that report success add to the count; the Guid ID is
                        // converted to the BsonValue key that Delete takes.
                        if (col.Delete((BsonValue)rec.ID))
                            count++;
                    }
                    return count;
                }

                return 0;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Deletes the "-backup.db" sibling LiteDB leaves after recovering from an unclean
        /// shutdown; e.g. "C:\\data\\app.db" targets "C:\\data\\app-backup.db". Names not ending in
        /// ".db" are left unchanged, and then nothing is deleted.
        /// </summary>
        public static void DestroyAutoBackups(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;

            var original = "\\.db$";
            var replacement = "-backup.db";
            // The pattern is an escaped '.db' anchored at the end and is case-sensitive, so
            // 'app.DB' is left unchanged, while 'a.db.db' becomes 'a.db-backup.db'.
            var destroyPathName = Regex.Replace(fileName, original, replacement);
            // Comparing against fileName skips names the pattern did not change, so the database
            // file itself is never the target.
            if (destroyPathName != fileName && File.Exists(destroyPathName))
                File.Delete(destroyPathName);
        }

        /// <summary>
        /// Drops the collection directly on _db, without the lock that the public methods take.
        /// </summary>
        private void PurgeCollection(string collectionName)
        {
            _db.DropCollection(collectionName);
        }

        /// <summary>
        /// Appends newMessage and then the exception's message and stack trace to the caller's
        /// builder, with no separator between the two.
        /// </summary>
        private void AppendDiagnosticWithError(StringBuilder diagnostic, string newMessage, Exception ex)
        {
            diagnostic.Append(newMessage);
            diagnostic.Append($"Exception details:\nMessage: {ex.Message}\nStacktrace: {ex.StackTrace}");
        }

        /// <summary>
        /// Deletes every envelope but keeps the collection and its indexes, and returns the number
        /// of documents deleted.
        /// </summary>
        public int PurgeJSONRecords<TYPE>(string collectionName, string[] ensureIndexes = null)
        {
            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<JSONRecord<TYPE>>(collectionName);

                // ensure indexes if provided
                if (ensureIndexes != null)
                    foreach (string idx in ensureIndexes)
                        col.EnsureIndex(idx);

                return col.DeleteAll();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Deletes the records that match the expression; a null expression deletes every record.
        /// </summary>
        public int PurgeRecords<TYPE>(string collectionName,
            System.Linq.Expressions.Expression<Func<TYPE, bool>> expression = null,
            string[] ensureIndexes = null)
        {
            try
            {
                _rwLock.EnterReadLock();
                var col = _db.GetCollection<TYPE>(collectionName);

                // ensure indexes if provided
                if (ensureIndexes != null)
                    foreach (string idx in ensureIndexes)
                        col.EnsureIndex(idx);

                // Both branches return the number of deleted documents: DeleteAll empties the
                // collection, and DeleteMany removes only the matches.
                return (expression == null) ? col.DeleteAll() : col.DeleteMany(expression);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Removes the named collection along with its documents and returns LiteDB's result;
        /// failures are wrapped with a DropCollection message.
        /// </summary>
        public bool DropCollection(string collectionName)
        {
            try
            {
                _rwLock.EnterReadLock();
                return _db.DropCollection(collectionName);
            }
            catch (Exception e)
            {
                throw new Exception("DBPersist::DropCollection() - Unexpected ", e);
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Drops each collection listed by GetCollectionNames, leaving the file open; the first
        /// failure stops the loop and is wrapped.
        /// </summary>
        public void DropAllCollections()
        {
            try
            {
                _rwLock.EnterReadLock();
                foreach(var col in _db.GetCollectionNames())
                {
                    _db.DropCollection(col);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error clearing database", e);
            }
            finally
            {
                if (_rwLock.IsReadLockHeld)
                    _rwLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Disposes and clears _db before deleting the file, so the file is closed by the time
        /// File.Delete runs.
        /// </summary>
        public void DeleteDatabase(bool reset = false)
        {
            try
            {
                _rwLock.EnterWriteLock();

                _db?.Dispose();
                _db = null;

                if (File.Exists(FileName))
                    File.Delete(FileName);

                if (reset)
                    Reset();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (_rwLock.IsWriteLockHeld)
                    _rwLock.ExitWriteLock();
            }
        }

        public static string GetDefaultDBFilePathName()
        {
            // Joins the executing assembly's folder and a fixed file name with a backslash; for
            // example, folder C:\app gives C:\app\DBPersist.db.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DBPersist.db";
        }

        /// <summary>
        /// Uses the same folder rule, appending the caller's file name after a backslash.
        /// </summary>
        public static string GetDefaultDBFilePathName(string fileName)
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + fileName;
        }

        /// <summary>
        /// Opens or creates the file with the shared password in the connection string; a file
        /// larger than 300 MB (314,572,800 bytes) is deleted first, so a new empty database is
        /// created in its place.
        /// </summary>
        public static LiteDatabase NewDBInstance(string fileName)
        {
            // delete the file by default if it is in excess of 300MB.
            try
            {
                // Errors while checking or deleting the file are ignored, and opening goes ahead
                // with whatever file remains.
                if (File.Exists(fileName) && 
                   (new FileInfo(fileName).Length > (300 * 1024 * 1024)))
                    File.Delete(fileName);
            }
            catch
            {
                // nop - to create in suppress if can't locate the file
                // nor assess whatever circumstance is preventing access 
            }

            return new LiteDatabase(
                string.Format("Filename={0};Password={1}", fileName, _password));
        }

        /// <summary>
        /// Disposes _db only on the first call; the flag makes any repeated call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                _db?.Dispose();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // Suppressing finalization stops the finalizer from running Dispose(false) after the
            // database is already closed.
            GC.SuppressFinalize(this);
        }
    }
}

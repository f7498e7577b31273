/*
 * Gathers DNS block events into per-domain counters and saves them to a JSON collection in the
 * database. NotifyBlock queues events into a BlockingCollection, and a dedicated thread drains it,
 * updating one DomainBlockReport per domain in a concurrent dictionary. Start restores the saved
 * reports and launches the thread. Stop completes the queue, joins the thread and then persists.
 * GetBlockReport snapshots every domain and can reset the current counters, and ResetBlockHistory
 * runs stop, clear, persist and start in sequence. Each DomainBlockReport guards its own counters
 * with a private lock.
 */
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.SDK.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;

namespace Torvabex.DNS.Service.Logging
{
    public class DnsBlockReporter : MessageLogSource, IBlockObserver
    {
        private const string BLOCK_REPORTS_COLLECTION_NAME = "BLOCK_REPORTS_COLLECTION";
        private BlockingCollection<DnsBlockEvent> _blockEvents = new BlockingCollection<DnsBlockEvent>();
        /// <summary>
        /// Null until Start restores it; GetBlockReport and Persist handle the null case.
        /// </summary>
        private ConcurrentDictionary<string, DomainBlockReport> _blocks;
        /// <summary>
        /// Start, Stop, Persist and GetRestoredReport all lock this object, and ResetBlockHistory
        /// calls them while holding it; Monitor locks are reentrant, so the nested calls do not
        /// deadlock.
        /// </summary>
        object _lock = new object();
        Torvabex.Client.DB.Persistence.IDBPersist _db;
        private Thread? _processingThread;
        public DnsBlockReporter(IDBPersist db, IMessageLog log) : base(log)
        {
            _db = db;
        }
        public void Start()
        {
            LogMessage(LogMessageType.Info, "The DnsBlockReporter is starting...");
            lock (_lock)
            {
                // A non-null thread marks the running state; Stop clears it so that Start can run
                // again.
                if (_processingThread != null)
                {
                    // Already started up, just exit...
                    return;
                }
                // The history is restored before the thread starts, so the first processed event
                // updates restored entries instead of new ones.
                _blocks = GetRestoredReport();
                _blockEvents = new BlockingCollection<DnsBlockEvent>();
                _processingThread = new Thread(arg =>
                {
                    LogMessage(LogMessageType.Info, "DnsBlockReporter - the processing thread is running.");
                    var blockEvents = arg as BlockingCollection<DnsBlockEvent>;
                    // IsCompleted becomes true only after CompleteAdding has been called and the
                    // queue is empty, so events queued before Stop are still processed.
                    while (!blockEvents.IsCompleted)
                    {
                        try
                        {
                            var item = _blockEvents.Take();
                            ProcessBlockEvent(item);
                        }
                        catch (InvalidOperationException)
                        {
                            // Just eat it... blocking collection is closed and no more entries.
                        }
                        catch (Exception e)
                        {
                            LogMessage(LogMessageType.Error, $"DnsBlockReporter - Exception caught processing block event", e);
                        }
                    }
                    LogMessage(LogMessageType.Info, "DnsBlockReporter - the processing thread is exiting.");
                });
                // The new collection is handed to the thread as its argument and drives the loop
                // condition.
                _processingThread.Start(_blockEvents);
            }
            LogMessage(LogMessageType.Info, "The DnsBlockReporter has started.");
        }

        public void Stop()
        {
            LogMessage(LogMessageType.Info, "The DnsBlockReporter is stopping...");
            lock (_lock)
            {
                // Stop our block events running into the report
                _blockEvents?.CompleteAdding();
                // wait for it to stop...
                _processingThread?.Join();

                // Persisting after Join means every event drained by the thread is included in the
                // saved data.
                Persist();

                // With the queue null, NotifyBlock drops events until the next Start.
                _blockEvents = null;
                _processingThread = null;

            }
            LogMessage(LogMessageType.Info, "The DnsBlockReporter has stopped.");
        }

        public LiveBlockReport GetBlockReport(bool reset)
        {
            try
            {
                LogMessage(LogMessageType.Info, "DnsBlockReporter::GetBlockReport()");
                // Copies the values so that enumeration does not race the processing thread.
                var list = _blocks?.Values.ToList();
                if (list?.Count == 0 || null == list)
                {
                    LogMessage(LogMessageType.Debug, "DnsBlockReporter::GetBlockReport() - There are no live block records.");
                }
                LiveBlockReport report = new LiveBlockReport();
                // With reset true, each domain's CurrentBlockCount and BlocksSince restart while
                // TotalBlockCount keeps growing.
                list?.ForEach(item => report.AddBlockRecord(item.GetRecord(reset)));

                return report;
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"DnsBlockReporter::{nameof(GetBlockReport)}(bool)", e);
                throw;
            }
        }
        public void ResetBlockHistory()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DnsBlockReporter - Resetting block history...");
                // Events that arrive between Stop and Start are dropped, because NotifyBlock sees
                // a null queue.
                lock (_lock)
                {
                    Stop();
                    _blocks?.Clear();
                    Persist();
                    Start();
                }
                LogMessage(LogMessageType.Info, "DnsBlockReporter - Block history is reset");
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"DnsBlockReporter::{nameof(ResetBlockHistory)}()", e);
                throw;
            }
        }

        public void NotifyBlock(DnsBlockEvent blockEvent)
        {
            // Events are accepted only while the reporter is running; after CompleteAdding or Stop
            // they are silently discarded.
            if (_blockEvents?.IsAddingCompleted == false)
            {
                _blockEvents?.Add(blockEvent);
            }
        }
        private void ProcessBlockEvent(DnsBlockEvent blockEvent)
        {
            try
            {

                // The first event for a domain creates a report whose BlocksSince is the current
                // UTC time.
                var item = this._blocks.GetOrAdd(blockEvent.Domain, domain => new DomainBlockReport(blockEvent.Domain));
                item.Update(blockEvent);
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"DnsBlockReporter::{nameof(ProcessBlockEvent)}()", e);
            }
        }
        private void Persist()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DnsBlockReporter - Persisting block history...");
                lock (_lock)
                {
                    // _blocks is null if Start never ran, and nothing is written in that case.
                    if (_blocks?.Values == null)
                    {
                        LogMessage(LogMessageType.Debug, "DnsBlockReporter::Persist() - block reports are null. Skipping persist...");
                        return;
                    }

                    var list = _blocks.Values.ToList();
                    // Purging before storing keeps a single saved list in the collection.
                    _db.PurgeJSONRecords<List<LiveBlockRecord>>(BLOCK_REPORTS_COLLECTION_NAME);
                    _db.StoreJSONRecord(list, BLOCK_REPORTS_COLLECTION_NAME);
                }
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, $"DnsBlockReporter::{nameof(Persist)}()", e);
                throw;
            }
        }
        private ConcurrentDictionary<string, DomainBlockReport> GetRestoredReport()
        {
            try
            {
                LogMessage(LogMessageType.Info, "DnsBlockReporter - Restoring block history...");
                lock(_lock)
                {
                    // A null _db or a missing record leaves report null, and the method returns an
                    // empty dictionary.
                    var report = _db?.FindMaxJSONRecordType<List<DomainBlockReport>>(BLOCK_REPORTS_COLLECTION_NAME);

                     ConcurrentDictionary<string, DomainBlockReport> d = new ConcurrentDictionary<string, DomainBlockReport>();
                    report?.ForEach(item =>
                    {
                        // If a domain name repeats in the stored list, the later entry replaces
                        // the earlier one.
                        d.AddOrUpdate(item.DomainName, item, (s, i) => item);
                    });

                    return d;
                }
            }
            catch (Exception e)
            {
                LogMessage(LogMessageType.Error, "DnsBlockReporter::Restore()", e);
                throw;
            }
        }
    }
    public class DomainBlockReport
    {
        private object _lock = new object();

        /// <summary>
        /// Lets Newtonsoft create instances when restoring; the JsonProperty attributes let it fill
        /// the private setters.
        /// </summary>
        public DomainBlockReport()
        {

        }

        /// <summary>
        /// FirstSeen and LastSeen stay at DateTime.MinValue until the first Update.
        /// </summary>
        public DomainBlockReport(string domain)
        {
            DomainName = domain;
            BlocksSince = DateTime.UtcNow;
        }

        [JsonProperty]
        public string DomainName { get; private set; }
        [JsonProperty]
        public DateTime FirstSeen { get; private set; } = DateTime.MinValue;
        [JsonProperty]
        public DateTime LastSeen { get; private set; } = DateTime.MinValue;
        [JsonProperty]
        public DateTime BlocksSince { get; private set; }
        [JsonProperty]
        public int TotalBlockCount { get; private set; }
        [JsonProperty]
        public int CurrentBlockCount { get; private set; }
        [JsonProperty]
        public string LastBlockReason { get; private set; }
        internal void Update(DnsBlockEvent blockEvent)
        {
            lock (this._lock)
            {
                // DateTime.MinValue acts as the marker for a domain that has never been seen.
                if (FirstSeen == DateTime.MinValue)
                {
                    FirstSeen = blockEvent.EventTime;
                }
                LastSeen = blockEvent.EventTime;
                CurrentBlockCount++;
                TotalBlockCount++;
                // Falls back to "unknown" when the event has no BlockInfo or no reason.
                LastBlockReason = blockEvent.BlockInfo?.BlockReason ?? "unknown";
            }
        }

        public LiveBlockRecord GetRecord(bool reset)
        {
            lock (this._lock)
            {
                // The snapshot is taken before any reset; for example, CurrentBlockCount 5 is
                // returned as 5 and then becomes 0, while TotalBlockCount stays 5.
                var BlockRecord = new LiveBlockRecord(
                                    DomainName,
                                    FirstSeen,
                                    LastSeen,
                                    BlocksSince,
                                    TotalBlockCount,
                                    CurrentBlockCount,
                                    LastBlockReason);
                if (reset)
                {
                    BlocksSince = DateTime.UtcNow;
                    CurrentBlockCount = 0;
                }
                return BlockRecord;
            }
        }
    }
}

/*
 * Runs the agent's software scans and file clean-up scans in the background, reports their
 * progress as app events and stores their results in the local database. A software run goes
 * package scan, then full scan, then extended scan, and a clean-up scan runs as a work item on a
 * dedicated scan thread pool. Two exclusive barriers keep runs from overlapping: one guards
 * software runs, and the other is shared by clean-up scans and file deletion, so those two never
 * overlap each other. The scans with a token share one lazily created cancellation source, which
 * StopAllScans cancels and discards. The latest clean-up document is cached in memory and
 * persisted as a single database record.
 */
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.AppEvents.EventData;
using Agent.ServiceCommands;
using Agent.State;
using Agent.State.Registry;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Threading;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans;
using Torvabex.Client.Scans.FileCleanUp;
using Torvabex.Client.Scans.FileCleanUp.Directories;
using Torvabex.Client.Scans.Helpers;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Software;
using Torvabex.Client.Scans.Software;
using Torvabex.Client.Scans.SystemScans;
using Newtonsoft.Json;
using System.Management;
using System.Runtime;

using DriveInfo = Torvabex.Client.Scans.Model.DriveInfo;

namespace Agent.Services
{
    public class ScanMan : MessageLogSource
    {
        private IDBPersist _db;
        private IAppEventDistributor _events;
        private SoftwareScanMan _softwareScans;
        private FileCleanUpScanMan _fileCleanUpScans;
        private AgentStateManager? _agentInfo;
        private MachineIntelligence? _machineIntelligence;
        private ScanThreadPool? _threadPool;

        /// <summary>
        /// Held for a whole software run so a second run started meanwhile returns at once instead
        /// of scanning in parallel.
        /// </summary>
        private ExclusiveBarrier _softwareScanBarrier;
        /// <summary>
        /// Shared by clean-up scans and file deletion, so one of them refuses to start while the
        /// other holds it.
        /// </summary>
        private ExclusiveBarrier _fileCleanUpScanBarrier = new ExclusiveBarrier();

        /// <summary>
        /// Shared by the quick, full and extended scans; null until the first of them asks for it
        /// and again after StopAllScans.
        /// </summary>
        private volatile CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Replaced as a whole object rather than edited in place, so volatile reads see either the
        /// old or the new document.
        /// </summary>
        private volatile FileCleanUpScanDocument? _fileCleanUpScanDocument;

        /// <summary>
        /// Hands out a deep copy so callers cannot change the cached document that later summaries
        /// are built from.
        /// </summary>
        public FileCleanUpScanDocument? FileCleanUpScanDocument => _fileCleanUpScanDocument?.DeepCopy();

        /// <summary>
        /// The software scan manager restores its saved state and the stored clean-up document is
        /// loaded here, so results from an earlier run are available before any new scan.
        /// </summary>
        public ScanMan(IAppEventDistributor events, IDBPersist db, AgentStateManager productInfo, IMessageLog log) : base(log)
        {
            _db = db;
            _events = events;
            _agentInfo = productInfo;

            _softwareScanBarrier = new ExclusiveBarrier();

            _softwareScans = new SoftwareScanMan(db, log);
            _softwareScans.Restore();

            _machineIntelligence = new MachineIntelligence();

            _fileCleanUpScans = new FileCleanUpScanMan(db, _machineIntelligence);

            _threadPool = new ScanThreadPool("File_CleanUp_Pool", 2);

            _fileCleanUpScanDocument = _db.FindMaxJSONRecordType<FileCleanUpScanDocument>("FileCleanUpScanDocument");
        }

        public SoftwareScanMan? SoftwareScans => _softwareScans;
        /// <summary>
        /// True while the scan manager reports a scan in progress or while a run holds the barrier,
        /// which covers the gaps between the scans of one run.
        /// </summary>
        public bool SoftwareScansActive => (SoftwareScans?.IsScanning ?? false) || _softwareScanBarrier.IsAcquired();
        public bool FileCleanUpScanActive => _fileCleanUpScanBarrier.IsAcquired();

        /// <summary>
        /// Builds a new document on each call from the stored results of the given scan type, the
        /// current package list and the live drive state; ScanInfo is left as a fresh default. The
        /// agent state manager must be set.
        /// </summary>
        public SoftwareScanDocument GetSoftwareScanDocument(SoftwareScanTypes type)
        {
            SoftwareScanResults? results = GetSoftwareScanResults(type);

            var softwareScanDocument = new SoftwareScanDocument
            {
                SoftwareScanType = $"{type}",
                ScanInfo = new ScanInfo(),
                ProductId = _agentInfo!.ProductId,
                InstalledExes = results?.InstalledExes,
                InstalledSoftwarePacakges = _softwareScans?.InstalledSoftwarePackages,
                UUID = _agentInfo!.UUID,
                RegistrationKey = _agentInfo!.Registration,
                MachineId = _agentInfo!.MachineId,
                DriveInfo = DriveInfo.GetDriveInfo(),
            };

            return softwareScanDocument;
        }

        public SoftwareScanResults? GetSoftwareScanResults(SoftwareScanTypes scanType)
        {
            return _softwareScans?.GetSoftwareScanResults(scanType);
        }

        /// <summary>
        /// Reads the system information fresh each time and fires it as an event before returning
        /// it; on any failure it logs and returns null and no event is fired.
        /// </summary>
        public SystemInfoScan? UpdateSystemInfoScan()
        {
            try
            {
                SystemInfoScan systemInfo = SystemInfoScan.Get();

                _events.FireEvent(this, AppEventType.SystemInfoScanUpdated, systemInfo);

                return systemInfo;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScanMan::UpdateSystemInfoScan() - Unexpected exception!", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns at once; the run continues on a thread pool task and any failure, including the
        /// cancellation thrown when the agent stops running, is only logged.
        /// </summary>
        public void StartBackgroundSoftwareScans(ScanReason reason)
        {
            #region Anonymous
            Task.Run(async () =>
            {
                LogMessage(LogMessageType.eInfo, $"ScanMan::StartBackgroundSoftwareScans() - " +
                    $"Starting software scans in background task (reason:{reason}).");

                try
                {
                    await StartAllSoftwareScansAsync(reason);
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.eError, "ScanMan::StartBackgroundSoftwareScans() - Unexpected exception!", ex);
                }
            });
            #endregion
        }

        /// <summary>
        /// Returns at once and runs the clean-up scan with default parameters on a thread pool
        /// task, logging any failure.
        /// </summary>
        public void StartFileCleanUpScan(ScanReason reason)
        {
            #region Anonymous
            Task.Run(async () =>
            {
                LogMessage(LogMessageType.eInfo, $"ScanMan::StartFileCleanUpScan() - " +
                    $"Starting FileCleanUp scan in background task (reason:{reason}).");

                try
                {
                    await StartFileCleanUpScanAsync(reason, new FCUScanParams());
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.eError, "ScanMan::StartFileCleanUpScan() - Unexpected exception!", ex);
                }
            });
            #endregion
        }

        /// <summary>
        /// Only one caller at a time gets past the barrier. Between steps it checks the agent
        /// state, so a stop request takes effect only once the current step has finished.
        /// </summary>
        public async Task StartAllSoftwareScansAsync(ScanReason reason)
        {
            bool holdsBarrier = false;
            try
            {
                // When a run is already in progress this returns. The finally block then fires the
                // complete event and leaves the running scan's barrier alone.
                if (!(holdsBarrier = _softwareScanBarrier.Acquire()))
                {
                    LogMessage(LogMessageType.eWarning, "ScanMan::StartAllSoftwareScansAsync() - " +
                        $"Software scans are already running. Returning.");

                    return;
                }

                LogMessage(LogMessageType.eInfo, $"ScanMan is starting all software scans...");

                _events.FireEvent(this, AppEventType.AllSoftwareScansStarting);

                CheckShouldContinue("ScanMan - The Agent is shutting down or not in a running state. Aborting software scans.");

                // Check for new or updated software packages on the system:
                await StartSoftwarePackageScanAsync(reason);

                CheckShouldContinue("ScanMan - Software package scan completed, but the Agent is shutting down or not in a running state. Aborting remaining software scans.");

                // Do the regular, full exe scan:
                await StartSoftwareFullScanAsync(reason, new List<string>());

                CheckShouldContinue("ScanMan - Software full scan completed, but the Agent is shutting down or not in a running state. Aborting remaining software scans.");

                // Scan the entire file system for all exes: 
                await StartSoftwareExtendedScanAsync(reason);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed up to the caller instead of being logged here, but the
                // finally block still runs first.
                throw;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScanMan::StartAllSoftwareScansAsync() - exception caught", ex);
            }
            finally
            {
                // Only the caller that acquired the barrier releases it, so a refused caller
                // cannot free a run still in progress.
                if (holdsBarrier) _softwareScanBarrier.Release();

                // Fires on every exit, including the early return when a run is already going,
                // after a cancellation and after an error.
                _events.FireEvent(this, AppEventType.AllSoftwareScansComplete);
            }
        }

        /// <summary>
        /// Starts the scan on the thread pool, then blocks the calling thread until the work item
        /// has produced a result, so the returned task completes only after the scan has been
        /// handled.
        /// </summary>
        public async Task StartFileCleanUpScanAsync(ScanReason reason, FCUScanParams fCUScanParams)
        { 
            bool holdsBarrier = false;
            try
            {
                if (!(holdsBarrier = _fileCleanUpScanBarrier.Acquire()))
                {
                    LogMessage(LogMessageType.eInfo, "ScanMan::StartFileCleanUpScanAsync() - Cannot scan files. A consecutive operation is already in progress.");

                    return;
                }

                LogMessage(LogMessageType.eInfo, $"ScanMan is starting File Cleanup scans...");

                _events.FireEvent(this, AppEventType.FileCleanUpScanStarted);

                FileCleanUpScanResult result = new FileCleanUpScanResult();

                FileCleanUpScanDocument doc = new FileCleanUpScanDocument();

                var startTime = DateTime.UtcNow;

                // Starts the pool lazily the first time it is found not running.
                if (!_threadPool!.PoolStatus()) _threadPool.Start();

                // The work item catches its own exception and passes it back in the result, so the
                // waiting loop below is always given a result, even when the scan fails.
                _threadPool.AddTask(new ActionWorkItem("FileCleanUpScan", eActionFailureBehavior.FailAndAnnounce, new Action(()=> { 
                    Exception? exception = null;
                    try
                    {
                       // If this call throws, doc keeps the empty document created above, so the
                       // result still has a non-null Doc and the wait below still ends.
                       doc = _fileCleanUpScans!.DoCleanUpScan(fCUScanParams, ElsavexAgentRegState.UserAgentInstall);
                    }catch(Exception ex)
                    {
                        exception = ex;
                    }

                    result = new FileCleanUpScanResult
                    {
                        Doc = doc,
                        Error = exception
                    };
                })));


                // Polls every 10 ms until the work item has assigned its result; this blocks the
                // thread running the method rather than awaiting.
                while (result.Doc == null)
                {
                    Thread.Sleep(10);
                }

                // HandleFileCleanUpScan releases the barrier, so the finally block must not.
                holdsBarrier = false;
                HandleFileCleanUpScan(reason, result, startTime);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScanMan::StartFileCleanUpScanAsync() - exception caught", ex);
            }
            finally 
            { 
                // Reached with holdsBarrier still true only if the method failed before the scan
                // result was handled.
                if (holdsBarrier) _fileCleanUpScanBarrier?.Release(); 
            }
        }

        #region DirectoryCleanUpScan

        /// <summary>
        /// Returns whatever details the clean-up scan manager currently holds; null only when that
        /// manager is missing.
        /// </summary>
        public DirectoryCleanUpScanDetails? GetFileCleanUpDetails()
        {
            return _fileCleanUpScans?.GetFileScanDetails();
        }

        /// <summary>
        /// Reads the removal result stored by DeleteCleanUpFiles; returns null on a database error
        /// as well as when nothing has been stored.
        /// </summary>
        public FileCleanUpRemovalResults? GetFileCleanUpRemovalResults()
        {
            try
            {
                FileCleanUpRemovalResults? removalResults  = _db.FindMaxJSONRecordType<FileCleanUpRemovalResults>("FileCleanUpRemovalResults");

                return removalResults;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, "ScanMan::GetFileCleanUpRemovalResults() - unexpected exception.", ex);
            }

            return null;
        }

        /// <summary>
        /// Deletes the chosen clean-up files and stores and reports a removal result. On failure
        /// that result carries the exception. When the barrier is busy, nothing is stored and a
        /// null result is reported.
        /// </summary>
        public void DeleteCleanUpFiles(FileScanCleanUpParams @params)
        {
            FileCleanUpRemovalResults? removalResults = null;
            bool holdsBarrier = false;
            try
            {
                LogMessage(LogMessageType.eInfo, "ScanMan - Deleting clean up files...");


                // Runs under the same barrier as the clean-up scan, so files are never deleted
                // while a scan of them is in progress.
                if (!(holdsBarrier = _fileCleanUpScanBarrier.Acquire()))
                {
                    LogMessage(LogMessageType.eInfo, "ScanMan::DeleteCleanUpFiles() - Cannot delete clean up files. A consecutive operation is already in progress.");
                    return;
                }

                _events.FireEvent(this, AppEventType.DeleteCleanUpFilesStarting, @params);

                removalResults =_fileCleanUpScans!.DeleteCleanUpFiles(@params);

                // The finally block still runs after this return, releasing the barrier, then
                // storing and reporting the removal result.
                return;
            }
            catch (Exception ex)
            {
                removalResults = new FileCleanUpRemovalResults
                {
                    CleanUpParams = @params,
                    Error = ex,

                };
                LogMessage(LogMessageType.eError, $"ScanMan::StartFileCleanUpScan - exception caught", ex);
            }
            finally 
            { 
                // The barrier is freed before the database write, so a slow or failing write does
                // not block the next scan or deletion.
                if (holdsBarrier) _fileCleanUpScanBarrier.Release();

                try
                {
                    if (removalResults != null)
                    {
                        // Purging before storing keeps just the latest removal result, which is
                        // what GetFileCleanUpRemovalResults reads back.
                        _db!.PurgeJSONRecords<FileCleanUpRemovalResults>("FileCleanUpRemovalResults");
                        _db!.StoreJSONRecord(removalResults, "FileCleanUpRemovalResults");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.eError, $"ScanMan::StartFileCleanUpScan - exception caught persisting FileCleanUpRemovalResults", ex);
                }


                // Fired on every path, including with a null result when the barrier was busy, so
                // listeners always get a completion.
                _events.FireEvent(this, AppEventType.DeleteCleanUpFilesComplete, removalResults);

            }
        }
        #endregion

        /// <summary>
        /// Frees the barrier first, so it is released even when the scan failed or the steps after
        /// it throw. A failed scan is logged as a warning and stops here, leaving the cached
        /// document unchanged and firing no completion event.
        /// </summary>
        private void HandleFileCleanUpScan(ScanReason reason, FileCleanUpScanResult? results, DateTime startTime)
        {
            try
            {

                ReleaseScan("FileCleanUpScan", _fileCleanUpScanBarrier);

                if (results?.Error != null)
                {
                    LogMessage(LogMessageType.eWarning, "ScanMan - FileCleanUpScan completed with an exception.", results.Error);
                    return;
                }

                LogMessage(LogMessageType.eInfo, "ScanMan - FileCleanUpScan finished...");

                // After this call the cached document is the one just scanned, so the summary
                // below is built from it and its stamped ScanInfo.
                UpdateFileCleanUpScanDocument(reason, startTime, results!.Doc!);


                // The summary carries the scan's local id, timing and the size and count totals,
                // and the full document travels with it.
                var eventData = new ScanCompleteEventData<ScanSummary<IFileCleanUpScanSummary>, IFileCleanUpScanDocument>(
                    new ScanSummary<IFileCleanUpScanSummary>
                    {
                        LocalID = _fileCleanUpScanDocument!.ScanInfo!.LocalId,
                        ScanInfo = (ScanInfo?)_fileCleanUpScanDocument!.ScanInfo,
                        ScanType = ScanType.FileCleanUpScan.ToString(),
                        SummaryData = new FileCleanUpScanSummary
                        {
                            HibernationFileSize = _fileCleanUpScanDocument!.HibernationFileSize,
                            IsLaptop = _fileCleanUpScanDocument!.IsLaptop,
                            TotalCleanUpSize = _fileCleanUpScanDocument!.TotalCleanUpSize,
                            TotalFileCount = _fileCleanUpScanDocument!.TotalFileCount

                        }
                    },
                    _fileCleanUpScanDocument
                );

                _events.FireEvent(this, AppEventType.FileCleanUpScanComplete, eventData);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScanMan::HandleFileCleanUpScan - exception caught.", ex);
            }
        }

        /// <summary>
        /// Releases unconditionally, so callers must hold the barrier; HandleFileCleanUpScan relies
        /// on the handover made in StartFileCleanUpScanAsync.
        /// </summary>
        private void ReleaseScan(string scanName, ExclusiveBarrier barrier)
        {
            LogMessage(LogMessageType.eInfo, "Releasing the barrier for scan type " + scanName + ".");

            barrier.Release();
        }

        /// <summary>
        /// Stamps the scanned document with the agent's identity and the scan's timing, publishes
        /// it as the cached document and then replaces the stored copy. Because the cache is set
        /// before the database write, a failed write still leaves the new document visible, but
        /// HandleFileCleanUpScan then fires no completion event.
        /// </summary>
        private void UpdateFileCleanUpScanDocument(ScanReason reason, DateTime startTime, FileCleanUpScanDocument doc)
        {
            doc.UUID = _agentInfo?.UUID;
            doc.AppVersion = _agentInfo?.AppVersion;
            doc.RegistrationKey = _agentInfo?.Registration.ToString();
            // The document id is set to the agent's UUID, the same value as UUID above.
            doc.id = _agentInfo?.UUID;
            // Stop time is taken here, when the result is handled, not when the work item
            // finished.
            doc.ScanInfo = new ScanInfo(reason, startTime, DateTime.UtcNow);
            doc.ProductId = _agentInfo!.ProductId;
            doc.IsLaptop = _machineIntelligence?.ManufacturerData?.IsLaptop ?? false;
            _fileCleanUpScanDocument = doc;

            // Purge then store, so at most one clean-up document record is kept and the
            // constructor reloads exactly this one.
            _db!.PurgeJSONRecords<FileCleanUpScanDocument>("FileCleanUpScanDocument");
            _db!.StoreJSONRecord(doc, "FileCleanUpScanDocument");
        }

        /// <summary>
        /// Throws OperationCanceledException when the agent is no longer in its running state,
        /// which StartAllSoftwareScansAsync rethrows to its caller.
        /// </summary>
        private void CheckShouldContinue(string abortMessage)
        {
            if (!AgentStateManager.IsRunningState)
            {
                LogMessage(LogMessageType.eWarning, abortMessage);
                throw new OperationCanceledException(abortMessage);
            }
        }

        /// <summary>
        /// Uses no cancellation token, so StopAllScans does not interrupt this step.
        /// </summary>
        public async Task StartSoftwarePackageScanAsync(ScanReason reason)
        {
            LogMessage(LogMessageType.eInfo, $"ScanMan is starting software package scan...");

            _events.FireEvent(this, AppEventType.SoftwarePackageScanStarting);

            var startTime = DateTime.UtcNow;

            await _softwareScans.StartSoftwarePackageScanAsync(reason);

            SoftwarePackageScanCompleted(reason, startTime, DateTime.UtcNow);
        }

        public async Task StartSoftwareQuickScanAsync(ScanReason reason, List<string> locations)
        {
            LogMessage(LogMessageType.eInfo, $"ScanMan is starting software quick scan...");

            _events.FireEvent(this, AppEventType.SoftwareQuickScanStarting);

            // Takes the shared source, so a StopAllScans during the scan cancels it and the
            // completion event reports it as cancelled.
            var cancelToken = GetCancellationTokenSource();
            var startTime = DateTime.UtcNow;

            await _softwareScans.StartSoftwareQuickScanAsync(reason, locations, cancelToken.Token);

            // Times are taken on each side of the await, so the duration covers only the scan
            // itself.
            SoftwareScanCompleted(reason, SoftwareScanTypes.SoftwareQuickScan, startTime, DateTime.UtcNow, cancelToken);
        }

        public async Task StartSoftwareFullScanAsync(ScanReason reason, List<string> locations)
        {
            LogMessage(LogMessageType.eInfo, $"ScanMan is starting software full scan...");

            _events.FireEvent(this, AppEventType.SoftwareFullScanStarting);

            var startTime = DateTime.UtcNow;

            var cancelToken = GetCancellationTokenSource();

            List<string> exclusions = new List<string>();

            await _softwareScans.StartSoftwareFullScanAsync(reason, exclusions, cancelToken.Token);

            SoftwareScanCompleted(reason, SoftwareScanTypes.SoftwareFullScan, startTime, DateTime.UtcNow, cancelToken);
        }

        public async Task StartSoftwareExtendedScanAsync(ScanReason reason)
        {
            LogMessage(LogMessageType.eInfo, $"ScanMan is starting software extended scan...");

            _events.FireEvent(this, AppEventType.SoftwareFullScanStarting);

            var startTime = DateTime.UtcNow;

            var cancelToken = GetCancellationTokenSource();

            await _softwareScans.StartSoftwareExtendedScanAsync(reason, cancelToken.Token);

            SoftwareScanCompleted(reason, SoftwareScanTypes.SoftwareExtendedScan, startTime, DateTime.UtcNow, cancelToken);
        }

        private void SoftwarePackageScanCompleted(ScanReason reason, DateTime startTime, DateTime stopTime)
        {
            LogMessage(LogMessageType.eInfo, "ScanMan - Software package scan completed.");

            var eventData = new SoftwarePackageScanCompleteEventData()
            {
                InstalledPackages = _softwareScans.InstalledSoftwarePackages,
                ScanInfo = new SoftwareScanInfo()
                {
                    SoftwareScanType = SoftwareScanTypes.SoftwarePackageScan,
                    ScanReason = $"{reason}",
                    StartTime = startTime,
                    StopTime = stopTime,
                    Duration = stopTime - startTime
                }
            };

            _events.FireEvent(this, AppEventType.SoftwarePackageScanComplete, eventData);
        }

        /// <summary>
        /// Reports a finished quick, full or extended scan with its timing and whether its token
        /// had been cancelled. Any other scan type fires no event and logs nothing, since
        /// resultString stays null.
        /// </summary>
        private void SoftwareScanCompleted(ScanReason reason, SoftwareScanTypes scanType,
            DateTime startTime, DateTime stopTime, CancellationTokenSource cancelToken)
        {
            string? resultString = null;

            try
            {
                var scanInfo = new SoftwareScanInfo()
                {
                    SoftwareScanType = scanType,
                    ScanReason = $"{reason}",
                    StartTime = startTime,
                    StopTime = stopTime,
                    Duration = stopTime - startTime,
                    WasCancelled = cancelToken.IsCancellationRequested,
                };

                // Each case checks the same token, so a cancellation made after the scan ended
                // still marks it as cancelled.
                switch (scanType)
                {
                    case SoftwareScanTypes.SoftwareQuickScan:
                        resultString = cancelToken.IsCancellationRequested
                            ? "ScanMan - Software quick scan was cancelled."
                            : "ScanMan - Software quick scan completed.";
                        _events.FireEvent(this, AppEventType.SoftwareQuickScanComplete, scanInfo);
                        break;
                    case SoftwareScanTypes.SoftwareFullScan:
                        resultString = cancelToken.IsCancellationRequested
                            ? "ScanMan - Software full scan was cancelled."
                            : "ScanMan - Software full scan completed.";
                        _events.FireEvent(this, AppEventType.SoftwareFullScanComplete, scanInfo);
                        break;
                    case SoftwareScanTypes.SoftwareExtendedScan:
                        resultString = cancelToken.IsCancellationRequested
                            ? "ScanMan - Software extended scan was cancelled."
                            : "ScanMan - Software extended scan completed.";
                        _events.FireEvent(this, AppEventType.SoftwareExtendedScanComplete, scanInfo);
                        break;
                }

                if (!string.IsNullOrEmpty(resultString))
                {
                    LogMessage(LogMessageType.eInfo, resultString);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.eError, $"ScanMan::SoftwareScanCompleted() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// The lock pairs with GetCancellationTokenSource. Clearing the field means the next scan
        /// gets a new, uncancelled source instead of one that is already cancelled.
        /// </summary>
        public void StopAllScans()
        {
            lock (this)
            {
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Creates the shared source on first use under the lock, so scans starting at the same
        /// time get the same source and one StopAllScans call cancels all of them.
        /// </summary>
        private CancellationTokenSource GetCancellationTokenSource()
        {
            lock (this)
            {
                _cancellationTokenSource ??= new CancellationTokenSource();
            }
            return _cancellationTokenSource;
        }
    }
}

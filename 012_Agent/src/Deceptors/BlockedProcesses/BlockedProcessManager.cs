/*
 * Maintains three user-managed lists (blocked certificate thumbprints, blocked MD5 hashes and
 * allowed MD5 hashes) plus a cache of image paths already judged not to be deceptors. It persists
 * each list as a single JSON record and pushes the lists to the JitDriver through
 * JitBlockedProcesses. Initialize reloads the persisted state. Start then begins driver
 * monitoring, replays events the driver queued while no one was listening, sends all three lists
 * and enables or disables blocking. Driver events then arrive on the session handler: plain starts
 * are checked against deceptor data and killed on background tasks, and driver-blocked starts
 * become history records. Every list change follows one pattern: update the list and its persisted
 * record while holding _lock, then resend that list to the driver after the lock is released.
 */
using Agent.AppEvents;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Win32;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans;
using Torvabex.Client.Scans.Deceptors;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.Model.Software;
using JitDriverLib;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Deceptors.BlockedProcesses
{
    /// <summary>
    /// Every log line in this class goes through LogMessage, inherited from MessageLogSource, which
    /// is given the log passed to the constructor.
    /// </summary>
    public class BlockedProcessManager : MessageLogSource
    {
        /// <summary>
        /// Receives each AppEventType notification raised here, such as driver blocks, live kills,
        /// scan progress and history updates.
        /// </summary>
        private IAppEventDistributor _events = null;
        private IMessageLog _logger = null;
        /// <summary>
        /// Initialize tolerates a null store and falls back to empty collections. Every mutating
        /// method calls it directly, so adding, removing, clearing and history writes need a real
        /// instance.
        /// </summary>
        private IDBPersist _persistence = null;
        /// <summary>
        /// Each of these names one persistence collection. Each collection is treated as holding
        /// one current record: writers purge the collection and then store a fresh record, and
        /// readers take it back with FindMaxJSONRecordType.
        /// </summary>
        private readonly string _blockedCertsCollectionName = "BlockedCertsCollection";
        private readonly string _blockedProcsMD5CollectionName = "BlockedProcessesMD5Collection";
        private readonly string _allowedProcsMD5CollectionName = "AllowedProcessesMD5Collection";
        private readonly string _blockedProcsHistoryCollectionName = "BlockedProcessHistoryCollection";
        private readonly string _liveValidatedAppsCollection = "LiveValidatedAppsCollection";
        /// <summary>
        /// Guards the three lists, _recentlyBlocked, _liveValidatedApps and the persistence
        /// read-modify-write steps around them. Driver pushes happen outside it, and nested locking
        /// of this object by the same thread is allowed because Monitor locks are reentrant.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// These two fields are volatile because UpdateSettings and UpdateScanResults replace them
        /// while driver-event and background-scan threads read them without taking _lock.
        /// </summary>
        private volatile DeceptorData _deceptorDetectorData = null;
        private volatile DeceptorScan _deceptorScan = null;
        /// <summary>
        /// Created in the constructor and wired to the three handlers below. Start,
        /// EnableBlockedProcs, Stop and DisableBlockedProcs all call it without a null check.
        /// </summary>
        private JitDriverSessionManager _driverSessionManager = null;
        /// <summary>
        /// For certificate entries, FilePathName holds the certificate subject and Hash holds the
        /// thumbprint. In all three lists, entries are matched by comparing Hash byte by byte with
        /// SequenceEqual.
        /// </summary>
        private List<BlockedProcess> _blockedCerts = new List<BlockedProcess>();
        private List<BlockedProcess> _blockedProcesesMD5 = new List<BlockedProcess>();
        private List<BlockedProcess> _allowedProcesesMD5 = new List<BlockedProcess>();
        /// <summary>
        /// Keyed by BlockedProcessRecord.InstanceID. It only holds records added by
        /// AddBlockedProcHistory during this run, which lets GetBlockedProcessRecord find them by
        /// id.
        /// </summary>
        private Dictionary<Guid, BlockedProcessRecord> _recentlyBlocked = new Dictionary<Guid, BlockedProcessRecord>();
        /// <summary>
        /// Key and value are both the same image path. A path is stored here once it was neither a
        /// deceptor nor the child of one, so later process starts and scans skip the check.
        /// UpdateSettings prunes paths that new settings mark as deceptors, and Stop persists the
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> _liveValidatedApps = new Dictionary<string, string>();

        /// <summary>
        /// Does not start monitoring; that happens in Start. Failures while creating the session or
        /// preparing the storage folder are logged and not rethrown, so construction always
        /// completes.
        /// </summary>
        public BlockedProcessManager(IAppEventDistributor events, IMessageLog log, IDBPersist persistence) : base(log)
        {
            _events = events;
            _persistence = persistence;

            try
            {
                // A new GUID string names the driver session of each instance.
                _driverSessionManager = new JitDriverSessionManager(Guid.NewGuid().ToString());
                // The handlers are attached before any monitoring starts, so the first batch of
                // events cannot arrive without a handler.
                _driverSessionManager.OnProcessEvents += _driverSessionManager_OnProcessEvents;
                _driverSessionManager.OnProcessMonitoringEnd += _driverSessionManager_OnProcessMonitoringEnd;
                _driverSessionManager.OnProcessMonitoringStart += _driverSessionManager_OnProcessMonitoringStart;

                // The folder is created before JitDriverRegState.ExtraPath is pointed at it, so
                // the setting never refers to a missing directory.
                if (!Directory.Exists(AppDirectories.JitDriverStoragePath))
                {
                    Directory.CreateDirectory(AppDirectories.JitDriverStoragePath);
                }

                JitDriverRegState.ExtraPath = AppDirectories.JitDriverStoragePath;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager() - Could not update or create the JitDriver storage path '{DriverStoragePath}'.", ex);
            }
        }

        /// <summary>
        /// Returns the result of DeepCopy on the list, taken while holding _lock, so the internal
        /// list reference never leaves the class. The two properties below follow the same rule.
        /// </summary>
        public List<BlockedProcess> BlockedCerts
        {
            get
            {
                lock (_lock)
                {
                    return _blockedCerts.DeepCopy();
                }
            }
        } 

        public List<BlockedProcess> BlockedProceses
        {
            get
            {
                lock (_lock)
                {
                    return _blockedProcesesMD5.DeepCopy();
                }
            }
        }

        public List<BlockedProcess> AllowedProceses
        {
            get
            {
                lock (_lock)
                {
                    return _allowedProcesesMD5.DeepCopy();
                }
            }
        }

        /// <summary>
        /// Must run before Start, so that Start sends the persisted lists to the driver instead of
        /// the empty ones set by the field initializers. Any exception is logged and rethrown.
        /// </summary>
        public void Initialize(DeceptorData deceptorData, DeceptorScan deceptorScan)
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager is initializing...");
                _deceptorDetectorData = deceptorData;
                _deceptorScan = deceptorScan;

                // All four collections are replaced in one locked step, so readers never see a mix
                // of old and reloaded lists. A null store or a missing record yields an empty
                // collection.
                lock (_lock)
                {
                    _blockedCerts = _persistence?.FindMaxJSONRecordType<List<BlockedProcess>>(_blockedCertsCollectionName) ?? new List<BlockedProcess>();
                    _blockedProcesesMD5 = _persistence?.FindMaxJSONRecordType<List<BlockedProcess>>(_blockedProcsMD5CollectionName) ?? new List<BlockedProcess>();
                    _allowedProcesesMD5 = _persistence?.FindMaxJSONRecordType<List<BlockedProcess>>(_allowedProcsMD5CollectionName) ?? new List<BlockedProcess>();
                    _liveValidatedApps = _persistence?.FindMaxJSONRecordType<Dictionary<string, string>>(_liveValidatedAppsCollection) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::Initialize() - Exception caught!", ex);
                throw;
            }       
        }

        /// <summary>
        /// Runs in a fixed order: start the monitoring session, drain events the driver recorded
        /// while nothing was listening, push certificates, then blocked hashes, then allowed
        /// hashes, and finally enable or disable blocking. Any exception is logged and rethrown to
        /// the caller.
        /// </summary>
        public void Start(bool enableBlockedProcs, bool doLiveDeceptorScan)
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::Start()");

                _driverSessionManager.StartMonitoringAllProcs(false);

                // Missed events are read only after monitoring has started, so they are handled
                // before the lists are refreshed.
                CheckForMissedEvents();

                LogMessage(LogMessageType.Information, "BlockedProcessManager - Updating blocked processes in the driver.");

                SetBlockedCerts();
                SetBlockedProcessesMD5();
                SetAllowedProcessesMD5();

                if(enableBlockedProcs)
                {
                    EnableBlockedProcs(doLiveDeceptorScan);
                }
                else
                {
                    // With blocking turned off, this stops the session that was just started.
                    // Passing false keeps the lists already sent to the driver.
                    DisableBlockedProcs(false);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::Start() - Exception caught!", ex);
                throw;
            }
        }
       
        /// <summary>
        /// Returns quietly, with only a warning logged, when the driver service is not installed.
        /// Otherwise it restarts the session if an earlier Disable stopped it, then turns on
        /// blocking in the driver.
        /// </summary>
        public void EnableBlockedProcs(bool doLiveDeceptorScan)
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::EnableBlockedProcs()");

                if (!JitDriverServiceConrol.IsInstalled())
                {
                    LogMessage(LogMessageType.Warning, "BlockedProcessManager::EnableBlockedProcs() - driver is not installed.");
                    return;
                }

                if(!_driverSessionManager.IsRunning)
                {
                    _driverSessionManager.StartMonitoringAllProcs(false);
                }

                JitBlockedProcesses.EnableBlockedProcesses();

                if (doLiveDeceptorScan)
                {
                    // ScanRunningApps runs on a background task, so this method reports success
                    // before the live scan has finished.
                    ScanRunningApps();
                }

                LogMessage(LogMessageType.Success, "Blocked processes are enabled!");
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::EnableBlockedProcs() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// A session that fails to stop is logged as Critical but does not prevent the
        /// validated-app cache from being persisted. Only an exception aborts the remaining steps.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager is stopping...");

                if(!_driverSessionManager.Stop(out Exception ex))
                {
                    LogMessage(LogMessageType.Critical, "BlockedProcessManager::Stop() - The driver session may not have shutdown correctly.", ex);
                }

                PersistValidatedProcesses();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::Stop() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns early, leaving everything untouched, when the driver is not installed. Otherwise
        /// it stops the session first so no further process events are handled.
        /// </summary>
        public void DisableBlockedProcs(bool clearDriver)
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::DisableBlockedProcs()");

                if (!JitDriverServiceConrol.IsInstalled())
                {
                    LogMessage(LogMessageType.Information, "BlockedProcessManager::DisableBlockedProcs() - driver is not installed.");
                    return;
                }

                if(!_driverSessionManager.Stop(out Exception ex))
                {
                    LogMessage(LogMessageType.Critical, "BlockedProcessManager::DisableBlockedProcs() - The driver session may not have shutdown correctly.", ex);
                }

                if (clearDriver)
                {
                    // With clearDriver set, all three user lists are wiped from memory, from
                    // persistence and from the driver. This cannot be undone afterwards.
                    ClearAddedBlockedProcs(true, true, true);
                }

                JitBlockedProcesses.DisableBlockedProcesses();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::DisableBlockedProcs() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Clears only the in-memory cache. The persisted copy is overwritten with the emptied
        /// dictionary at the next Stop.
        /// </summary>
        public void ClearValidatedLiveApps()
        {
            lock(_lock)
            {
                _liveValidatedApps?.Clear();
            }
        }

        /// <summary>
        /// Each flag is handled on its own. For each one, the persisted record is purged and the
        /// list emptied under _lock, and then that list is resent. The blocked-hash resend still
        /// includes the deceptor-scan hashes, so the driver's blocked list is not necessarily empty
        /// afterwards.
        /// </summary>
        public void ClearAddedBlockedProcs(bool clearProcesses, bool clearWhiteList, bool clearAddedCerts)
        {
            try
            {
                if (clearProcesses)
                {
                    LogMessage(LogMessageType.Information, "BlockedProcessManager - Clearing blocked processes...");

                    lock (_lock)
                    {
                        _persistence.PurgeJSONRecords<List<BlockedProcess>>(this._blockedProcsMD5CollectionName);
                        _blockedProcesesMD5.Clear();
                    }

                    SetBlockedProcessesMD5();
                }

                if (clearWhiteList)
                {
                    LogMessage(LogMessageType.Information, "BlockedProcessManager - Clearing allowed processes.");

                    lock (_lock)
                    {
                        _persistence.PurgeJSONRecords<List<BlockedProcess>>(this._allowedProcsMD5CollectionName);
                        _allowedProcesesMD5.Clear();
                    }

                    SetAllowedProcessesMD5();
                }

                if (clearAddedCerts)
                {
                    LogMessage(LogMessageType.Information, "BlockedProcessManager - Clearing blocked certs.");

                    lock (_lock)
                    {
                        _persistence.PurgeJSONRecords<List<BlockedProcess>>(this._blockedCertsCollectionName);
                        _blockedCerts.Clear();
                    }

                    SetBlockedCerts();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::ClearBlockedProcs() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// A null argument is logged as Critical but still stored. With null data, IsDeceptor finds
        /// no deceptors and returns false, so the pruning below removes nothing.
        /// </summary>
        public void UpdateSettings(DeceptorData deceptorData)
        {
            try
            {
                if(deceptorData == null)
                {
                    LogMessage(LogMessageType.Critical, "BlockedProcessManager::UpdateSettings() - DeceptorData is null!");
                }

                _deceptorDetectorData = deceptorData;

                lock(_lock)
                {
                    // Remove any validated live apps that are now deceptors
                    List<string> removeList = new List<string>();

                    // The keys are copied with ToList and the removals are done in a second pass,
                    // because removing entries from a Dictionary while enumerating it throws
                    // InvalidOperationException.
                    _liveValidatedApps?.Keys.ToList().ForEach(v =>
                    {
                        if (IsDeceptor(v))
                        {
                            removeList.Add(v);
                        }
                    });

                    removeList.ForEach(f =>
                    {
                        _liveValidatedApps.Remove(f);
                    });
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::UpdateSettings() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Only the blocked-hash list is resent, because it is the only driver list built from the
        /// deceptor scan's MD5 hashes.
        /// </summary>
        public void UpdateScanResults(DeceptorScan deceptorScan)
        {
            try
            {
                _deceptorScan = deceptorScan;

                SetBlockedProcessesMD5();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::UpdateScanResults() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// A missing file throws FileNotFoundException, which is logged and rethrown. If the file's
        /// hash is already in the list, nothing is persisted and nothing is sent to the driver.
        /// </summary>
        public void BlockProcess(string filePathName, string tag)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    throw new FileNotFoundException($"The file '{filePathName}' does not exist!");
                }

                var blockedProc = BlockedProcess.Create(filePathName, tag);

                lock(_lock)
                {
                    // Duplicates are detected by hash alone. The same binary under two different
                    // paths or tags is therefore added only once, keeping the first tag.
                    if(_blockedProcesesMD5.FindIndex(bp => bp.Hash.SequenceEqual(blockedProc.Hash)) == -1)
                    {
                        // Add this process to the blocked list
                        _blockedProcesesMD5.Add(blockedProc);
                        UpdatePersistedList(_blockedProcesesMD5, _blockedProcsMD5CollectionName);
                    }
                    else
                    {
                        // Setting the local to null marks that nothing changed, so the driver push
                        // below is skipped.
                        blockedProc = null;
                    }
                }

                if(blockedProc != null)
                {
                    SetBlockedProcessesMD5();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::BlockProcess() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// BlockedProcess.Create works from the path, so the file must still exist and be readable
        /// for the hash to match. Returns true only when an entry was removed, and only then
        /// resends the list.
        /// </summary>
        public bool RemoveBlockedProcess(string filePathName)
        {
            try
            {
                var index = -1;              

                lock(_lock)
                {
                    var blockedProc = BlockedProcess.Create(filePathName, string.Empty);
                    index = _blockedProcesesMD5.FindIndex(bc => bc.Hash.SequenceEqual(blockedProc.Hash));

                    if (index == -1)
                    {
                        // Not in the blocked list
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager::RemovedBlockedProcess() - The process '{filePathName}' is not blocked.");
                    }
                    else
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager::RemovedBlockedProcess() - The process '{filePathName}' is being removed from the block list.");

                        _blockedProcesesMD5.RemoveAt(index);
                        UpdatePersistedList(_blockedProcesesMD5, _blockedProcsMD5CollectionName);
                    }
                }

                if(index >= 0)
                {
                    SetBlockedProcessesMD5();
                }

                return index >= 0;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::AllowProcess() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the thumbprint as the hex string produced by Hashes.GetHashString. For an
        /// unsigned file, CreateFromSignedFile throws CryptographicException, and the method
        /// returns an empty string instead of throwing.
        /// </summary>
        public string BlockProcessCert(string filePathName, string tag)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    throw new FileNotFoundException($"BlockedProcessManager::BlockProcessCert() - The file '{filePathName}' does not exist!");
                }

                X509Certificate signingCert = X509Certificate.CreateFromSignedFile(filePathName);

                string subjName = signingCert.Subject;
                // GetCertHash returns the SHA-1 hash of the certificate, which BlockCert stores as
                // the thumbprint and the driver matches against.
                byte[] hash = signingCert.GetCertHash();

                BlockCert( subjName, hash, tag);

                var certStr = Hashes.GetHashString(hash);
                LogMessage(LogMessageType.Information, $"BlockedProcessManager::BlockProcessCert() - the certificate for file '{filePathName}' is now blocked. " +
                    $"The certificate thumbprint is '{certStr}'.");

                return certStr;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                LogMessage(LogMessageType.Information, $"BlockedProcessManager::BlockProcessCert() - the file '{filePathName}' is not signed. No cert to block.");
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::BlockProcessCert() - Exception caught!", ex);
                throw;
            }
        }                

        /// <summary>
        /// Returns false both for an unsigned file and for a certificate that was not blocked. Only
        /// a missing file or another error raises an exception.
        /// </summary>
        public bool RemoveBlockedProcessCert(string filePathName)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    throw new FileNotFoundException($"BlockedProcessManager::RemoveBlockProcessCert() - The file '{filePathName}' does not exist!");
                }

                LogMessage(LogMessageType.Information, $"BlockedProcessManager - Attempting to remove the blocked cert for file '{filePathName}'.");

                X509Certificate signingCert = X509Certificate.CreateFromSignedFile(filePathName);

                string subjName = signingCert.Subject;
                byte[] hash = signingCert.GetCertHash();

                return RemoveBlockedCert(subjName, hash);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                LogMessage(LogMessageType.Information, $"BlockedProcessManager::RemoveBlockProcessCert() - the file '{filePathName}' is not signed.");
                return false;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::RemoveBlockProcessCert() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Duplicates are detected by thumbprint alone, and the subject is kept only for display
        /// and logging. The certificate list is resent to the driver even when nothing was added.
        /// </summary>
        public void BlockCert(string subject, byte[] thumbprint, string tag)
        {
            try
            {
                lock (_lock)
                {
                    if (_blockedCerts.FindIndex(bc => bc.Hash.SequenceEqual(thumbprint)) == -1)
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - Blocking certificate for '{subject}' " +
                            $"with thumbprint '{Hashes.GetHashString(thumbprint)}' ");

                        _blockedCerts.Add(new BlockedProcess()
                        {
                            Tag = tag,
                            FilePathName = subject,
                            Hash = thumbprint
                        }) ;

                        UpdatePersistedList(_blockedCerts, _blockedCertsCollectionName);
                    }
                    else
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - The certificate for '{subject}' " +
                            $"with thumbprint '{Hashes.GetHashString(thumbprint)}' is already blocked and will not be re-added.");
                    }
                }

                SetBlockedCerts();
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::BlockCert() - Exception caught!", ex);
                throw;
            }
        }        

        /// <summary>
        /// The subject is used only in log messages. The certificate list is resent to the driver
        /// whether or not an entry was found, and the method returns true only when one was
        /// removed.
        /// </summary>
        public bool RemoveBlockedCert(string subject, byte[] thumbprint)
        {
            try
            {
                int index = -1;

                lock (_lock)
                {
                    index = _blockedCerts.FindIndex(bc => bc.Hash.SequenceEqual(thumbprint));

                    if (index == -1)
                    {
                        // Not in the blocked certs
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - The certificate for '{subject}' " +
                            $"with thumbprint '{Hashes.GetHashString(thumbprint)}' is not blocked.");
                    }
                    else
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - The certificate for '{subject}' " +
                            $"with thumbprint '{Hashes.GetHashString(thumbprint)}' is being removed from blocked certs.");

                        _blockedCerts.RemoveAt(index);

                        UpdatePersistedList(_blockedCerts, _blockedCertsCollectionName);
                    }                    
                }

                SetBlockedCerts();

                return index > -1;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::BlockCert() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike BlockProcess, a missing file throws ArgumentException here. The
        /// BlockedProcessAllowedProcAdded event fires only when a new hash was added, and only
        /// after the driver has received the updated allowed list.
        /// </summary>
        public void AllowProcess(string filePathName, string tag)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    throw new ArgumentException($"BlockedProcessManager::AllowProcess() - The file '{filePathName}' does not exist!");
                }

                var allowedProc = BlockedProcess.Create(filePathName, tag);
                bool added = false;

                lock (_lock)
                {
                    // IsAllowedProcess takes _lock again. Monitor locks are reentrant, so the
                    // nested lock does not deadlock.
                    if (!IsAllowedProcess(allowedProc.Hash))
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - Adding the process '{filePathName}' to the white list of allowed processes.");

                        _allowedProcesesMD5.Add(allowedProc);
                        UpdatePersistedList(_allowedProcesesMD5, _allowedProcsMD5CollectionName);

                        added = true;
                    }
                    else
                    {
                        // Already allowed, don't broadcast change
                        allowedProc = null;

                        LogMessage(LogMessageType.Information, $"BlockedProcessManager - The process '{filePathName}' is already whitelisted and will not be re-added.");
                    }
                }

                if (added)
                {
                    SetAllowedProcessesMD5();
                    _events.FireEvent(this, AppEventType.BlockedProcessAllowedProcAdded, allowedProc);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::AllowProcess() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Any exception during the lookup is logged and reported as not allowed.
        /// </summary>
        private bool IsAllowedProcess(byte[] md5Hash)
        {
            try
            {
                lock (_lock)
                {
                    return _allowedProcesesMD5.FindIndex(bc => bc.Hash.SequenceEqual(md5Hash)) > -1;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsAllowedProcess() - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// Any exception during the lookup is logged and reported as not blocked.
        /// </summary>
        private bool IsBlockedProcess(byte[] md5Hash)
        {
            try
            {
                lock (_lock)
                {
                    return _blockedProcesesMD5.FindIndex(bc => bc.Hash.SequenceEqual(md5Hash)) > -1;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsAllowedProcess() - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// If the file no longer exists, its hash cannot be computed, so the path is compared
        /// instead, ignoring case. For example, a stored "C:\App\X.exe" matches a query for
        /// "c:\app\x.exe" once the file has been deleted. If the file exists, only its hash
        /// decides. Errors give false.
        /// </summary>
        public bool IsAllowedProcess(string filePathName)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    // If the file doesnt exist, try comparing the full path
                    lock(_lock)
                    {
                        return _allowedProcesesMD5.FindIndex(bc => bc.FilePathName.ToLower() == filePathName.ToLower()) > -1;
                    }
                }

                var allowedProc = BlockedProcess.Create(filePathName, string.Empty);
                return IsAllowedProcess(allowedProc.Hash);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsAllowedProcess(string) - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// Follows the same two-way rule as IsAllowedProcess(string): a case-insensitive path match
        /// when the file is missing, and a hash match when it exists. Errors give false.
        /// </summary>
        public bool IsBlockedProcess(string filePathName)
        {
            try
            {
                if (!File.Exists(filePathName))
                {
                    lock(_lock)
                    {
                        return _blockedProcesesMD5.FindIndex(bc => bc.FilePathName.ToLower() == filePathName.ToLower()) > -1;
                    }
                }

                var blockedProc = BlockedProcess.Create(filePathName, string.Empty);
                return IsBlockedProcess(blockedProc.Hash);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsBlockedProcess(string) - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// bp receives a DeepCopy of the first entry with a matching hash, or null when there is
        /// none. Unlike the IsBlockedProcess methods, an exception here is rethrown and not turned
        /// into false.
        /// </summary>
        public bool FindBlockedProcess(byte[] md5Hash, out BlockedProcess? bp)
        {
            bp = null;

            try
            {
                lock(_lock)
                {
                    bp = _blockedProcesesMD5.FirstOrDefault(bc => bc.Hash.SequenceEqual(md5Hash))?.DeepCopy();
                    return (bp != null);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsBlockedProcess(string) - Exception caught!", ex);
                throw;
            }

        }
        
        /// <summary>
        /// Returns true only when an entry was removed. In that case a live scan follows, because a
        /// running process that was allowed may now be a deceptor that should be killed.
        /// </summary>
        public bool RemoveAllowedProcess(string filePathName)
        {             
            try
            {
                int index = -1;

                lock (_lock)
                {
                    var allowedProc = BlockedProcess.Create(filePathName, string.Empty);
                    index = _allowedProcesesMD5.FindIndex(bc => bc.Hash.SequenceEqual(allowedProc.Hash));

                    if (index == -1)
                    {
                        // Not in the allowed list
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager::RemovedAllowedProcess() - The process '{filePathName}' is not white listed.");
                    }
                    else
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager::RemovedAllowedProcess() - The process '{filePathName}' is being removed from the white list.");

                        _allowedProcesesMD5.RemoveAt(index);
                        UpdatePersistedList(_allowedProcesesMD5, _allowedProcsMD5CollectionName);
                    }
                }

                if (index >= 0)
                {
                    SetAllowedProcessesMD5();
                    ScanRunningApps();
                }

                return index >= 0;                
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::RemovedAllowedProcess() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// The record comes only from the in-memory _recentlyBlocked, so an id from an earlier run
        /// gives an empty record and an empty history. The history is the persisted list for the
        /// record's image path. It may already contain this record, if the background task in
        /// AddBlockedProcHistory has stored it.
        /// </summary>
        public BlockedProcessRecordHistory GetBlockedProcessRecord(Guid recordID)
        {
            try
            {
                BlockedProcessRecord? bpr = null;
                List<BlockedProcessRecord>? historyRecords = null;

                lock(_lock)
                {
                    if(_recentlyBlocked.TryGetValue(recordID, out bpr))
                    {
                        // Check persistence
                        var history = _persistence.FindMaxJSONRecordType<Dictionary<string, List<BlockedProcessRecord>>>(_blockedProcsHistoryCollectionName);
                        history?.TryGetValue(bpr.ImageFilePathName, out historyRecords);
                    }                    
                }

                // Don't return nulls
                return new BlockedProcessRecordHistory()
                {
                    Record = bpr ?? new BlockedProcessRecord(),
                    History = historyRecords ?? new List<BlockedProcessRecord>()
                };
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::GetBlockedProcessRecordHistory() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the persisted dictionary on every call. A missing record gives a new, empty
        /// dictionary, never null.
        /// </summary>
        public Dictionary<string, List<BlockedProcessRecord>> GetBlockedProcHistory()
        {
            try
            {
                lock (_lock)
                {
                    return _persistence.FindMaxJSONRecordType<Dictionary<string, List<BlockedProcessRecord>>>(_blockedProcsHistoryCollectionName) ?? new Dictionary<string, List<BlockedProcessRecord>>();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::GetBlockedProcHistory() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Purges only the persisted history. Records in _recentlyBlocked remain, so
        /// GetBlockedProcessRecord can still find them for the rest of the run.
        /// </summary>
        public void ClearBlockedProcHistory()
        {
            try
            {
                lock (_lock)
                {
                    _persistence.PurgeJSONRecords<Dictionary<string, List<BlockedProcessRecord>>>(_blockedProcsHistoryCollectionName);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::ClearBlockedProcHistory() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Static, so it can run without an instance. It deletes the driver storage folder and
        /// ignores any failure.
        /// </summary>
        public static void DoUninstall()
        {
            try
            {
                if (Directory.Exists(AppDirectories.JitDriverStoragePath))
                {
                    AppDirectories.DeleteDirectory(AppDirectories.JitDriverStoragePath);
                }
            }
            catch (Exception)
            {
                // Don't bother with this one
            }
        }

        #region Private
        /// <summary>
        /// Only the thumbprint bytes are sent, because the driver matches certificates by hash.
        /// When no certificates remain, the driver list is cleared instead of being sent an empty
        /// list.
        /// </summary>
        private void SetBlockedCerts()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::SetBlockedCerts() - Setting blocked certificates in the driver.");

                // Create a map to get rid of any dupes for certs  
                Dictionary<byte[], byte[]> certsMap = new Dictionary<byte[], byte[]>();

                lock (_lock)
                {
                    _blockedCerts.ForEach(cert =>
                    {
                        // The driver is just looking for a hash to match, so there is no need to pass the subject name to it.
                        if (!certsMap.TryGetValue(cert.Hash, out byte[] hash))
                        {
                            certsMap.Add(cert.Hash, cert.Hash);
                        }
                    });
                }

                if(certsMap.Count > 0)
                {
                    JitBlockedProcesses.SetBlockedCerts(new List<byte[]>(certsMap.Values));                    
                }
                else
                {
                    JitBlockedProcesses.ClearBlockedCerts();
                }                
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::SetBlockedCerts() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// The list sent to the driver joins the deceptor-scan MD5 hashes and the user-blocked
        /// hashes. For example, 3 scan hashes and 2 user hashes send 5 entries; with none at all,
        /// the driver list is cleared.
        /// </summary>
        private void SetBlockedProcessesMD5()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::SetBlockedProcessesMD5() - Sending blocked processes (MD5) to the driver.");

                var hashes = new List<byte[]>();

                // Start with the processes from the app deceptors data
                _deceptorScan?.GetMD5Hashes()?.ForEach(md5 =>
                {
                    try
                    {
                        if(!string.IsNullOrEmpty(md5))
                        {
                            hashes.Add(Hashes.HashBytesFromHashString(md5));
                        }                        
                    }
                    catch(Exception ex)
                    {
                        // This should never happen because this should have been checked as the deceptor scan object was instantiated
                        LogMessage(LogMessageType.Critical, $"BlockedProcessManager::SetBlockedProcessesMD5() - Deceptor feed has corrupted or unreadable MD5 hash value: '{md5}'.", ex);
                    }                    
                });

                // Add any user added MD5's
                lock (_lock)
                {
                    foreach(var bp in _blockedProcesesMD5)
                    {
                        hashes.Add(bp.Hash);
                    }
                }

                // Send data to the driver, or clear it when there is none.
                if(hashes.Count > 0)
                {
                    JitBlockedProcesses.SetBlockedProcessesMD5(hashes);
                }
                else
                {
                    JitBlockedProcesses.ClearBlockProcessesMD5();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::SetBlockedProcessesMD5() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Purges the collection and then stores the whole dictionary again, so the collection
        /// holds one current record, as the other collections do.
        /// </summary>
        private void PersistValidatedProcesses()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::PersistValidatedProcesses() - Storing validated process.");

                lock (_lock)
                {
                    _persistence.PurgeJSONRecords<Dictionary<string, string>>(_liveValidatedAppsCollection);
                    _persistence.StoreJSONRecord<Dictionary<string, string>>(_liveValidatedApps, _liveValidatedAppsCollection);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::PersistValidatedProcesses() - Exception caught!", ex);
                throw;
            }
        }            

        /// <summary>
        /// Unlike the blocked list, the allowed list contains only hashes the user added; nothing
        /// from the deceptor scan is merged in.
        /// </summary>
        private void SetAllowedProcessesMD5()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager::SetAllowedProcessesMD5() - Sending allowed processes (MD5 whitelist) to the driver.");

                var hashes = new List<byte[]>();

                // Add any user added MD5's
                lock (_lock)
                {
                    foreach (var bp in _allowedProcesesMD5)
                    {
                        hashes.Add(bp.Hash);
                    }
                }

                // Send data to the driver, or clear it when there is none.
                if (hashes.Count > 0)
                {
                    JitBlockedProcesses.SetAllowedProcessesMD5(hashes);
                }
                else
                {
                    JitBlockedProcesses.ClearAllowedProcessesMD5();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::SetAllowedProcessesMD5() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Every caller holds _lock while calling this. Storage errors are logged and swallowed, so
        /// the in-memory list and the driver still update. Persistence may then lag behind until
        /// the next successful write.
        /// </summary>
        private void UpdatePersistedList(List<BlockedProcess> processList, string collectionName)
        {
            try
            {
                _persistence.PurgeJSONRecords<List<BlockedProcess>>(collectionName);
                _persistence.StoreJSONRecord(processList, collectionName);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::UpdatePersistedList() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// Events the driver queued while it was unmonitored are replayed as Driver records.
        /// Illegal-access events are each reported on their own and are not written to history. All
        /// other events go to history and are also sent together in one JitDriverMissedEvents
        /// event. Errors are logged and do not stop Start.
        /// </summary>
        private void CheckForMissedEvents()
        {
            try
            {
                var missedEvents = JitBlockedProcesses.ReadMissedProcessEvents();
                List<BlockedProcessRecord> missedBpRecords = new List<BlockedProcessRecord>();

                // Register the event with the dashboard
                foreach (var ev in missedEvents)
                {
                    var bpr = new BlockedProcessRecord(ev, BlockedProcessType.Driver, null);

                    if (ev.eventType == JitEventType.ProcessIllegal_Access)
                    {
                        _events.FireEvent(this, AppEventType.JitDriverIllegalAccess, bpr);
                    }
                    else
                    {
                        missedBpRecords.Add(bpr);
                        AddBlockedProcHistory(bpr);
                    }
                }

                if(missedBpRecords.Count > 0)
                {
                    _events.FireEvent(this, AppEventType.JitDriverMissedEvents, missedBpRecords);
                }
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::CheckForMissedEvents() - Exception caught!", ex);
            }
        }

        /// <summary>
        /// The try block wraps the whole batch, so an exception on one event skips the events after
        /// it in the same batch.
        /// </summary>
        private void _driverSessionManager_OnProcessEvents(object? sender, JitProcessEventEventArgs e)
        {
            try
            {
                e.JitProcessEvents.ForEach(ev =>
                {
                    switch (ev.eventType)
                    {
                        // Plain starts are checked for deceptors synchronously on the thread that
                        // raised the event. Any kills run on separate tasks.
                        case JitEventType.ProcessStart:

                            // Diligence task (kill before start if the process is a blocked process)
                            CheckForLiveDeceptors(ev);


                            break;

                        // These three driver block reasons are handled the same way: a Driver-type
                        // record is added to history and a JitDriverBlockedProcess event is
                        // raised.
                        case JitEventType.ProcessStart_Blocked:
                        case JitEventType.ProcessStart_BlockedHash:
                        case JitEventType.ProcessStart_BlockedCert:
                            // Indication that the driver blocked process start                    
                            LogMessage(LogMessageType.Critical, $"BlockedProcessMonitor - The process '{ev.imageFilePathName}'" + 
                                $" attempted to start. JitDriver event type was '{ev.eventType.ToString()}'");
                            var blockedProc = new BlockedProcessRecord(ev, BlockedProcessType.Driver, null);
                            AddBlockedProcHistory(blockedProc);
                            _events.FireEvent(this, AppEventType.JitDriverBlockedProcess, blockedProc);
                            break;

                        // Illegal-access attempts are only logged and reported. They are not added
                        // to the blocked history.
                        case JitEventType.ProcessIllegal_Access:                   
                            // Broadcast a dashboard event
                            LogMessage(LogMessageType.Warning, $"BlockedProcessMonitor - The process '{ev.imageFilePathName}' " + 
                                "attempted to access the JitDriver!!!");
                            var record = new BlockedProcessRecord(ev, BlockedProcessType.Driver, null);                            
                            _events.FireEvent(this, AppEventType.JitDriverIllegalAccess, record);
                            break;

                        default:
                            break;
                    }
                });
            }
            catch(Exception ex)
            {
                LogMessage(LogMessageType.Error, $"BlockedProcessMonitor - Exception caught processing process events!", ex);
            }
        }

        /// <summary>
        /// Cached paths return at once. A deceptor image is killed. Otherwise the process's
        /// ancestors are checked, and the path is cached as validated only when that check returns
        /// 0, meaning no deceptor ancestor was found.
        /// </summary>
        private void CheckForLiveDeceptors(JitProcessEvent ev)
        {
            BlockedProcessRecord bpr;

            try
            {
                // Trims leading backslashes and question marks, so an NT-style "\??\C:\x.exe"
                // becomes "C:\x.exe", the form used as the cache key. A null image path leaves the
                // key null, and ContainsKey then throws; the exception is caught below.
                string leafFilePath = ev.imageFilePathName?.TrimStart('\\', '?');

                // Check the validated live apps list, leaf name only (no depth)
                lock (_lock)
                {
                    if (_liveValidatedApps.ContainsKey(leafFilePath))
                    {
                        // No need to validate leaf name
                        return;
                    }
                }

                // Check to see if this process is a blacklisted deceptor
                if (IsDeceptor(leafFilePath))
                {
                    // The record is built before the task starts and then captured by it. The kill
                    // therefore runs without holding up the driver event thread.
                    bpr = new BlockedProcessRecord(ev, BlockedProcessType.LiveKill, null);                    

                    // Live deceptor found, kill it.
                    Task.Run(() => KillLiveDeceptor(bpr, true));
                }
                else
                {
                    // Check if this process's parent(s) match a live deceptor
                    if (CheckForDeceptiveParents(ev.hProcess, leafFilePath) == 0)
                    {
                        // This process is not deceptor, it should be whitelisted
                        lock (_lock)
                        {
                            // Checked again because _lock was released during the deceptor and
                            // parent checks, and another event may have added the same path in the
                            // meantime.
                            if (!_liveValidatedApps.ContainsKey(leafFilePath))
                            {
                                _liveValidatedApps.Add(leafFilePath, leafFilePath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                LogMessage(LogMessageType.Error, $"BlockedProcessMonitor::CheckForLiveDeceptors - Exception caught!", ex2);
            }
        }        

        // Checks a process's parents to see if any of the parents are a live deceptor
        private int CheckForDeceptiveParents(IntPtr hProcess, string imageFilePathName)
        {
            try
            {
                // The pointer value is narrowed to 32 bits and passed as the uint identifier that
                // GetProcessTreeSnapInfo expects.
                ProcessTreeSnapInfo? checkProc = ProcExplorer.GetProcessTreeSnapInfo((uint)hProcess.ToInt32());

                if (checkProc == null)
                {
                    // The process could not be looked up
                    return -1;
                }

                // Walks from the returned node up through ParentProcessInfo until it reaches null.
                // On the first node whose main module is a deceptor, it starts a LiveKillParent
                // kill of the original process and returns 1.
                while (checkProc != null)
                {
                    // Validate the image
                    string? parentFilePathName = checkProc.ProcessSnapshot.GetMainModuleFilePathName();

                    // Check to see if this process's parent is a blacklisted deceptor
                    if (IsDeceptor(parentFilePathName))
                    {
                        var bpr = new BlockedProcessRecord(hProcess, imageFilePathName, BlockedProcessType.LiveKillParent, parentFilePathName);

                        // Live deceptor found, kill it.
                        Task.Run(() => KillLiveDeceptor(bpr, true));

                        return 1;
                    }

                    checkProc = checkProc.ParentProcessInfo;
                }
            }
            catch (Exception ex2)
            {
                // An exception during the walk is logged and also leads to a return of 0, the same
                // result as finding no deceptor ancestor.
                LogMessage(LogMessageType.Error, $"BlockedProcessMonitor::CheckForDeceptiveParents - Exception caught!", ex2);
            }

            // Didnt find a deceptor parent
            return 0;
        }

        /// <summary>
        /// Returns at once; the scan runs on a thread-pool task. The scan stops early, without
        /// raising the completion event, when the session reports that it is not running. A null
        /// session manager does not stop the scan.
        /// </summary>
        public void ScanRunningApps()
        {
            Task.Run(() =>
            {
                try
                {
                    LogMessage(LogMessageType.Information, "BlockedProcessMonitor - Live deceptor scan is starting.");

                    _events.FireEvent(this, AppEventType.LiveDeceptorScanStarted);

                    // Get a snapshot of the running apps
                    List<ProcSnapInfo> procSnapInfoList = ProcExplorer.GetProcSnapshot(true);

                    // keep track of blocked ids
                    var bprList = new List<BlockedProcessRecord>();

                    // Walk the running apps
                    foreach (var procSnapInfo in procSnapInfoList)
                    {
                        if(_driverSessionManager?.IsRunning == false)
                        {
                            // Bail if we've been stopped
                            return;
                        }

                        string leafFilePathName = procSnapInfo.GetMainModuleFilePathName();
                        lock (_lock)
                        {
                            // Validated paths are skipped, but this scan never adds paths to the
                            // cache. Only process-start checks do that.
                            if (_liveValidatedApps.ContainsKey(leafFilePathName))
                            {                                
                                continue;
                            }
                        }

                        // Check to see if this process is a blacklisted deceptor
                        if (IsDeceptor(leafFilePathName))
                        {
                            var bpr = new BlockedProcessRecord(new IntPtr(procSnapInfo.ProcessID), leafFilePathName, BlockedProcessType.LiveScanKill, null);

                            // Live deceptor found, kill it.
                            Task.Run(() => KillLiveDeceptor(bpr, true));
                            bprList.Add(bpr);
                        }
                        else
                        {
                            // Check if this process's parent(s) match any blocked processes
                            ProcessTreeSnapInfo? checkProc = ProcExplorer.GetProcessTreeSnapInfo(procSnapInfo.ProcessID, procSnapInfoList, 10);

                            // The walk does not stop at the first match. A process with two
                            // deceptor ancestors therefore gets two records and two kill attempts.
                            while (checkProc != null)
                            {
                                string? parentFilePathName = checkProc.ProcessSnapshot?.GetMainModuleFilePathName();

                                // Check to see if this process's parent is a blacklisted deceptor
                                if (IsDeceptor(parentFilePathName))
                                {
                                    var bpr = new BlockedProcessRecord(new IntPtr(procSnapInfo.ProcessID), leafFilePathName, BlockedProcessType.LiveKillParent, parentFilePathName);

                                    // Live deceptor found, kill it.
                                    Task.Run(() => KillLiveDeceptor(bpr, true));
                                    bprList.Add(bpr);
                                }

                                checkProc = checkProc.ParentProcessInfo;
                            }
                        }
                    }

                    LogMessage(LogMessageType.Information, "BlockedProcessMonitor - Live deceptor scan complete.");

                    // bprList holds every deceptor found, added before its kill task finished.
                    // This event therefore reports detections, not confirmed terminations.
                    _events.FireEvent(this, AppEventType.LiveDeceptorScanComplete, new EventPayload<List<BlockedProcessRecord>>(bprList));
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error, "BlockedProcessManager::ScanRunningApps() - Exception caught!", ex);
                }
            });
        }

        /// <summary>
        /// Returns false for an empty path, when no local MD5 could be produced for the file, when
        /// no deceptor data is loaded, or on any exception. Otherwise it returns true only when
        /// FindDeceptors adds at least one match.
        /// </summary>
        private bool IsDeceptor(string imageFilePathName)
        {            
            try
            {
                if (string.IsNullOrEmpty(imageFilePathName))
                {
                    return false;
                }

                DeceptorTargetInfo targetInfo = new DeceptorTargetInfo(new InstalledExe(imageFilePathName, null));

                if (string.IsNullOrEmpty(targetInfo.LocalMD5))
                {
                    return false;
                }

                // Find a deceptor match
                var dsoDeceptors = new List<DsoDeceptor>();
                _deceptorDetectorData?.FindDeceptors(targetInfo, dsoDeceptors);

                return dsoDeceptors.Count > 0;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessManager::IsDeceptor() - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// The allowed list can still cancel a kill at this last step. Whatever the outcome,
        /// LiveDeceptorFound fires once HardKill returns. A record is added to history only when
        /// the termination is counted as successful.
        /// </summary>
        private void KillLiveDeceptor(BlockedProcessRecord bpr, bool checkWhitelist = true)
        {
            try
            {
                if (checkWhitelist)
                {
                    // Check one last time against the allowed list.  Note: don't validate against
                    // allowed certs.  The black/white list is only by process hash.  And in the case
                    // of parent block kills, check against the parent, not the child.
                    byte[] procHash = (bpr.BlockType == BlockedProcessType.LiveKillParent || bpr.BlockType == BlockedProcessType.LiveScanParentKill) ?
                        Hashes.GetProcessHashMD5(bpr.ParentDeceptorFilePathName) : Hashes.HashBytesFromHashString(bpr.MD5);

                    if (IsAllowedProcess(procHash))
                    {
                        LogMessage(LogMessageType.Information, $"BlockedProcessManager::KillLiveDeceptor() - The process '{bpr.ImageFilePathName}' is whitelisted " +
                            $"and will not be shut down.");
                        return;
                    }
                }

                var termResult = ProcExplorer.HardKill(bpr.ProcId.ToInt32(), waitTimeMs: 999, pollMs: 200);

                _events?.FireEvent(this, AppEventType.LiveDeceptorFound, bpr);

                // HardKill is given a 999 ms wait with 200 ms polling. Only these three return
                // values count as terminated; any other value raises LiveDeceptorKillFailed.
                if (termResult == 999 || termResult == 259 || termResult == uint.MaxValue)
                {
                    // Killed with force
                    LogMessage(LogMessageType.Success, $"BlockedProcessManager::KillLiveDeceptor({bpr.BlockTypeName}) - " +
                        $"LIVE DECEPTOR FOUND! Process id '{bpr.ProcId}' with name '{bpr.ImageFilePathName}' has been terminated.");

                    _events.FireEvent(this, AppEventType.LiveDeceptorHardKilled, bpr);
                    AddBlockedProcHistory(bpr);
                }
                else
                {
                    LogMessage(LogMessageType.Critical, $"BlockedProcessManager::KillLiveDeceptor({bpr.BlockTypeName}) - " +
                        $"LIVE DECEPTOR FOUND but could not be terminated! Process id is '{bpr.ProcId}' with name '{bpr.ImageFilePathName}'.");

                    _events?.FireEvent(this, AppEventType.LiveDeceptorKillFailed, bpr);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "BlockedProcessMonitor::KillLiveDeceptor - Exception caught!", ex);
            }
        }

        /// <summary>
        /// The record is added to _recentlyBlocked synchronously, so GetBlockedProcessRecord can
        /// find it at once. Dictionary.Add throws on a duplicate InstanceID. That exception reaches
        /// the caller before the background enrichment starts.
        /// </summary>
        private void AddBlockedProcHistory(BlockedProcessRecord data)
        {
            lock (_lock)
            {
                _recentlyBlocked?.Add(data.InstanceID, data);
            }

            Task.Run(() =>
            {
                // Lookup additional information
                try
                {
                    // Lookup relevant deceptor for the process.
                    // For LiveKillParent lookup the parent deceptor process.
                    string lookupFilePathName = (data.BlockType == BlockedProcessType.LiveKillParent) ? data.ParentDeceptorFilePathName : data.ImageFilePathName;
                    string md5 = (data.BlockType == BlockedProcessType.LiveKillParent) ? Hashes.GetProcessHashMD5String(lookupFilePathName) : data.MD5;
                    var target = _deceptorScan?.FindDeceptorTarget(md5, lookupFilePathName);

                    // This loop runs at most once. It either breaks on a user-blocked hash,
                    // leaving target null, or ends with target set, either to a scan match or to a
                    // newly built ReconcileBlocked target.
                    while(target == null)
                    {
                        // Some other blocked process 
                        if(FindBlockedProcess(Hashes.HashBytesFromHashString(md5), out BlockedProcess? bp))
                        {
                            data.BlockReason = BlockedProcessReason.DriverBlacklist;
                            data.Tag = bp.Tag;
                            break;
                        }

                        target = _deceptorScan?.FindDeceptorTargets(md5)?.FirstOrDefault();

                        if(target == null)
                        {
                            // Not a known deceptor file.
                            target = new DeceptorTarget(new InstalledExe(lookupFilePathName, null), DeceptorTargetType.ReconcileBlocked);

                            var dsoDeceptors = new List<DsoDeceptor>();
                            // ExtendedMatch is true only when FindDeceptors returns false. With no
                            // detector data, the null-conditional gives null, and null == false is
                            // false, so ExtendedMatch stays false.
                            target.ExtendedMatch = (_deceptorDetectorData?.FindDeceptors(target, dsoDeceptors) == false);

                            // Add the deceptor information to the target
                            dsoDeceptors.ForEach(d => target.AddDeceptor(d));
                        }
                    }                    

                    // Add the target data
                    if (target != null)
                    {
                        data.BlockReason = BlockedProcessReason.DeceptorTarget;
                        data.DeceptorInfo = target;
                        data.DeceptorInfo?.Deceptors?.ForEach(d =>
                        {
                            d.AppEsteemViolations?.ForEach(v =>
                            {
                                // Each violation code is added once per record, with its
                                // description. Codes whose description is empty or missing are
                                // left out.
                                if (!data.AppEsteemViolations.TryGetValue(v, out string? violation))
                                {
                                    string desc = _deceptorDetectorData?.GetAppEsteemViolationDescription(v);
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        data.AppEsteemViolations.Add(v, desc);
                                    }
                                }
                            });

                            d.AppEsteemNonDeceptorViolations?.ForEach(v =>
                            {
                                if (!data.AppEsteemNonDeceptorViolations.TryGetValue(v, out string? violation))
                                {
                                    string desc = _deceptorDetectorData?.GetAppEsteemViolationDescription(v);
                                    if (!string.IsNullOrEmpty(desc))
                                    {
                                        data.AppEsteemNonDeceptorViolations.Add(v, desc);
                                    }
                                }
                            });
                        });

                        // Runs only when a deceptor target was attached; records that matched a
                        // user-blocked hash skip it.
                        data.UpdateAvLists();
                    }

                    // Add to history
                    lock (_lock)
                    {
                        // Keep a running list of when this path has been blocked
                        var history = GetBlockedProcHistory();

                        // History is grouped by the blocked image path, even for parent kills
                        // whose lookup used the parent's file.
                        if (!history.TryGetValue(data.ImageFilePathName, out List<BlockedProcessRecord>? blockedData))
                        {
                            // Path not found, create a new record
                            blockedData = new List<BlockedProcessRecord>();
                            history.Add(data.ImageFilePathName, blockedData);
                        }

                        blockedData.Add(data);

                        _persistence.PurgeJSONRecords<Dictionary<string, List<BlockedProcessRecord>>>(_blockedProcsHistoryCollectionName);
                        _persistence.StoreJSONRecord(history, _blockedProcsHistoryCollectionName);
                    }

                    _events.FireEvent(this, AppEventType.BlockedProcessHistoryUpdated, data);
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error, "BlockedProcessMonitor::AddBlockedProcHistory() - Exception caught!", ex);
                }
            });
        }

        /// <summary>
        /// Returns true on the first sample or additional file whose thumbprint string equals the
        /// argument exactly; the comparison is ordinal and case-sensitive. An empty thumbprint
        /// never matches, and an exception on one deceptor moves on to the next.
        /// </summary>
        private bool CertIsDeceptor(List<DsoDeceptor>? deceptors, string certThumbPrint)
        {
            if (deceptors != null)
            {
                foreach (var dec in deceptors)
                {
                    try
                    {
                        if (dec.Samples != null)
                        {
                            foreach (var sample in dec.Samples)
                            {
                                if (!string.IsNullOrEmpty(certThumbPrint) && !string.IsNullOrWhiteSpace(sample.DigitalCertThumbprint) &&
                                    sample.DigitalCertThumbprint == certThumbPrint)
                                {
                                    return true;
                                }
                            }
                        }

                        if (dec.AdditionalFiles != null)
                        {
                            foreach (var extraFile in dec.AdditionalFiles)
                            {
                                if (!string.IsNullOrEmpty(certThumbPrint) && !string.IsNullOrWhiteSpace(extraFile.DigitalCertThumbprint) &&
                                    extraFile.DigitalCertThumbprint == certThumbPrint)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore any errors and just move on to the next sample
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only logs that the session's monitoring has started; no state changes.
        /// </summary>
        private void _driverSessionManager_OnProcessMonitoringStart(object? sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, "BlockedProcessMonitor - Process monitor thread is starting...");
        }

        /// <summary>
        /// Only logs that monitoring ended. Stop and DisableBlockedProcs do their own cleanup.
        /// </summary>
        private void _driverSessionManager_OnProcessMonitoringEnd(object? sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, "BlockedProcessMonitor - Process monitor thread is exiting...");
        }

        #endregion
    }
}

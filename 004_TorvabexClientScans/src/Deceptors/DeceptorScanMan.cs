/*
 * Runs deceptor matching over installed executables and open apps, keeps the latest combined scan
 * plus a list of separately added targets, and stores both as JSON records through IDBPersist.
 * Initialize loads the stored state and enables scanning. DoScan checks eligible executables
 * against DeceptorData, saves the results, and raises ScanTargetFound per hit and DeceptorsFound
 * per result set. StopScans clears the running flag that DoScan checks before each executable,
 * then waits briefly for scans in progress. One lock guards the scan, the added list and each
 * purge-then-store pair, and GetDeceptorScan and GetAddedDeceptors hand out deep copies.
 */
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.BrowserExtensions;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.Scans.Model.Deceptors;
using Torvabex.Client.Scans.Software;


namespace Torvabex.Client.Scans.Deceptors {
  public class DeceptorScanMan : MessageLogSource {
    private IDBPersist _persistence;
    private IMessageLog _logger;
    /// <summary>
    /// Holds targets added outside scans; they are merged into GetDeceptorScan results until a scan
    /// finds the same file, and then they are dropped.
    /// </summary>
    private List<DeceptorTarget> _addedDeceptorTargets;

    private volatile DeceptorScan _deceptorScan;
    private readonly string _deceptorScanCollectionName = "DECEPTOR_SCAN_COLLECTION";
    private readonly string _addedDeceptorsCollectionName = "ADDED_DECEPTOR_TARGETS";
    /// <summary>
    /// Empty default handlers let the events be raised without a null check.
    /// </summary>
    public event EventHandler<DeceptorTarget> ScanTargetFound = (d, e) => { };
    public event EventHandler<DeceptorScanResults> DeceptorsFound = (d, e) => { };

    /// <summary>
    /// Starts false, so DoScan stops at the first executable until Start or Initialize has run.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Changed only with Interlocked around each DoScan call; StopScans polls it to wait for
    /// running scans.
    /// </summary>
    private int _numActiveScans = 0;
    private readonly object _lock = new object();

    public DeceptorScanMan(IDBPersist persistence, IMessageLog log) : base(log) {
      _persistence = persistence;
      _deceptorScan = new DeceptorScan();
      _addedDeceptorTargets = new List<DeceptorTarget>();
    }

    public int ActiveScanCount => Thread.VolatileRead(ref _numActiveScans);

    public void Initialize() {
      lock (_lock) {
        var deceptorDBScan = _persistence.FindMaxJSONRecordType<DeceptorScan>(_deceptorScanCollectionName);
        if (deceptorDBScan != null) {
          _deceptorScan = deceptorDBScan;
        }

        // Each collection keeps one record because every write purges first; an absent record
        // falls back to an empty list.
        _addedDeceptorTargets = _persistence.FindMaxJSONRecordType<List<DeceptorTarget>>(_addedDeceptorsCollectionName);
        if (_addedDeceptorTargets == null) {
          _addedDeceptorTargets = new List<DeceptorTarget>();
        }
      }

      Start();
    }

    public void Start() {
      _running = true;
    }

    /// <summary>
    /// Example: a scan type value named Abc becomes Abc_DeceptorScan, the name its results are
    /// stored under.
    /// </summary>
    public static string GetScanTypeName(SoftwareScanTypes scanName) {
      return $"{scanName}_DeceptorScan";
    }

    public DeceptorScanInfo DoScan(SoftwareScanTypes scanName, SoftwareScanResults scan, DeceptorData data) {
      var scanType = GetScanTypeName(scanName);

      LogMessage(LogMessageType.Info, "DeceptorScan::DoScan - Starting scan for scanTypeName: " + scanType + ".");
      var scanInfo = new DeceptorScanInfo { ScanTypeName = scanType, StartTime = DateTime.UtcNow };

      var doneEarly = false;
      var results = new DeceptorScanResults(scanType, DateTime.UtcNow);
      var openAppFound = 0;
      try {
        Interlocked.Increment(ref _numActiveScans);
        foreach (var exe in scan.InstalledExes) {
          // Checked before each executable; once StopScans clears it, the loop breaks and the
          // partial results are not stored.
          if (_running) {
            var scanTarget = new DeceptorTarget(exe, DeceptorTargetType.DeceptorScan);
            // Only targets with a known MD5 whose FileCreationDateTime is more than 24 hours old
            // are matched: a file 10 hours old is skipped, one 30 hours old is checked.
            if (!String.IsNullOrEmpty(scanTarget.LocalMD5) && (DateTime.UtcNow - scanTarget.FileCreationDateTime.ToUniversalTime()).TotalHours > 24) {
              try {
                // FindDeceptors fills the target's Deceptors list, and its return value is kept as
                // ExtendedMatch; a failure here is logged and the loop moves on.
                scanTarget.ExtendedMatch = data.FindDeceptors(scanTarget, scanTarget.Deceptors);
                if (scanTarget.Deceptors.Count > 0) {
                  scanTarget.AppEsteemSource = data.AppEsteemMD5;
                  results.Deceptors.Add(scanTarget);
                  ScanTargetFound(this, scanTarget);
                }
              } catch (Exception ex2) {
                LogMessage(LogMessageType.Error, "DeceptorScan::DoScan() - exception caught. Info: " +
                                                  $"'{scanTarget}'", ex2);
              }
            }
          } else {
            doneEarly = true;
            break;
          }
        }
        
        // A stopped scan skips storing, but its hits still count in FoundDeceptors.
        if (!doneEarly) {
          results.AppEsteemSource = data.AppEsteemMD5;
          AddScanResults(scanType, results);
        }

        // open apps - browser extensions, etc.
        try {
          // Open-app hits are counted after results are saved, so they count toward
          // FoundDeceptors but are not stored with this scan.
          data.FindOpenAppDeceptors(out var specificApp, out var beDeceptors);
          // Only browser-extension hits raise ScanTargetFound and add to the count; specific-app
          // hits appear only in the combined event.
          beDeceptors.ForEach(target => {
            openAppFound++;
            ScanTargetFound(this, target);
          });

          if (specificApp?.Count > 0 || beDeceptors?.Count() > 0) {
            // This combined set is dated DateTime.MinValue and is only raised, never passed to
            // AddScanResults.
            var appOpenScan = new DeceptorScanResults("AppOpenDeceptorScan", DateTime.MinValue);
            specificApp?.ForEach(targ => appOpenScan.Deceptors.Add(targ));
            beDeceptors?.ForEach(targ => appOpenScan.Deceptors.Add(targ));
            appOpenScan.AppEsteemSource = data.AppEsteemMD5;
            DeceptorsFound(this, appOpenScan);
          }
        } catch (Exception ex3) {
          LogMessage(LogMessageType.Error, "DeceptorScan::DoScan() - exception caught during browser extension scan. " +
                                            $"'", ex3);
        }

        // Example: 2 executable hits and 3 extension hits give 5; specific-app hits are not
        // counted.
        scanInfo.FoundDeceptors = results.Deceptors.Count + openAppFound;
        scanInfo.StopTime = DateTime.UtcNow;
        scanInfo.Duration = scanInfo.StopTime - scanInfo.StartTime;
        scanInfo.AppEsteemSource = data.AppEsteemMD5;
        return scanInfo;
      } catch (Exception ex) {
        LogMessage(LogMessageType.Error, "DeceptorScanMan::DoScan() - exception caught performing scan.", ex);
        throw;
      } finally {
        Interlocked.Decrement(ref _numActiveScans);
      }
    }

    /// <summary>
    /// True only once the held scan's date is later than DateTime.MinValue; a null scan compares as
    /// false.
    /// </summary>
    public bool HasScanData() {
      lock (_lock) {
        return _deceptorScan?.ScanDate > DateTime.MinValue;
      }
    }

    public int GetNumberScanResults() {
      lock (_lock) {
        return _deceptorScan?.NumberScanResults ?? 0;
      }
    }

    /// <summary>
    /// Waits at most 20 × 100 ms, two seconds, then returns even if scans are still running; with
    /// allowNewScans, a scan that has not yet checked the flag keeps going.
    /// </summary>
    public void StopScans(bool allowNewScans = false) {
      _running = false;
      int cnt = 20;
      while (_numActiveScans > 0 && cnt-- > 0) {
        Thread.Sleep(100);
      }
      if (allowNewScans) {
        Start();
      }
    }

    /// <summary>
    /// Writing the emptied scan after purging keeps the stored record in step, so Initialize
    /// reloads the cleared state.
    /// </summary>
    public void ClearScanResults() {
      lock (_lock) {
        _deceptorScan.Clear();
        _persistence.PurgeJSONRecords<DeceptorScan>(_deceptorScanCollectionName);
        _persistence.StoreJSONRecord(_deceptorScan, _deceptorScanCollectionName);
      }
    }

    public bool AddDeceptorTarget(DeceptorTarget target) {
      lock (_lock) {
        // Rejected when the current scan already has the same MD5 and path, or when an added
        // target has the same path ignoring case; both cases return false.
        if ((_deceptorScan.FindDeceptorTarget(target.LocalMD5, target.LocalFilePathName) == null) && (null == _addedDeceptorTargets.Find(dt => target.LocalFilePathName.ToLower() == dt.LocalFilePathName.ToLower()))) {
          _addedDeceptorTargets.Add(target);

          _persistence.PurgeJSONRecords<List<DeceptorTarget>>(_addedDeceptorsCollectionName);
          _persistence.StoreJSONRecord(_addedDeceptorTargets, _addedDeceptorsCollectionName);
          return true;
        }
      }

      return false;
    }

    public void ClearAddedDeceptorTargets() {
      try {
        lock (_lock) {
          _addedDeceptorTargets.Clear();
          _persistence.PurgeJSONRecords<List<DeceptorTarget>>(_addedDeceptorsCollectionName);
          _persistence.StoreJSONRecord(_addedDeceptorTargets, _addedDeceptorsCollectionName);
        }
      } catch (Exception ex) {
        LogMessage(LogMessageType.Error, "DeceptorScanMan::AddDeceptor() - Exception caught!", ex);
        throw;
      }
    }

    public List<DeceptorTarget> GetAddedDeceptors() {
      lock (_lock) {
        // The deep copy keeps callers from changing the list outside the lock.
        return _addedDeceptorTargets.DeepCopy();
      }
    }

    /// <summary>
    /// Drops added targets that DeceptorData no longer matches and keeps every LocalAdd target. The
    /// stored list is rewritten only when another method next stores it, and exceptions are logged,
    /// not rethrown.
    /// </summary>
    public void FilterAddedDeceptors(DeceptorData data) {
      try {
        lock (_lock) {
          List<DeceptorTarget> remove = new List<DeceptorTarget>();
          _addedDeceptorTargets.ForEach(dt => {
            if (dt.TargetType == DeceptorTargetType.LocalAdd) {
              return;
            }

            List<DsoDeceptor> deceptors = new List<DsoDeceptor>();
            data.FindDeceptors(dt, deceptors);
            if (deceptors.Count == 0) {
              remove.Add(dt);
              return; //filter out items that are unknown threats
            }
          });

          // Removal happens after the ForEach because changing a List<T> during ForEach throws.
          remove.ForEach(dt => _addedDeceptorTargets.Remove(dt));
        }
      } catch (Exception ex) {
        LogMessage(LogMessageType.Error, "DeceptorScanMan::FilterAddedDeceptors() - Exception caught!", ex);
      }
    }

    /// <summary>
    /// Despite being a read, this removes added targets that the current scan now contains and
    /// stores the shortened list; the remaining added targets go only into the returned copy.
    /// </summary>
    public DeceptorScan GetDeceptorScan() {
      lock (_lock) {
        var results = _deceptorScan.DeepCopy();
        
        // remove launched items from deceptor bin
        List<DeceptorTarget> remove = new List<DeceptorTarget>();
        _addedDeceptorTargets.ForEach(dt => {
          if (_deceptorScan.FindDeceptorTarget(dt.LocalMD5, dt.LocalFilePathName) != null) {
            remove.Add(dt);
            return; //if it shows up in latest scans, remove it from bin, as the next scan it should show up in a scan.
          }

          results.AddDeceptorTarget(dt);
        });

        if (remove.Count > 0) {
          remove.ForEach(dt => _addedDeceptorTargets.Remove(dt));
          _persistence.PurgeJSONRecords<List<DeceptorTarget>>(_addedDeceptorsCollectionName);
          _persistence.StoreJSONRecord(_addedDeceptorTargets, _addedDeceptorsCollectionName);
        }

        return results;
      }
    }

    /// <summary>
    /// Holding the lock across merge and persist keeps the stored record equal to the in-memory
    /// scan; the nested ClearScanResults call takes the same lock again, which the owning thread
    /// may do.
    /// </summary>
    private void AddScanResults(string name, DeceptorScanResults results, bool clearPreviousResults = false) {
      var dt = results.Deceptors;
      lock (_lock) {
        if (clearPreviousResults) {
          ClearScanResults();
        }
      
        _deceptorScan.AddScanResults(name, results);

        // don't want too much space taken up in the database, so purge previous records
        _persistence.PurgeJSONRecords<DeceptorScan>(_deceptorScanCollectionName);
        _persistence.StoreJSONRecord(_deceptorScan, _deceptorScanCollectionName);
      }

      // Raised only when there are hits, and after the lock is released, so handlers run without
      // holding it.
      if (dt?.Count > 0) {
        DeceptorsFound(this, results);
      }
    }

    /// <summary>
    /// Looks in the current scan first and then in the added targets, comparing paths in lowercase;
    /// returns null if neither has the file.
    /// </summary>
    public DeceptorTarget FindDeceptorTarget(string filePathName) {
      filePathName = filePathName.ToLower();
      lock (_lock) {
        DeceptorTarget target = _deceptorScan?.FindDeceptorTarget(filePathName);

        if (target == null) {
          target = _addedDeceptorTargets?.Find(t => t.LocalFilePathName.ToLower() == filePathName);
        }

        return target;        
      }
    }
  }
}

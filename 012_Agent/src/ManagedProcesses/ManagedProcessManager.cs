/*
 * Tracks running and exited instances of the software listed in the settings data, using process
 * start and end events from a driver session, and lets callers kill those instances, block them
 * and stop their services. The constructor loads the cached list and creates the driver session
 * without starting it. InitializeAsync refreshes the list from the settings URL and subscribes to
 * settings updates. Start, which needs InitializeAsync to have finished, starts one background
 * consumer of a blocking queue that the driver callback fills. Start events are matched by
 * lower-case exe name and then by install-path glob, and are stored in a dictionary keyed by
 * handle; end events move the instance into a bounded exited history.
 */
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.AppEvents.Events;
using Torvabex.Client.Cloud.AOData;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Scans.Helpers;
using JitDriverLib;
using Elsavex.Front.SDK.Helpers;
using mJitDriverInstaller;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using ValueProp;

namespace Agent.ManagedProcesses
{
    internal class ManagedProcessManager : MessageLogSource
    {
        /// <summary>
        /// Cap on the exited instances kept in _exitedManagedProcs. OnJitProcessEnd drops the
        /// oldest entries before it enqueues, so the queue holds at most this many.
        /// </summary>
        private const uint MAX_PROC_HISTORY = 1000;
        private AODataSettings _aoData;
        private JitDriverSessionManager _driverSessionManager;
        private IAppEventDistributor _events;
        private IDBPersist _db;

        private volatile AppSettingsContainer _appSettings;
        private volatile bool _isInitialized;

        /// <summary>
        /// UpdateManagedProcesses() replaces this as a whole under _lock; GetManagedProcessType
        /// reads it without taking the lock.
        /// </summary>
        IEnumerable<AOSoftwareInfo> _managedProcesses;
        /// <summary>
        /// Maps each lower-cased primary exe file name to every entry that shares it. Entries with
        /// the same name are told apart later by their ExpectedInstallPath globs. The dictionary is
        /// rebuilt and swapped in, never edited in place.
        /// </summary>
        Dictionary<string, List<AOSoftwareInfo>> _processesByExeName;
        /// <summary>
        /// Guards the swap of _managedProcesses and _processesByExeName, and the lookup in
        /// FindManagedProcess.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Null until StartDriverProcessing creates it. The driver callback adds to it and a single
        /// background task drains it.
        /// </summary>
        private volatile BlockingCollection<JitProcessEvent> _jitDriverEvents;

        /// <summary>
        /// Running instances keyed by the hProcess value of their start event; an end event with
        /// the same value removes the entry.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, ManagedProcessInstance> _runningManagedProcs = [];
        private readonly ConcurrentQueue<ManagedProcessInstance> _exitedManagedProcs = [];
        private readonly Agent.Deceptors.BlockedProcesses.BlockedProcessManager _blockedProcessManager;

        /// <summary>
        /// The order matters: _aoData must exist before UpdateManagedProcesses() reads its cached
        /// Data, and the driver session is created here so that Start can query IsRunning.
        /// </summary>
        public ManagedProcessManager(IAppEventDistributor events, Agent.Deceptors.BlockedProcesses.BlockedProcessManager blockedProcessManager, IDBPersist db, IMessageLog log) : base(log)
        {
            _events = events;
            _db = db;
            _aoData = new AODataSettings(db, log);
            _blockedProcessManager = blockedProcessManager;

            UpdateManagedProcesses();
            InitDriverSession();
        }

        /// <summary>
        /// Must finish before Start. Any exception is logged and rethrown, which leaves
        /// _isInitialized false.
        /// </summary>
        public async Task InitializeAsync(AppSettingsContainer appSettings)
        {
            try
            {
                LogMessage(LogMessageType.Information, "ManagedProcessManager is initializing...");

                _appSettings = appSettings;

                // With forceUpdate false, _aoData decides whether a download is needed; the lookup
                // tables are rebuilt only when it reports an update.
                await UpdateManagedProcesses(appSettings, false);

                EventSubscribe();

                // Set last, so that if any earlier step failed, Start throws
                // InitializationException.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, "ManagedProcessManager::Initialize() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when monitoring is already running or was just started. Returns false when
        /// the driver is not installed or an unexpected exception occurs. Only
        /// InitializationException propagates to the caller.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (!_isInitialized) throw new InitializationException("ManagedProcessManager::Start() - The ManagedProcessManager is not initialized");

                // Returning early here keeps a second queue and a second consumer task from being
                // created.
                if (_driverSessionManager.IsRunning)
                {
                    LogMessage(LogMessageType.Warning, "ManagedProcessManager::Start() - The DriverSessionManager is already running.");
                    return true;
                }

                if (DriverInstaller.IsDriverInstalled())
                {
                    LogMessage(LogMessageType.Information, "ManagedProcessManager - starting managed process detection...");
                    StartDriverProcessing();
                    return true;
                }
                else
                {
                    LogMessage(LogMessageType.Information, "ManagedProcessManager - The JitDriver is not installed. Managed processes cannot be monitored..");
                    return false;
                }
            }
            catch (InitializationException) { throw; }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, "ManagedProcessManager::Start() - Exception caught!", ex);
                return false;
            }
        }

        /// <summary>
        /// Marks the event queue complete so no more events are accepted, then stops the driver
        /// session. A false return from the session's Stop is logged as a warning with its
        /// exception; any other exception is logged and rethrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogMessage(LogMessageType.Information, "BlockedProcessManager is stopping...");

                _jitDriverEvents?.CompleteAdding();
                if (!_driverSessionManager.Stop(out var ex))
                {
                    LogMessage(LogMessageType.Warning, "BlockedProcessManager::Stop() - The driver session may not have shutdown correctly.", ex);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, "BlockedProcessManager::Stop() - Exception caught!", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns all active and exited managed software processes
        /// </summary>
        public ManagedProcessState GetManagedProcesses()
        {
            return GetManagedProcessType(AOSoftwareTypeFlag.ManagedSoftware);
        }

        /// <summary>
        /// Builds a snapshot of every managed entry whose flags include softwareType, together with
        /// DeepCopy results of the running and exited instances, filtered by the same flag. Null
        /// collections leave the matching list null in the result.
        /// </summary>
        public ManagedProcessState GetManagedProcessType(AOSoftwareTypeFlag softwareType)
        {
            var @managed = new List<ManagedSoftwareInfo>();

            if (_managedProcesses != null)
            {
                foreach (var ms in _managedProcesses)
                {
                    if (ms.IsSoftwareType(softwareType)) managed.Add(new ManagedSoftwareInfo(ms));
                }
            }
            var activeProcessesCopy = _runningManagedProcs?.Values?.DeepCopy()?.ToList();
            var exitedProcessesCopy = _exitedManagedProcs?.DeepCopy()?.ToList();

            var ms2 = new ManagedProcessState()
            {
                SoftwareInfo = managed,
                ActiveProcesses = activeProcessesCopy?.Where((running) => running.IsSoftwareType(softwareType))?.ToList(),
                ExitedProcesses = exitedProcessesCopy?.Where((running) => running.IsSoftwareType(softwareType))?.ToList(),
            };
            return ms2;
        }

        private void StartDriverProcessing()
        {
            // A new collection is created for each start. The loop takes one event at a time and
            // hands it to CheckForManagedProcess. Take blocks while the queue is empty, and
            // IsCompleted is checked after each item.
            _jitDriverEvents = new BlockingCollection<JitProcessEvent>();

            _ = Task.Run(() =>
            {
                do
                {
                    var item = _jitDriverEvents.Take();
                    CheckForManagedProcess(item);
                } while (!_jitDriverEvents.IsCompleted);
            });

            if (!_driverSessionManager.IsRunning)
            {
                // Only started when not already running; events from the session reach the queue
                // through _driverSessionManager_OnProcessEvents.
                _driverSessionManager.StartMonitoringAllProcs();
            }
        }

        /// <summary>
        /// Reads the settings-data URL from appSettings and asks _aoData to update from it with the
        /// key parameters below. Returns true only when _aoData reports new data, and in that case
        /// rebuilds the lookup tables. A missing URL or any exception returns false.
        /// </summary>
        public async Task<bool> UpdateManagedProcesses(AppSettingsContainer appSettings, bool forceUpdate)
        {
            try
            {
                var aoDataSettingsUrl = appSettings.GetAgentSetting<string>(Agent.Constants.SETTINGS_AODATA_SETTINGS_URL);

                if (string.IsNullOrEmpty(aoDataSettingsUrl))
                {
                    LogMessage(LogMessageType.Error, $"{Agent.Constants.PROC_MAN_PREFIX} - {Agent.Constants.SETTINGS_AODATA_SETTINGS_URL} was not found in AppSettings. Cannot update ManagedProcesses.");
                    return false;
                }

                // The key parameters are built from two ValueProp values and passed straight to
                // _aoData.Update.
                var aesKey = new AESKeyParams(PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp1, 16), PropertyExport.GetValueProp(ValueProp.ValuePropositions.ValueProp2, 32));
                var updated = await _aoData.Update(aoDataSettingsUrl, aesKey, forceUpdate);

                if (updated)
                {
                    UpdateManagedProcesses();
                }

                return updated;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, "ManagedProcessManager::UpdateManagedProcesses(AppSettingsContainer appSettings, bool forceUpdate)", ex);
                return false;
            }
        }

        /// <summary>
        /// Matches in two stages. The lower-cased file name selects the candidates in
        /// _processesByExeName, then each candidate's ExpectedInstallPath is tried as a
        /// case-insensitive Windows-path glob against the full lower-cased path, and the first
        /// match wins. For example, "C:\Tools\Foo.EXE" looks up "foo.exe"; if two entries share
        /// that name, the one whose glob matches "c:\tools\foo.exe" is returned. Exceptions are
        /// logged and the method returns false.
        /// </summary>
        public bool FindManagedProcess(string filePathName, out AOSoftwareInfo managed)
        {
            managed = null;
            List<AOSoftwareInfo> softwareInfo;

            try
            {
                lock (_lock)
                {
                    if (_processesByExeName?.TryGetValue(Path.GetFileName(filePathName).ToLower(), out softwareInfo) ?? false)
                    {
                        foreach (var sInfo in softwareInfo)
                        {
                            var mm = new Minimatcher(sInfo.ExpectedInstallPath, new Torvabex.Client.Scans.Helpers.Options { AllowWindowsPaths = true, NoCase = true });
                            if (mm.IsMatch(filePathName.ToLower()))
                            {
                                managed = sInfo;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, "ManagedProcessManager::FindManagedProcess()", ex);
            }

            return false;
        }

        /// <summary>
        /// Kills every running instance flagged RemoteControlSoftware, not just the one with
        /// instanceId. The id only has to be known among the running or exited instances. The steps
        /// run in order: block the executables, stop matching Windows services, then call
        /// KillManagedProcess for each instance with killAllInstances true.
        /// </summary>
        public ManagedProcessKillResults KillAllRemoteControlSoftware(Guid instanceId, bool killProcessTree, bool blockFromRunning, string blockTag)
        {
            try
            {
                var proc = _runningManagedProcs?.Values?.FirstOrDefault((proc) => proc.IsSoftwareType(AOSoftwareTypeFlag.RemoteControlSoftware) && proc.InstanceId == instanceId);
                // An id found only among the exited instances passes this check; proc is then
                // null, so results.SoftwareInfo stays null.
                if (proc == null && _exitedManagedProcs.FirstOrDefault(proc => proc.InstanceId == instanceId) == null)
                {
                    var error = $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(KillAllRemoteControlSoftware)}() - " +
                        $"The instance id \'{instanceId}\' could not be found, or is not a {nameof(AOSoftwareTypeFlag.RemoteControlSoftware)} instance.";

                    LogMessage(LogMessageType.Error, error);
                    _events.FireEvent(this, AppEventType.RemoteControlSoftwareKillFailed, new ValueEventData<string>(error));
                    return LogKillResults(new ManagedProcessKillResults { ResultsDetail = [$"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(KillAllRemoteControlSoftware)}() - " +
                            $"The instance id \'{instanceId}\' could not be found, or is not a {nameof(AOSoftwareTypeFlag.RemoteControlSoftware)} instance."] });
                }

                var remoteControlSoftware = GetManagedProcessType(AOSoftwareTypeFlag.RemoteControlSoftware);

                var results = new ManagedProcessKillResults
                {
                    InstanceId = instanceId,
                    WasKillAllInstances = true,
                    WasKillProcessTree = killProcessTree,
                    SoftwareInfo = proc?.ManagedProcess,
                    SoftwareType = AOSoftwareTypeFlag.RemoteControlSoftware
                };

                // An empty tag becomes PROC_MAN_PREFIX when blocking is permanent. When it is not
                // permanent, an empty tag becomes "ManagedProcess(temporary)" at the next line.
                // For example, blockFromRunning false with blockTag null blocks under
                // "ManagedProcess(temporary)".
                if (blockFromRunning && string.IsNullOrEmpty(blockTag)) blockTag = Agent.Constants.PROC_MAN_PREFIX;
                BlockAllProcesses(remoteControlSoftware, string.IsNullOrEmpty(blockTag) ? "ManagedProcess(temporary)" : blockTag);
                // Only instances that report IsService are checked; the services found are stopped
                // and their outcomes appended to results.
                StopAllManagedServices(remoteControlSoftware.ActiveProcesses.Where((ap) => ap.IsService()), results);

                // Each running RemoteControlSoftware instance gets its own KillManagedProcess call
                // with killAllInstances true. An earlier call may already have killed processes
                // that later calls then find exited or gone. Every result is merged into results.
                foreach (var mp in _runningManagedProcs?.Values?.ToList().FindAll((proc) => proc.IsSoftwareType(AOSoftwareTypeFlag.RemoteControlSoftware)))
                {
                    var r = KillManagedProcess(mp.JitStartEvent.imageFilePathName.Replace(Agent.Constants.FILEPATH_STRIP, ""), mp.InstanceId, killProcessTree, true, blockFromRunning, blockTag);
                    results.Add(r);
                }

                // Lift the temporary block in the background once the block duration has passed
                if (!blockFromRunning)
                {
                    // The task holds a thread-pool thread for 30000 ms, then unblocks the paths of
                    // the active processes in the remoteControlSoftware snapshot taken above.
                    _ = Task.Run(() =>
                    {
                        Task.Delay(30000).Wait();
                        UnblockAllProcesses(remoteControlSoftware);
                    });
                }

                _events.FireEvent(this, AppEventType.RemoteControlSoftwareKilled, results);
                return LogKillResults(results);
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _events.FireEvent(this, AppEventType.RemoteControlSoftwareKillFailed, new ValueEventData<string>(ex.Message));
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(KillAllRemoteControlSoftware)}()", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns early when there are no active processes. Otherwise each active instance's image
        /// path, with FILEPATH_STRIP removed, is blocked. BlockProcess catches its own failures, so
        /// a failure on one path does not stop the rest.
        /// </summary>
        private void BlockAllProcesses(ManagedProcessState managed, string blockTag = Agent.Constants.PROC_MAN_PREFIX)
        {
            try
            {
                if (managed.ActiveProcesses?.Count < 1) return;

                foreach (var p in managed.ActiveProcesses)
                {
                    BlockProcess(p.JitStartEvent.imageFilePathName.Replace(Agent.Constants.FILEPATH_STRIP, ""), blockTag, null, null);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(BlockAllProcesses)}()", ex);
            }
        }

        /// <summary>
        /// Mirrors BlockAllProcesses, sending each stripped image path to RemoveBlockedProcess.
        /// </summary>
        private void UnblockAllProcesses(ManagedProcessState managed)
        {
            try
            {
                if (managed.ActiveProcesses?.Count < 1) return;

                foreach (var p in managed.ActiveProcesses)
                {
                    UnblockProcess(p.JitStartEvent.imageFilePathName.Replace(Agent.Constants.FILEPATH_STRIP, ""));
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(UnblockAllProcesses)}()", ex);
            }
        }

        /// <summary>
        /// For each instance, asks WMI for the Win32_Service entries whose PathName contains the
        /// primary exe file name, stops each by name and waits up to 3 seconds for Stopped. A
        /// failure for one instance is logged and recorded in results, and the loop moves on to the
        /// next instance.
        /// </summary>
        private void StopAllManagedServices(IEnumerable<ManagedProcessInstance> managedService, ManagedProcessKillResults results)
        {
            foreach (var p in managedService)
            {
                try
                {
                    // Prepares the name for a WQL string literal by doubling backslashes and
                    // escaping single quotes; for example, a\b'c.exe becomes a\\b\'c.exe.
                    var exeName = p.ManagedProcess.PrimaryExeFileName?.Replace("\\", "\\\\").Replace("'", "\\'");
                    var mos = new ManagementObjectSearcher("SELECT Name FROM Win32_Service WHERE PathName LIKE '%" + exeName + "%'");
                    foreach (var mo in mos.Get())
                    {
                        var mop = (mo as ManagementObject);

                        // Entries without a non-empty Name value are skipped.
                        if (mop["Name"] is not string hService || string.IsNullOrEmpty(hService)) continue;
                        // Service name
                        var serviceName = hService;

                        var service = new ServiceController(serviceName);
                        service.Stop();
                        // WaitForStatus throws when the timeout passes. The exception lands in the
                        // catch below, which also skips any remaining services found for this
                        // instance.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(3000));

                        results.ResultsDetail?.Add($"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(StopAllManagedServices)}() - The service \'{serviceName}\' has been stopped");
                        LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(StopAllManagedServices)}() - The service \'{serviceName}\' has been stopped");
                    }
                }
                catch (Exception ex)
                {
                    var mess = $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(StopAllManagedServices)}() - {p.ManagedProcess.PrimaryExeFileName} - {ex.Message}";
                    results.ResultsDetail?.Add(mess);
                    LogMessage(LogMessageType.Critical, mess, ex);
                }
            }
        }

        /// <summary>
        /// Logs the detail lines joined by CRLF when there are any, and returns the same object so
        /// callers can log and return in one expression.
        /// </summary>
        private ManagedProcessKillResults LogKillResults(ManagedProcessKillResults results)
        {
            if (results?.ResultsDetail != null)
            {
                LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} kill results: \r\n {string.Join("\r\n", results?.ResultsDetail)}");
            }

            return results;
        }

        /// <summary>
        /// Returns early with only a detail message when the path is not a managed entry or
        /// instanceId is not among the running instances. Otherwise it kills the OS processes found
        /// by GetProcesses, counts successes and failures, optionally blocks the path and fires
        /// ManagedProcessKilled.
        /// </summary>
        public ManagedProcessKillResults KillManagedProcess(string filePathName, Guid instanceId, bool killProcessTree, bool killAllInstances, bool blockFromRunning, string blockTag)
        {
            try
            {
                if (!FindManagedProcess(filePathName, out var ms))
                {
                    return LogKillResults(new ManagedProcessKillResults { ResultsDetail = [$"ManagedProcessManager::{nameof(KillManagedProcess)}() - '{filePathName}' is not running or is not a managed process."] });
                }

                var proc = _runningManagedProcs?.Values?.FirstOrDefault((proc) => proc.InstanceId == instanceId);
                if (proc == null)
                {
                    return LogKillResults(new ManagedProcessKillResults { ResultsDetail = [$"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(KillManagedProcess)}() - " +
                            $"The instance id \'{instanceId}\' could be found"] });
                }

                var results = new ManagedProcessKillResults
                {
                    LocalFilePathName = filePathName,
                    InstanceId = instanceId,
                    WasKillAllInstances = killAllInstances,
                    WasKillProcessTree = killProcessTree,
                    SoftwareInfo = new ManagedSoftwareInfo(ms),
                    SoftwareType = (AOSoftwareTypeFlag)ms.SoftwareTypeFlags
                };

                var processes = GetProcesses(filePathName);

                var detail = new List<string>();
                foreach (var p in processes)
                {
                    // Only the process whose Id equals the start event's hProcess is killed,
                    // unless killAllInstances selects every process returned by GetProcesses.
                    if (p.Id == proc.JitStartEvent.hProcess || killAllInstances)
                    {
                        if (KillProcess(p, killProcessTree, out var error))
                        {
                            results.NumberKilled++;
                            detail.Add($"{p.ProcessName}({p.Id}) has been shut down. (Kill process tree: {killProcessTree})");
                        }
                        else
                        {
                            results.KillFailures++;
                            detail.Add($"{p.ProcessName} could not be stopped. Error: {error}");
                        }
                    }
                }

                if (blockFromRunning)
                {
                    // Block failures are added to detail instead of being thrown.
                    BlockProcess(filePathName, blockTag, results, detail);
                }

                // Assigned after BlockProcess so that its failure message is part of the logged
                // and published results.
                results.ResultsDetail = detail;

                _events.FireEvent(this, AppEventType.ManagedProcessKilled, results);
                return LogKillResults(results);
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(KillManagedProcess)}()", ex);
                throw;
            }
        }

        private void BlockProcess(string filePathName, string blockTag, ManagedProcessKillResults results, List<string> detail)
        {
            try
            {
                LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - Blocking process \'{filePathName}\'");
                _blockedProcessManager.BlockProcess(filePathName, string.IsNullOrEmpty(blockTag) ? "ManagedProcess" : blockTag);
                if (results != null) results.WasBlacklisted = true;
            }
            catch (Exception ex)
            {
                detail?.Add($"{filePathName} could not be blocked. Error: {ex.Message}");
                LogMessage(LogMessageType.Critical, $"Error blocking managed process \'{filePathName}\'", ex);
            }
        }

        private void UnblockProcess(string filePathName)
        {
            try
            {
                LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - Unblocking process \'{filePathName}\'");
                _blockedProcessManager.RemoveBlockedProcess(filePathName);
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"Error unblocking managed process \'{filePathName}\'", ex);
            }
        }

        /// <summary>
        /// Looks processes up in one of two ways. For ".bin" paths, every process's main module
        /// path is compared exactly with exe, and processes whose module cannot be read are
        /// skipped. Otherwise processes are matched by name without extension, so "C:\a\foo.exe"
        /// returns every process named "foo" wherever it runs from. The extension check is
        /// case-sensitive, so ".BIN" takes the name-based branch.
        /// </summary>
        private static List<Process> GetProcesses(string exe)
        {
            List<Process> processes = new List<Process>();
            if (Path.GetExtension(exe) == ".bin")
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.MainModule?.FileName?.EndsWith(".bin") == true)
                        {
                            if (p.MainModule?.FileName == exe) processes.Add(p);
                        }
                    }
                    catch { }
                }
            }
            else
            {
                var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
                processes.AddRange(procs);
            }
            return processes;
        }

        /// <summary>
        /// A process that has already exited counts as success without calling Kill. On an
        /// exception the method returns false and puts the message in error.
        /// </summary>
        private bool KillProcess(Process proc, bool killProcessTree, out string error)
        {
            error = null;

            try
            {
                LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - Killing process \'{proc.ProcessName}\'...");
                if (!proc.HasExited) proc.Kill(killProcessTree);
                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX} - Could not stop process \'{proc.ProcessName}\'. " +
                    $"Message was: {ex.Message}");
                error = ex.Message;
                return false;
            }
        }

        private void EventSubscribe()
        {
            // A settings update leads to OnAppSettingsUpdated, which starts a list refresh.
            _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
        }

        private void OnAppSettingsUpdated(object arg1, IAppEvent appEvent)
        {
            RemoteAppSettingsUpdatedEventData eventData;
            try
            {
                eventData = appEvent?.GetEventData<RemoteAppSettingsUpdatedEventData>();
                if (eventData == null)
                {
                    LogMessage(LogMessageType.Error, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(OnAppSettingsUpdated)}() - Event data is null cannot update.");
                    return;
                }

                // Runs the refresh off the event thread and discards the returned task, so its
                // outcome shows only through the logging in UpdateManagedProcesses.
                _ = Task.Run<bool>(async () => { return await UpdateManagedProcesses(eventData.UpdatedSettings, false); });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(OnAppSettingsUpdated)}()", ex);
            }
        }

        /// <summary>
        /// Builds a new name index from _aoData's cached data, then swaps both fields under _lock
        /// so FindManagedProcess never sees them out of step. If Data or SoftwareInfo is null, the
        /// previous tables stay in place. For example, entries named "Foo.exe" and "FOO.EXE" share
        /// one list under "foo.exe".
        /// </summary>
        private void UpdateManagedProcesses()
        {
            try
            {
                // Where is deferred, so _managedProcesses runs this filter over the captured
                // SoftwareInfo each time it is enumerated.
                var managed = _aoData.Data?.SoftwareInfo?.Where((ms) => ms.IsSoftwareType(AOSoftwareTypeFlag.ManagedSoftware));
                if (managed == null)
                {
                    LogMessage(LogMessageType.Warning, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(UpdateManagedProcesses)}() - AOData is null or no managed process were found.");
                    return;
                }

                Dictionary<string, List<AOSoftwareInfo>> processesByExeName = new Dictionary<string, List<AOSoftwareInfo>>();
                foreach (var ms in managed)
                {
                    var checkLowerCase = ms.PrimaryExeFileName.ToLower();
                    if (!processesByExeName.TryGetValue(checkLowerCase, out List<AOSoftwareInfo> processList))
                    {
                        processList = new List<AOSoftwareInfo>();
                        processesByExeName.Add(checkLowerCase, processList);
                    }
                    processList.Add(ms);
                }

                lock (_lock)
                {
                    // Copy in the new managed process
                    _managedProcesses = managed;
                    _processesByExeName = processesByExeName;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(UpdateManagedProcesses)}() - Exception caught!", ex);
            }
        }

        private void InitDriverSession()
        {
            // Each manager passes a new GUID string to its session. The handlers are attached
            // here, before any Start, so no events are missed once monitoring begins.
            _driverSessionManager = new JitDriverSessionManager(Guid.NewGuid().ToString());
            _driverSessionManager.OnProcessEvents += _driverSessionManager_OnProcessEvents;
            _driverSessionManager.OnProcessMonitoringEnd += _driverSessionManager_OnProcessMonitoringEnd;
            _driverSessionManager.OnProcessMonitoringStart += _driverSessionManager_OnProcessMonitoringStart;
        }

        /// <summary>
        /// Runs on the session's callback path. Only ProcessStart and ProcessEnd events are queued;
        /// any other event type is dropped. If the queue is null or already completed, Add throws,
        /// the exception is logged and the rest of that batch is lost.
        /// </summary>
        private void _driverSessionManager_OnProcessEvents(object sender, JitProcessEventEventArgs e)
        {
            try
            {
                e.JitProcessEvents.ForEach((ev) =>
                {
                    switch (ev.eventType)
                    {
                        case JitEventType.ProcessStart:
                        case JitEventType.ProcessEnd:
                            _jitDriverEvents.Add(ev);
                            break;
                        default:
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX} - Exception caught processing process events!", ex);
            }
        }

        private void CheckForManagedProcess(JitProcessEvent ev)
        {
            List<AOSoftwareInfo> softwareInfos;

            try
            {
                // End events are checked first and handled by handle only, because OnJitProcessEnd
                // copies the name and path from the stored start event.
                if (ev.eventType == JitEventType.ProcessEnd)
                {
                    OnJitProcessEnd(ev);
                }
                else if (ev.eventType == JitEventType.ProcessStart)
                {
                    // Reads the current index reference without _lock. UpdateManagedProcesses only
                    // replaces the reference, so this sees either the old table or the new one.
                    if (_processesByExeName?.TryGetValue(ev.procName.ToLower(), out softwareInfos) ?? false)
                    {
                        foreach (var sInfo in softwareInfos)
                        {
                            var mm = new Minimatcher(sInfo.ExpectedInstallPath, new Torvabex.Client.Scans.Helpers.Options { AllowWindowsPaths = true, NoCase = true });

                            // Every entry whose glob matches adds an instance under the same
                            // hProcess key. A later match therefore replaces an earlier one in
                            // _runningManagedProcs, although each match fires its own
                            // ManagedProcessStarted event.
                            if (mm.IsMatch(ev.imageFilePathName.Replace(Agent.Constants.FILEPATH_STRIP, "")))
                            {
                                var instance = AddProcessInstance(ev, sInfo);

                                LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - The ManagedProcess \'{sInfo.PrimaryExeFileName}\' has started.");
                                _events.FireEvent(this, AppEventType.ManagedProcessStarted, new ManagedProcessEventData
                                {
                                    ProcessInstanceId = instance.InstanceId,
                                    PrimaryExeName = sInfo.PrimaryExeFileName,
                                    FilePathName = ev.imageFilePathName.Replace(Agent.Constants.FILEPATH_STRIP, ""),
                                    SoftwareType = (AOSoftwareTypeFlag)sInfo.SoftwareTypeFlags,
                                    Instance = instance
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Critical, $"{Agent.Constants.PROC_MAN_PREFIX}::{nameof(CheckForManagedProcess)}()", ex);
            }
        }

        private void OnJitProcessEnd(JitProcessEvent ev)
        {
            // End events for handles that were never recorded as managed are ignored.
            if (!_runningManagedProcs.TryRemove(ev.hProcess, out var proc)) return;

            // The name, path and command line are copied from the start event onto the end event
            // before the event data is built.
            ev.procName = proc.JitStartEvent.procName;
            ev.imageFilePathName = proc.JitStartEvent.imageFilePathName;
            ev.commandLine = proc.JitStartEvent.commandLine;

            var ms = proc.ManagedProcess;

            LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - The ManagedProcess \'{ms.PrimaryExeFileName}\' has exited.");
            var mped = new ManagedProcessEventData
            {
                PrimaryExeName = ms.PrimaryExeFileName,
                SoftwareType = (AOSoftwareTypeFlag)ms.SoftwareInfo.SoftwareTypeFlags,
                FilePathName = proc.JitStartEvent.imageFilePathName?.Replace(Agent.Constants.FILEPATH_STRIP, ""),
                Instance = proc,
                ProcessInstanceId = proc.InstanceId
            };

            // Trims the queue below the cap before enqueueing. With 1000 queued, one entry is
            // dequeued and the new one brings the count back to 1000.
            while (_exitedManagedProcs.Count >= MAX_PROC_HISTORY)
            {
                _exitedManagedProcs.TryDequeue(out _);
            }
            _exitedManagedProcs.Enqueue(proc);

            _events.FireEvent(this, AppEventType.ManagedProcessStopped, mped);
        }

        /// <summary>
        /// Adds new instance
        /// </summary>
        private ManagedProcessInstance AddProcessInstance(JitProcessEvent ev, AOSoftwareInfo softwareInfo)
        {
            // Create a new instance and add it to the dictionary
            var instance = new ManagedProcessInstance
            {
                JitStartEvent = ev,
                ManagedProcess = new ManagedSoftwareInfo(softwareInfo)
            };
            // A start event whose handle is already present replaces the old instance, and the
            // replaced instance does not enter the exited history.
            _runningManagedProcs.AddOrUpdate(ev.hProcess, instance, (k, v) => { return instance; });
            return instance;
        }

        private void _driverSessionManager_OnProcessMonitoringStart(object sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - Process monitor thread is starting...");
        }

        private void _driverSessionManager_OnProcessMonitoringEnd(object sender, EventArgs e)
        {
            LogMessage(LogMessageType.Information, $"{Agent.Constants.PROC_MAN_PREFIX} - Process monitor thread is exiting...");
        }
    }
}

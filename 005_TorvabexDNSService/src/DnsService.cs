/*
 * Runs a local DNS resolver on port 53 and controls whether the machine's network adapters use it.
 * Initialize opens the dnsPersist.db store, loads the settings and builds the adapter switcher and
 * a disarmed timer. Start then builds the block reporter and blocklist manager, binds the
 * listener, can switch the adapters to loopback, and arms the timer that re-checks the adapters.
 * Stop undoes these steps and restores the adapters. Most state changes run under one recursive
 * reader-writer lock, and each settings change is purged and rewritten in the "dnsSettings"
 * collection.
 */
#pragma warning disable CS8632,IDE0059,IDE0060,CS8620

using Torvabex.Client.Common;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Threading;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using Torvabex.DNS.Service.DNS;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.Logging;
using Torvabex.DNS.Service.Messages;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Model;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Torvabex.DNS.Service
{
    public class DnsService : IMessageLog
    {
        /// <summary>
        /// Starts as null, so the first check that ends with the switcher still switched always
        /// sends its result to the parent. After that a message goes out only when the result
        /// differs from the last one sent.
        /// </summary>
        private bool? _lastSentChangedExternal;
        private const string DB_SETTINGS_COLLECTION = "dnsSettings";
        /// <summary>
        /// Used only as the UdpPayloadSize of the DoH probe client in SupportsDoH.
        /// </summary>
        private const ushort udpPayloadSize = 1232; //from https://www.ripe.net/ publications/docs/ripe-828.pdf
        /// <summary>
        /// Retry count and timeout for the DoH probe client in SupportsDoH.
        /// </summary>
        private const int RETRIES = 3;
        private const int TIMEOUT = 3000; //millis
        /// <summary>
        /// Passed to Timer.Change, which takes milliseconds, as both the due time and the period.
        /// The adapter check therefore runs every 3000 ms, about three seconds.
        /// </summary>
        private const int DNS_CHANGE_CHECK_SECONDS = 3000;
        /// <summary>
        /// The shared working settings. RestoreServiceSettings and UpdateSettings replace them.
        /// EnableBlocks, SwitchLocalDNS and RestoreLocalDNS change them in place before saving.
        /// </summary>
        private DnsSettings? _dnsSettings;
        private DnsListener? _listener;
        private DnsBlocklistManager _blocklists;
        private TorvabexDnsSwitcher _dnsSwitcher;
        private DnsStatusMonitor _dnsStatusMonitor;
        private DnsBlockReporter _dnsBlockReporter;
        private DBPersist _dbPersist;
        /// <summary>
        /// Created disarmed in Initialize. Start arms it, and Stop and the callback itself disarm
        /// it.
        /// </summary>
        private System.Threading.Timer _dnsTimer;
        private volatile ServiceState _serviceState;
        private IMessageLog _logger;
        private SwitchDnsSettings _switchDnsSettings;
        /// <summary>
        /// Recursion support is required. Restart holds the write lock while Stop and Start take it
        /// again, Start's InitLocalSwitching calls SwitchLocalDNS, which takes it a second time,
        /// and SaveDnsSettings takes a read lock inside callers' write locks.
        /// </summary>
        private System.Threading.ReaderWriterLockSlim _rwl = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Returns the raw Win32 status code, and both ClearLocalDnsCache overloads pass it back
        /// unchanged.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern uint DnsFlushResolverCache();

        /// <summary>
        /// Starts with a no-op handler so the delegate is never null.
        /// </summary>
        public event EventHandler<string> NotifyBlock = (a, b) => { };

        /// <summary>
        /// When set, receives a DnsChangedExternallyMessage from the timer check. When null, no
        /// message is sent.
        /// </summary>
        public TorvabexDnsService? ParentService { get; set; }

        /// <summary>
        /// The service implements IMessageLog by forwarding to this logger, so components built
        /// with "this" log through it. The constructor also resets the state and clears the
        /// published StartUp value.
        /// </summary>
        public DnsService(IMessageLog logger)
        {
            this._logger = logger;
            ServiceState = default;
            DnsServiceRegState.StartUp = "";
        }

        /// <summary>
        /// Acts only while the switcher reports a switch. It reloads the adapter information. If
        /// the switcher still reports switched and CanSwitchLocal, called with both flags true,
        /// allows it, it reapplies the loopback switch through SwitchLocalDNS and marks the change
        /// as external.
        /// </summary>
        private void DnsChangeCheckTimerCallback(object? state)
        {
            // Disarming first stops callbacks from overlapping while adapter information reloads
            // and SwitchLocalDNS runs. The timer is re-armed at the end.
            _dnsTimer.Change(-1, -1);

            if (_dnsSwitcher.IsSwitched)
            {
                bool changedExternally = false;

                // Reloads the adapter information so that IsSwitched and CanSwitchLocal below see
                // the adapters' current state.
                _dnsSwitcher.InitAdapterInfo(true);

                if (_dnsSwitcher.IsSwitched &&
                    _dnsSwitcher.CanSwitchLocal(_dnsSettings!.DoNotSwitch ?? new(), true, true))
                {
                    //We can switch local and we are switched so we have to switch it back.
                    SwitchLocalDNS(false);
                    this.LogMessage(LogMessageType.Warning, "DnsService::DnsChangeCheckTimerCallback() - The DNS was switched so it had to be restored.");
                    changedExternally = true;
                }

                // The parent is told only when the switcher still reports switched after the
                // reload. For example, on the first pass with no reswitch, false is sent because
                // the field was null. Later passes that also give false send nothing.
                if (_dnsSwitcher.IsSwitched)
                {
                    if (this._lastSentChangedExternal != changedExternally)
                    {
                        this._lastSentChangedExternal = changedExternally;
                        this.ParentService?.SendMessage(new DnsChangedExternallyMessage(changedExternally));
                    }
                }
            }

            _dnsTimer.Change(DNS_CHANGE_CHECK_SECONDS, DNS_CHANGE_CHECK_SECONDS);
        }

        /// <summary>
        /// Reflects only the listener. ServiceState can say something else, for example Faulted
        /// while a listener is still up.
        /// </summary>
        public bool IsRunning
        {
            get { return _listener?.IsStarted ?? false; }
        }

        public DnsBlocklistManager? Blocks
        {
            get { return _blocklists; }
        }

        public DnsBlockReporter? BlockReporter
        {
            get { return _dnsBlockReporter; }
        }

        /// <summary>
        /// The setter publishes each new value as text in DnsServiceRegState.ServiceState, so every
        /// transition below is also visible there.
        /// </summary>
        public ServiceState ServiceState
        {
            get { return _serviceState; }
            private set
            {
                _serviceState = value;
                DnsServiceRegState.ServiceState= $"{_serviceState}";
            }
        }

        /// <summary>
        /// Must run before Start, whose CheckInitialized fails until _dbPersist and _dnsSwitcher
        /// exist. Initialize refuses to run while the listener is up, so the store and switcher are
        /// never replaced under a running service.
        /// </summary>
        public void Initialize()
        {
            try
            {
                this.LogMessage(LogMessageType.Information, "Initializing local DNS service...");
                
                if (IsRunning)
                {
                    throw new Exception("Cannot initialize while the DNS service is running");
                }

                ServiceState = ServiceState.Initializing;
                _dbPersist = new DBPersist(DBPersist.GetDefaultDBFilePathName("dnsPersist.db"));

                // Loads _dnsSettings before the switcher and _switchDnsSettings use it. The
                // returned copy is discarded.
                this.RestoreServiceSettings();

                _dnsSwitcher = new TorvabexDnsSwitcher(_dbPersist, this);
                _dnsSwitcher.Initialize(false);

                // The one-argument Timer constructor leaves the timer disarmed, so no check fires
                // until Start calls Change.
                _dnsTimer = new System.Threading.Timer(this.DnsChangeCheckTimerCallback);

                // Holds the configured upstream servers. SaveDnsSettings refreshes its two IPv4
                // entries on every save.
                this._switchDnsSettings = new SwitchDnsSettings()
                {
                    PrimaryDNS = this._dnsSettings!.PrimaryDNS,
                    SecondaryDNS = this._dnsSettings.SecondaryDNS,
                    PrimaryDNSv6 = "::1",
                    SecondaryDNSv6 = "::1",
                    OnlyDHCPEnabled = false,
                    SkipDNSDomain = false,
                };

                ServiceState = ServiceState.Initialized;
            }
            catch (Exception ex)
            {
                // On failure the state is Faulted and StartUp records "InitializationFailed". The
                // exception then goes back to the caller.
                this.ServiceState = ServiceState.Faulted;
                DnsServiceRegState.StartUp = "InitializationFailed";
                this.LogMessage(LogMessageType.Error, "DnsService::Initialize() - Unexpected exception caught. Message was '" + ex.Message + "'. Stopping all services due to unexpected startup error.", ex);
                throw;
            }
        }

        /// <summary>
        /// Start the DNS service.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="SocketException"></exception>
        public OperationResult Start()
        {
            try
            {
                this.LogMessage(LogMessageType.Information, "Starting local DNS service...");
                // If Initialize has not run, this throws into the general catch below. That catch
                // sets Faulted, calls Stop(false) and rethrows.
                CheckInitialized();

                using (new SingleWrite(_rwl))
                {
                    // A second Start while listening returns Success rather than Started and
                    // changes nothing.
                    if (_listener?.IsStarted ?? false)
                    {
                        this.LogMessage(LogMessageType.Warning, "DnsService::Start() - Already started. Returning.");
                        return OperationResult.Success;
                    }

                    ServiceState = ServiceState.Starting;
                    // Re-reads the persisted settings so values saved by UpdateSettings take
                    // effect. The local variable is a copy, not the shared field.
                    var settings = RestoreServiceSettings();

                    // Both upstream servers are required. Without them Start returns
                    // IncompleteSettings without building any component or throwing. The state
                    // stays at Starting and StartUp reads "IncompleteSettings".
                    if (string.IsNullOrEmpty(settings.PrimaryDNS) || string.IsNullOrEmpty(settings.SecondaryDNS))
                    {
                        ServiceState = ServiceState.Starting;
                        DnsServiceRegState.StartUp = "IncompleteSettings";
                        return OperationResult.IncompleteSettings;
                    }

                    // A new reporter and blocklist manager are built on every start. Stop stops
                    // the reporter and turns blocks off but keeps the manager object.
                    _dnsBlockReporter = new DnsBlockReporter(_dbPersist, this._logger);
                    _dnsBlockReporter.Start();

                    _blocklists = new DnsBlocklistManager(_dbPersist, this, _dnsBlockReporter);
                    // Blocklist loading runs on the thread pool and Start does not wait for it, so
                    // the listener may answer queries before the lists are loaded. An exception
                    // from Initialize stays inside that task and never reaches Start's catch
                    // blocks.
                    Task.Run(() => { _blocklists.Initialize(settings).Wait(); });

                    // The listener must start before InitLocalSwitching, because SwitchLocalDNS
                    // refuses to point adapters at loopback unless the listener is running.
                    StartDnsListener();
                    InitLocalSwitching(settings);

                    //Start the DNS Change monitor
                    _dnsTimer.Change(DNS_CHANGE_CHECK_SECONDS, DNS_CHANGE_CHECK_SECONDS);

                    //Activate logging
                    var msgType = LogMessageType.Notice;
                    // The log line names both upstream servers and notes when HTTPS forwarding is
                    // on.
                    this.LogMessage(msgType, $"Local DNS Service has started. DNS resolvers will forward to " +
                                 $"Primary:{settings.PrimaryDNS} and Secondary:{settings.SecondaryDNS} DNS servers." +
                                 (settings.UseHttps ? " (Using HTTPS)" : ""));
                    ServiceState = ServiceState.Started;
                }

                return OperationResult.Started;
            }
            catch (SocketException ex)
            {
                // Any SocketException, including the bind failure raised by StartDnsListener,
                // records its error code in StartUp. Stop(false) then tears down whatever was
                // already built before the exception is rethrown.
                ServiceState = ServiceState.Faulted;
                DnsServiceRegState.StartUp = $"socket error: {ex.ErrorCode}";
                this.LogMessage(LogMessageType.Error, "DnsService::Start() - Socket exception caught. Message was '" + ex.Message + "'. Stopping all services.", ex);
                Stop(false);
                throw;
            }
            catch (Exception ex)
            {
                ServiceState = ServiceState.Faulted;
                DnsServiceRegState.StartUp = "failed";
                this.LogMessage(LogMessageType.Error, "DnsService::Start() - Unexpected exception caught. Message was '" + ex.Message + "'. Stopping all services due to unexpected startup error.", ex);
                Stop(false);
                throw;
            }
        }

        /// <summary>
        /// Binds port 53 on every IPv4 and IPv6 address and hands over the blocklist manager that
        /// Start just created.
        /// </summary>
        private void StartDnsListener()
        {
            //Using the resolved DNS settings
            _listener = new DnsListener(Environment.MachineName.ToLower(), new IPEndPoint[] { new IPEndPoint(IPAddress.Any, 53), new IPEndPoint(IPAddress.IPv6Any, 53) }, _blocklists, this);
            _listener.Start();

            // Only UDP binding is checked. A failure is raised as AddressAlreadyInUse so that
            // Start's SocketException handler records it and stops the service.
            if (!_listener.IsBoundUDP())
            {
                this.LogMessage(LogMessageType.Emergency, "DnsService::StartDnsListener() - The DNS Listener is not bound. See logs.");
                throw new SocketException((int)SocketError.AddressAlreadyInUse, " The DNS Listener is not bound to any UDP ports.");
            }
        }

        /// <summary>
        /// A new status monitor is created on each start, and its events drive switching and
        /// restoring. The monitor is started only inside SwitchLocalDNS, so with SwitchLocal off it
        /// stays idle until some later SwitchLocalDNS call.
        /// </summary>
        private void InitLocalSwitching(DnsSettings settings)
        {
            _dnsStatusMonitor = new DnsStatusMonitor(this);
            this._dnsStatusMonitor.DnsStatusChanged += _dnsStatusMonitor_DnsStatusChanged;

            if (settings.SwitchLocal)
            {
                SwitchLocalDNS(false);
            }
        }

        /// <summary>
        /// The work moves to the thread pool so the monitor's raising thread does not wait on _rwl.
        /// The boolean argument is not used; the decision reads DnsAvailable when the task runs.
        /// Exceptions are logged because nothing observes the task.
        /// </summary>
        private void _dnsStatusMonitor_DnsStatusChanged(object? sender, bool e)
        {
            Task.Run(() =>
            {
                try
                {
                    if (_dnsStatusMonitor?.DnsAvailable ?? false)
                    {
                        // When resolvers are reachable, the handler switches only if SwitchLocal
                        // is set. When they are unreachable, it restores the adapters whatever
                        // that flag says. It passes updateSettings false so the saved flag
                        // survives and a later recovery switches back.
                        if (_dnsSettings?.SwitchLocal ?? false)
                        {
                            LogMessage(LogMessageType.Information, "DnsService - DNS resolvers are now reachable. Switching local DNS...");
                            this.SwitchLocalDNS(false);
                        }
                        else
                        {
                            LogMessage(LogMessageType.Information, "DnsService - DNS resolvers are now reachable, but SwitchLocal is either disabled in DNS settings or the DNS settings are null. Ignoring.");
                        }
                    }
                    else
                    {
                        LogMessage(LogMessageType.Information, "DnsService - DNS resolvers are NOT REACHABLE. Restoring local DNS...");
                        this.RestoreLocalDNS(false);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(LogMessageType.Error, $"DnsService::_dnsStatusMonitor_DnsStatusChanged() - " +
                                                     $"Unexpected exception caught. " +
                                                     $"Message was '{ex.Message}'", ex);
                }
            });
        }

        /// <summary>
        /// Stop the UDP Client and Listener threads.
        /// </summary>
        public OperationResult Stop(bool isSystemShutdown)
        {
            this.LogMessage(LogMessageType.Information, "Stopping DNS Service...");

            try
            {
                // Disarmed before the lock so the timer check cannot reapply the loopback switch
                // during teardown. If Initialize never ran, the timer is null: the call throws
                // into the catch below, which returns UnexpectedError with the state Faulted.
                _dnsTimer.Change(-1, -1); //disable timer. 

                using (new SingleWrite(_rwl))
                {
                    // A Faulted state is kept, so a Stop after a failed Start still shows the
                    // failure. Only other states move to Stopping and then Stopped.
                    if (ServiceState != ServiceState.Faulted)
                    {
                        ServiceState = ServiceState.Stopping;
                    }
                    
                    // The monitor is unsubscribed and stopped first so no status event can switch
                    // or restore adapters while the listener goes away. Each helper catches its
                    // own exceptions, so one failure does not skip the others.
                    StopStatusMonitor();
                    StopListener();
                    StopBlockReporter();

                    var doNotSwitch = _dnsSettings?.DoNotSwitch;

                    // The adapter restore needs the saved DoNotSwitch list, and isSystemShutdown
                    // is passed through to it. Without the list the restore is skipped and the
                    // adapters keep their current servers.
                    if (doNotSwitch != null)
                    {
                        _dnsSwitcher?.GlobalSetAutoDns(false, isSystemShutdown, doNotSwitch);
                    }
                    else
                    {
                        this.LogMessage(LogMessageType.Information, "DnsService::Stop() - DoNotSwitch list is unavailable. Skipped global restore.");
                    }
                }

                // The flush comes after the restore so the Windows resolver drops answers it
                // cached from the local listener.
                this.ClearLocalDnsCache();
                this.LogMessage(LogMessageType.Notice, "DNS service has stopped.");

                if (ServiceState != ServiceState.Faulted)
                {
                    ServiceState = ServiceState.Stopped;
                }

                // Returns Stopped even when the state stays Faulted.
                return OperationResult.Stopped;
            }
            catch (Exception ex)
            {
                this.ServiceState = ServiceState.Faulted;
                this.LogMessage(LogMessageType.Error, "DnsService::Stop() - Unexpected exception caught. Message was '" + ex.Message + "'", ex);
                // Stop never throws and turns errors into UnexpectedError. That is why Start,
                // Restart and UpdateSettings can call it from inside their own catch blocks.
                return OperationResult.UnexpectedError;
            }
        }

        private void StopStatusMonitor()
        {
            try
            {
                if (this._dnsStatusMonitor != null)
                {
                    this._dnsStatusMonitor.DnsStatusChanged -= _dnsStatusMonitor_DnsStatusChanged;
                    _dnsStatusMonitor?.Stop();
                    _dnsStatusMonitor?.Dispose();
                    _dnsStatusMonitor = null;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::StopStatusMonitor() - Unexpected exception caught. Message was '" + ex.Message + "'", ex);
            }
        }

        private void StopListener()
        {
            try
            {
                _listener?.Stop();
                _listener?.Dispose();
                _listener = null;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::StopListener() - Unexpected exception caught. Message was '" + ex.Message + "'", ex);
            }
        }

        private void StopBlockReporter()
        {
            try
            {
                _dnsBlockReporter?.Stop();

                if (this._blocklists != null)
                {
                    // The manager keeps existing but stops blocking until Start replaces it.
                    this._blocklists.BlocksEnabled = false;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::StopBlockReporter() - Unexpected exception caught. Message was '" + ex.Message + "'", ex);
            }
        }

        /// <summary>
        /// Holds the lock across Stop and Start so no other caller sees a half-stopped service;
        /// this works only because _rwl allows recursion. Restart returns Success whatever Start
        /// returned, so IncompleteSettings still reports Success. If Start throws, Start has
        /// already called Stop(false), and this catch calls it again.
        /// </summary>
        public OperationResult Restart()
        {
            try
            {
                LogMessage(LogMessageType.Information, "Restarting DnsService...");

                using (new SingleWrite(_rwl))
                {
                    Stop(false);
                    Start();
                }

                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::Restart() - Unexpected exception caught. Message was '" + ex.Message + "'. Stopping all services due to unexpected startup error.", ex);
                Stop(false);
                return OperationResult.UnexpectedError;
            }
        }

        /// <summary>
        /// Stores the settings first. A null value or restart set to true triggers a restart, which
        /// reloads the settings from the database. Otherwise the new settings go live to the
        /// blocklist manager and status monitor without rebinding the listener.
        /// </summary>
        public OperationResult UpdateSettings(DnsSettings? settings, bool restart)
        {
            try
            {
                LogMessage(LogMessageType.Information, "DnsService - Updating settings...");

                using (new SingleWrite(_rwl))
                {
                    var startService = (settings != null);

                    this._dnsSettings = settings;
                    SaveDnsSettings();

                    if (!startService || restart)
                    {
                        Restart();
                    }
                    else
                    {
                        _blocklists?.UpdateDnsSettings(settings!);
                        _dnsStatusMonitor?.UpdateSettings(settings!);
                    }
                }

                return OperationResult.Success;
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::Restart() - Unexpected exception caught. Message was '" + ex.Message + "'. Stopping all services due to unexpected startup error.", ex);
                Stop(false);
                return OperationResult.UnexpectedError;
            }
        }

        /// <summary>
        /// Does nothing when the saved flag already matches. It throws, uncaught here, while the
        /// blocklist manager is missing, which is the case before the first Start. The log and the
        /// flush run after the lock is released. The flush stops cached answers from before the
        /// change from hiding it.
        /// </summary>
        public void EnableBlocks(bool enable)
        {
            using (new SingleWrite(_rwl))
            {
                if (_dnsSettings?.EnableBlocks == enable) { return; } //Nothing to do

                if (_blocklists == null)
                {
                    throw new Exception("Cannot enable/disable blocks: Blocklists are not initialized");
                }

                _dnsSettings!.EnableBlocks = enable;
                _blocklists.BlocksEnabled = enable;
                SaveDnsSettings();
            }

            if (enable)
            {
                LogMessage(LogMessageType.Emergency, "DNS Service - DNS blocks are now enabled.");
            }
            else
            {
                LogMessage(LogMessageType.Warning, "DNS Service - DNS blocks have been disabled.");
            }

            this.ClearLocalDnsCache();
        }

        /// <summary>
        /// Points the adapters not named in DoNotSwitch at the local listener. It reports problems
        /// through the returned result instead of throwing.
        /// </summary>
        public ServiceOperationResult SwitchLocalDNS(bool updateSettings)
        {
            try
            {
                LogMessage(LogMessageType.Information, "DnsService::SwitchLocalDNS() - Switching local DNS...");

                using (new SingleWrite(_rwl))
                {
                    // Without a running listener, adapters pointed at loopback would have no
                    // resolver to answer them.
                    if (!(_listener?.IsStarted ?? false))
                    {
                        LogMessage(LogMessageType.Emergency, "DnsService::SwitchLocalDNS() - The DNS Listener is not running. Cannot switch local DNS.");
                        return new ServiceOperationResult(OperationResult.UnexpectedError, "The DNS Listener is not running. Cannot switch local DNS.");
                    }

                    // Here both flags are false, unlike the timer check, which passes true for
                    // both.
                    if (!_dnsSwitcher.CanSwitchLocal(_dnsSettings?.DoNotSwitch ?? new(), false, false))
                    {
                        LogMessage(LogMessageType.Warning, "DnsService::SwitchLocalDNS() - The local DNS cannot be switched. Returning.");
                        return new ServiceOperationResult(OperationResult.IncompleteSettings, "The local DNS cannot be switched.");
                    }

                    //Switch DNS configuration
                    LogMessage(LogMessageType.Information, "DnsService - switching local DNS.");
                    var doNotSwitch = _dnsSettings?.DoNotSwitch ?? new List<string>();
                    _dnsSwitcher.SwitchDNS(new()
                    {
                        PrimaryDNS = "127.0.0.1",
                        SecondaryDNS = "127.0.0.1",
                        PrimaryDNSv6 = "::1",
                        SecondaryDNSv6 = "::1",
                        OnlyDHCPEnabled = false,
                        SkipDNSDomain = false,
                    }, false, doNotSwitch);
                    this.ClearLocalDnsCache();

                    if (updateSettings)
                    {
                        // With updateSettings the choice is persisted, so Start and the status
                        // handler keep switching. The save is skipped when the flag is already
                        // set.
                        if (!_dnsSettings!.SwitchLocal)
                        {
                            _dnsSettings.SwitchLocal = true;
                            SaveDnsSettings();
                        }
                    }

                    // The monitor is started on the first successful switch. This step expects the
                    // monitor that InitLocalSwitching created.
                    if (_dnsStatusMonitor?.Started != true)
                    {
                        this._dnsStatusMonitor!.Start(this._dnsSettings!);
                    }

                    LogMessage(LogMessageType.Information, "DnsService - SwitchLocalDNS() has completed.");
                }

                return new ServiceOperationResult(OperationResult.Success, "");
            }
            catch (Exception ex)
            {
                var msg = "DnsService::SwitchLocalDNS() - Unexpected exception caught. Message was '" + ex.Message + "'.";
                LogMessage(LogMessageType.Error, msg, ex);
                return new ServiceOperationResult(OperationResult.UnexpectedError, msg);
            }
        }

        /// <summary>
        /// Restores the adapters the same way Stop does but leaves the listener running. With
        /// updateSettings it clears the saved SwitchLocal flag, so later starts and status events
        /// no longer switch.
        /// </summary>
        public ServiceOperationResult RestoreLocalDNS(bool updateSettings)
        {
            try
            {
                LogMessage(LogMessageType.Information, "DnsService::RestoreLocalDNS()...");

                using (new SingleWrite(_rwl))
                {
                    var doNotSwitch = _dnsSettings?.DoNotSwitch;

                    if (doNotSwitch != null)
                    {
                        _dnsSwitcher?.GlobalSetAutoDns(false, false, doNotSwitch);
                    }
                    else
                    {
                        this.LogMessage(LogMessageType.Information, "DnsService::RestoreLocalDNS() - DoNotSwitch list is unavailable. Skipped global restore.");
                    }

                    if (updateSettings)
                    {
                        if (_dnsSettings?.SwitchLocal ?? false)
                        {
                            _dnsSettings.SwitchLocal = false;
                            SaveDnsSettings();
                        }
                    }
                }

                this.ClearLocalDnsCache();
                return new ServiceOperationResult(OperationResult.Success, "");
            }
            catch (Exception ex)
            {
                var msg = "DnsService::RestoreLocalDNS() - Unexpected exception caught. Message was '" + ex.Message + "'.";
                LogMessage(LogMessageType.Error, msg, ex);
                return new ServiceOperationResult(OperationResult.UnexpectedError, msg);
            }
        }

        /// <summary>
        /// Get the current DNS state.
        /// </summary>
        /// <returns>DnsSwitchState.</returns>
        public DnsSwitchState GetSwitchState(bool updateAdpterInfo = true)
        {
            // The read lock keeps the call from observing a switch that is only half applied. The
            // result is null before Initialize has created the switcher.
            using (new SingleRead(_rwl))
            {
                return _dnsSwitcher?.GetSwitchState(updateAdpterInfo, false, _dnsSettings?.DoNotSwitch ?? new());
            }
        }

        public DnsSettings? GetDnsSettings()
        {
            using (new SingleRead(_rwl))
            {
                // Returns a deep copy, so changes made by callers do not reach the service. The
                // result is null before any settings have been loaded.
                return _dnsSettings?.DeepCopy();
            }
        }

        public DnsServiceState GetServiceState()
        {
            using (new SingleRead(_rwl))
            {
                // The snapshot is taken under one read lock so all its fields agree. The settings
                // are wrapped in a new DnsSettings. Missing components report null or false.
                return new DnsServiceState()
                {
                    CurrentSettings = new DnsSettings(this._dnsSettings!),
                    BlockListInfo = _blocklists?.GetBlockListState(),
                    IsListenerRunning = _listener?.IsStarted ?? false,
                    IsSwitched = _dnsSwitcher?.IsSwitched ?? false,
                    BlocksEnabled = _blocklists?.BlocksEnabled ?? false
                };
            }
        }

        private uint ClearLocalDnsCache()
        {
            LogMessage(LogMessageType.Information, "DNS Service - Flushing Windows DNS Client resolver cache...");  //the Windows DNS cache
            // The status code is returned, but every caller in this class ignores it.
            return DnsFlushResolverCache();

            //https://stackoverflow.com/questions/8031278/flush-dns-cache-in-net
            //The DnsFlushResolverCache() function is not exposed through C# library so we use P/Invoke:
            //https://pinvoke.net/default.aspx/dnsapi.dnsflushresolvercache
        }

        /// <summary>
        /// Attempt to clear the local DNS cache.
        /// Call this method instead of ClearLocalDnsCache() if you don't have the DnsService.
        /// </summary>
        /// <returns>0 if successful, else see WinError.h</returns>
        public static uint ClearLocalDnsCache(IMessageLog? log)
        {
            // The sender is null because no service instance is involved.
            log?.LogMessage(null, LogMessageType.Information, "DNS Service - Flushing Windows DNS Client resolver cache...");  //the Windows DNS cache
            return DnsFlushResolverCache();

            //https://stackoverflow.com/questions/8031278/flush-dns-cache-in-net
            //The DnsFlushResolverCache() function is not exposed through C# library so we use P/Invoke:
            //https://pinvoke.net/default.aspx/dnsapi.dnsflushresolvercache
        }

        private void LogMessage(LogMessageType info, string message, Exception? ex = null)
        {
            // Shorthand that passes this service as the sender.
            this.LogMessage(this, info, message, ex);
        }

        public void LogMessage(object? sender, LogMessageType messageLogType, string message, Exception? exception = null)
        {
            // The IMessageLog implementation. Every message goes to the logger given to the
            // constructor.
            this._logger.LogMessage(sender, messageLogType, message, exception);
        }

        /// <summary>
        /// Sends one A query for domainQuery to the server over HTTPS. It returns Supported when
        /// the query completes, NotSupported on HttpRequestException, and Unknown on any other
        /// exception, so callers can tell an HTTP-level failure from other failures. It is static
        /// and uses no instance state.
        /// </summary>
        public static async Task<ProtocolSupportedResult> SupportsDoH(string dnsServerIPAddress, string domainQuery = "google.com")
        {
            try
            {
                var nameServerAddress = new Lib.Net.Dns.NameServerAddress(dnsServerIPAddress);
                var client = new Lib.Net.Dns.DnsClient(nameServerAddress.ChangeProtocol(Lib.Net.Dns.DnsTransportProtocol.Https))
                {
                    PreferIPv6 = false,
                    RandomizeName = false,
                    Retries = RETRIES,
                    Timeout = TIMEOUT,
                    UdpPayloadSize = udpPayloadSize, //from https://www.ripe.net/ publications/docs/ripe-828.pdf
                    DnssecValidation = false
                };
                // The answer itself is not inspected; completing the query is enough.
                await client.ResolveAsync(domainQuery, Torvabex.DNS.Lib.Net.Dns.ResourceRecords.DnsResourceRecordType.A);

                return ProtocolSupportedResult.Supported;
            }
            catch (HttpRequestException)
            {
                return ProtocolSupportedResult.NotSupported;
            }
            catch (Exception)
            {
                return ProtocolSupportedResult.Unknown;                
            }
        }

        #region persistence

        /// <summary>
        /// Loads the record that FindMaxJSONRecordType returns from the settings collection. It
        /// falls back to a new DnsSettings when none is stored, so _dnsSettings is non-null after
        /// success. It returns a copy so callers such as Start cannot alter the shared field.
        /// Errors are logged and rethrown, which faults Initialize or Start.
        /// </summary>
        private DnsSettings? RestoreServiceSettings()
        {
            try
            {
                using (new SingleRead(_rwl))
                {
                    _dnsSettings = _dbPersist.FindMaxJSONRecordType<DnsSettings>(DB_SETTINGS_COLLECTION);
                    _dnsSettings = _dnsSettings ?? new();

                    return _dnsSettings?.DeepCopy();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::RestoreServiceSettings() - Exception caught while restoring settings", ex);
                throw;
            }
        }

        /// <summary>
        /// Replaces the stored settings by purging the collection and storing the current object,
        /// then copies the primary and secondary servers into _switchDnsSettings. Errors are logged
        /// and swallowed, so callers carry on even when persisting fails.
        /// </summary>
        private void SaveDnsSettings()
        {
            try
            {
                LogMessage(LogMessageType.Information, "DnsService - Updating persisted DNS settings.");

                using (new SingleRead(_rwl))
                {
                    _dbPersist?.PurgeJSONRecords<DnsSettings>(DB_SETTINGS_COLLECTION);
                    _dbPersist?.StoreJSONRecord<DnsSettings>(this._dnsSettings!, DB_SETTINGS_COLLECTION);

                    this._switchDnsSettings.PrimaryDNS = this._dnsSettings!.PrimaryDNS;
                    this._switchDnsSettings.SecondaryDNS = this._dnsSettings.SecondaryDNS;
                }
            }
            catch (Exception ex)
            {
                LogMessage(LogMessageType.Error, "DnsService::SaveDnsSettings() - Exception caught while saving DNS Settings", ex);
            }
        }

        #endregion

        #region private methods

        private void CheckInitialized()
        {
            // Initialize sets both fields, so either one being null means Initialize has not
            // completed.
            if (_dbPersist is null || _dnsSwitcher is null)
            {
                throw new Exception("DnsService is not initialized.");
            }
        }

        #endregion

        #region static

        /// <summary>
        /// Static cleanup that needs no service instance: it restores the adapters, deletes the
        /// database and purges the log folders. It returns null on success or the exception text on
        /// failure, and never throws.
        /// </summary>
        public static string Uninstall()
        {
            try
            {
                var db = new DBPersist(DBPersist.GetDefaultDBFilePathName("dnsPersist.db"));
                var settings = db.FindMaxJSONRecordType<DnsSettings>(DB_SETTINGS_COLLECTION);

                // The adapters are restored only when saved settings with a DoNotSwitch list exist. This
                // must happen before the database is deleted, because the switcher is built on
                // that database.
                if (settings?.DoNotSwitch != null)
                {
                    var dnsSwitcher = new TorvabexDnsSwitcher(db, null);
                    dnsSwitcher.Initialize(false);
                    dnsSwitcher.GlobalSetAutoDns(false, false, settings.DoNotSwitch);
                }

                db.DeleteDatabase(false);

                // Log folder paths come from AppDirectories, which must be initialized from the
                // product info before the purge.
                var productInfo = DnsServiceSDK.GetProductInfo();
                AppDirectories.InitializeAppDirectoryNames(productInfo);
                FileLogger.PurgeLogFolders(AppDirectories.LogFolderPath, productInfo.AppName);

                return null;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        #endregion
    }
}

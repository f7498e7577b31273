/*
 * Hosts the agent's local messaging side and keeps the DNS service in step with app settings and
 * the user's license. ProcessAppStart builds the parts in a fixed order: the websocket hub and
 * local HTTP listener, IoT, the DNS service proxy, native messaging, then the DNS settings and the
 * license check. Events from the app's event distributor (settings, license and account updates)
 * push new DNS settings to the DNS service and broadcast updates to connected clients. DNS
 * settings are cached in the local database, guarded by one lock, so a later license change can
 * reuse the last settings.
 */
using Agent.AppEvents;
using Agent.AppEvents.Events;
using Agent.AppSettings;
using Agent.Licensing;
using Torvabex.Client.Common.Encryption;
using Torvabex.Client.Common.Extensions;
using Torvabex.Client.Common.Helpers;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Service.SDK;
using Torvabex.DNS.Service.SDK.Messages;
using Torvabex.DNS.Service.SDK.Model;
using LanraVik.One.Messaging.WebSocketLib;
using LanraVik.One.MessageLib;
using LanraVik.One.MessageLib.Contexts;
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.MessageLib.WS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Elsavex.Client.Common;
using Elsavex.Front.SDK.Helpers;
using Elsavex.Front.SDK.Model.Licensing;
using Elsavex.NativeMessaging.SDK;
using Agent.Services;
using Agent.State.Registry;

namespace Agent.Controllers;

/// <summary>
/// Also acts as the websocket observer: it is registered with the message hub and sees every send
/// through BytesSent.
/// </summary>
public class CommController : IWSMessageObserver
{
    #region Public Fields

    /// <summary>
    /// Database collection that holds the cached DnsSettings record, written by StoreSettings and
    /// read back in CheckLicense.
    /// </summary>
    public const string DB_DNSCOLLECTION_NAME = "Elsavex_DnsSettings";

    #endregion Public Fields

    #region Private Fields

    /// <summary>
    /// Runs once per process, before the first instance is built, so both libraries are ready
    /// before any hub or DNS message is created.
    /// </summary>
    static CommController()
    {
        MeltaTiaMessageLib.InitLibrary();
        DnsServiceSDK.InitLibrary();
    }

    private Agent.AppEvents.IAppEventDistributor _events = null;
    /// <summary>
    /// Shared by every block list download in DownloadBlockListInfos.
    /// </summary>
    private HttpClient _httpClient = new HttpClient();
    private Torvabex.Client.Common.Logging.IMessageLog _log = null;
    /// <summary>
    /// Serialises access to _db so a restore cannot run between the purge and the store in
    /// StoreSettings.
    /// </summary>
    private object _lock = new object();
    /// <summary>
    /// Read by ProcessAppSettings, CheckLicense and EnableBlocklistsByFeatureFlags; replaced at
    /// start and on each LicenseUpdated event.
    /// </summary>
    private UserLicense _userLicense = null;
    private UserAccount _userAccount = null;
    private MeltaTiaMessageHub _messageHub = null;
    private IotConnectionManager _iotConnectionManager = null;
    private Agent.Services.DnsServiceProxy _dnsServiceProxy = null;
    private Agent.WebMessaging.LocalHttpListener _localHttpListener = null;
    private NativeMessagingClientManager _nativeMessaging = null;
    private IDBPersist _db = null;
    private Agent.UserAgent.UserAgentProxy _userAgentProxy = null;

    /// <summary>
    /// Set by StartSocketListener once a port pair binds, and read from other threads through the
    /// WSListenerInfo property.
    /// </summary>
    private volatile WSListenerInfo _wsListenerInfo = null;
    /// <summary>
    /// 65 * 1024 = 66,560 bytes; only sends strictly larger than this are reported in BytesSent.
    /// </summary>
    private const int LargeSendThreshold = 65 * 1024; // Large send threshold is 65 KB
    /// <summary>
    /// Read in BytesSent on websocket callback threads, so it is volatile rather than locked.
    /// </summary>
    private volatile bool _monitorLargeSends = false;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// The event subscriptions are live from here on, so a handler can run before ProcessAppStart;
    /// until then _dnsServiceProxy is null and the one-argument SendDnsMessage drops DNS messages.
    /// </summary>
    public CommController(App application, IDBPersist db, IAppEventDistributor events, UserAgent.UserAgentProxy userAgentProxy, IMessageLog log)
    {
        MessageEnvironment = application;
        _events = events;
        _log = log;
        _db = db;
        _userAgentProxy = userAgentProxy;

        // Subscribe to global events
        _events.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnAppSettingsUpdated);
        _events.Subscribe(AppEventType.LicenseUpdated, OnLicenseUpdated);
        _events.Subscribe(AppEventType.UserAccountUpdated, OnUserAccountUpdated);
    }

    #endregion Public Constructors

    public App MessageEnvironment { get; private set; }
    public Agent.Services.DnsServiceProxy DnsServiceProxy { get { return _dnsServiceProxy; } }
    public WSListenerInfo WSListenerInfo { get { return _wsListenerInfo; } }
    public Agent.UserAgent.UserAgentProxy UserAgentProxy { get { return _userAgentProxy; } }

    public bool MonitorLargeSends { 
        get { return _monitorLargeSends; }
        set { _monitorLargeSends = value; } 
    }

    #region Public Methods

    /// <summary>
    /// The order matters: Listen creates _messageHub, which the IoT manager, the DNS proxy and the
    /// native messaging client all take. Settings are processed before CheckLicense so the cached
    /// DnsSettings exist when the license check reads them. Any exception stops the remaining steps
    /// and is only logged.
    /// </summary>
    public async Task ProcessAppStart(Agent.AppSettings.AppSettingsManager settingsManager, UserLicense userLicense,
        bool monitorLargeSends)
    {
        LogMessage(LogMessageType.Info, "CommController - processing App start up...");

        try
        {
            // Establish a local messaging connection with clients first.
            _userLicense = userLicense;
            _monitorLargeSends = monitorLargeSends;

            // The unencrypted port pair is allowed only in debug runs.
            Listen(this.IsDebug());

            // Built before ProcessAppSettings, which also calls StartIotInBackground and needs
            // this manager.
            _iotConnectionManager = new IotConnectionManager(_messageHub, MessageEnvironment.StateManager, settingsManager,
                _events, _db, _log);

            StartIotInBackground();

            LogMessage(LogMessageType.Info, "CommController - Starting the DNS Service proxy...");
            _dnsServiceProxy = new Services.DnsServiceProxy(MessageEnvironment, _messageHub.MessageRegistrar, _events, _log);
            // Awaited so the proxy is connected before settings and license messages are sent to
            // it.
            await _dnsServiceProxy.Connect(true);

            StartNativeMessagingClient();

            // Process inital app settings
            await ProcessAppSettings(settingsManager.AppSettings);

            // Check the user's current license.
            CheckLicense();

        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Error, "CommController::ProcessAppStart()", ex);
        }

    }

    /// <summary>
    /// All steps share one try, so an exception in one step skips the later ones. Each part is
    /// null-checked, so this can be called even if start-up did not finish.
    /// </summary>
    public void StopAll(bool stopDns = true)
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - processing App exit...");

            // Stop native messaging clients.
            _nativeMessaging?.Stop();

            // Shut down the DNS service.
            _dnsServiceProxy?.Shutdown();

            // Cancel any pending tasks for IoT
            _iotConnectionManager?.CancelPendingTasks();

            // Stop all websocket networking.
            _messageHub?.StopAll();

            // Shut down the user agent proxy.
            _userAgentProxy?.Shutdown(true);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::ProcessExit() - " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Stops the running client first, then removes the native messaging host registration under
    /// the given name.
    /// </summary>
    public void UnregisterNativeMessaging()
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Stopping the NativeMessagingHost...");
            _nativeMessaging?.Stop();
            NativeMessagingHost.Uninstall("elsavex.nativemessaginghost");
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::UnregisterNativeMessaging() - " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Does nothing while the DNS proxy has not been created.
    /// </summary>
    public void SendDnsMessage(WSMessage message)
    {
        _dnsServiceProxy?.SendMessage(message);
    }

    /// <summary>
    /// Sends with a token whose reply is passed to tokenResponseAction. Unlike the overload above,
    /// this one calls the proxy directly.
    /// </summary>
    public void SendDnsMessage(WSMessage message, string messageToken, Action<WSMessage> tokenResponseAction, bool actionOverridesHandlers = true)
    {
        _dnsServiceProxy.SendMessage(message, messageToken, tokenResponseAction, actionOverridesHandlers);
    }


    /// <summary>
    /// Fire-and-forget: the caller returns at once, and SendToClientsAsync catches its own
    /// exceptions, so the background task does not fault.
    /// </summary>
    public void SendToClients(WSMessage message)
    {
        // We'll put processing on a background task
        // in case things take time or lead to waits.
        Task.Run(async () =>
        {
            await SendToClientsAsync(message);
        });
    }

    /// <summary>
    /// The throwOnError flag is passed straight to the user agent proxy.
    /// </summary>
    public async Task SendUserAgentMessageAsync(WSMessage message, bool throwOnError = true)
    {
        await _userAgentProxy?.SendMessageAsync(message, throwOnError);
    }

    /// <summary>
    /// Native messaging hosts always get the message first. The websocket broadcast happens only
    /// while the hub reports it is listening; otherwise that part is logged and dropped.
    /// </summary>
    public async Task SendToClientsAsync(WSMessage message)
    {
        try
        {
            // Send message to connected native messaging host(s).
            _nativeMessaging?.SendToHosts(message);

            // This method is usually called in a background task.
            // The message hub might still be starting up.
            if (_messageHub?.IsWebSocketListening == true)
            {
                // Send the message to the websocket listeners.
                await _messageHub.WebSocketListener?.BroadcastMessage(message, null);
            } else {
                LogMessage(LogMessageType.Info, $"CommController::SendToClientsAsync() -" +
                    $"The message '{message.MessageType}' will not be sent to socket client. " +
                    $"The web socket listener is not listening.");
            }

        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::SendToClientsAsync() -ERROR: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Starts the websocket hub, then the local HTTP listener, and then always fires
    /// MessageHubStarted with _wsListenerInfo, even when the HTTP listener got no port.
    /// </summary>
    public void Listen(bool allowClearPort=false)
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Starting the message hub...");

            // Start message hub and listener
            StartSocketListener(allowClearPort);

            // Start Http listening for Local messages
            LogMessage(LogMessageType.Info, "CommController::Listen() - Starting the LocalHttpListener...");

            _localHttpListener = new WebMessaging.LocalHttpListener(_log);
            // Tries ports in the agent HTTP range and returns the one it bound.
            ushort port = _localHttpListener.StartLocalHttp(
                Elsavex.Client.Common.ElsavexPorts.AgentHttpMinPort,
                Elsavex.Client.Common.ElsavexPorts.AgentHttpMaxPort);

            // A returned port of 0 means no port in the range could be used.
            if (port == 0)
            {
                LogMessage(LogMessageType.Error, "CommController::Listen() - The LocalHttpListener did not start!");
            } else
            {
                ElsavexAgentRegState.LocalHttp = port;
                // Relies on StartSocketListener having already set _wsListenerInfo.
                _wsListenerInfo.LocalHttp = port;
                LogMessage(LogMessageType.Info, $"CommController - LocalHttpListener is listening on port {port}");
            }

            // Notify the App the event
            _events.FireEvent<WSListenerInfo>(this, AppEventType.MessageHubStarted, _wsListenerInfo);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, $"CommController::Listen() - ERROR: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Like StartIotInBackground but passes true to StartIoT; the try covers only scheduling the
    /// task.
    /// </summary>
    public void ForceRestartIotInBackground()
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - ForceRestartIotInBackground...");
            Task.Run(async () =>
            {
                await _iotConnectionManager.StartIoT(true);
            });
        } catch (Exception ex) {
            LogMessage(LogMessageType.Exception, "CommController::ForceRestartIotInBackground()", ex);
        }
    }
    #endregion Public Methods

    #region Private Methods

    private void StartSocketListener(bool allowClearPort=false)
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Starting socket listener...");

            _messageHub = new MeltaTiaMessageHub();
            _messageHub.Initialize(MessageEnvironment, new ClientMessageLogConverter(_log));

            // Each pass uses two ports: the loop adds 1 and the body adds 1 more. If the minimum
            // is N, the first try is N (clear) and N+1 (secure), and the next is N+2 and N+3.
            for  (ushort startPort = ElsavexPorts.AgentMinPort; 
                startPort < ElsavexPorts.AgentMaxPort; startPort++)
            {
                var clearPort = startPort;
                // Assigns startPort + 1 to both startPort and securePort.
                var securePort = startPort += 1;

                try
                {
                    // localhost and 127.0.0.1 are acceptable local endpoints
                    // depending on networking configuration. We will support listening
                    // on both of them.
                    var endpoints = new List<WSEndpoint>() {

                        new WSEndpoint()
                        {
                           UriEndpoint = $"http://localhost:{securePort}/messaging/",
                           IsEncrypted = true,
                        },
                        new WSEndpoint()
                        {
                           UriEndpoint = $"http://127.0.0.1:{securePort}/messaging/",
                           IsEncrypted = true,
                        },

                    };

                    // Clear endpoints reuse the paths of the secure ones on the even port of the
                    // pair.
                    if(allowClearPort)
                    {
                        endpoints.Add(new WSEndpoint()
                        {
                            UriEndpoint = $"http://localhost:{clearPort}/messaging/",
                            IsEncrypted = false,
                        });
                        endpoints.Add(new WSEndpoint()
                        {
                            UriEndpoint = $"http://127.0.0.1:{clearPort}/messaging/",
                            IsEncrypted = false,
                        });

                        LogMessage(LogMessageType.Warning, "!!!! CommController::StartSocketListener() - The service is attempting to listen over an unencrypted port.!!!!");
                    }

                    // The client session key is derived from the DNS SDK base service API key and
                    // this instance's ID; it is stored in _wsListenerInfo and given to the
                    // listener.
                    AESKeyParams clientSessionKey = KeyGen.GetClientSessionKey(DnsServiceSDK.BaseServiceApiKey,
                        MessageEnvironment.StateManager.InstanceID);

                    _messageHub.InitWebSocketListener<CommController>(this, new ClientMessageLogConverter(_log), endpoints, clientSessionKey);
                    _messageHub.AddWSMessageObserver(this);
                    _messageHub.StartWebSocketListener();

                    //Save to Registry
                    ElsavexAgentRegState.WsSecurePort = securePort;
                    // The registry records 0 for the clear port when unencrypted listening is off,
                    // matching WsClearPort below.
                    ElsavexAgentRegState.WsClearPort = allowClearPort ? clearPort : (ushort)0;

                    // Built only after the listener starts, so a failed pass leaves the previous
                    // value (null on first start).
                    _wsListenerInfo = new WSListenerInfo()
                    {
                        StartTime = DateTime.UtcNow,
                        Key = clientSessionKey,
                        WsClearPort = allowClearPort ? clearPort : (ushort)0,
                        WsEncryptedPort = securePort,
                        Endpoints = endpoints,
                    };

                    // Now that we have our message hub instantiated in DNS,
                    // set in the proxy for UserAgent.
                    _userAgentProxy.SetMessageListener(_messageHub.WebSocketListener);

                    // Stops the search at the first pair that binds.
                    break;
                }
                catch (MeltaTiaMessageHubException)
                {
                    // Only a MeltaTiaMessageHubException leads to another try; any other exception
                    // falls to the outer catch and ends the search.
                    LogMessage(LogMessageType.Critical,
                        $"CommController::StartSocketListener() - " +
                        $"Port number {clearPort} or {securePort} is already in use on this machine. " +
                        $"Will retry with incremented values.");

                    // Stops the partly started listener before the next pair is initialised on the
                    // same hub.
                    _messageHub.StopWebSocketListener();

                    continue;
                }
            }
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::StartSocketListener() has failed!", ex);
        }
    }

    private void StartNativeMessagingClient()
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Starting the native messaging client...");
            _nativeMessaging = new NativeMessagingClientManager(_log, 
                _messageHub, this, "Elsavex.NativeMessagingHost");
            // Certificate validation and the current-directory-only check are turned off in debug runs.
            _nativeMessaging.Start(validateCert: !this.IsDebug(), 
                currentDirectoryOnly: !this.IsDebug());
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::StartNativeMessagingClient() - " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Runs at start-up and on each remote settings update. It fills in the license-dependent flags
    /// and the block lists, caches the result, then sends it to the DNS service.
    /// </summary>
    private async Task ProcessAppSettings(AppSettingsContainer settings)
    {
        // Because this method is async, the exception is stored in the returned task rather than
        // thrown to the caller at once.
        if (settings == null)
        {
            throw new Exception("CommController::ProcessAppSettings() - AppSettingsContainer is null and cannot be processed.");
        }

        LogMessage(LogMessageType.Info, "CommController::ProcessAppSettings() - Updating app settings...");


        // Each settings pass also starts IoT without forcing it.
        StartIotInBackground();

        // Go through the DNS settings the service can receive,
        // apply the license, and send them to the DNS Service.
        var dnsSettings = settings.GetAgentSetting<DnsSettings>("dnsSettings");
        if (dnsSettings != null)
        {
            // Both flags become true only when DnsProtection is licensed; a null license gives
            // false.
            dnsSettings.EnableBlocks = _userLicense?.IsFeatureLicensed(LicenseTierFeatures.DnsProtection) == true;
            dnsSettings.SwitchLocal = _userLicense?.IsFeatureLicensed(LicenseTierFeatures.DnsProtection) == true;
            // Missing lists and maps become empty ones, so later code and the stored record never
            // hold null here.
            dnsSettings.NeverBlock = settings.GetAgentSetting<List<string>>("DnsNeverBlock") ?? new List<string>();

            Dictionary<string, string>? featureFlagsMap = settings.GetAgentSetting<Dictionary<string, string>>("featureFlagBlocklistMap") ?? new Dictionary<string, string>();
            // Null when the download fails; EnableBlocklistsByFeatureFlags then returns early and
            // null is stored and sent.
            List<BlockListInfo>? blockListInfos = await DownloadBlockListInfos(dnsSettings.BlockListUrl);

            // Changes the Enabled flags in blockListInfos in place before they are attached to the
            // settings.
            EnableBlocklistsByFeatureFlags(blockListInfos, featureFlagsMap);

            dnsSettings.FeatureFlagsMap = featureFlagsMap;
            // The feature flag map is stored with the settings so CheckLicense can redo the
            // enabling from the cache.
            dnsSettings.BlockListInfos = blockListInfos;

            // Store these settings on disk.
            StoreSettings(dnsSettings, CommController.DB_DNSCOLLECTION_NAME);

            SendDnsMessage(new UpdateSettingsMessage(dnsSettings, true));
        }
        else
        {
            LogMessage(LogMessageType.Warning, "CommController::OnAppSettingsUpdated() - No setting value was found for 'dnsSettings'. Cannot update DNS settings!");
        }
    }

    /// <summary>
    /// Hit the given url endpoint that is assumed to be some
    /// JSON content containing info of all the available block lists.
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    private async Task<List<BlockListInfo>?> DownloadBlockListInfos(string url)
    {
        // Stays null if the download or JSON parsing throws; every error is logged as a warning,
        // not rethrown.
        List<BlockListInfo>? blockListInfos = null;
        try
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::DownloadBlockListInfos: Downloading BlockListInfo file: " + url);
            // Downloads the URL and parses it as a JSON list of BlockListInfo.
            blockListInfos = await _httpClient.DownloadFile<List<BlockListInfo>>(url, 5);
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::DownloadBlockListInfos: BlockListInfo file: " + url + " downloaded successfully");
        }
        catch (Exception ex)
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Warning, "CommController::DownloadBlockListInfos: Could not download blockListInfo file: " + url + "! " + ex.Message);
        }

        return blockListInfos;
    }

    // Handles updated app settings downloaded from the server
    // and passes them on for processing.
    private void OnAppSettingsUpdated(object sender, IAppEvent appEvent)
    {
        try
        {
            LogMessage(LogMessageType.Info, $"CommController - Processing event {appEvent.EventType}");

            // Null when the event has no RemoteAppSettingsUpdatedEventData or it holds no
            // settings.
            var settings = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>()?.UpdatedSettings;

            if(settings == null)
            {
                LogMessage(LogMessageType.Warning, $"CommController::OnAppSettingsUpdated() - No updated settings were found in the events data. Cannot proceed.");
                return;
            }

            // Not awaited: the handler returns while the block list download and DNS update go on.
            ProcessAppSettings(settings);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::OnAppSettingsUpdated()", ex);
        }
    }

    /// <summary>
    /// Replaces the license, applies it to DNS with CheckLicense, then broadcasts the new license
    /// to clients.
    /// </summary>
    private void OnLicenseUpdated(object sender, IAppEvent appEvent)
    {
        try
        {
            LogMessage(LogMessageType.Info, $"CommController - Processing event {appEvent.EventType}");

            // The event data becomes the license as given; a null result makes CheckLicense treat
            // DNS protection as unlicensed.
            _userLicense = appEvent.GetEventData<UserLicense>();

            // Repeat app operations on license change
            CheckLicense();

            // Notify our WebSocket listeners about the update.
            var message = new WSPayloadMessage<UserLicense>(WSMessageType.ELSAVEX_LICENSE_UPDATED);
            message.Payload = _userLicense;
            SendToClients(message);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::OnLicenseUpdated()", ex);
        }
    }

    /// <summary>
    /// Stores the account and broadcasts it to clients; it does not touch DNS settings.
    /// </summary>
    private void OnUserAccountUpdated(object sender, IAppEvent appEvent)
    {
        try
        {
            LogMessage(LogMessageType.Info, $"CommController - Processing event {appEvent.EventType}");

            _userAccount = appEvent.GetEventData<UserAccount>();

            // Notify our WebSocket listeners about the update.
            var message = new WSPayloadMessage<UserAccount>(WSMessageType.ELSAVEX_USERACCOUNT_UPDATED);
            message.Payload = _userAccount;
            SendToClients(message);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::OnUserAccountUpdated()", ex);
        }
    }

    /// <summary>
    /// If DnsProtection is licensed, the cached settings are re-licensed and resent, or, if there
    /// is no cache, blocks and local DNS switching are turned on with separate messages. If it is
    /// not licensed, blocks are disabled and local DNS is restored. An exception from
    /// RestoreSetting ends up in this method's catch.
    /// </summary>
    private void CheckLicense()
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Checking user license..");

            // A null license counts as unlicensed.
            if (_userLicense?.IsFeatureLicensed(LicenseTierFeatures.DnsProtection) == true)
            {
                LogMessage(LogMessageType.Info, "CommController - DNS protection is licensed. Enabling DNS service blocks...");

                //Restore the cached DnsSettings, add licensed blocklists
                var cachedDnsSettings = RestoreSetting<DnsSettings>(CommController.DB_DNSCOLLECTION_NAME);

                if (cachedDnsSettings != null)
                {
                    LogMessage(LogMessageType.Info, $"CommController - Using Cached DnsSettings {JsonConvert.SerializeObject(cachedDnsSettings)}");

                    // Recomputes which block lists are enabled from the cached map, so a license
                    // change can switch lists on or off without a new download.
                    EnableBlocklistsByFeatureFlags(cachedDnsSettings.BlockListInfos, cachedDnsSettings.FeatureFlagsMap);

                    // Forced true here because this branch runs only when DnsProtection is
                    // licensed.
                    cachedDnsSettings.EnableBlocks = true;
                    cachedDnsSettings.SwitchLocal = true;

                    // Store these settings on disk.
                    StoreSettings(cachedDnsSettings, CommController.DB_DNSCOLLECTION_NAME);

                    // Passes false here, where ProcessAppSettings passes true.
                    SendDnsMessage(new UpdateSettingsMessage(cachedDnsSettings, false));
                } else
                {
                    SendDnsMessage(new EnableDnsBlocksMessage());
                    SendDnsMessage(new SwitchLocalDNSMessage(true));
                }
            }
            else
            {
                LogMessage(LogMessageType.Info, "CommController - DNS protection is not licensed. Disabling DNS service blocks...");
                // Sent in this order: blocks are disabled before local DNS is restored.
                SendDnsMessage(new DisableDnsBlocksMessage());
                SendDnsMessage(new RestoreLocalDNSMessage(true));
            }

        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::CheckLicense()", ex);
        }
        
    }
    /// <summary>
    /// Enable blocklists based on what the server sends down as processed
    /// by feature flags
    /// </summary>
    /// <param name="blockListInfos"></param>
    internal void EnableBlocklistsByFeatureFlags(List<BlockListInfo> blockListInfos, Dictionary<string, string> featureFlagsMap)
    {
        // With no license the lists keep the Enabled values they came with; the disable pass below
        // is skipped.
        if (_userLicense == null)
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: user is not licensed, returning.");
            return;
        }

        // An empty map also leaves the lists as they are.
        if (featureFlagsMap == null || featureFlagsMap.Count == 0)
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: featureFlagsMap is null or empty, returning.");
            return;
        }

        if (blockListInfos == null)
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: blockListInfos is null, returning.");
            return;
        }

        // All lists start disabled, so only lists mapped from licensed features end up enabled.
        foreach (var blockList in blockListInfos)
        {
            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: " + "Disabling: " + blockList.Type + ", preparing for blocklist feature licensing.");
            blockList.Enabled = false;
        }

        // Each key is a LicenseTierFeatures name, compared case-insensitively, and its value is a
        // block list Type. For example, with {"dnsprotection": "malware"} and DnsProtection
        // licensed, the first list whose Type is exactly "malware" is enabled.
        foreach (var feature in featureFlagsMap.Keys)
        {
            // Unknown keys are logged and skipped rather than passed to Enum.Parse.
            if (Enum.GetNames(typeof(LicenseTierFeatures)).Any(name => name.Equals(feature, StringComparison.OrdinalIgnoreCase)))
            {
                _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: " + feature + " blocklist is mapped to local enum featureflag");
                // Safe to parse with ignoreCase here: the check above matched the key to an enum
                // name.
                LicenseTierFeatures feature_ = Enum.Parse<LicenseTierFeatures>(feature, true);

                if (_userLicense?.IsFeatureLicensed(feature_) == true)
                {
                    // A key can map to only one block list, so one feature can enable at most one
                    // list.
                    string? blockList = featureFlagsMap[feature];
                    if (blockList != null)
                    {
                        // Type is compared with ==, which is case-sensitive, unlike the feature
                        // name match; only the first list with that Type is enabled.
                        BlockListInfo? matchingBlockList = blockListInfos.Where(t => t.Type == blockList).FirstOrDefault();

                        if (matchingBlockList != null)
                        {
                            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: " + "User is licensed for " + matchingBlockList.Type + " blocklist.");

                            matchingBlockList.Enabled = true;
                            _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: " + matchingBlockList.Type + " blocklist is enabled");
                        }
                    }
                }
                else
                {
                    _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, $"CommController::EnableBlocklistsByFeatureFlags: User is not licensed for {feature_} blocklist.");
                }
            }
            else
            {
                _log.LogMessage(this, Torvabex.Client.Common.Logging.LogMessageType.Info, "CommController::EnableBlocklistsByFeatureFlags: " + feature + " not found in LicenseTierFeatures enum.");
            }
        }
    }

    /// <summary>
    /// Runs StartIoT(false) on a pool thread; the catch sees only failures in scheduling, not in
    /// StartIoT itself.
    /// </summary>
    private void StartIotInBackground()
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Starting IoT...");

            Task.Run(async () =>
            {
                await _iotConnectionManager.StartIoT(false);
            });
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::StartIoT()", ex);
        }
    }


    /// <summary>
    /// Sends the message to _log with this controller as the source.
    /// </summary>
    private void LogMessage(LogMessageType type, string message, Exception? ex = null)
    {
        _log.LogMessage(this, type, message, ex);
    }
    #endregion Private Methods


    #region IClientStateDB
    /// <summary>
    /// Reads under _lock from the given collection; any exception is logged and rethrown to the
    /// caller.
    /// </summary>
    internal T RestoreSetting<T>(string collectionName)
    {
        try
        {
            lock (_lock)
            {
                return _db.FindMaxJSONRecordType<T>(collectionName);
            }
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::RestoreSetting() - Unexpected exception.", ex);
            throw;
        }
    }
    
    /// <summary>
    /// Replaces all records of type T in the collection with this one. Failures are logged but not
    /// rethrown, so callers go on and send the settings anyway.
    /// </summary>
    private void StoreSettings<T>(T settings, string collectionName)
    {
        try
        {
            // Purge and store happen under one lock, so a concurrent RestoreSetting cannot see the
            // collection empty between them.
            lock (_lock)
            {
                // purge previous setting
                _db.PurgeJSONRecords<T>(collectionName);

                _db.StoreJSONRecord<T>(settings, collectionName);
            }
        }
        catch (Exception ex)
        {
            // The log text names RestoreSetting, though this catch is in StoreSettings.
            LogMessage(LogMessageType.Exception, "CommController::RestoreSetting() - Unexpected exception.", ex);
        }


    }

    #endregion

    #region IMessageClientObserver Members
    /// <summary>
    /// Observer hook; left empty, so incoming messages pass through unchanged.
    /// </summary>
    public void PreProcessReceive(ConnectionContext context, ref WSMessage message)
    {
    }

    /// <summary>
    /// Observer hook; left empty, so outgoing messages are sent unchanged.
    /// </summary>
    public void PreProcessSend(ConnectionContext context, ref WSMessage message)
    {
    }

    /// <summary>
    /// Called after each websocket send. For example, a 70,000-byte send is over the 66,560-byte
    /// threshold, so it is logged, and if MonitorLargeSends is on a memory pinch is scheduled for
    /// the four agent processes listed.
    /// </summary>
    public void BytesSent(ConnectionContext context, OpCode dataType, int byteCount)
    {
        // Trigger memory miser if a large message was sent.
        if (byteCount > CommController.LargeSendThreshold)
        {
            LogMessage(LogMessageType.Info, $"CommController::BytesSent() - " +
                $"A large send of {byteCount} bytes has exceeded the large send threshold.");

            if (_monitorLargeSends)
            {
                LogMessage(LogMessageType.Info, $"CommController::BytesSent() - Scheduling memory miser...");

                // Defers the pinch rather than running it now, so the send path is not held up.
                MemoryMiser.DeferPinch(new List<string>()
                {
                    ElsavexAppNames.UserAgent.Name,
                    ElsavexAppNames.DNS.Name,
                    ElsavexAppNames.Watchdog.Name,
                    ElsavexAppNames.NativeMessageHost.Name
                });
            }
            else
            {
                LogMessage(LogMessageType.Info, $"CommController::BytesSent() - MonitorLargeSends is disabled. Skipping memory miser.");
            }
        }
    }

    /// <summary>
    /// Parses a JSON string into messages through the hub; returns null if the hub has not been
    /// created yet.
    /// </summary>
    public List<WSMessage>? ProcessJsonMessage(string json)
    {
        try
        {
            LogMessage(LogMessageType.Info, "CommController - Processing JSON message...");
            return _messageHub?.ProcessJSONMessage(json, null);
        }
        catch (Exception ex)
        {
            LogMessage(LogMessageType.Exception, "CommController::ProcessJsonMessage(json)", ex);
            // Rethrown after logging so the caller sees the parse failure.
            throw;
        }
    }


    #endregion IMessageClientObserver Members
}

/*
 * Tracks the agent's internet and VPN status through a NetworkStatusMonitor and, on status
 * changes, publishes events and keeps the latest GeoData fetched over HTTP from the configured
 * endpoint. Start must run first: it restores the persisted GeoData and then starts the monitor,
 * whose InternetStatusChanged callback fires InternetStateChanged and, after a change away from
 * Connected, refreshes GeoData on a background task. A refresh compares the new asn_Network with
 * the cached record. On a difference it replaces the cache, persists it as the only record of the
 * GeoData collection and fires GeoDataUpdated with the previous and current values. The monitor's
 * DoNotSwitch flag follows the dnsSettings agent setting, read at construction and again on each
 * remote settings update.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torvabex.Client.Common.Logging;
using Torvabex.Client.Common.Network;
using Torvabex.Client.Scans.Model;
using Torvabex.Client.DB.Persistence;
using Torvabex.Client.Common.Extensions;
using Agent.Licensing;
using Agent.AppSettings;
using Agent.State;
using Agent.AppEvents;
using Agent.AppEvents.EventData;
using Agent.AppEvents.Events;

namespace Agent.Services
{
    public class AgentNetworkMonitor : MessageLogSource
    {
        /// <summary>
        /// Database collection for the persisted GeoData; Persist empties it before each store, so
        /// after a successful Persist it holds just the latest record.
        /// </summary>
        private const string GEO_DATA_COLLECTION = "GeoData";

        private IAppEventDistributor _eventDistributor;
        private IDBPersist _db;
        private AgentStateManager _stateManager;
        private AppSettingsManager _settingsManager;
        private NetworkStatusMonitor _networkStatusMonitor;
        /// <summary>
        /// Guards the purge-then-store pair in Persist so two concurrent GeoData updates cannot
        /// interleave their purge and store calls.
        /// </summary>
        private volatile Object _lock = new Object();
        /// <summary>
        /// Cached result of the last accepted GeoData lookup; null until Restore finds a stored
        /// record or the first successful UpdateGeoData. Outside readers get copies through the
        /// GeoData property.
        /// </summary>
        private volatile GeoData _lastGeoData = null;

        public AgentNetworkMonitor(App appInstance, IDBPersist db, AppSettingsManager settingsManager,
            IAppEventDistributor eventDistributor, IMessageLog log) : base(log)
        {
            _stateManager = appInstance.StateManager;
            _eventDistributor = eventDistributor;
            _settingsManager = settingsManager;
            _db = db;

            // Create a NetworkStatusMonitor for monitoring ISP changes.
            _networkStatusMonitor = new NetworkStatusMonitor(log);
            
            // Update the local DoNotSwitch setting on the monitor.
            var dnsSettings = _settingsManager.AppSettings.GetAgentSetting<Torvabex.DNS.Service.SDK.Model.DnsSettings>("dnsSettings", null);
            // Without a stored dnsSettings entry the monitor keeps its own DoNotSwitch value until
            // a remote settings update arrives.
            if (dnsSettings != null)
                _networkStatusMonitor.DoNotSwitch = dnsSettings.DoNotSwitch;

            // Add the event handler for when the internet status changes.
            _networkStatusMonitor.InternetStatusChanged += _networkStatusMonitor_InternetStatusChanged;
            _networkStatusMonitor.VpnStatusChanged += _networkStatusMonitor_VpnStatusChanged;

            // Keeps DoNotSwitch in step with settings pushed after startup.
            _eventDistributor.Subscribe(AppEventType.RemoteAppSettingsUpdated, OnRemoteAppSettingsUpdated);
        }

        private void OnRemoteAppSettingsUpdated(object sender, IAppEvent appEvent)
        {
            try
            {
                this.LogMessage(LogMessageType.DEBUG, $"AgentNetworkMonitor - processing {appEvent.EventType}");
                var eventData = appEvent.GetEventData<RemoteAppSettingsUpdatedEventData>();
                // A null anywhere along the chain (no event data, no updated settings, no
                // dnsSettings entry) yields null, which the check below handles by leaving
                // DoNotSwitch unchanged.
                Torvabex.DNS.Service.SDK.Model.DnsSettings? dnsSettings = eventData?.UpdatedSettings?.GetAgentSetting<Torvabex.DNS.Service.SDK.Model.DnsSettings>("dnsSettings", null);
                if (dnsSettings == null)
                {
                    this.LogMessage(LogMessageType.WARN, $"AgentNetworkMonitor::OnRemoteAppSettingsUpdated() - Event data is null");
                    return;
                }

                this._networkStatusMonitor.DoNotSwitch = dnsSettings.DoNotSwitch;
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed here, so a bad settings payload never
                // propagates back to the event distributor.
                this.LogMessage(LogMessageType.ERROR, $"AgentNetworkMonitor::OnRemoteAppSettingsUpdated() - unexpected exception.", e);
            }
        }
        
        public GeoData GeoData
        {
            get
            {
                // To make sure the original data that is cached isn't changed, make a copy.
                var geoData = _lastGeoData;
                // The field is read once into a local so the null check and the copy use the same
                // object, even if UpdateGeoData replaces the cache in between. Callers receive a
                // deep copy and cannot alter the cached record.
                return geoData == null ? null : geoData.DeepCopy();
            }
        }

        public AgentNetworkStatus AgentNetworkStatus => this._networkStatusMonitor.AgentNetworkStatus;

        public bool Start()
        {
            try
            {
                // Restore runs before the monitor starts so that the first status event, and any
                // GeoData refresh it triggers, compares against the persisted record. Without it
                // the cache would be null and the first lookup would always be reported as a
                // network change.
                Restore();

                // Start the network monitor. This will fire a network event at the current network status.
                _networkStatusMonitor.Start();

                return true;
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"AgentNetworkMonitor::Start()", e);
                // Failures are logged and reported as false rather than thrown; Stop follows the
                // same pattern.
                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                // Stop the network monitor.
                _networkStatusMonitor.Stop();

                return true;
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"AgentNetworkMonitor::Stop()", e);
                return false;
            }
        }

        /// <summary>
        /// A network status change event has occurred.
        /// </summary>
        private void _networkStatusMonitor_InternetStatusChanged(object? sender, InternetStatus newNetworkStatus)
        {
            // Every status change is forwarded as InternetStateChanged before the GeoData filter
            // below, so listeners see all transitions, not just the ones that trigger a refresh.
            try
            {
                this.LogMessage(LogMessageType.DEBUG, 
                    $"AgentNetworkMonitor - The internet status has updated ({newNetworkStatus})");

                // Fire an event to the distributor. The license manager needs to be aware of a network change.
                _eventDistributor.FireEvent(this, AppEventType.InternetStateChanged, this._networkStatusMonitor.AgentNetworkStatus);

                // If there has not been a connection change (InternetStatus.Connected --> InternetStatus.Intranet/Public),
                // then there is no need to process a new network.
                if (this._networkStatusMonitor.AgentNetworkStatus.PreviousInternetStatus != InternetStatus.Connected)
                    return;

                // Start a background task for updating the GeoData. This is done because it would otherwise
                // block the logging thread needlessly.
                Task.Run(() =>
                {
                    // Reached only when the previous status was Connected. UpdateGeoData blocks on
                    // an HTTP request, so Task.Run lets this handler return at once, and
                    // UpdateGeoData's own try/catch keeps exceptions inside the task.
                    UpdateGeoData();
                });
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"AgentNetworkMonitor - error handling network connected event", e);
            }
        }

        /// <summary>
        /// A VPN connection event has occured.
        /// </summary>
        private void _networkStatusMonitor_VpnStatusChanged(object? sender, bool connected)
        {
            try
            {
                this.LogMessage(LogMessageType.DEBUG,
                    $"AgentNetworkMonitor - The VPN connection status has updated ({connected})");

                NetworkStatus.GetBestNetworkInterface(System.Net.IPAddress.Parse("8.8.8.8"));

                // Both outcomes pass the same AgentNetworkStatus object; only the event type
                // distinguishes connect from disconnect.
                if (connected)
                    this._eventDistributor.FireEvent(this, AppEventType.VpnConnected, this._networkStatusMonitor.AgentNetworkStatus);
                else
                    this._eventDistributor.FireEvent(this, AppEventType.VpnDisconnected, this._networkStatusMonitor.AgentNetworkStatus);
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"NetworkMonitor - error handling network connected event", e);
            }
        }

        /// <summary>
        /// Refreshes the cached GeoData and reports an ISP change. Example: the cache holds
        /// asn_Network "A" and the lookup returns "B", so GeoDataUpdated fires with Previous A and
        /// Current B, and the cache and database hold B. If the lookup returns "A" again with a
        /// different IP, nothing is stored or fired, because only asn_Network is compared.
        /// </summary>
        public void UpdateGeoData()
        {
            try
            {
                // With a VPN connected no lookup is made, and the cache, the database and
                // listeners are left untouched.
                if (_networkStatusMonitor.VpnConnected)
                {
                    this.LogMessage(LogMessageType.DEBUG,
                        $"NetworkMonitor::UpdateGeoData() - A VPN is connected. GeoData will not be updated.");
                    return;
                }

                this.LogMessage(LogMessageType.DEBUG, $"NetworkMonitor - Updating GeoData...");
                
                // Blocks this thread until the request finishes. GetGeoData rethrows its failures,
                // .Result wraps them in an AggregateException, and the catch below logs it.
                GeoData? geoData = this.GetGeoData().Result;

                // Null here means the request succeeded but the body deserialized to null, for
                // example an empty or literal null body.
                if (geoData == null)
                {
                    this.LogMessage(LogMessageType.CRITICAL, $"NetworkMonitor - request did not return valid Geodata, the service cannot test for a network change");
                    return;
                }
                else
                {
                    this.LogMessage(LogMessageType.DEBUG, $"NetworkMonitor - request returned valid GeoData for ISP: {geoData.asn_Network}");
                }

                // A null cache always counts as a change, so the first successful lookup after a
                // start with no stored record is persisted and announced with a null Previous.
                if (_lastGeoData == null || _lastGeoData?.asn_Network != geoData.asn_Network)
                {
                    string previousNetwork = _lastGeoData?.asn_Network ?? "unknown";
                    string previousIPAddr = _lastGeoData?.IP ?? "unknown";
                    string newNetwork = geoData.asn_Network;
                    string newIPAddr = geoData.IP;
                    this.LogMessage(LogMessageType.DEBUG, $"Detected new network ISP and address: {newNetwork} - IP - {newIPAddr}. " +
                        $"Previous network was: {previousNetwork} - IP - {previousIPAddr}.");

                    // Built before the cache is overwritten, so Previous still refers to the old
                    // record.
                    var eventData = new GeoDataUpdatedEventData
                    {
                        Current = geoData,
                        Previous = _lastGeoData
                    };
                    
                    _lastGeoData = geoData;
                    // Persisting happens before the event fires, so unless Persist failed and
                    // logged, the database already holds the new record when listeners run.
                    Persist();
                    
                    _eventDistributor.FireEvent(this, AppEventType.GeoDataUpdated, eventData);
                }
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"NetworkMonitor::UpdateGeoData() - unexpected exception.", e);
            }
        }

        private void Restore()
        {
            try
            {
                // When _db is null the null-conditional yields null and the cache stays empty. A
                // failed read is logged and leaves the cache as it was, which at startup is null,
                // so the first refresh counts as a change.
                this._lastGeoData = this._db?.FindMaxJSONRecordType<GeoData>(GEO_DATA_COLLECTION);
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"NetworkMonitor::Restore() - unexpected exception.", e);
            }
        }

        private void Persist()
        {
            try
            {
                lock (this._lock)
                {
                    // Purging first means the collection ends up holding only the GeoData stored
                    // next.
                    this._db.PurgeJSONRecords<GeoData>(GEO_DATA_COLLECTION);
                    this._db.StoreJSONRecord(this._lastGeoData, GEO_DATA_COLLECTION);
                }
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"NetworkMonitor::Persist() - {e.Message}", e);
            }
        }
        
        /// <summary>
        /// Fetches GeoData from the GeoDataEndpoint setting. When ip is given it is sent as the
        /// X-Forwarded-For header, so an endpoint that honours that header describes that address
        /// instead of the caller's. UpdateGeoData calls it without ip.
        /// </summary>
        public async Task<GeoData> GetGeoData(string? ip = null)
        {
            try
            {
                var endpoint = _settingsManager.AppSettings.GeoDataEndpoint;
                if (endpoint == null)
                {
                    throw new ArgumentNullException("The GeoDataEndpoint could not be acquired.");
                }

                // A new HttpClient is created for each call and disposed when the method returns.
                using var client = new System.Net.Http.HttpClient();
                if (ip != null)
                {
                    client.DefaultRequestHeaders.Add("X-Forwarded-For", ip);
                }

                var response = await client.GetAsync(endpoint);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<GeoData>(await response.Content.ReadAsStringAsync());
                }
                else
                {
                    // A non-success status code becomes an exception carrying the code, so callers
                    // never receive a partial result.
                    throw new Exception($"Response code for GeoData query {response.StatusCode}");
                }
            }
            catch (Exception e)
            {
                this.LogMessage(LogMessageType.ERROR, $"NetworkMonitor::GetGeoData - unexpected exception.", e);
                // The error is logged here and still rethrown, so every caller must handle it;
                // UpdateGeoData does so in its own catch.
                throw;
            }
        }
    }
}

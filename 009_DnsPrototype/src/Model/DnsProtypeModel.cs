/*
 * Runs a local DNS server that answers blocked names itself and forwards every other query to an
 * upstream resolver. Start creates a DnsListener on port 53 for IPv4 and IPv6, passing this object
 * as both resolver and log. It can also point the machine's adapter DNS at loopback through
 * DnsSwitcher so that Windows queries reach that listener. Each query enters ResolveDnsRequest,
 * which checks two sets: a custom set that AddBlockedDomain grows, and an ad set that
 * LoadBlockFile replaces wholesale. A blocked name gets a synthetic reply; any other name is tried
 * on PrimaryDNS and then SecondaryDNS, over plain DNS or HTTPS. Stop tears the listener down and
 * restores the adapters, and the Windows resolver cache is flushed after each switch.
 */
using Torvabex.Client.Common.Logging;
using Torvabex.Client.DB.Persistence;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Lib.DnsCore;
using Torvabex.DNS.Lib.DnsCore.Library;
using Torvabex.DNS.Lib.DnsCore.Net;
using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.EDnsOptions;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using DnsPrototype.Model.DNS;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DnsPrototype.Model
{
    internal class DnsProtypeModel : IDnsResolver, IMessageLog
    {
        /// <summary>
        /// Set extension mechanisms for DNS (EDNS(0)) UDP payload size.
        /// </summary>
        const ushort udpPayloadSize = 1232;

        /// <summary>
        /// Number of resolves attempts we default to
        /// </summary>
        const int RETRIES = 3;

        /// <summary>
        /// The amount of milliseconds we should wait for resolution
        /// </summary>
        const int TIMEOUT = 3 * 1000;

        /// <summary>
        /// Null until Start creates it and again after Stop, so every use goes through a
        /// null-conditional.
        /// </summary>
        private DnsListener _listener;
        private DnsSwitcher _dnsSwitcher;
        private IMessageLog _logger;

        /// <summary>
        /// Guards adding to and snapshotting the custom set, and swapping in a new ad set together
        /// with CurrentBlockSource. IsBlocked reads both sets without taking it.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// A readonly list of all our A records (different names)
        /// </summary>
        private readonly IReadOnlyCollection<DnsARecordData> _aRecords = new[] { new DnsARecordData(IPAddress.Any) };

        /// <summary>
        /// A readonly list of all of our AAAA records (different names)
        /// </summary>
        private readonly IReadOnlyCollection<DnsAAAARecordData> _aaaaRecords = new[] { new DnsAAAARecordData(IPAddress.IPv6Any) };

        /// <summary>
        /// Start of Authority DNS record we issue for client when an RecordType.A, RecordType.AAAA request is blocked
        /// </summary>
        private DnsSOARecordData _soaRecord;


        /// <summary>
        /// Nothing in this class removes entries, so custom blocks only accumulate until the
        /// process ends.
        /// </summary>
        private ConcurrentHashSet<string> _customBlocks = new ConcurrentHashSet<string>(0);
        /// <summary>
        /// Never changed in place after load; LoadBlockFile swaps in a whole new set by reference.
        /// </summary>
        private ConcurrentHashSet<string> _adBlocks = new ConcurrentHashSet<string>(0);

        /// <summary>
        /// Volatile so that a value written while loading a list is seen by threads that read it
        /// without the lock.
        /// </summary>
        private volatile string _currentBlockSourceURl;

        public event EventHandler<string> NotifyBlock = delegate { };

        /// <summary>
        /// Read on every query by IsBlocked, possibly from listener threads, without locking.
        /// </summary>
        private volatile bool _blocksEnabled;
        private volatile bool _useHttps;

        /// <summary>
        /// Host names that LoadBlockFile never adds to the ad set, checked by exact, case-sensitive
        /// List.Contains. "localhost" appears twice, which makes no difference to that check.
        /// </summary>
        public static List<string> DoNotBlockList = new List<string>()
        {
            "localhost",
            "localhost.localdomain" ,
            "local",
            "broadcasthost",
            "localhost" ,
            "ip6-localhost",
            "ip6-loopback",
            "ip6-localnet" ,
            "ip6-mcastprefix",
            "ip6-allnodes" ,
            "ip6-allrouters" ,
            "ip6-allhosts"
        };


        /// <summary>
        /// The switcher keeps its data in DBPersist.db beside the executing assembly, and
        /// Initialize runs here, before any Start or Stop can use the switcher.
        /// </summary>
        public DnsProtypeModel(IMessageLog logger)
        {
            var dbPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\DBPersist.db";

            _logger = logger;
            _dnsSwitcher = new DnsSwitcher(new DBPersist(dbPath), this);

            _dnsSwitcher.Initialize();
        }

        public string PrimaryDNS { get; private set; }
        public string SecondaryDNS { get; private set; }

        /// <summary>
        /// Also reports true while adapters are still switched but the listener is stopped, so a
        /// pending switch-back counts as running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (_dnsSwitcher.IsSwitched)
                    return true;

                return _listener?.IsStarted ?? false;
            }
        }

        public bool BlocksEnabled
        {
            get { return _blocksEnabled; }
            set
            {
                SetBlocksEnabled(value);
            }
        }

        /// <summary>
        /// The cache is flushed only while switched, because only then do Windows lookups pass
        /// through this listener; without the flush, answers cached under the old block setting
        /// would keep being served.
        /// </summary>
        private void SetBlocksEnabled(bool value)
        {
            _blocksEnabled = value;

            if (value)
            {
                _logger.LogMessage(this, LogMessageType.Info, "DnsPrototypeModel - DNS blocks are now enabled.");
            }
            else
            {
                _logger.LogMessage(this, LogMessageType.Warning, "DnsPrototypeModel - DNS blocks have been disabled.");
            }

            if (_dnsSwitcher.IsSwitched)
            {
                ClearLocalDnsCache();
            }
        }

        public string CurrentBlockSource
        {
            get { return _currentBlockSourceURl; }
            internal set { _currentBlockSourceURl = value; }
        }

        public bool UseHttps
        {
            get { return _useHttps; }
            set { _useHttps = value; }
        }

        /// <summary>
        /// Throws if a listener is already running. PrimaryDNS and SecondaryDNS are assigned here,
        /// and ResolveDnsRequest depends on them.
        /// </summary>
        public void Start(string primaryDNS, string secondaryDNS, bool switchLocal)
        {
            //local DNS/hosts file will route all requests to localhost, so use local IP
            if (_listener?.IsStarted ?? false) throw new Exception("DNS Service is already started");

            try
            {
                _logger.LogMessage(this, LogMessageType.Verbose, "Starting local DNS listener...");

                // The listener's server domain is the lowercased machine name, and it is also used
                // in the SOA record below.
                _listener = new DnsListener(
                    Environment.MachineName.ToLower(),
                    new[] {
                        new IPEndPoint(IPAddress.Any, 53),
                        new IPEndPoint(IPAddress.IPv6Any, 53)
                    }, this, this);


                // The products evaluate to 14400 (4 hours), 3600 (1 hour) and 604800 (7 days);
                // together with serial 1 and the final 60 they fill the SOA timing fields sent in
                // blocked replies.
                _soaRecord = new DnsSOARecordData(_listener.ServerDomain, "hostadmin@" + _listener.ServerDomain, 1, 60 * 60 * 4, 60 * 60, 60 * 60 * 24 * 7, 60);

                _listener.Start();

                PrimaryDNS = primaryDNS;
                SecondaryDNS = secondaryDNS;

                _logger.LogMessage(this, LogMessageType.Info, "Local DNS listener has started");

                _logger.LogMessage(this, LogMessageType.Verbose, 
                        $"DNS resolvers will forward to " + 
                        $"Primary:{PrimaryDNS} and Secondary:{SecondaryDNS} DNS servers.");

                // Both IPv4 and IPv6 entries point at loopback so that lookups of either family
                // reach the listener bound to the Any addresses. The cache flush afterwards drops
                // answers Windows got from its earlier servers.
                if (switchLocal)
                {
                    _logger.LogMessage(this, LogMessageType.Verbose, "Switching local DNS to point to 'localhost'...");

                    // switch local DNS settings to our settings

                    SwitchDnsSettings switchSettings = new SwitchDnsSettings
                    {
                        PrimaryDNS = "127.0.0.1",
                        SecondaryDNS = "127.0.0.1",
                        PrimaryDNSv6 = "::1",
                        SecondaryDNSv6 = "::1",
                    };

                    _dnsSwitcher.SwitchDNS(switchSettings);

                    _logger.LogMessage(this, LogMessageType.Info, "Windows DNS settings have been redirected to localhost");

                    ClearLocalDnsCache();
                }
                else
                {
                    _logger.LogMessage(this, LogMessageType.Warning, "Local switching is disabled. No switching will occur.");
                }
            }
            catch (Exception e)
            {
                // Stop copes with a partly started state (the listener may be null or unstarted),
                // undoing any switch before the original exception is rethrown with its stack
                // intact.
                _logger.LogMessage(this, LogMessageType.Error, "DnsPrototypeModel - Unexpected exception caught. Message was '" + e.Message + "'.");
                _logger.LogMessage(this, LogMessageType.Error, "DnsPrototypeModel - Stopping all services due to unexpected startup error.");

                // some unexpected error occurred
                // lets switch back settings

                Stop();

                throw;
            }
        }

        /// <summary>
        /// SwitchBackDNS is called whether or not the switcher reports being switched; that check
        /// only decides whether the restore message is logged.
        /// </summary>
        public void Stop()
        {
            _logger.LogMessage(this, LogMessageType.Verbose, "Stopping local DNS listener...");

            _listener?.Stop();
            _listener?.Dispose();
            _listener = null;

            _logger.LogMessage(this, LogMessageType.Verbose, "Local DNS listener has stopped.");

            if (_dnsSwitcher.IsSwitched)
            {
                _logger.LogMessage(this, LogMessageType.Verbose, "Restoring local DNS settings...");
            }

            _dnsSwitcher.SwitchBackDNS();

            ClearLocalDnsCache();

            _logger.LogMessage(this, LogMessageType.Verbose, "Local DNS services have stopped.");
        }

        /// <summary>
        /// Only the first question is looked at. A blocked name is answered locally without
        /// contacting any upstream server.
        /// </summary>
        public async Task<DnsDatagram> ResolveDnsRequest(DnsListener sender, DnsDatagram request, DnsTransportProtocol protocol, IPEndPoint remoteEP)
        {
            var query = request.Question[0];

            if (IsBlocked(request))
            {
                // we have a blocked query 
                // send SOA responses with ARecords not found (.0)

                NotifyBlock(this, $"{DateTime.Now}; '{query.Name}' is being blocked");

                DnsDatagram resp = ProcessBlockedQuery(request);

                return resp;
            }

            #region External DNS Request

            // First attempt goes to the primary server. Any failure, including an HTTPS failure
            // surfacing as HttpRequestException, is logged and falls through to the secondary
            // server.
            try
            {
                DnsClient client = null;

                if (_useHttps)
                {
                    // In HTTPS mode the primary lookup goes to PrimaryDNS over HTTPS, as the
                    // warning below names it.
                    client = new DnsClient(new NameServerAddress(PrimaryDNS).ChangeProtocol(DnsTransportProtocol.Https));
                }
                else
                {
                    client = new DnsClient(PrimaryDNS);
                }

                // These client settings are the same for the primary client, the secondary client
                // and SupportsDoH: three retries, a 3000 ms timeout, the 1232-byte EDNS payload
                // and no DNSSEC validation.
                client.PreferIPv6 = false;
                client.RandomizeName = false;
                client.Retries = RETRIES;
                client.Timeout = TIMEOUT;
                client.UdpPayloadSize = udpPayloadSize;
                client.DnssecValidation = false;

                return await client.ResolveAsync(request);
            }
            catch (HttpRequestException)
            {
                _logger.LogMessage(this, LogMessageType.Warning, "HTTPS is not supported on primary DNS Server '" + PrimaryDNS + "'. Using secondary...");
            }
            catch (Exception)
            {
                _logger.LogMessage(this, LogMessageType.Warning, 
                    $"DNS request for '{request.DomainQuery}' failed for " + 
                    $"primary DNS Server '{PrimaryDNS}'. Trying secondary server...");

                //datagram could not be parsed or is in exception state
                //move to next server                     
            }

            // Second attempt goes to the secondary server with the same protocol choice; a failure
            // here is logged as an error and reaches the throw below.
            try
            {
                DnsClient client = null;

                if (_useHttps)
                {
                    client = new DnsClient(new NameServerAddress(SecondaryDNS).ChangeProtocol(DnsTransportProtocol.Https));
                }
                else
                {
                    client = new DnsClient(SecondaryDNS);
                }

                client.PreferIPv6 = false;
                client.RandomizeName = false;
                client.Retries = RETRIES;
                client.Timeout = TIMEOUT;
                client.UdpPayloadSize = udpPayloadSize;
                client.DnssecValidation = false;

                return await client.ResolveAsync(request);
            }
            catch (HttpRequestException)
            {
                _logger.LogMessage(this, LogMessageType.Error, 
                    "HTTPS is not supported on secondary DNS Server '" + SecondaryDNS + "'. This is a failed request");
            }
            catch (Exception)
            {
                _logger.LogMessage(this, LogMessageType.Error, 
                    $"DNS request for '{request.DomainQuery}' failed for secondary " + 
                    $"DNS Server '{SecondaryDNS}'. This is a failed request.");
                //datagram could not be parsed or is in exception state
                //move to next server                         
            }

            // Reached only when both servers failed, so the listener gets an exception instead of
            // a reply.
            throw new Exception($"Could not resolve request for {request.DomainQuery??"Unknown"} " +
                                $"from either primary ({PrimaryDNS}) or secondary ({SecondaryDNS}) DNS resolvers.");


            #endregion

        }

        /// <summary>
        /// Matching is exact on the whole name: with "ads.example.com" listed, "x.ads.example.com"
        /// is not blocked. Returns false at once when blocking is off.
        /// </summary>
        private bool IsBlocked(DnsDatagram request)
        {
            if (!BlocksEnabled)
                return false;

            // fetch the domain name from the dns request

            var name = request.Question[0].Name;

            // is it in our block list?

            if (_customBlocks.Contains(name) 
                || 
                _adBlocks.Contains(name))
                return true;

            return false;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads add
        /// domains.
        /// </summary>
        public List<string> GetCustomBlockedDomains() { lock(_lock) { return _customBlocks.ToList(); } }

        private DnsDatagram ProcessBlockedQuery(DnsDatagram request)
        {
            var query = request.Question[0];

            IReadOnlyCollection<DnsARecordData> aRecords = _aRecords;
            IReadOnlyCollection<DnsAAAARecordData> aaaaRecords = _aaaaRecords;

            IReadOnlyList<DnsResourceRecord> answer;
            IReadOnlyList<DnsResourceRecord> authority = null;

            switch (query.Type)
            {
                case DnsResourceRecordType.A:
                    List<DnsResourceRecord> aRecordList = new List<DnsResourceRecord>(aRecords.Count);
                    foreach (DnsARecordData aRecord in aRecords)
                        aRecordList.Add(new DnsResourceRecord(query.Name, DnsResourceRecordType.A, query.Class, 60, aRecord));

                    answer = aRecordList;
                    break;

                case DnsResourceRecordType.AAAA:
                    List<DnsResourceRecord> aaaaRecordList = new List<DnsResourceRecord>(aaaaRecords.Count);
                    foreach (DnsAAAARecordData aaaaRecord in aaaaRecords)
                        aaaaRecordList.Add(new DnsResourceRecord(query.Name, DnsResourceRecordType.AAAA, query.Class, 60, aaaaRecord));

                    answer = aaaaRecordList;
                    break;

                default:
                    answer = Array.Empty<DnsResourceRecord>();
                    authority = new DnsResourceRecord[] { new DnsResourceRecord(query.Name, DnsResourceRecordType.SOA, query.Class, 60, _soaRecord) };
                    break;
            }

            // The reply echoes the request's identifier, question and recursion-desired flag, uses
            // response code NoError, and is tagged Blocked.
            return new DnsDatagram(
                                request.Identifier,
                true,
                DnsOpcode.StandardQuery,
                false,
                false,
                request.RecursionDesired,
                true,
                false,
                false,
                DnsResponseCode.NoError,
                request.Question,
                answer,
                authority,
                null,
                0,
                EDnsHeaderFlags.None,
                null)
            {
                Tag = DnsServerResponseType.Blocked
            };
        }

        /// <summary>
        /// DnsListener and DnsSwitcher receive this object as their log, so their messages pass
        /// through here to the injected logger.
        /// </summary>
        public void LogMessage(object sender, LogMessageType messageLogType, string message, Exception exception = null)
        {
            _logger.LogMessage(sender, messageLogType, message, exception);
        }

        /// <summary>
        /// Null or empty names are ignored, and adding a name that is already present leaves the
        /// set unchanged.
        /// </summary>
        internal void AddBlockedDomain(string blockedDomain)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(blockedDomain))
                {
                    _customBlocks.Add(blockedDomain);
                }
            }
        }

        /// <summary>
        /// Reads a hosts-style file and replaces the whole ad set, leaving custom blocks alone.
        /// Queries keep using the old set until the swap under the lock. Count() enumerates the
        /// lazily read file once to size the set, and the loop reads it again.
        /// </summary>
        internal void LoadBlockFile(string blockSourceFile)
        {
            _logger.LogMessage(this, LogMessageType.Verbose, "Parsing block file'" + blockSourceFile + "'...");

            // load list from file

            var lines = File.ReadLines(blockSourceFile);

            ConcurrentHashSet<string> adBlocks = new ConcurrentHashSet<string>(lines.Count());

            foreach (var line in lines)
            {
                // A '#' starts a comment, which is dropped with the rest of the line.
                var hashIndex = line.IndexOf('#');
                var split = (hashIndex >= 0 ? line.Substring(0, hashIndex) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var split2 in split)
                {
                    if (IPUtility.IsIP(split2))
                        continue;

                    if (Uri.CheckHostName(split2) == UriHostNameType.Unknown)
                        continue;

                    if (DoNotBlockList.Contains(split2))
                        continue;

                    adBlocks.Add(split2);
                    break;
                }
            }

            lock (_lock)
            {
                _adBlocks = adBlocks;

                CurrentBlockSource = blockSourceFile;
            }

            _logger.LogMessage(this, LogMessageType.Info, "DNS block list has been updated");
        }

        /// <summary>
        /// The download goes to a randomly named file beside the assembly and is then parsed. If
        /// DownloadFile throws, the current ad set stays in place.
        /// </summary>
        internal void LoadBlockFileFromURL(Uri uri)
        {
            _logger.LogMessage(this, LogMessageType.Verbose, $"Downloading block file from uri '{uri}'...");

            // generate random file name

            var blockFileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\blockfile." +
                                    Path.GetRandomFileName() + ".txt";

            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(uri, blockFileName);
            }

            LoadBlockFile(blockFileName);
        }

        internal void ClearLocalDnsCache()
        {
            _logger.LogMessage(this, LogMessageType.Verbose, "DnsProtoypeModel - Flushing Windows DNS Client resolver cache...");

            // Its return value is ignored, so a failed flush goes unnoticed.
            DnsFlushResolverCache();
        }

        /// <summary>
        /// Windows-only import of the dnsapi.dll export that clears the DNS Client resolver cache.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern UInt32 DnsFlushResolverCache();

        /// <summary>
        /// Probes a server by resolving an A record for domainQuery over HTTPS, ignoring the
        /// answer's content. Success gives Supported, HttpRequestException gives NotSupported and
        /// any other exception gives Unknown.
        /// </summary>
        public static async Task<ProtocolSuppportedResult> SupportsDoH(string dnsServerIPAddress, string domainQuery = "google.com")
        {
            try
            {
                DnsClient client = new DnsClient(new NameServerAddress(dnsServerIPAddress).ChangeProtocol(DnsTransportProtocol.Https));

                client.PreferIPv6 = false;
                client.RandomizeName = false;
                client.Retries = RETRIES;
                client.Timeout = TIMEOUT;
                client.UdpPayloadSize = udpPayloadSize;
                client.DnssecValidation = false;

                _ = await client.ResolveAsync(domainQuery, DnsResourceRecordType.A);
                return ProtocolSuppportedResult.Supported;
            }
            catch (HttpRequestException)
            {
                return ProtocolSuppportedResult.NotSupported;

            }
            catch (Exception)
            {
                return ProtocolSuppportedResult.Unknown;

            }
        }
    }


}

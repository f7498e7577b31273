// Stands in for the public upstream DNS servers (plain DNS and DNS-over-HTTPS resolvers) that the DNS
// service, the DNS prototype and 001_DoHTest call. Loopback only: it answers A and AAAA queries from a
// hosts-format file (NXDOMAIN for names the file lacks) over UDP, and over DNS-over-HTTP (RFC 8484 POST
// and GET of the wire message at /dns-query) on a second port. Wire format and transports are
// ARSoft.Tools.Net's; its DoH client speaks HTTP/2, so the HTTP port serves HTTP/2 cleartext (h2c).
using System.Net;
using System.Net.Sockets;
using ARSoft.Tools.Net.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace UpstreamDns
{
    public class UpstreamDnsServer
    {
        public const string DohPath = "/dns-query";
        private const int Ttl = 60;
        private readonly Dictionary<string, List<IPAddress>> _hosts;
        private DnsServer _udpServer;
        private WebApplication _http;

        public UpstreamDnsServer(string hostsFile)
        {
            _hosts = ReadHosts(hostsFile);
        }

        public int UdpPort { get; private set; }

        public int HttpPort { get; private set; }

        /// <summary>The DNS-over-HTTP URL, http://127.0.0.1:port/dns-query.</summary>
        public string DohUrl => $"http://127.0.0.1:{HttpPort}{DohPath}";

        /// <summary>Serves UDP and DNS-over-HTTP on 127.0.0.1; a port of 0 takes a free one.</summary>
        public void Start(int udpPort, int httpPort)
        {
            UdpPort = udpPort != 0 ? udpPort : FreeUdpPort();
            _udpServer = new DnsServer(new IServerTransport[] { new UdpServerTransport(new IPEndPoint(IPAddress.Loopback, UdpPort)) });
            _udpServer.QueryReceived += (sender, e) =>
            {
                e.Response = Answer((DnsMessage)e.Query);
                return Task.CompletedTask;
            };
            _udpServer.Start();

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, httpPort, o => o.Protocols = HttpProtocols.Http2));
            _http = builder.Build();
            _http.MapDnsOverHttps(DohPath, (query, context, token) => Task.FromResult<DnsMessageBase>(Answer((DnsMessage)query)));
            _http.Start();
            HttpPort = new Uri(_http.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
        }

        /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
        public Task WaitForShutdownAsync() => _http.WaitForShutdownAsync();

        public void Stop()
        {
            _udpServer?.Stop();
            _udpServer = null;
            _http?.StopAsync().GetAwaiter().GetResult();
            _http = null;
        }

        private DnsMessage Answer(DnsMessage query)
        {
            DnsMessage response = query.CreateResponseInstance();
            response.IsRecursionAllowed = true;
            DnsQuestion question = query.Questions.FirstOrDefault();
            if (question == null)
            {
                response.ReturnCode = ReturnCode.FormatError;
                return response;
            }
            if (!_hosts.TryGetValue(question.Name.ToString(false).TrimEnd('.').ToLowerInvariant(), out List<IPAddress> addresses))
            {
                response.ReturnCode = ReturnCode.NxDomain;
                return response;
            }
            response.ReturnCode = ReturnCode.NoError;
            foreach (IPAddress address in addresses)
            {
                if (question.RecordType == RecordType.A && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    response.AnswerRecords.Add(new ARecord(question.Name, Ttl, address));
                }
                else if (question.RecordType == RecordType.Aaaa && address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    response.AnswerRecords.Add(new AaaaRecord(question.Name, Ttl, address));
                }
            }
            return response;
        }

        private static Dictionary<string, List<IPAddress>> ReadHosts(string hostsFile)
        {
            Dictionary<string, List<IPAddress>> hosts = new Dictionary<string, List<IPAddress>>();
            foreach (string line in File.ReadLines(hostsFile))
            {
                string[] parts = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !IPAddress.TryParse(parts[0], out IPAddress address))
                {
                    continue;
                }
                foreach (string name in parts.Skip(1))
                {
                    string key = name.TrimEnd('.').ToLowerInvariant();
                    if (!hosts.TryGetValue(key, out List<IPAddress> list))
                    {
                        hosts[key] = list = new List<IPAddress>();
                    }
                    list.Add(address);
                }
            }
            return hosts;
        }

        private static int FreeUdpPort()
        {
            using UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }
}

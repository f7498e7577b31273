using System.Net;
using System.Net.Sockets;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using Torvabex.DNS.Service.DNS.Blocklists;
using Torvabex.DNS.Service.Logging;
using Torvabex.DNS.Service.SDK.Model;
using UpstreamDns;
using Xunit;

namespace Security.Tests.DnsService
{
    /// <summary>
    /// The service's resolve-and-block job as DnsService.Start joins it: a DnsListener with the
    /// block-list manager as resolver, the block reporter as observer and the loopback upstream
    /// stand-in as primary and secondary server.
    /// </summary>
    [Collection(DnsTestFolder.Collection)]
    public class DnsResolveAndBlockTests
    {
        [Fact]
        public async Task Listener_BlocksListedNames_ForwardsTheRest()
        {
            using var folder = new DnsTestFolder();
            string hosts = Path.Combine(folder.Path, "upstream-hosts.txt");
            File.WriteAllText(hosts, "192.0.2.20 free.example ads.example\n192.0.2.21 .\n");
            var upstream = new UpstreamDnsServer(hosts);
            upstream.Start(0, 0);

            var reporter = new DnsBlockReporter(folder.Db, folder.Log);
            reporter.Start();
            var manager = new DnsBlocklistManager(folder.Db, folder.Log, reporter);
            string upstreamAddress = $"127.0.0.1:{upstream.UdpPort}";
            await manager.Initialize(new DnsSettings
            {
                PrimaryDNS = upstreamAddress,
                SecondaryDNS = upstreamAddress,
                EnableBlocks = true,
                BlockListInfos = [folder.WriteBlockList("ads", false, "ads.example")]
            });
            manager.AddDomainTrace("ads.example");

            int port = FreeUdpPort();
            using var listener = new DnsListener("dnssvc.test", [new IPEndPoint(IPAddress.Loopback, port)], manager, folder.Log);
            listener.Start();
            var client = new DnsClient($"127.0.0.1:{port}") { Retries = 1, Timeout = 3000 };

            try
            {
                Assert.Equal(IPAddress.Any, await ResolveA(client, "ads.example"));
                Assert.Equal(IPAddress.IPv6Any, ((DnsAAAARecordData)(await client.ResolveAsync("ads.example", DnsResourceRecordType.AAAA)).Answer[0].RDATA).Address);
                Assert.Equal(IPAddress.Parse("192.0.2.20"), await ResolveA(client, "free.example"));
                // A question for the root name reads back as "" at the listener and is forwarded like any other.
                Assert.Equal(IPAddress.Parse("192.0.2.21"), await ResolveA(client, "."));
                Assert.Contains(folder.Log.Lines, line => line.Contains("Trace:") && line.Contains("ads.example") && line.Contains("blocked"));

                manager.UpdateDomainWhiteList("ads.example", true);
                Assert.Equal(IPAddress.Parse("192.0.2.20"), await ResolveA(client, "ads.example"));

                manager.UpdateDomainWhiteList("ads.example", false);
                manager.BlocksEnabled = false;
                Assert.Equal(IPAddress.Parse("192.0.2.20"), await ResolveA(client, "ads.example"));

                // The reporter counts on its own thread: the two blocked queries of ads.example.
                LiveBlockRecord record = null;
                for (int i = 0; i < 50 && record?.TotalBlockCount != 2; i++)
                {
                    await Task.Delay(100);
                    record = reporter.GetBlockReport(false).LiveBlocks.SingleOrDefault();
                }
                Assert.Equal("ads.example", record?.DomainName);
                Assert.Equal(2, record.TotalBlockCount);
                Assert.Equal("ads", record.LastBlockReason);
            }
            finally
            {
                reporter.Stop();
                upstream.Stop();
            }
        }

        private static async Task<IPAddress> ResolveA(DnsClient client, string name)
        {
            var response = await client.ResolveAsync(name, DnsResourceRecordType.A);
            return ((DnsARecordData)Assert.Single(response.Answer).RDATA).Address;
        }

        private static int FreeUdpPort()
        {
            using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Torvabex.DNS.Lib.Dns;
using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.EDnsOptions;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;
using UpstreamDns;
using Xunit;

namespace Security.Tests.Dns
{
    /// <summary>The DoH test program (001), DnsClient and DnsListener against the loopback upstream stand-in.</summary>
    public class DnsLibTests : IDisposable
    {
        private static readonly IPAddress HostAddress = IPAddress.Parse("192.0.2.10");
        private readonly string _hostsFile = Path.GetTempFileName();
        private readonly UpstreamDnsServer _upstream;

        public DnsLibTests()
        {
            File.WriteAllText(_hostsFile, $"# test hosts\n{HostAddress} host.test\n");
            _upstream = new UpstreamDnsServer(_hostsFile);
            _upstream.Start(0, 0);
        }

        public void Dispose()
        {
            _upstream.Stop();
            File.Delete(_hostsFile);
        }

        private static Task RunDoHTestMain(string serverAddress)
        {
            MethodInfo main = Type.GetType("DoHTest.Program, DoHTest", true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return (Task)main.Invoke(null, new object[] { new[] { serverAddress } });
        }

        private static int FreePort(SocketType socketType, ProtocolType protocolType)
        {
            using Socket probe = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.LocalEndPoint).Port;
        }

        [Fact]
        public async Task DoHTest_Main_completes_against_the_stand_in()
        {
            await RunDoHTestMain(_upstream.DohUrl).WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task DoHTest_Main_fails_where_nothing_listens()
        {
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            // Bounded by the program's own retry and timeout; a refused connection fails at once.
            await Assert.ThrowsAsync<TimeoutException>(() => RunDoHTestMain($"http://127.0.0.1:{port}/dns-query"));
        }

        [Fact]
        public async Task DnsClient_resolves_an_A_record_over_UDP()
        {
            DnsClient client = new DnsClient($"127.0.0.1:{_upstream.UdpPort}") { Retries = 1, Timeout = 5000 };

            DnsDatagram answer = await client.ResolveAsync("host.test", DnsResourceRecordType.A);

            Assert.Equal(HostAddress, Assert.IsType<DnsARecordData>(Assert.Single(answer.Answer).RDATA).Address);
        }

        [Fact]
        public async Task DnsListener_answers_over_UDP_with_the_resolvers_datagram()
        {
            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            using DnsListener listener = new DnsListener("test", new[] { new IPEndPoint(IPAddress.Loopback, port) }, new FixedResolver(), null);
            listener.Start();
            Assert.True(listener.IsBoundUDP());

            DnsDatagram answer = await new DnsClient($"127.0.0.1:{port}") { Retries = 1, Timeout = 5000 }.ResolveAsync("any.test", DnsResourceRecordType.A);

            Assert.Equal(FixedResolver.Address, Assert.IsType<DnsARecordData>(Assert.Single(answer.Answer).RDATA).Address);
        }

        /// <summary>Answers every question with one A record, as the service's blocked answers are built.</summary>
        private sealed class FixedResolver : IDnsResolver
        {
            public static readonly IPAddress Address = IPAddress.Parse("192.0.2.99");

            public Task<DnsDatagram> ResolveDnsRequest(DnsListener sender, DnsDatagram request, DnsTransportProtocol protocol, IPEndPoint remoteEP)
            {
                DnsQuestionRecord query = request.Question[0];
                DnsResourceRecord[] answer = { new DnsResourceRecord(query.Name, DnsResourceRecordType.A, query.Class, 60, new DnsARecordData(Address)) };
                return Task.FromResult(new DnsDatagram(request.Identifier, true, DnsOpcode.StandardQuery, false, false, request.RecursionDesired, true, false, false,
                    DnsResponseCode.NoError, request.Question, answer, null, null, 0, EDnsHeaderFlags.None, null));
            }
        }
    }
}

using Torvabex.DNS.Lib.Net.Dns;
using Torvabex.DNS.Lib.Net.Dns.ResourceRecords;

namespace DoHTest;

internal class Program
{
    private const int RETRIES = 1;
    private const int TIMEOUT = 10_000;

    static async Task Main(string[] args)
    {
        // The server address is switched to HTTPS transport before the client is built, and DNSSEC
        // validation is off.
        await new DnsClient(new NameServerAddress(args.Length > 0 ? args[0] : "9.9.9.9").ChangeProtocol(DnsTransportProtocol.Https))
        {
            PreferIPv6 = false,
            RandomizeName = false,
            Retries = RETRIES,
            Timeout = TIMEOUT,
            UdpPayloadSize = 1232,
            DnssecValidation = false
        }.ResolveAsync("microsoft.com", DnsResourceRecordType.A);
    }
}

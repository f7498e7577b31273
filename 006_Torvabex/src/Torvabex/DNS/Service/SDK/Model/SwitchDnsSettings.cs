/*
 * Holds primary and secondary DNS server strings for IPv4 and IPv6 plus two flags. It derives
 * whether either address family has a complete pair of servers.
 */
namespace Torvabex.DNS.Service.SDK.Model
{
    public class SwitchDnsSettings
    {
        public SwitchDnsSettings()
        {
        }

        public string PrimaryDNS { get; set; }

        public string SecondaryDNS { get; set; }

        public string PrimaryDNSv6 { get; set; }

        public string SecondaryDNSv6 { get; set; }

        public bool SkipDNSDomain { get; set; } = false;

        public bool OnlyDHCPEnabled { get; set; } = false;

        public bool HasIPv4SwitchValues
        {
            get
            {
                return !string.IsNullOrEmpty(this.PrimaryDNS) && 
                    !string.IsNullOrEmpty(this.SecondaryDNS);
            }
        }

        public bool HasIPv6SwitchValues
        {
            get
            {
                return !string.IsNullOrEmpty(this.PrimaryDNSv6) &&
                    !string.IsNullOrEmpty(this.SecondaryDNSv6);
            }
        }

        public bool HasSwitchableValues
        {
            get
            {
                // The | operator evaluates both sides, with the same result as ||. For example, a
                // complete IPv4 pair with an empty IPv6 pair gives true, while only PrimaryDNS set
                // gives false.
                return this.HasIPv4SwitchValues | this.HasIPv6SwitchValues;
            }
        }

    }
}

/*
 * Holds IPv4 and IPv6 primary/secondary DNS addresses plus two flags, and reports whether either
 * address family has a complete pair.
 */
namespace DnsPrototype.Model.DNS;

public class SwitchDnsSettings
{
	public string PrimaryDNS { get; set; }

	public string SecondaryDNS { get; set; }

	public string PrimaryDNSv6 { get; set; }

	public string SecondaryDNSv6 { get; set; }

	public bool SkipDNSDomain { get; set; }

	public bool OnlyDHCPEnabled { get; set; }

	public bool HasIPv4SwitchValues => !string.IsNullOrEmpty(PrimaryDNS) && !string.IsNullOrEmpty(SecondaryDNS);

	public bool HasIPv6SwitchValues => !string.IsNullOrEmpty(PrimaryDNSv6) && !string.IsNullOrEmpty(SecondaryDNSv6);

	public bool HasSwitchableValues
	{
		get
		{
			// A family counts only when both of its addresses are non-empty; for example, an empty
			// SecondaryDNS with both v6 values set still yields true.
			if (!HasIPv4SwitchValues)
			{
				return HasIPv6SwitchValues;
			}
			return true;
		}
	}

    public SwitchDnsSettings()
	{
		SkipDNSDomain = false;
		OnlyDHCPEnabled = true;
	}
}

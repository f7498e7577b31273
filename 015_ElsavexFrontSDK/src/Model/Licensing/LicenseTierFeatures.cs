namespace Elsavex.Front.SDK.Model.Licensing;

/// <summary>
/// Each feature takes one bit, so new members need a free power of two.
/// </summary>
[Flags]
public enum LicenseTierFeatures
{
	None = 0, //It is recommended to include this on any flags list

	//TuneUpSection features
	Drivers = 1 << 0,
	SystemCleanUp = 1 << 1,
	SoftwareProtection = 1 << 2,
	AppOptimization = 1 << 3,
	WindowsEnhancements = 1 << 4,

	//WebsiteSafetySection features
	//- ThreatBlocker features
	//-- Malware features
	WebProtection = 1 << 5,

	//-- Secure browsing features
	PageBoost = 1 << 6,

	//-- Blocklist features
	//--- URL blocking
	UrlProtection = 1 << 7,

	//--- Ad blocking and Higher accuracy mode
	DnsProtection = 1 << 8,
	// Category blocking
	Blocklist_Ads = 1 << 9,
	/// <summary>
	/// The category blocklists take bits 10 to 12.
	/// </summary>
	Blocklist_Malware = 1 << 10,
	Blocklist_Unsafe = 1 << 11,
	/// <summary>
	/// The highest bit in use is 14 (DoNotSwitchDns), so the features fit in an int.
	/// </summary>
	Blocklist_Scam = 1 << 12,

	// WebsiteSafetySection and TuneUpSection combined
	AllFeatures = ~0,
	HoneypotIntegration = 1 << 13,
	DoNotSwitchDns = 1 << 14
}

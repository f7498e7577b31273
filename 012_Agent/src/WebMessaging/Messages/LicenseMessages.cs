/*
 * Defines the license messages: a check request carrying a token, a UI flag and a preferred
 * browser, and requests to set or clear a debug license. DebugLicense is a UserLicense that fills
 * in fixed values in its constructor. A SetDebugLicenseMessage built from new DebugLicense()
 * therefore carries a license marked valid with no further setup.
 */
using System;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model.Licensing;
namespace Agent.WebMessaging.Messages;

public class CheckLicenseMessage : WSPayloadMessage<CheckLicenseMessagePayload>
{
	static CheckLicenseMessage() => AddFactory<CheckLicenseMessage>();

	public CheckLicenseMessage() : base(WSMessageType.ELSAVEX_LICENSE_CHECK)
	{
	}

	public CheckLicenseMessage(CheckLicenseMessagePayload payload) : base(WSMessageType.ELSAVEX_LICENSE_CHECK,
		payload)
	{
	}
}

public class CheckLicenseMessagePayload
{
	public string? Token { get; set; }

	public bool ShowUI { get; set; }

	public string? PreferredBrowser { get; set; }
}

public class ClearDebugLicenseMessage : WSMessage
{
	static ClearDebugLicenseMessage() => AddFactory<ClearDebugLicenseMessage>();

	public ClearDebugLicenseMessage() : base(WSMessageType.ELSAVEX_LICENSE_DEBUG_CLEAR)
	{
	}
}

public class SetDebugLicenseMessage : WSPayloadMessage<DebugLicense>
{
	static SetDebugLicenseMessage() => AddFactory<SetDebugLicenseMessage>();

	public SetDebugLicenseMessage() : base(WSMessageType.ELSAVEX_LICENSE_DEBUG_SET)
	{
	}

	public SetDebugLicenseMessage(DebugLicense payload) : base(WSMessageType.ELSAVEX_LICENSE_DEBUG_SET, payload)
	{
	}
}

public class DebugLicense : UserLicense
{
	public DebugLicense()
	{
		ActivationStatus = ActivationStatus.ExistingActivation;
		// Expiry is taken from the clock at construction; for example, an instance built now
		// expires 30 days from now in UTC.
		LicenseExpirationUTC = DateTime.UtcNow + TimeSpan.FromDays(30);
		IsValid = true;
		// Ten licenses with one in use, which matches the tier's SeatCount of 10 below.
		LicenseCount = 10;
		LicensesUsed = 1;
		// Casting -1 to LicenseTierFeatures sets every bit of its integer value, so every feature
		// flag tests as set. The tier's Timestamp, like the expiry, comes from construction time.
		LicenseTier = new LicenseTier
		{
			Description = "Debug License",
			FeatureFlags = (LicenseTierFeatures)(-1),
			Name = "Debug License Tier",
			SeatCount = 10,
			Timestamp = DateTime.UtcNow
		};
	}
}

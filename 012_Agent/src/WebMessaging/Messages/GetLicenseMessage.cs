/*
 * Defines two requests with no payload, one for the license and one for the user account. Each
 * registers with the message factory from its static constructor.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class GetLicenseMessage : WSMessage
{
	static GetLicenseMessage() => AddFactory<GetLicenseMessage>();

	public GetLicenseMessage() : base(WSMessageType.ELSAVEX_LICENSE_GET)
	{
	}
}

public class GetUserAccountMessage : WSMessage
{
	static GetUserAccountMessage() => AddFactory<GetUserAccountMessage>();

	public GetUserAccountMessage() : base(WSMessageType.ELSAVEX_USERACCOUNT_GET)
	{
	}
}

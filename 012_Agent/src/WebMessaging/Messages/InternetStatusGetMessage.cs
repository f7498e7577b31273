/*
 * Internal request for internet status with no payload, registered with the factory when the class
 * is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

internal class InternetStatusGetMessage : WSMessage
{
	static InternetStatusGetMessage() => AddFactory<InternetStatusGetMessage>();

	public InternetStatusGetMessage() : base(WSMessageType.ELSAVEX_INTERNET_STATUS_GET)
	{
	}
}

/*
 * Wraps ExternalEventData as a message of type ELSAVEX_FIRE_EXTERNAL_EVENT and registers the class
 * with the message factory.
 */
using Agent.AppEvents.Events;
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class ExternalEventMessage : WSPayloadMessage<ExternalEventData>
{
	static ExternalEventMessage() => AddFactory<ExternalEventMessage>();

	/// <summary>
	/// Starts with an empty ExternalEventData, so Payload is not null before it is filled in.
	/// </summary>
	public ExternalEventMessage() : base(WSMessageType.ELSAVEX_FIRE_EXTERNAL_EVENT) =>
		Payload = new ExternalEventData();

	public ExternalEventMessage(ExternalEventData payload) : base(
		WSMessageType.ELSAVEX_FIRE_EXTERNAL_EVENT, payload)
	{
	}
}

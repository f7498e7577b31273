/*
 * Defines the extension hello and goodbye messages. They share ExtensionHelloPayload and differ
 * only in message type, and each registers itself with WSMessage.AddFactory when first used.
 */
using LanraVik.One.MessageLib.Messaging;
using Newtonsoft.Json;

namespace Agent.WebMessaging.Messages
{
    public class ExtensionHelloMessage : WSPayloadMessage<ExtensionHelloPayload>
	{
		static ExtensionHelloMessage()
		{
			WSMessage.AddFactory<ExtensionHelloMessage>();
		}
		public ExtensionHelloMessage() : base(WSMessageType.ELSAVEX_EXTENSION_HELLO) { Payload = new ExtensionHelloPayload(); }
		public ExtensionHelloMessage(ExtensionHelloPayload payload) : base(WSMessageType.ELSAVEX_EXTENSION_HELLO, payload) { }
    }

    public class ExtensionGoodbyeMessage : WSPayloadMessage<ExtensionHelloPayload>
	{
		static ExtensionGoodbyeMessage()
		{
			WSMessage.AddFactory<ExtensionGoodbyeMessage>();
		}
		/// <summary>
		/// Reuses the hello payload type, so a goodbye carries the same fields as a hello.
		/// </summary>
		public ExtensionGoodbyeMessage() : base(WSMessageType.ELSAVEX_EXTENSION_GOODBYE) { Payload = new ExtensionHelloPayload(); }
		public ExtensionGoodbyeMessage(ExtensionHelloPayload payload) : base(WSMessageType.ELSAVEX_EXTENSION_GOODBYE, payload) { }
    }
}

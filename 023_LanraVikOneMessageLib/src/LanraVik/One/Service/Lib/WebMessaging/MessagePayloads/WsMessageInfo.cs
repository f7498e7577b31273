/*
 * Describes one message type: its enum value and name, a payload JSON template, and whether
 * handlers are registered.
 */
using LanraVik.One.MessageLib.Messaging;

namespace LanraVik.One.Service.Lib.WebMessaging.MessagePayloads
{
    public class WsMessageInfo
    {
        public WSMessageType MessageType { get; set; }
        public string MessageTypeName { get; set; }
        public string PayloadTemplate { get; set; }
        public bool HasRegisteredHandlers { get; set; }
    }
}

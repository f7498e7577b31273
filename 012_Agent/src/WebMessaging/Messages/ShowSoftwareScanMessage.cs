/*
 * Payload-free internal message of type ELSAVEX_SOFTWARE_SCAN_SHOW, registered with AddFactory
 * when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

internal class ShowSoftwareScanMessage : WSMessage
{
    static ShowSoftwareScanMessage()
    {
        AddFactory<ShowSoftwareScanMessage>();
    }

    public ShowSoftwareScanMessage() : base(WSMessageType.ELSAVEX_SOFTWARE_SCAN_SHOW)
    {
    }
}

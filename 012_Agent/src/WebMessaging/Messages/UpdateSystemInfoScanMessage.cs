/*
 * Payload-free internal message of type ELSAVEX_SYSTEM_INFO_SCAN_UPDATE, registered with
 * AddFactory when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

internal class UpdateSystemInfoScanMessage : WSMessage
{
    static UpdateSystemInfoScanMessage()
    {
        AddFactory<UpdateSystemInfoScanMessage>();
    }

    public UpdateSystemInfoScanMessage() : base(WSMessageType.ELSAVEX_SYSTEM_INFO_SCAN_UPDATE)
    {
    }
}

/*
 * Payload-free internal message of type ELSAVEX_SOFTWARE_SCAN_START_ALL, registered with
 * AddFactory when the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

internal class StartAllSoftwareScansMessage : WSMessage
{
    static StartAllSoftwareScansMessage()
    {
        AddFactory<StartAllSoftwareScansMessage>();
    }

    public StartAllSoftwareScansMessage() : base(WSMessageType.ELSAVEX_SOFTWARE_SCAN_START_ALL)
    {
    }
}

/*
 * Message of type ELSAVEX_DO_REMOTE_UNINSTALL with a string payload, which its only constructor
 * leaves unset.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class RemoteUninstallMessage : WSPayloadMessage<string>
{
    static RemoteUninstallMessage()
    {
        AddFactory<RemoteUninstallMessage>();
    }

    public RemoteUninstallMessage() : base(WSMessageType.ELSAVEX_DO_REMOTE_UNINSTALL)
    {
    }
}

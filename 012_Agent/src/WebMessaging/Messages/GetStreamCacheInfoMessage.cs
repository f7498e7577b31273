/*
 * Payload-free request of type ELSAVEX_STREAM_CACHE_INFO_GET, registered through AddFactory when
 * the type is first used.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class GetStreamCacheInfoMessage : WSMessage
{
    static GetStreamCacheInfoMessage()
    {
        AddFactory<GetStreamCacheInfoMessage>();
    }

    public GetStreamCacheInfoMessage() : base(WSMessageType.ELSAVEX_STREAM_CACHE_INFO_GET)
    {
    }
}

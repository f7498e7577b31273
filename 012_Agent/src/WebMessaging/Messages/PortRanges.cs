/*
 * Request and reply pair for port ranges: GetPortRangesMessage has no payload, while
 * PortRangesMessage carries a payload typed only as object, so any value can be attached.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class GetPortRangesMessage : WSMessage
{
    static GetPortRangesMessage()
    {
        AddFactory<GetPortRangesMessage>();
    }

    public GetPortRangesMessage() : base(WSMessageType.ELSAVEX_PORT_RANGES_GET)
    {
    }
}

public class PortRangesMessage : WSPayloadMessage<object>
{
    static PortRangesMessage()
    {
        AddFactory<PortRangesMessage>();
    }

    public PortRangesMessage() : base(WSMessageType.ELSAVEX_PORT_RANGES)
    {
    }

    public PortRangesMessage(object payload) : base(WSMessageType.ELSAVEX_PORT_RANGES, payload)
    {
    }
}

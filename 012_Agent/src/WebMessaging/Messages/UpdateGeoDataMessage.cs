/*
 * Two payload-free geo-data messages, one of type ELSAVEX_GEO_DATA_UPDATE and one of type
 * ELSAVEX_GEO_DATA_GET, each registering itself with AddFactory.
 */
using LanraVik.One.MessageLib.Messaging;

namespace Agent.WebMessaging.Messages;

public class UpdateGeoDataMessage : WSMessage
{
    static UpdateGeoDataMessage()
    {
        AddFactory<UpdateGeoDataMessage>();
    }
    public UpdateGeoDataMessage() : base(WSMessageType.ELSAVEX_GEO_DATA_UPDATE)
    {
    }
}

public class GetGeoDataMessage : WSMessage
{
    static GetGeoDataMessage()
    {
        AddFactory<GetGeoDataMessage>();
    }
    public GetGeoDataMessage() : base(WSMessageType.ELSAVEX_GEO_DATA_GET)
    {
    }
}

/*
 * User-settings messages: a payload-free get request, an update carrying a UserSettings object,
 * and a refresh carrying a RefreshUserSettingsPayload with a reason and a timestamp; each class
 * registers itself with AddFactory.
 */
using System;
using LanraVik.One.MessageLib.Messaging;
using Elsavex.Front.SDK.Model;

namespace Agent.WebMessaging.Messages;

public class GetUserSettingsMessage : WSMessage
{
    static GetUserSettingsMessage()
    {
        AddFactory<GetUserSettingsMessage>();
    }

    public GetUserSettingsMessage() : base(WSMessageType.ELSAVEX_USER_SETTINGS_GET)
    {
    }
}

public class UpdateUserSettingsMessage : WSPayloadMessage<UserSettings>
{
    static UpdateUserSettingsMessage()
    {
        AddFactory<UpdateUserSettingsMessage>();
    }

    public UpdateUserSettingsMessage() : base(WSMessageType.ELSAVEX_USER_SETTINGS_UPDATE)
    {
    }
    public UpdateUserSettingsMessage(UserSettings payload) : base(WSMessageType.ELSAVEX_USER_SETTINGS_UPDATE, payload)
    {
    }
}

public class RefreshUserSettingsMessage : WSPayloadMessage<RefreshUserSettingsPayload>
{
    static RefreshUserSettingsMessage()
    {
        AddFactory<RefreshUserSettingsMessage>();
    }

    public RefreshUserSettingsMessage() : base(WSMessageType.ELSAVEX_USER_SETTINGS_REFRESH)
    {
    }
    public RefreshUserSettingsMessage(RefreshUserSettingsPayload payload) : base(WSMessageType.ELSAVEX_USER_SETTINGS_REFRESH, payload)
    {
    }
}

public class RefreshUserSettingsPayload
{
    public RefreshUserSettingsPayload()
    {
        // Without explicit values the reason is "TestHarness" and TS is the time of construction,
        // in local time because DateTime.Now returns local rather than UTC time.
        Reason = "TestHarness";
        TS = DateTime.Now;
    }

    public string Reason { get; set; }
    public DateTime TS { get; set; }
}

/*
 * Defines app-settings and update-check message types, each tied to one WSMessageType. Each type
 * registers itself with WSMessage.AddFactory in its static constructor.
 */
using LanraVik.One.MessageLib.Messaging;
using LanraVik.One.Service.Lib.WebMessaging.MessagePayloads;

namespace Agent.WebMessaging.Messages
{
    public class GetAppSettings : WSMessage
	{
		static GetAppSettings()
		{
			WSMessage.AddFactory<GetAppSettings>();
		}

		public GetAppSettings() : base(WSMessageType.ELSAVEX_APP_SETTINGS_GET) { }
	}

	public class ShowAppSettings : WSMessage
	{
		static ShowAppSettings() 
		{
			WSMessage.AddFactory<ShowAppSettings>();
		}

		public ShowAppSettings() : base(WSMessageType.ELSAVEX_APP_SETTINGS_SHOW) { }
	}

	public class RefreshAppSettings : WSMessage
    {
        static RefreshAppSettings()
        {
            WSMessage.AddFactory<RefreshAppSettings>();
		}

        public RefreshAppSettings() : base(WSMessageType.ELSAVEX_APP_SETTINGS_REFRESH) { }
    }

    public class ClientUpdateMessage : WSPayloadMessage<ClientUpdateMessagePayload>
	{
		static ClientUpdateMessage()
		{
			WSMessage.AddFactory<ClientUpdateMessage>();
		}

		/// <summary>
		/// Leaves Payload as the base class sets it; the second constructor supplies one.
		/// </summary>
		public ClientUpdateMessage() : base(WSMessageType.ELSAVEX_CHECK_FOR_UPDATE) { }

        public ClientUpdateMessage(ClientUpdateMessagePayload payload) : base(WSMessageType.ELSAVEX_CHECK_FOR_UPDATE, payload) { }
	}

    /// <summary>
    /// Payload for the update-check message; its only field is ForceUpdate.
    /// </summary>
    public class ClientUpdateMessagePayload
    {
        public bool ForceUpdate { get; set; }
	}

}

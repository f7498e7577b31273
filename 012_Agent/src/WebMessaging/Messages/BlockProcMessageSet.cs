using System.Collections.Generic;
using LanraVik.One.MessageLib.Messaging;
using Agent.WebMessaging.Messages.MessagePayloads;
using Agent.Client;
using Agent.Deceptors;
using JitDriverLib;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans.AppCert;
using Torvabex.Client.Scans.BrowserExtensions;
using Agent.Deceptors.BlockedProcesses;

#nullable enable

namespace Agent.WebMessaging.Messages
{
	/// <summary>
	/// These types register through WSJSONMessageFactory with an explicit type and FromJSON, unlike
	/// the WSMessage.AddFactory registrations used elsewhere in this set.
	/// </summary>
	public class GetDeceptorScanMessage : WSMessage
	{
		static GetDeceptorScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetDeceptorScan, FromJSON<GetDeceptorScanMessage>);
		}

		public GetDeceptorScanMessage() : base(WSMessageType.GetDeceptorScan) { }
	}

	public class StartDeceptorScanMessage : WSMessage
	{
		static StartDeceptorScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.StartDeceptorScan, FromJSON<StartDeceptorScanMessage>);
		}

		public StartDeceptorScanMessage() : base(WSMessageType.StartDeceptorScan) { }
	}

	public class AddDeceptorTargetMessage : WSPayloadMessage<JitDriverBlockProcPayload>
	{
		static AddDeceptorTargetMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.AddDeceptorTarget, FromJSON<AddDeceptorTargetMessage>);
		}
		/// <summary>
		/// The payload is created so an empty message still serializes a full template for the test
		/// harness.
		/// </summary>
		public AddDeceptorTargetMessage() : base(WSMessageType.AddDeceptorTarget) { Payload = new JitDriverBlockProcPayload(); }
	}

	public class ClearAddedDeceptorMessage : WSMessage
	{
		static ClearAddedDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ClearAddedDeceptor, FromJSON<ClearAddedDeceptorMessage>);
		}
		public ClearAddedDeceptorMessage() : base(WSMessageType.ClearAddedDeceptor) { }
	}

	public class AddLocalDsoDeceptorTargetMessage : WSPayloadMessage<JitDriverBlockProcPayload>
	{
		static AddLocalDsoDeceptorTargetMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.AddLocalDsoDeceptor, FromJSON<AddLocalDsoDeceptorTargetMessage>);
		}

		public AddLocalDsoDeceptorTargetMessage() : base(WSMessageType.AddLocalDsoDeceptor) { Payload = new JitDriverBlockProcPayload(); }
	}

	public class ClearLocalDsoDeceptorMessage : WSMessage
	{
		static ClearLocalDsoDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ClearLocalDsoDeceptor, FromJSON<ClearLocalDsoDeceptorMessage>);
		}
		public ClearLocalDsoDeceptorMessage() : base(WSMessageType.ClearLocalDsoDeceptor) { }
	}

	public class ClearDeceptorScanMessage : WSMessage
	{
		static ClearDeceptorScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ClearDeceptorScan, FromJSON<ClearDeceptorScanMessage>);
		}

		public ClearDeceptorScanMessage() : base(WSMessageType.ClearDeceptorScan) { }
	}

	/// <summary>
	/// Carries WSMessageType.GetFoundDeceptors although the class name differs; serialization uses
	/// the enum, not the class name.
	/// </summary>
	public class GetFoundDeceptoraMessage : WSMessage
	{
		static GetFoundDeceptoraMessage()
		{
			WSMessage.AddFactory<GetFoundDeceptoraMessage>();
		}
		public GetFoundDeceptoraMessage() : base(WSMessageType.GetFoundDeceptors) { }
	}

	public class DeceptorDetectorResetAllMessage : WSMessage
	{
		static DeceptorDetectorResetAllMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.DeceptorDetectorResetAll, FromJSON<DeceptorDetectorResetAllMessage>);
		}
		public DeceptorDetectorResetAllMessage() : base(WSMessageType.DeceptorDetectorResetAll) { }
	}

	public class FindDeceptorMessage : WSPayloadMessage<FindDeceptorMessagePayload>
	{
		static FindDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetDeceptor, FromJSON<FindDeceptorMessage>);
		}
		public FindDeceptorMessage() : base(WSMessageType.GetDeceptor) { Payload = new FindDeceptorMessagePayload(); }
		public FindDeceptorMessage(FindDeceptorMessagePayload payload) : base(WSMessageType.GetDeceptor, payload) { }
	}

	public class GetDeceptorTargetViolationsMessage : WSPayloadMessage<GetDeceptorViolationsMessagePayload>
	{
		static GetDeceptorTargetViolationsMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.GetDeceptorTargetViolations, FromJSON<GetDeceptorTargetViolationsMessage>);
		}
		public GetDeceptorTargetViolationsMessage() : base(WSMessageType.GetDeceptorTargetViolations) { Payload = new GetDeceptorViolationsMessagePayload(); }
		public GetDeceptorTargetViolationsMessage(GetDeceptorViolationsMessagePayload payload) : base(WSMessageType.GetDeceptorTargetViolations, payload) { }
	}

	public class ShowDeceptorSettingsMessage : WSMessage
	{
		static ShowDeceptorSettingsMessage()
		{
			WSMessage.AddFactory<ShowDeceptorSettingsMessage>();
		}

		public ShowDeceptorSettingsMessage() : base(WSMessageType.ShowDeceptorSettings) { }
	}

	public class UpdateDeceptorSettingsMessage : WSPayloadMessage<UpdateDeceptorSettingsPayload>
    {
        static UpdateDeceptorSettingsMessage()
        {
            WSMessage.AddFactory<UpdateDeceptorSettingsMessage>();
		}

        /// <summary>
        /// Uses WSMessageType.PopulateElsavexDeceptorSettings, not a type named after the class.
        /// </summary>
        public UpdateDeceptorSettingsMessage() : base(WSMessageType.PopulateElsavexDeceptorSettings) 
        {
            Payload = new UpdateDeceptorSettingsPayload();
        }

        public UpdateDeceptorSettingsMessage(UpdateDeceptorSettingsPayload payload) : base(WSMessageType.PopulateElsavexDeceptorSettings, payload) { }
    }


    /// <summary>
    /// The constructor strings are placeholder text that shows up in the harness JSON template;
    /// they must be replaced before sending.
    /// </summary>
    public class UpdateDeceptorSettingsPayload
    {
        public UpdateDeceptorSettingsPayload()
        {
            // Setting Url to null or empty means the URL from the remote AppSettings is used.
            Url = "Set URL of public settings file, or clear to use the value in remote AppSettings.";
        }

        /// <summary>
        /// null! only silences the nullable warning; the property can still be null at run time.
        /// </summary>
        public string Url { get; set; } = null!;
        public bool ForceUpdate { get; set; }
	}

	public class GetDeceptorExtensionsMessage : WSMessage
	{
		static GetDeceptorExtensionsMessage()
		{
			WSMessage.AddFactory<GetDeceptorExtensionsMessage>();
		}

		public GetDeceptorExtensionsMessage() : base(WSMessageType.GetDeceptorExtensions) { }
	}

	public class UpdateDeceptorExtensionsMessage : WSMessage
	{
		static UpdateDeceptorExtensionsMessage()
		{
			WSMessage.AddFactory<UpdateDeceptorExtensionsMessage>();
		}

		public UpdateDeceptorExtensionsMessage() : base(WSMessageType.UpdateDeceptorExtensions) { }
	}

	/// <summary>
	/// Payload is the list of scanned extension items; the default constructor starts it empty,
	/// never null.
	/// </summary>
	public class DeceptorExtensionsMessage : WSPayloadMessage<List<DeceptorExtensionScanItem>>
	{
		static DeceptorExtensionsMessage()
		{
			WSMessage.AddFactory<DeceptorExtensionsMessage>();
		}

		public DeceptorExtensionsMessage() : base(WSMessageType.ListDeceptorExtensions) { Payload = new List<DeceptorExtensionScanItem>(); }
		public DeceptorExtensionsMessage(List<DeceptorExtensionScanItem> payload) : base(WSMessageType.ListDeceptorExtensions, payload) { }
	}

	public class ClearLocalDeceptorExtensionMessage : WSMessage
	{
		static ClearLocalDeceptorExtensionMessage()
		{
			WSMessage.AddFactory<ClearLocalDeceptorExtensionMessage>();
		}
		public ClearLocalDeceptorExtensionMessage() : base(WSMessageType.ClearLocalDeceptorExtension) { }
	}

	public class AddLocalDeceptorExtensionMessage : WSPayloadMessage<AddLocalDeceptorExtensionMessagePayload>
	{
		static AddLocalDeceptorExtensionMessage()
		{
			WSMessage.AddFactory<AddLocalDeceptorExtensionMessage>();
		}

		public AddLocalDeceptorExtensionMessage() : base(WSMessageType.AddLocalDeceptorExtension) 
		{
			Payload = new AddLocalDeceptorExtensionMessagePayload();
		}

		public AddLocalDeceptorExtensionMessage(AddLocalDeceptorExtensionMessagePayload payload) : base(WSMessageType.AddLocalDeceptorExtension, payload) { }
	}

	public class AddLocalDeceptorExtensionMessagePayload
	{
		public AddLocalDeceptorExtensionMessagePayload()
		{
			// Placeholder text for the harness template; it is not a valid extension ID.
			ExtensionID = "<Add the browser's extension ID>";
			StartDeceptorScan = true;
		}

		public string ExtensionID { get; set; } = null!;

        /// <summary>
        /// Indicates that an extension scan should be requested after
        /// the extension is added to the list.
        /// </summary>
        public bool StartDeceptorScan { get; set; }
	}

    public class ShowPublicSettingsMessage : WSPayloadMessage<ShowPublicSettingsPayload>
    {
        static ShowPublicSettingsMessage()
        {
            WSMessage.AddFactory<ShowPublicSettingsMessage>();
		}

        /// <summary>
        /// The payload is not created here, so a message made with this constructor may carry a
        /// null payload.
        /// </summary>
        public ShowPublicSettingsMessage() : base(WSMessageType.ShowPublicSettings) { }
        public ShowPublicSettingsMessage(ShowPublicSettingsPayload payload) : base(WSMessageType.ShowPublicSettings, payload) { }
    }


    public class ShowPublicSettingsPayload
    {
        public ShowPublicSettingsPayload()
        {
            PublicSettingUrl = "<download URL of the public setting ZIP file>";
        }

        public string PublicSettingUrl { get; set; } = null!;
	}
}

/*
 * Defines the deceptor, scan, extension and public-settings message types, each bound to a fixed
 * WSMessageType. Every class registers itself in a static constructor. Some use
 * WSJSONMessageFactory.AddMessageFactory with FromJSON<T>; the others use WSMessage.AddFactory<T>.
 * The payload message types fill Payload with a fresh default object in their parameterless
 * constructor, all but ShowPublicSettingsMessage. Some payload classes place instruction text in
 * their string fields as a starting value.
 */
using System.Collections.Generic;
using LanraVik.One.MessageLib.Messaging;
using Agent.WebMessaging.Messages.MessagePayloads;
using Agent.Deceptors;
using JitDriverLib;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans.BrowserExtensions;
using Agent.Deceptors.BlockedProcesses;

#nullable enable

namespace Agent.WebMessaging.Messages
{
	public class GetDeceptorScanMessage : WSMessage
	{
		static GetDeceptorScanMessage()
		{
			// Registers a JSON factory for this message type that builds instances through
			// FromJSON; this runs the first time the class is used.
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_SCAN_GET, FromJSON<GetDeceptorScanMessage>);
		}

		public GetDeceptorScanMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_SCAN_GET) { }
	}

	public class StartDeceptorScanMessage : WSMessage
	{
		static StartDeceptorScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_SCAN_START, FromJSON<StartDeceptorScanMessage>);
		}

		public StartDeceptorScanMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_SCAN_START) { }
	}

	public class AddDeceptorTargetMessage : WSPayloadMessage<JitDriverBlockProcPayload>
	{
		static AddDeceptorTargetMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_TARGET_ADD, FromJSON<AddDeceptorTargetMessage>);
		}
		/// <summary>
		/// Payload is filled with an empty JitDriverBlockProcPayload so a message built this way is
		/// never without a payload object.
		/// </summary>
		public AddDeceptorTargetMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_TARGET_ADD) { Payload = new JitDriverBlockProcPayload(); }
	}

	public class ClearAddedDeceptorMessage : WSMessage
	{
		static ClearAddedDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_TARGETS_ADDED_CLEAR, FromJSON<ClearAddedDeceptorMessage>);
		}
		public ClearAddedDeceptorMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_TARGETS_ADDED_CLEAR) { }
	}

	public class AddLocalDsoDeceptorTargetMessage : WSPayloadMessage<JitDriverBlockProcPayload>
	{
		static AddLocalDsoDeceptorTargetMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTOR_ADD, FromJSON<AddLocalDsoDeceptorTargetMessage>);
		}

		/// <summary>
		/// Uses the same payload type as AddDeceptorTargetMessage but a different message type, so
		/// the two requests can be told apart.
		/// </summary>
		public AddLocalDsoDeceptorTargetMessage() : base(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTOR_ADD) { Payload = new JitDriverBlockProcPayload(); }
	}

	public class ClearLocalDsoDeceptorMessage : WSMessage
	{
		static ClearLocalDsoDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTORS_CLEAR, FromJSON<ClearLocalDsoDeceptorMessage>);
		}
		public ClearLocalDsoDeceptorMessage() : base(WSMessageType.ELSAVEX_LOCAL_DSO_DECEPTORS_CLEAR) { }
	}

	public class ClearDeceptorScanMessage : WSMessage
	{
		static ClearDeceptorScanMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_SCAN_CLEAR, FromJSON<ClearDeceptorScanMessage>);
		}

		public ClearDeceptorScanMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_SCAN_CLEAR) { }
	}

	/// <summary>
	/// Carries WSMessageType.ELSAVEX_DECEPTORS_FOUND_GET although the class name differs; serialization uses
	/// the enum, not the class name.
	/// </summary>
	public class GetFoundDeceptoraMessage : WSMessage
	{
		static GetFoundDeceptoraMessage()
		{
			// Registers with the generic AddFactory form instead of the JSON factory used by the
			// scan and target messages.
			WSMessage.AddFactory<GetFoundDeceptoraMessage>();
		}
		public GetFoundDeceptoraMessage() : base(WSMessageType.ELSAVEX_DECEPTORS_FOUND_GET) { }
	}

	public class DeceptorDetectorResetAllMessage : WSMessage
	{
		static DeceptorDetectorResetAllMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_DETECTOR_RESET_ALL, FromJSON<DeceptorDetectorResetAllMessage>);
		}
		public DeceptorDetectorResetAllMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_DETECTOR_RESET_ALL) { }
	}

	public class FindDeceptorMessage : WSPayloadMessage<FindDeceptorMessagePayload>
	{
		static FindDeceptorMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_FIND_DECEPTOR, FromJSON<FindDeceptorMessage>);
		}
		/// <summary>
		/// The default constructor gives an empty payload; the second takes one built by the
		/// caller.
		/// </summary>
		public FindDeceptorMessage() : base(WSMessageType.ELSAVEX_FIND_DECEPTOR) { Payload = new FindDeceptorMessagePayload(); }
		public FindDeceptorMessage(FindDeceptorMessagePayload payload) : base(WSMessageType.ELSAVEX_FIND_DECEPTOR, payload) { }
	}

	public class GetDeceptorTargetViolationsMessage : WSPayloadMessage<GetDeceptorViolationsMessagePayload>
	{
		static GetDeceptorTargetViolationsMessage()
		{
			WSJSONMessageFactory.AddMessageFactory(WSMessageType.ELSAVEX_DECEPTOR_TARGET_VIOLATIONS_GET, FromJSON<GetDeceptorTargetViolationsMessage>);
		}
		/// <summary>
		/// Starts with an empty violations payload whose FilePathName is unset.
		/// </summary>
		public GetDeceptorTargetViolationsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_TARGET_VIOLATIONS_GET) { Payload = new GetDeceptorViolationsMessagePayload(); }
		public GetDeceptorTargetViolationsMessage(GetDeceptorViolationsMessagePayload payload) : base(WSMessageType.ELSAVEX_DECEPTOR_TARGET_VIOLATIONS_GET, payload) { }
	}

	public class ShowDeceptorSettingsMessage : WSMessage
	{
		static ShowDeceptorSettingsMessage()
		{
			WSMessage.AddFactory<ShowDeceptorSettingsMessage>();
		}

		public ShowDeceptorSettingsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_SHOW) { }
	}

	public class UpdateDeceptorSettingsMessage : WSPayloadMessage<UpdateDeceptorSettingsPayload>
    {
        static UpdateDeceptorSettingsMessage()
        {
            WSMessage.AddFactory<UpdateDeceptorSettingsMessage>();
		}

        /// <summary>
        /// Uses WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_UPDATE, not a type named after the class.
        /// </summary>
        public UpdateDeceptorSettingsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_UPDATE) 
        {
            // The payload constructor fills Url with placeholder text, so a message made this way
            // carries that text until a caller replaces it.
            Payload = new UpdateDeceptorSettingsPayload();
        }

        public UpdateDeceptorSettingsMessage(UpdateDeceptorSettingsPayload payload) : base(WSMessageType.ELSAVEX_DECEPTOR_SETTINGS_UPDATE, payload) { }
    }


    public class UpdateDeceptorSettingsPayload
    {
        public UpdateDeceptorSettingsPayload()
        {
            // Url starts as instruction text describing what to put there, not as a real address.
            Url = "Set URL of public settings file, or clear to use the value in remote AppSettings.";
        }

        /// <summary>
        /// The null! initializer only quiets nullable warnings; the constructor sets the value
        /// right after.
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

		public GetDeceptorExtensionsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_GET) { }
	}

	public class UpdateDeceptorExtensionsMessage : WSMessage
	{
		static UpdateDeceptorExtensionsMessage()
		{
			WSMessage.AddFactory<UpdateDeceptorExtensionsMessage>();
		}

		public UpdateDeceptorExtensionsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_UPDATE) { }
	}

	public class DeceptorExtensionsMessage : WSPayloadMessage<List<DeceptorExtensionScanItem>>
	{
		static DeceptorExtensionsMessage()
		{
			WSMessage.AddFactory<DeceptorExtensionsMessage>();
		}

		/// <summary>
		/// Starts with an empty list so the payload is never null on a message built this way.
		/// </summary>
		public DeceptorExtensionsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS) { Payload = new List<DeceptorExtensionScanItem>(); }
		public DeceptorExtensionsMessage(List<DeceptorExtensionScanItem> payload) : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS, payload) { }
	}

	public class ClearLocalDeceptorExtensionMessage : WSMessage
	{
		static ClearLocalDeceptorExtensionMessage()
		{
			WSMessage.AddFactory<ClearLocalDeceptorExtensionMessage>();
		}
		public ClearLocalDeceptorExtensionMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_LOCAL_CLEAR) { }
	}

	public class AddLocalDeceptorExtensionMessage : WSPayloadMessage<AddLocalDeceptorExtensionMessagePayload>
	{
		static AddLocalDeceptorExtensionMessage()
		{
			WSMessage.AddFactory<AddLocalDeceptorExtensionMessage>();
		}

		public AddLocalDeceptorExtensionMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_LOCAL_ADD) 
		{
			// A fresh payload arrives with a placeholder ExtensionID and with StartDeceptorScan
			// already true.
			Payload = new AddLocalDeceptorExtensionMessagePayload();
		}

		public AddLocalDeceptorExtensionMessage(AddLocalDeceptorExtensionMessagePayload payload) : base(WSMessageType.ELSAVEX_DECEPTOR_EXTENSIONS_LOCAL_ADD, payload) { }
	}

	public class AddLocalDeceptorExtensionMessagePayload
	{
		public AddLocalDeceptorExtensionMessagePayload()
		{
			ExtensionID = "<Add the browser's extension ID>";
			// True by default, so a scan is requested unless the sender clears it.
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
        /// Unlike the other payload messages, this constructor does not fill Payload, so it stays
        /// at the base default.
        /// </summary>
        public ShowPublicSettingsMessage() : base(WSMessageType.ELSAVEX_DECEPTOR_PUBLIC_SETTINGS_SHOW) { }
        public ShowPublicSettingsMessage(ShowPublicSettingsPayload payload) : base(WSMessageType.ELSAVEX_DECEPTOR_PUBLIC_SETTINGS_SHOW, payload) { }
    }


    public class ShowPublicSettingsPayload
    {
        public ShowPublicSettingsPayload()
        {
            // Placeholder text that tells the sender what value belongs here.
            PublicSettingUrl = "<download URL of the public setting ZIP file>";
        }

        public string PublicSettingUrl { get; set; } = null!;
	}
}

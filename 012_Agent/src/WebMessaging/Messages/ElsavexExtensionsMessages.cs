/*
 * Defines the messages that install or uninstall the extensions and that ask for their install
 * status, each tied to one WSMessageType value. Each class registers itself with the message
 * factory from its static constructor, which runs only when the class is first used.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class ElsavexExtensionsInstall : WSPayloadMessage<ElsavexExtensionsInstallPayload>
{
	static ElsavexExtensionsInstall() => AddFactory<ElsavexExtensionsInstall>();

	public ElsavexExtensionsInstall() : base(WSMessageType.ELSAVEX_EXTENSIONS_INSTALL)
	{
	}

	public ElsavexExtensionsInstall(ElsavexExtensionsInstallPayload payload) : base(
		WSMessageType.ELSAVEX_EXTENSIONS_INSTALL, payload)
	{
	}
}

/// <summary>
/// Sent with the ElsavexExtensionsInstallStatus type, without the Get prefix.
/// </summary>
public class GetElsavexExtensionsInstallStatus : WSMessage
{
	static GetElsavexExtensionsInstallStatus() => AddFactory<GetElsavexExtensionsInstallStatus>();

	public GetElsavexExtensionsInstallStatus() : base(WSMessageType.ELSAVEX_EXTENSIONS_INSTALL_STATUS_GET)
	{
	}
}

public class ElsavexExtensionsInstallPayload
{
	/// <summary>
	/// This is the only field. It is false when absent from the JSON, so an install message with an
	/// empty payload carries Uninstall false.
	/// </summary>
	public bool Uninstall { get; set; }
}

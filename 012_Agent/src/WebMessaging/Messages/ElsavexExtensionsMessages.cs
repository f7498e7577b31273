using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class ElsavexExtensionsInstall : WSPayloadMessage<ElsavexExtensionsInstallPayload>
{
	static ElsavexExtensionsInstall() => AddFactory<ElsavexExtensionsInstall>();

	public ElsavexExtensionsInstall() : base(WSMessageType.ElsavexExtensionsInstall)
	{
	}

	public ElsavexExtensionsInstall(ElsavexExtensionsInstallPayload payload) : base(
		WSMessageType.ElsavexExtensionsInstall, payload)
	{
	}
}

/// <summary>
/// Sent with the ElsavexExtensionsInstallStatus type, without the Get prefix.
/// </summary>
public class GetElsavexExtensionsInstallStatus : WSMessage
{
	static GetElsavexExtensionsInstallStatus() => AddFactory<GetElsavexExtensionsInstallStatus>();

	public GetElsavexExtensionsInstallStatus() : base(WSMessageType.ElsavexExtensionsInstallStatus)
	{
	}
}

/// <summary>
/// Uninstall false, the default, means install; true reverses the request.
/// </summary>
public class ElsavexExtensionsInstallPayload
{
	public bool Uninstall { get; set; }
}

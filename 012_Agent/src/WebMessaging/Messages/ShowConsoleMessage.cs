using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class ShowConsoleMessage : WSMessage
{
	/// <summary>
	/// Console and diagnostics messages carry no payload; the type alone selects the action.
	/// </summary>
	static ShowConsoleMessage() => AddFactory<ShowConsoleMessage>();

	public ShowConsoleMessage() : base(WSMessageType.ShowConsole)
	{
	}
}

public class HideConsoleMessage : WSMessage
{
	static HideConsoleMessage() => AddFactory<HideConsoleMessage>();

	public HideConsoleMessage() : base(WSMessageType.HideConsole)
	{
	}
}

public class ElsavexDiagnosticsShowMessage : WSMessage
{
	static ElsavexDiagnosticsShowMessage() => AddFactory<ElsavexDiagnosticsShowMessage>();

	public ElsavexDiagnosticsShowMessage() : base(WSMessageType.ElsavexDiagnosticsShow)
	{
	}
}

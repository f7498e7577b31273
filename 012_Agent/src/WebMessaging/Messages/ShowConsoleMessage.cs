/*
 * Defines three requests with no payload: show the agent console, hide it, and show diagnostics.
 * Each registers with the message factory from its static constructor, which runs when the class
 * is first used.
 */
using LanraVik.One.MessageLib.Messaging;
namespace Agent.WebMessaging.Messages;

public class ShowConsoleMessage : WSMessage
{
	static ShowConsoleMessage() => AddFactory<ShowConsoleMessage>();

	public ShowConsoleMessage() : base(WSMessageType.ELSAVEX_AGENT_CONSOLE_SHOW)
	{
	}
}

public class HideConsoleMessage : WSMessage
{
	static HideConsoleMessage() => AddFactory<HideConsoleMessage>();

	public HideConsoleMessage() : base(WSMessageType.ELSAVEX_AGENT_CONSOLE_HIDE)
	{
	}
}

public class ElsavexDiagnosticsShowMessage : WSMessage
{
	static ElsavexDiagnosticsShowMessage() => AddFactory<ElsavexDiagnosticsShowMessage>();

	public ElsavexDiagnosticsShowMessage() : base(WSMessageType.ELSAVEX_DIAGNOSTICS_SHOW)
	{
	}
}

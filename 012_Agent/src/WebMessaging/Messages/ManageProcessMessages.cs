/*
 * Defines requests to list managed processes and remote control software, requests to kill either,
 * and the message that reports kill results. The parameterless constructors of the kill requests
 * fill in test values: a placeholder path, the tag "TestHarness" and Guid.Empty as instance. The
 * payload constructors store the caller's payload unchanged, and the results message adds nothing
 * to the factory.
 */
using Agent.ManagedProcesses;
using LanraVik.One.MessageLib.Messaging;
using System;

namespace Agent.WebMessaging.Messages;
public class GetManagedProcessesMessage : WSMessage
{
	static GetManagedProcessesMessage() => AddFactory<GetManagedProcessesMessage>();

	public GetManagedProcessesMessage() : base(WSMessageType.ELSAVEX_MANAGED_PROCESSES_GET)
	{
	}
}
public class KillManagedProcess : WSPayloadMessage<KillManagedProccessMessagePayload>
{
	static KillManagedProcess() => AddFactory<KillManagedProcess>();

	public KillManagedProcess() : base(WSMessageType.ELSAVEX_MANAGED_PROCESS_KILL)
	{
		Payload = new KillManagedProccessMessagePayload()
		{
			// For manual testing - replace with a real path.
			FilePathName = "<full path to executable on disc>",
			BlockTag = "TestHarness",
			InstanceId = Guid.Empty
		};
	}

	/// <summary>
	/// Assigns the payload as given, with no fallback for null, unlike the parameterless
	/// constructor.
	/// </summary>
	public KillManagedProcess(KillManagedProccessMessagePayload payload) : base(WSMessageType.ELSAVEX_MANAGED_PROCESS_KILL)
	{
		Payload = payload;
	}
}

public class GetRemoteControlSoftwareMessage : WSMessage
{
	static GetRemoteControlSoftwareMessage() => AddFactory<GetRemoteControlSoftwareMessage>();

	public GetRemoteControlSoftwareMessage() : base(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE_GET)
	{
	}
}
public class KillRemoteControlSoftware : WSPayloadMessage<KillRemoteControlSoftwareMessagePayload>
{
	static KillRemoteControlSoftware() => AddFactory<KillRemoteControlSoftware>();

	/// <summary>
	/// Fills in only the test tag and Guid.Empty; the bool flags stay false.
	/// </summary>
	public KillRemoteControlSoftware() : base(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE_KILL)
	{
		Payload = new KillRemoteControlSoftwareMessagePayload()
		{
			BlockTag = "TestHarness",
			InstanceId = Guid.Empty
		};
	}

	public KillRemoteControlSoftware(KillRemoteControlSoftwareMessagePayload payload) : base(WSMessageType.ELSAVEX_REMOTE_CONTROL_SOFTWARE_KILL)
	{
		Payload = payload;
	}
}

public class ManagedProcessKillResultsMessage : WSPayloadMessage<ManagedProcessKillResults>
{
	/// <summary>
	/// This static constructor is empty, so unlike the other classes here it adds nothing to the
	/// factory. With no parameterless constructor, the class is built only from a
	/// ManagedProcessKillResults.
	/// </summary>
	static ManagedProcessKillResultsMessage() { }
	public ManagedProcessKillResultsMessage(ManagedProcessKillResults payload) : base(WSMessageType.ELSAVEX_MANAGED_PROCESS_KILL_RESULTS)
	{
		Payload = payload;
	}
}

/// <summary>
/// The bool flags default to false, so a payload that sets only a path and an instance ID leaves
/// KillAllInstances, KillProcessTree and BlockFromRunning false.
/// </summary>
public class KillManagedProccessMessagePayload
{
	public string FilePathName { get; set; }
	public Guid InstanceId { get; set; }
	public bool KillAllInstances { get; set; }
	public bool KillProcessTree { get; set; }
	public bool BlockFromRunning { get; set; }
	public string BlockTag { get; set; }
}
/// <summary>
/// Has the same fields as the managed-process payload except FilePathName and KillAllInstances, so
/// here the target is named only by InstanceId.
/// </summary>
public class KillRemoteControlSoftwareMessagePayload
{
	public Guid InstanceId { get; set; }
	public bool KillProcessTree { get; set; }
	public bool BlockFromRunning { get; set; }
	public string BlockTag { get; set; }
}

/*
 * Represents one tracked run of a managed process, given a fresh Guid at construction, along with
 * its start event and software details, and answers type questions about it.
 */
using Torvabex.Client.Cloud.AOData;
using JitDriverLib;
using System;

namespace Agent.ManagedProcesses
{
	internal class ManagedProcessInstance
	{
		public ManagedProcessInstance()
		{
			InstanceId = Guid.NewGuid();
		}

		public Guid InstanceId { get; set; }

		public JitProcessEvent JitStartEvent { get; set; }

		public ManagedSoftwareInfo ManagedProcess { get; set; }

		internal bool IsService()
		{
			// When SoftwareInfo is null or gives no IsService answer, falls back to checking the
			// type flag with value 64.
			return ManagedProcess.SoftwareInfo?.IsService ?? IsSoftwareType((AOSoftwareTypeFlag)64);
		}

		internal bool IsSoftwareType(AOSoftwareTypeFlag remoteControlSoftware)
		{
			// Returns false when ManagedProcess or its SoftwareInfo is null.
			return ManagedProcess?.SoftwareInfo?.IsSoftwareType(remoteControlSoftware) ?? false;
		}
	}
}

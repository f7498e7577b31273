/*
 * Builds a status snapshot for block-process replies when constructed. It records the original
 * request and an info string, then reads the blocked-process state and the driver service status.
 * It adds licensing and target, deceptor and process lists from the given DeceptorDetector.
 * Setters are private, so values are fixed once built.
 */
using LanraVik.One.MessageLib.Messaging;
using Agent.Deceptors.BlockedProcesses;
using Agent.Deceptors;
using JitDriverLib;
using System.Collections.Generic;
using Torvabex.Client.Cloud.DeceptorSettings;
using Torvabex.Client.Scans.Model.Deceptors;

#nullable enable

namespace Agent.WebMessaging.Messages
{
	public class JitDriverBlockedProcsPayload
	{
		public WSMessage MessageResponseFrom { get; private set; }
		public string Info { get; private set; }
		public bool BlockedProcsEnabled { get; private set; }
		public string DriverState { get; private set; }
		public bool IsLicensed { get; private set; }
		public List<DeceptorTarget>? AddedDeceptorTargets { get; private set; }
		public List<DsoDeceptor>? LocalDsoDeceptors { get; private set; }
		public List<BlockedProcess>? BlockedCerts { get; private set; }
		public List<BlockedProcess>? BlockedProceses {  get; private set; }
		public List<BlockedProcess>? AllowedProceses { get; private set; }

		public JitDriverBlockedProcsPayload(string info, WSMessage originalRequest, DeceptorDetector? dd)
		{
			MessageResponseFrom = originalRequest;
		    Info = info;
			BlockedProcsEnabled = JitBlockedProcesses.GetBlockedProcessState();
			DriverState = JitDriverServiceConrol.GetServiceStatus().ToString();
			// A null detector gives IsLicensed false and leaves every list below null.
			IsLicensed = dd?.IsLicensed ?? false;
			AddedDeceptorTargets = dd?.AddedDeceptorTargets;
			LocalDsoDeceptors = dd?.LocalDsoDeceptors;
			// Each list is null when the detector or its BlockedProcesses is null.
			BlockedCerts = dd?.BlockedProcesses?.BlockedCerts;
			BlockedProceses = dd?.BlockedProcesses?.BlockedProceses;
			AllowedProceses = dd?.BlockedProcesses?.AllowedProceses;
		}
	}
}

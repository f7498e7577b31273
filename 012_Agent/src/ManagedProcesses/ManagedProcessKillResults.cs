/*
 * Collects the outcome of killing managed processes: counts, option flags, software details and
 * text lines, serializable with Newtonsoft.Json. Add folds another result's counts and detail
 * lines into this one.
 */
using Torvabex.Client.Cloud.AOData;
using Elsavex.Front.SDK.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Agent.ManagedProcesses
{
	public class ManagedProcessKillResults
	{
		public ManagedProcessKillResults()
		{
			ResultsDetail = new List<string>();
		}
		public string LocalFilePathName { get; set; }
        public Guid InstanceId { get; set; }

        public int NumberKilled { get; set; }
		public int KillFailures { get; set; }
		public bool WasBlacklisted { get; set; }
		public bool WasKillAllInstances { get; set; }
		public bool WasKillProcessTree { get; set; }
		public List<string> ResultsDetail { get; set; }
		public ManagedSoftwareInfo SoftwareInfo { get; set; }

		/// <summary>
		/// The converter gets default(AOSoftwareTypeFlag) as its constructor argument.
		/// </summary>
		[JsonConverter(typeof(TolerantStringFlagsEnumConverter<AOSoftwareTypeFlag>), default(AOSoftwareTypeFlag))]
		public AOSoftwareTypeFlag SoftwareType { get; set; }
		/// <summary>
		/// Only the counts and detail lines are merged; the id, path, flags and software fields of
		/// this result are left unchanged.
		/// </summary>
		internal void Add(ManagedProcessKillResults kmpResult)
		{
			// Sums the counts, e.g. 2 killed with 1 failure plus 3 killed with 0 failures gives 5
			// and 1.
			this.NumberKilled += kmpResult.NumberKilled;
			this.KillFailures += kmpResult.KillFailures;
			// The public setter can leave the list null, so it is re-created before appending.
			this.ResultsDetail = this.ResultsDetail ?? new List<string>();
			if (kmpResult.ResultsDetail != null)
			{
				this.ResultsDetail.AddRange(kmpResult.ResultsDetail);
			}
		}
	}
}

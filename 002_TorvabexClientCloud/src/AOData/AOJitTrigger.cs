/*
 * A JIT trigger record that ties one managed software entry, by ID and by object, to a profile
 * flag, a list of actions and two separate condition lists.
 */
using System;
using System.Collections.Generic;
using LanraVik.One.Service.Model.Scans.AOData;

namespace Torvabex.Client.Cloud.AOData
{
    [Serializable]
    public class AOJitTrigger
    {
        /// <summary>
        /// Only the three lists are created here; ManagedSoftware stays null until assigned.
        /// </summary>
        public AOJitTrigger()
        {
            this.Actions = new List<AOAction>();
            this.ActionConditions = new List<AOCondition>();
            this.ProfileConditions = new List<AOCondition>();
        }

        public int JitTriggerID { get; set; }

        public long ProfileFlag { get; set; }

        public int ManagedSoftwareID { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }

        public List<AOAction> Actions { get; set; }

        public List<AOCondition> ActionConditions { get; set; }

        public List<AOCondition> ProfileConditions { get; set; }

        public AOSoftwareInfo ManagedSoftware { get; set; }
    }
}

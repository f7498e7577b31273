/*
 * A POP/SOP record linking a managed software entry to conditions and actions, with its profile
 * and action flags held as plain ints.
 */
using System.Collections.Generic;

namespace Torvabex.Client.Cloud.AOData
{
    public class AOPopSop
    {
        /// <summary>
        /// Conditions and Actions start empty, while ManagedSoftware is left null.
        /// </summary>
        public AOPopSop()
        {
            this.Conditions = new List<AOCondition>();
            this.Actions = new List<AOAction>();
        }

        public int PopSopID { get; set; }

        public int ManagedSoftwareID { get; set; }

        public bool IsActive { get; set; }

        public int ProfileFlag { get; set; }

        public int ActionFlags { get; set; }

        public int ActionConditionFlags { get; set; }

        public string Name { get; set; }

        public AOSoftwareInfo? ManagedSoftware { get; set; }

        public List<AOCondition> Conditions { get; set; }

        public List<AOAction>? Actions { get; set; }
    }
}

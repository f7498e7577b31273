/*
 * A profile-scoped action record with a long profile flag, int action and condition flags, and
 * lists of the actions and conditions it covers.
 */
using System.Collections.Generic;

namespace Torvabex.Client.Cloud.AOData
{
    public class AOProfileAction
    {
        /// <summary>
        /// Both lists start empty so callers can add to them directly.
        /// </summary>
        public AOProfileAction()
        {
            this.Actions = new List<AOAction>();
            this.Conditions = new List<AOCondition>();
        }

        public int ProfileActionID { get; set; }

        public bool IsActive { get; set; }

        public long ProfileFlag { get; set; }

        public int ActionFlags { get; set; }

        public int ActionConditionFlags { get; set; }

        public string Name { get; set; }

        public List<AOAction> Actions { get; set; }

        public List<AOCondition> Conditions { get; set; }
    }
}

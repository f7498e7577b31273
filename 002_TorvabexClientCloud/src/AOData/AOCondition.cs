using System;
using System.ComponentModel.Design.Serialization;

namespace Torvabex.Client.Cloud.AOData
{
    [Serializable]
    public class AOCondition
    {
        /// <summary>
        /// The ID of the entity in the AO data store.
        /// </summary>
        public int ConditionID { get; set; }

        /// <summary>
        /// The value of the condition.
        /// </summary>
        public long ConditionValue { get; set; }

        /// <summary>
        /// A description or meaning for the value of the condition.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The name of the condition.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Category of the condition.
        /// </summary>
        public long ConditionType { get; set; }
    }

    /// <summary>
    /// Category values, not the bit states of AOConditionFlag.
    /// </summary>
    [Serializable]
    public enum AOConditionTypeFlag : long
    {
        /// <summary>
        /// The condition type has not been set.
        /// </summary>
        Not_Set = 0,

        /// <summary>
        /// The condition pertains to a system value only, like disk, cpu, or memory thresholds.
        /// </summary>
        System = 1,

        /// <summary>
        /// The condition pertains to an application value only, like window active properties.
        /// </summary>
        Application = 2
    }


    /// <summary>
    /// Each binary literal sets one bit, so states combine. For example, Active | IsActiveWindow =
    /// 9.
    /// </summary>
    [Serializable]
    public enum AOConditionFlag
    {
        NotSet = 0b0000_0000,

        Active = 0b0000_0001,

        HadActiveWindow = 0b0000_0010,

        HadActiveUwpWindow = 0b0000_0100,

        IsActiveWindow = 0b0000_1000,

        IsBackgroundWindow = 0b0001_0000
    }
}

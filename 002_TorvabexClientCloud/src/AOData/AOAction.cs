/*
 * Action definitions for the AO data. The two enums have members that are distinct bit values, so
 * they can be OR-combined. AOAction keeps its value and type as raw numbers (long and int) rather
 * than as enum fields.
 */
using System;

namespace Torvabex.Client.Cloud.AOData
{
    [Serializable]
    public enum AOActionTypeFlag : long
    {
        NotSet = 0,

        System = 1,

        Application = 1 << 1,

        AO = 1 << 2,

        Internet = 1 << 3,

        StartUp = 1 << 4,

        Windows = 1 << 5
    }

    [Serializable]
    public enum AOActionValue
    {
        NotSet = 0,

        Kill = 1,

        OptimizationSettingAction = 2,

        EmptyWorkingSetAction = 4,

        SetRealTimePriority = 8,

        SetIdlePriority = 16
    }

    [Serializable]
    public class AOAction
    {
        public int ActionID { get; set; }

        public string Name { get; set; }

        public long ActionValue { get; set; }

        public string Description { get; set; }

        public int ActionType { get; set; }

        public bool IsActive { get; set; }
    }
}

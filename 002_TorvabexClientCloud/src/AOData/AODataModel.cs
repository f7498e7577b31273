/*
 * Container for one full set of AO data: actions, profiles, JIT triggers, conditions, POP/SOP
 * entries, profile actions, optimization settings, software records and initial scan locations,
 * each held as a list of its record type.
 */
using LanraVik.One.Service.Model.Scans.AOData;
using System.Collections.Generic;

namespace Torvabex.Client.Cloud.AOData
{
    public class AODataModel
    {
        /// <summary>
        /// Every list starts empty, so a fresh model can be read or appended to without null
        /// checks; the setters can still replace a list with null.
        /// </summary>
        public AODataModel()
        {
            this.Actions = new List<AOAction>();
            this.Profiles = new List<AOProfile>();
            this.JitTriggers = new List<AOJitTrigger>();
            this.Conditions = new List<AOCondition>();
            this.PopActions = new List<AOPopSop>();
            this.ProfileActions = new List<AOProfileAction>();
            this.SoftwareInfo = new List<AOSoftwareInfo>();
            this.Settings = new List<AOOptimizationSetting>();
            this.InitialScanLocations = new List<AOInitialScanLocation>();
        }

        public List<AOAction> Actions { get; set; }

        public List<AOProfile> Profiles { get; set; }

        public List<AOJitTrigger> JitTriggers { get; set; }

        public List<AOCondition> Conditions { get; set; }

        public List<AOPopSop> PopActions { get; set; }

        public List<AOProfileAction> ProfileActions { get; set; }

        public List<AOOptimizationSetting> Settings { get; set; }

        public List<AOSoftwareInfo> SoftwareInfo { get; set; }

        public List<AOInitialScanLocation> InitialScanLocations { get; set; }
    }
}

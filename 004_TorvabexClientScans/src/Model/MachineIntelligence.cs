/*
 * Describes a detected machine: manufacturer, family and model entries, popularity figures, older
 * WMI and motherboard strings, and display and match data. The interface reaches the three entries
 * through explicit implementations that cast to the nested MachineIntelligenceData type. Equality
 * is narrow: machines compare by MatchID only and entries by Key only.
 */
using Torvabex.Client.Scans.Model.Software;

using System;

namespace Torvabex.Client.Scans.Model
{
    public class MachineIntelligence : IMachineIntelligence, IEquatable<MachineIntelligence>
    {
        public MachineIntelligenceData ManufacturerData { get; set; }
        public MachineIntelligenceData FamilyData { get; set; }
        public MachineIntelligenceData ModelData { get; set; }
        public int? Popularity { get; set; }
        public float? PopularityStrength { get; set; }

        // Legacy Data for Consumer App Installs
        public string WMIManufacturerName { get; set; }
        public string WMIManufactrerModel { get; set; }
        public string MBManufacturer { get; set; }
        public string MBModel { get; set; }
        public string MBSeries { get; set; }

        public bool SmartInstantiation { get; set; }
        public IntelligenceTypes IntelligenceType { get; set; }

        /// <summary>
        /// Spec specific
        /// </summary>
        public bool IsVM { get; set; }

        #region IMachineIntel Interface Implementation

        // Mask the implemented properties on the interface since we want to use an explicit implementation
        IMachineIntelligenceData IMachineIntelligence.ManufacturerData
        {
            get { return ManufacturerData; }
            // The cast throws InvalidCastException when the interface setter gets any other
            // IMachineIntelligenceData implementation, while null passes through as null. The
            // FamilyData and ModelData setters behave the same way.
            set { ManufacturerData = (MachineIntelligenceData)value; }
        }

        IMachineIntelligenceData IMachineIntelligence.FamilyData
        {
            get { return FamilyData; }
            set { FamilyData = (MachineIntelligenceData)value; }
        }

        IMachineIntelligenceData IMachineIntelligence.ModelData
        {
            get { return ModelData; }
            set { ModelData = (MachineIntelligenceData)value; }
        }
        #endregion

        #region Model Only, not saved to DB non IDeepCopy<T> members

        public string MachineDisplayName { get; set; }
        public MatchTypes MatchType { get; set; }              // Smart match level
        public int? MatchID { get; set; }                      // Match ID
        #endregion Model Only, not saved to DB non IDeepCopy<T> members

        #region IEquitable<MachineIntelligence> Implementation

        /// <summary>
        /// Equal when the MatchID values match, and every other field is ignored. For example, 5
        /// and 5 give true, and null and null also give true because lifted equality treats two
        /// nulls as equal. other must not be null.
        /// </summary>
        public bool Equals( MachineIntelligence other )
        {
            return MatchID == other.MatchID;
        }

        #endregion

        /// <summary>
        /// One key and value entry, used for the manufacturer, family or model, with a laptop flag
        /// and optional logo identifiers.
        /// </summary>
        public class MachineIntelligenceData : IMachineIntelligenceData, IEquatable<MachineIntelligenceData>
        {
            public MachineIntelligenceData() { }

            public MachineIntelligenceData( int key, string value, bool isLaptop )
            {
                Key = key;
                Value = value;
                IsLaptop = isLaptop;
            }

            public int Key { get; set; }                      // Key for MI lookup
            public string Value { get; set; }                 // Value for display of MI
            public bool IsLaptop { get; set; }
            public string LogoID { get; set; }
            public string LogoUrl { get; set; }

            #region IEquatable<MachineIntelligenceData>

            /// <summary>
            /// Entries with Key 7 are equal even if their Value, IsLaptop or logo fields differ.
            /// other must not be null.
            /// </summary>
            public bool Equals( MachineIntelligenceData other )
            {
                // Only comparing keys at the moment
                return this.Key == other.Key;
            }

            #endregion
        }
    }
}

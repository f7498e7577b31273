/*
 * Declares the machine intelligence contract. It has three data slots, for manufacturer, family
 * and model, and each slot carries a key, a display value, a laptop flag and logo references. It
 * also holds raw WMI and MB strings, popularity figures and the result of a match.
 */
using Newtonsoft.Json;

namespace Torvabex.Client.Scans.Model
{
    public enum IntelligenceTypes
    {
        None,
        OEM,
        MB,
        Override
    }

    public enum MatchTypes
    {
        None,
        Model,
        FamilyOrSeries,
        Manufacturer
    }

    public interface IMachineIntelligence
    {
        IMachineIntelligenceData ManufacturerData { get; set; }
        IMachineIntelligenceData FamilyData { get; set; }
        IMachineIntelligenceData ModelData { get; set; }

        /// <summary>
        /// Nullable popularity values let a missing figure stay distinct from zero.
        /// </summary>
        int? Popularity { get; set; }
        float? PopularityStrength { get; set; }
        string WMIManufacturerName { get; set; }
        string WMIManufactrerModel { get; set; }
        string MBManufacturer { get; set; }
        string MBModel { get; set; }
        string MBSeries { get; set; }
        bool SmartInstantiation { get; set; }

        /// <summary>
        /// StringEnumConverter writes the member name, so Override is written as "Override" rather
        /// than 3, and renaming a member changes the serialized form.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        IntelligenceTypes IntelligenceType { get; set; }

        public bool IsVM { get; set; }

        public string MachineDisplayName { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MatchTypes MatchType { get; set; }

        public int? MatchID { get; set; }
    }
    /// <summary>
    /// One implementation of this serves each of the manufacturer, family and model slots.
    /// </summary>
    public interface IMachineIntelligenceData
    {
        int Key { get; set; }
        string Value { get; set; }
        bool IsLaptop { get; set; }
        string LogoID { get; set; }
        string LogoUrl { get; set; }
    }
}

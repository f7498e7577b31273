/*
 * Display text for one optimization setting, matched by AOSettingsID and tagged with a culture
 * string.
 */
namespace LanraVik.One.Service.Model.Scans.AOData
{
    public class AOSettingDescription
    {
        public int ID { get; set; }
        public int AOSettingsID { get; set; }
        public string? DisplayDescription { get; set; }
        public string Culture { get; set; }
    }
}

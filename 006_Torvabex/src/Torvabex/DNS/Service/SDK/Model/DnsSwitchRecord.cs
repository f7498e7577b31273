/*
 * Records, for one network adapter, its original settings, whether IPv4 and IPv6 DNS were
 * switched, and the values they were switched to.
 */
using Torvabex.DNS.Lib.Dns;

namespace Torvabex.DNS.Service.SDK.Model
{
    public class DnsSwitchRecord
    {
        public DnsSwitchRecord()
        {

        }

        /// <summary>
        /// record must not be null, because its properties are read directly. The arrays are copied
        /// into new arrays, so changing an element in the copy leaves the source unchanged.
        /// OriginalSettings goes through the NetworkAdapterInfo copy constructor.
        /// </summary>
        public DnsSwitchRecord(DnsSwitchRecord record)
        {
            AdpaterSettingID = record.AdpaterSettingID;
            AdpaterIndex = record.AdpaterIndex;
            IsIPv4Switched = record.IsIPv4Switched;
            IsIPv6Switched = record.IsIPv6Switched;
            OriginalSettings = new NetworkAdapterInfo(record.OriginalSettings);
            if(record?.SwitchedDNSValues != null)
            {
                SwitchedDNSValues = new string[record.SwitchedDNSValues.Length];
                record.SwitchedDNSValues.CopyTo(SwitchedDNSValues, 0);
            }
            if(record?.SwitchedDNSValuesV6 != null)
            {
                SwitchedDNSValuesV6 = new string[record.SwitchedDNSValuesV6.Length];
                record.SwitchedDNSValuesV6.CopyTo(SwitchedDNSValuesV6, 0);
            }
        }

        public NetworkAdapterInfo OriginalSettings { get; set; }

        public string AdpaterSettingID { get; set; }

        public uint AdpaterIndex { get; set; }

        public bool IsIPv4Switched { get; set; }

        public bool IsIPv6Switched { get; set; }

        public string[] SwitchedDNSValues { get; set; }

        public string[] SwitchedDNSValuesV6 { get; set; }
    }
}

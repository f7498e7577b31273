/*
 * Holds the state of one DNS switch on a network adapter: which adapter, which address families
 * were switched, its original settings and the DNS values applied in their place. A copy
 * constructor duplicates a record.
 */
using System;
using Torvabex.DNS.Lib.Dns;

namespace DnsPrototype.Model.DNS
{
    /// <summary>
    /// Represents a record of our switch until we have switched back
    /// </summary>
    public class DnsSwitchRecord
    {
        public DnsSwitchRecord() { }

        /// <summary>
        /// Copies another record, giving each DNS value array a fresh array, so later element
        /// changes in one record do not show in the other. A null array in the source stays null
        /// here.
        /// </summary>
        public DnsSwitchRecord(DnsSwitchRecord record)
        {
            AdpaterSettingID = record.AdpaterSettingID;
            AdpaterIndex = record.AdpaterIndex;
            IsIPv4Switched = record.IsIPv4Switched;
            IsIPv6Switched = record.IsIPv6Switched;
            // Passes the source settings to a NetworkAdapterInfo constructor rather than assigning
            // the same reference.
            OriginalSettings = new NetworkAdapterInfo(record.OriginalSettings);

            if (record?.SwitchedDNSValues != null)
            {
                SwitchedDNSValues = new string[record.SwitchedDNSValues.Length];
                record.SwitchedDNSValues.CopyTo(SwitchedDNSValues, 0);
            }

            if (record?.SwitchedDNSValuesV6 != null)
            {
                SwitchedDNSValuesV6 = new string[record.SwitchedDNSValuesV6.Length];
                record.SwitchedDNSValuesV6.CopyTo(SwitchedDNSValuesV6, 0);
            }
        }

        public NetworkAdapterInfo OriginalSettings { get; set; }
        public string AdpaterSettingID { get; set; }
        public UInt32 AdpaterIndex { get; set; }
        public bool IsIPv4Switched { get; set; }
        public bool IsIPv6Switched { get; set; }
        public string[] SwitchedDNSValues { get; set; }
        public string[] SwitchedDNSValuesV6 { get; set; }
    }
}

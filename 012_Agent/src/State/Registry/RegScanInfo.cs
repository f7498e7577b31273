/*
 * Keeps the start time, stop time and running flag for one kind of scan in its own subkey, which
 * the constructor opens under a given parent. GetSnapshot copies the three values into a
 * ScanInfoSnapshot.
 */
using Agent.State.Registry.Snapshots;
using Microsoft.Win32;
using System;

namespace Agent.State.Registry
{
    public class RegScanInfo : Torvabex.Client.Common.RegState
    {
        RegistryKey _key;

        public RegScanInfo(String subKeyName, RegistryKey parentKey, bool readOnly = false)
        {
            // When readOnly is set, OpenSubKey opens the subkey without write access and yields
            // null if it does not exist. Otherwise CreateSubKey creates the subkey if needed and
            // opens it writable.
            _key = readOnly ? parentKey.OpenSubKey(subKeyName) : parentKey.CreateSubKey(subKeyName);
        }

        public DateTime? LastStartTime
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastStartTime));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastStartTime));
            }
        }

        public DateTime? LastStopTime
        {
            get
            {
                return GetDateTimeValue(_key, nameof(LastStopTime));
            }
            set
            {
                SetDateTimeValue(_key, value, nameof(LastStopTime));
            }
        }

        /// <summary>
        /// Positive stored numbers read as true; the setter writes 1 or 0.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return (int)GetValue(_key, 0, nameof(IsRunning)) > 0;
            }
            set
            {
                SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, nameof(IsRunning));
            }
        }

        /// <summary>
        /// Makes three separate reads, not one atomic read.
        /// </summary>
        internal ScanInfoSnapshot GetSnapshot()
        {
            return new ScanInfoSnapshot
            {
                IsRunning = IsRunning,
                LastStartTime = LastStartTime,
                LastStopTime = LastStopTime
            };
        }
    }
}

namespace Agent.State.Registry.Snapshots
{
    public class ScanInfoSnapshot
    {
        public DateTime? LastStartTime { get; set; }

        public DateTime? LastStopTime { get; set; }

        public bool IsRunning { get; set; }
    }
}

/*
 * Wraps one registry subkey that describes a browser extension instance, with each stored value
 * exposed as a typed property. Every property reads or writes the key on each access through the
 * inherited GetValue and SetValue helpers. The constructor either opens the subkey or creates it
 * if needed. GetSnapshot copies the current values into a plain ExtensionInfoRegSnapshot object.
 */
using System;
using Agent.State.Registry.Snapshots;
using Microsoft.Win32;

namespace Agent.State.Registry
{
    public class ExtensionInfoRegState : Torvabex.Client.Common.RegState
    {
        private RegistryKey _key = null;

        public ExtensionInfoRegState(string subKeyName, RegistryKey parentKey, bool readOnly = false)
        {
            // In read-only mode OpenSubKey opens the key without write access and yields null if
            // the subkey is absent; otherwise CreateSubKey creates the subkey when missing and
            // opens it writable.
            _key = readOnly ? parentKey.OpenSubKey(subKeyName) : parentKey.CreateSubKey(subKeyName);
        }

        public bool IsInstalled
        {
            // Stored as a DWord of 1 or 0 via Convert.ToInt32; the 0 default means an absent value
            // reads as false, and any value above zero reads as true.
            get { return (int)GetValue(_key, 0, "IsInstalled") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "IsInstalled"); }
        }

        public string ExtensionID
        {
            get { return (string)GetValue(_key, string.Empty, "ExtensionID"); }
            set { SetValue(_key, value, RegistryValueKind.String, "ExtensionID"); }
        }

        public string InstanceID
        {
            get { return (string)GetValue(_key, string.Empty, "InstanceID"); }
            set { SetValue(_key, value, RegistryValueKind.String, "InstanceID"); }
        }

        public string BrowserProfilePath
        {
            get { return (string)GetValue(_key, string.Empty, "BrowserProfilePath"); }
            set { SetValue(_key, value, RegistryValueKind.String, "BrowserProfilePath"); }
        }

        public string BrowserName
        {
            get { return (string)GetValue(_key, string.Empty, "BrowserName"); }
            set { SetValue(_key, value, RegistryValueKind.String, "BrowserName"); }
        }

        public string Version
        {
            get { return (string)GetValue(_key, string.Empty, "Version"); }
            set { SetValue(_key, value, RegistryValueKind.String, "Version"); }
        }

        internal ExtensionInfoRegSnapshot GetSnapshot()
        {
            // Each property is a separate registry read, so a concurrent writer could change
            // values between them and leave the snapshot mixed.
            var snap =
                new ExtensionInfoRegSnapshot
                {
                    BrowserProfilePath = this.BrowserProfilePath,
                    ExtensionID = this.ExtensionID,
                    InstanceID = this.InstanceID,
                    IsInstalled = this.IsInstalled,
                    BrowserName = this.BrowserName,
                    Version = this.Version
                };

            return snap;
        }

    }
}

/*
 * Static accessors for the DNS service's settings in the registry. The static constructor opens
 * one writable key under HKLM\Software in the 32-bit view, and every property shares it. Each
 * property reads or writes one named value through the RegState helpers. Flags are stored as
 * DWORDs and checked through IsSet, which depends on each property having the same name as its
 * registry value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

using Microsoft.Win32;

using Torvabex.Client.Common;

namespace Torvabex.DNS.Service.SDK
{
    public class DnsServiceRegState : RegState
    {
        private static RegistryKey _key;
        private const string KEY_NAME = @"Elsavex\DNS";

        /// <summary>
        /// CreateSubKey opens the key, or creates it if it is absent, which needs write access to
        /// HKLM. If this throws, the type fails to initialise and every later access to it throws
        /// TypeInitializationException.
        /// </summary>
        static DnsServiceRegState()
        {
            _key = GetRegKey(KEY_NAME);
        }

        /// <summary>
        /// The root handle is disposed on return, but the returned subkey is a separate handle that
        /// stays open for the caller.
        /// </summary>
        public static RegistryKey GetRegKey(string subKeyName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                return root.CreateSubKey(@"Software\" + subKeyName);
            }
        }

        public static Guid? InstanceID
        {
            get { return GetGuidValue(_key, "InstanceID"); }
            set { SetValue(_key, value, RegistryValueKind.String, "InstanceID"); }
        }

        public static string ServiceState
        {
            get { return (string)GetValue(_key, string.Empty, "ServiceState"); }
            set { SetValue(_key, value, RegistryValueKind.String, "ServiceState"); }
        }

        public static string StartUp
        {
            get { return (string)GetValue(_key, string.Empty, "StartUp"); }
            set { SetValue(_key, value, RegistryValueKind.String, "StartUp"); }
        }

        public static bool? UseHttps
        {
            // IsSet() with no argument checks the value named after this property, UseHttps. An
            // unset value gives null; otherwise any stored value above zero reads as true.
            get { return !IsSet() ? null : (int)GetValue(_key, 0, "UseHttps") > 0; }
            // Convert.ToInt32 turns null into 0, so writing null stores 0 and a later read gives
            // false, not null.
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "UseHttps"); }
        }

        public static bool? SwitchLocal
        {
            get { return !IsSet() ? null : (int)GetValue(_key, 0, "SwitchLocal") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "SwitchLocal"); }
        }

        public static bool BlocksEnabled
        {
            // Unlike the nullable flags, a missing value reads as false.
            get { return !IsSet() ? false : (int)GetValue(_key, 0, "BlocksEnabled") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "BlocksEnabled"); }
        }

        public static string PrimaryDNS
        {
            get { return (string)GetValue(_key, string.Empty, "PrimaryDNS"); }
            set { SetValue(_key, value, RegistryValueKind.String, "PrimaryDNS"); }
        }

        public static string SecondaryDNS
        {
            get { return (string)GetValue(_key, string.Empty, "SecondaryDNS"); }
            set { SetValue(_key, value, RegistryValueKind.String, "SecondaryDNS"); }
        }

        public static string BlockSourceURL
        {
            get { return (string)GetValue(_key, string.Empty, "BlockSourceURL"); }
            set { SetValue(_key, value, RegistryValueKind.String, "BlockSourceURL"); }
        }

        public static string CurrentBlockSource
        {
            get { return (string)GetValue(_key, string.Empty, "CurrentBlockSource"); }
            set { SetValue(_key, value, RegistryValueKind.String, "CurrentBlockSource"); }
        }

        public static UInt16 SvcWsSecurePort
        {
            // The stored int is narrowed to UInt16, unchecked by default, so 70000 would read as
            // 4464. DnsServiceClient.Connect treats 0 as no port.
            get { return (UInt16)(int)GetValue(_key, (int)0, "SvcWsSecurePort"); }
            set { SetValue(_key, value, RegistryValueKind.DWord, "SvcWsSecurePort"); }
        }

        public static bool? BlockedDomainsEnabled
        {
            get { return !IsSet() ? null : (int)GetValue(_key, 0, "BlockedDomainsEnabled") > 0; }
            set { SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord, "BlockedDomainsEnabled"); }
        }

        public static string ServiceVersion
        {
            get { return (string)GetValue(_key, string.Empty, "ServiceVersion"); }
            set { SetValue(_key, value, RegistryValueKind.String, "ServiceVersion"); }
        }

        /// <summary>
        /// CallerMemberName fills valueName with the calling property's name. Renaming a flag
        /// property without renaming its registry value makes IsSet look up the wrong value.
        /// </summary>
        public static bool IsSet([CallerMemberName] string valueName = "")
        {
            return (_key.GetValue(valueName) != null);
        }

        /// <summary>
        /// When deleteRoot is true, the parent of the DNS key is removed with everything under it;
        /// otherwise only the DNS key is removed. A missing key is not an error. Afterwards _key
        /// still refers to the deleted key, because the static constructor does not run again.
        /// </summary>
        public static void DeleteAllKeys(bool deleteRoot)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                if (deleteRoot)
                {
                    root.DeleteSubKeyTree(@"Software\Elsavex", false);
                }
                else
                {
                    root.DeleteSubKeyTree(@"Software\Elsavex\DNS", false);
                }
            }
        }
    }
}

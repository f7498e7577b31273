/*
 * Reads and writes one user's agent settings, an instance id and three port numbers, as values in
 * a registry key. The constructor opens that key and keeps it in _key, and every property accessor
 * then uses it through the GetGuidValue, GetValue, SetGuidValue and SetValue helpers inherited
 * from RegState. The parameterless constructor uses the current user's hive in the 32-bit view.
 * The SID constructor goes through HKEY_USERS in the default view, and FromUserAgentInstall first
 * turns an account name into that SID.
 */
using Torvabex.Client.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Security.Principal;

namespace Agent.UserAgent
{
    /// <summary>
    /// Settings for one user's UserAgent, kept under Software\Elsavex\UserAgent in that user's
    /// registry hive. The key is created if it is absent.
    /// </summary>
    public class UserAgentRegState : RegState
    {
        private RegistryKey _key { get; set; }
        private const string KEY_NAME = @"Elsavex\UserAgent";

        public UserAgentRegState()
        {
            _key = GetRegKey(KEY_NAME);
        }

        public UserAgentRegState(string ssid)
        {
            _key = GetRegKey(ssid, KEY_NAME);
        }

        public Guid? AgentInstanceId
        {
            get
            {
                // The getter never yields null: a null from GetGuidValue becomes Guid.Empty.
                return GetGuidValue(_key, "AgentInstanceId") ?? Guid.Empty;
            }
            set
            {
                SetGuidValue(_key, value, "AgentInstanceId");
            }
        }

        public UInt16 AgentSecurePort
        {
            get
            {
                // Values are written as a DWord but read back through a cast to int and then to
                // UInt16, so in an unchecked context a stored 70000 would come back as 4464.
                return (UInt16)(int)GetValue(_key, 0, "AgentSecurePort");
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, "AgentSecurePort");
            }
        }

        public UInt16 AgentClearPort
        {
            get
            {
                return (UInt16)(int)GetValue(_key, 0, "AgentClearPort");
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, "AgentClearPort");
            }
        }

        public UInt16 AgentLocalHttp
        {
            get
            {
                return (UInt16)(int)GetValue(_key, 0, "AgentLocalHttp");
            }
            set
            {
                SetValue(_key, value, RegistryValueKind.DWord, "AgentLocalHttp");
            }
        }

        public static RegistryKey GetRegKey(String subKeyName)
        {
            RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // CreateSubKey opens the key for writing or creates it. The root handle is disposed
            // here, while the returned subkey stays open and belongs to the caller.
            RegistryKey subKey = rootKey.CreateSubKey($@"Software\{subKeyName}");
            rootKey.Dispose();

            return subKey;
        }

        public static RegistryKey GetRegKey(String ssid, String subKeyName)
        {
            RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            // Under HKEY_USERS each loaded user hive is a child named by its SID string, so the
            // path starts with the SID.
            RegistryKey subKey = rootKey.CreateSubKey($@"{ssid}\Software\{subKeyName}");
            rootKey.Dispose();

            return subKey;
        }

        public static UserAgentRegState FromUserAgentInstall(string userAgentInstall)
        {
            var sidReference = new NTAccount(userAgentInstall);
            // Translate throws if the account cannot be mapped to a SID, so the empty check below
            // only catches an empty string result.
            string userUniqueId = sidReference.Translate(typeof(SecurityIdentifier)).ToString();

            if (String.IsNullOrEmpty(userUniqueId))
            {
                throw new Exception($@"UserAgentRegSate::FromUserAgentInstall() - An error occurred when getting the user SID.");
            }

            UserAgentRegState userAgentRegState = new UserAgentRegState(userUniqueId);

            return userAgentRegState;
        }
    }
}

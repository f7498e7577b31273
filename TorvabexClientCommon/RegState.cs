using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Torvabex.Client.Common
{
    /// <summary>Base of the registry-backed settings classes: typed values on a registry key.</summary>
    public abstract class RegState
    {
        protected static object GetValue(RegistryKey key, object defaultValue, [CallerMemberName] string valueName = null)
        {
            return key.GetValue(valueName, defaultValue) ?? defaultValue;
        }

        protected static void SetValue(RegistryKey key, object value, RegistryValueKind kind = RegistryValueKind.String, [CallerMemberName] string valueName = null)
        {
            if (value == null)
            {
                DeleteValue(key, valueName);
                return;
            }

            key.SetValue(valueName, kind == RegistryValueKind.String ? value.ToString() : value, kind);
        }

        protected static DateTime? GetDateTimeValue(RegistryKey key, string valueName)
        {
            return key.GetValue(valueName) is string text
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value) ? value : null;
        }

        protected static void SetDateTimeValue(RegistryKey key, DateTime? value, string valueName)
        {
            SetValue(key, value?.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String, valueName);
        }

        protected static Guid? GetGuidValue(RegistryKey key, string valueName)
        {
            return key.GetValue(valueName) is string text && Guid.TryParse(text, out Guid value) ? value : null;
        }

        protected static void SetGuidValue(RegistryKey key, Guid? value, string valueName)
        {
            SetValue(key, value?.ToString(), RegistryValueKind.String, valueName);
        }

        public static void DeleteValue(RegistryKey key, string valueName)
        {
            key.DeleteValue(valueName, false);
        }
    }

    /// <summary>Parses command-line values.</summary>
    public static class CommandLineValueExtensions
    {
        /// <summary>True for "true", "1", "yes" or "on", in any case.</summary>
        public static bool Bool(this string value)
        {
            return value != null && new[] { "true", "1", "yes", "on" }.Contains(value.Trim().ToLowerInvariant());
        }
    }
}

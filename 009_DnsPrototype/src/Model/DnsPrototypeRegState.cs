/*
 * Stores the DNS prototype's settings as values under one registry key, which the static
 * constructor opens (creating it if absent) at HKLM\Software\Torvabex.DNS in the 32-bit view. Each
 * property reads and writes that shared key through base class helpers. The three nullable flags
 * report null while their value is missing, and otherwise treat any stored integer above zero as
 * true.
 */
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using static System.Net.Mime.MediaTypeNames;
namespace DnsPrototype.Model
{
	internal class DnsPrototypeRegState : Torvabex.Client.Common.RegState
	{
		private static RegistryKey _key;

		public static bool? UseHttps
		{
			get
			{
				if (!IsSet())
				{
					return null;
				}
				return (int)GetValue(_key, 0) > 0;
			}
			set
			{
				// Convert.ToInt32 on the nullable flag writes true as 1 and false as 0, and a null
				// value is also written as 0.
				SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord);
			}
		}

		public static bool? SwitchLocal
		{
			get
			{
				if (!IsSet())
				{
					return null;
				}
				return (int)GetValue(_key, 0) > 0;
			}
			set
			{
				SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord);
			}
		}

		public static string PrimaryDNS
		{
			get
			{
				return (string)GetValue(_key, string.Empty);
			}
			set
			{
				SetValue(_key, value);
			}
		}

		public static string SecondaryDNS
		{
			get
			{
				return (string)GetValue(_key, string.Empty);
			}
			set
			{
				SetValue(_key, value);
			}
		}

		public static string BlockSourceURL
		{
			get
			{
				return (string)GetValue(_key, string.Empty);
			}
			set
			{
				SetValue(_key, value);
			}
		}

		public static string CurrentBlockSource
		{
			get
			{
				return (string)GetValue(_key, string.Empty);
			}
			set
			{
				SetValue(_key, value);
			}
		}

		public static bool? BlockedDomainsEnabled
		{
			get
			{
				if (!IsSet())
				{
					return null;
				}
				return (int)GetValue(_key, 0) > 0;
			}
			set
			{
				SetValue(_key, Convert.ToInt32(value), RegistryValueKind.DWord);
			}
		}

		static DnsPrototypeRegState()
		{
			_key = GetRegKey("Torvabex.DNS");
		}
		
		/// <summary>
		/// The hive key is disposed once the subkey is opened, but the returned subkey stays open
		/// and belongs to the caller.
		/// </summary>
		public static RegistryKey GetRegKey(string subKeyName)
		{
			RegistryKey defaultKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			RegistryKey ret = defaultKey.CreateSubKey(@"Software\" + subKeyName);
			defaultKey.Dispose();
			return ret;
		}

		/// <summary>
		/// CallerMemberName makes a call from a property getter check the value named after that
		/// property, so any string name passed in must match one of these property names.
		/// </summary>
		public static bool IsSet([CallerMemberName] string valueName = "")
		{
			return _key.GetValue(valueName, null) != null;
		}

		/// <summary>
		/// Removes every value under the key but leaves the key itself and any subkeys in place.
		/// </summary>
		public static void DeleteAllKeys()
		{
			string[] valueNames = _key.GetValueNames();
			foreach (string name in valueNames)
			{
				_key.DeleteValue(name);
			}
		}
	}
}

/*
 * Wraps the standard NSUserDefaults with typed getters and setters, and every write is followed by
 * Synchronize. Byte arrays are kept as base64 strings. Null or empty arrays are written as an
 * empty string, which GetBytes reads back as null.
 */
using Foundation;
using System;

namespace Stratus.OsxClient.Shared
{
	public class UserSettings
	{
		private NSUserDefaults Defaults => NSUserDefaults.StandardUserDefaults;

		public string GetString(string key, string defaultValue = null)
		{
			return Defaults.StringForKey(key) ?? defaultValue;
		}

		public void SetString(string key, string value)
		{
			Defaults.SetString(value, key);
			Defaults.Synchronize();
		}

		public int GetInteger(string key, int defaultValue = 0)
		{
			var value = Defaults.IntForKey(key);
			// A stored 0 cannot be told apart from a missing key, so both return defaultValue,
			// e.g. 0 stored with a default of 5 gives 5.
			return value != 0 ? (int) value : defaultValue;
		}

		public bool GetBool(string key)
		{
			return Defaults.BoolForKey(key);
		}

		public void SetBool(string key, bool value)
		{
			Defaults.SetBool(value, key);
			Defaults.Synchronize();
		}

		public byte[] GetBytes(string key)
		{
			var storedValue = Defaults.StringForKey(key);
			if (storedValue != null && !string.IsNullOrEmpty(storedValue))
			{
				return Convert.FromBase64String(storedValue);
			}
			return null;
		}

		public void SetBytes(string key, byte[] value)
		{
			if (value == null || value.Length == 0)
			{
				Defaults.SetString("", key);
			}
			else
			{
				Defaults.SetString(Convert.ToBase64String(value), key);
			}
			Defaults.Synchronize();
		}

		public void Remove(string key)
		{
			Defaults.RemoveObject(key);
			Defaults.Synchronize();
		}

		public void Wipe()
		{
			// Removes every key stored under the domain of this app's bundle identifier.
			Defaults.RemovePersistentDomain(NSBundle.MainBundle.BundleIdentifier);
			Defaults.Synchronize();
		}
	}
}

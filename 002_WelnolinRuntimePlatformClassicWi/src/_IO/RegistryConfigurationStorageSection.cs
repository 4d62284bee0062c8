/*
 * Keeps one registry subkey's values in an in-memory dictionary loaded at construction, and serves
 * reads and typed conversions from that cache. Edits are tracked with a modified flag plus a list
 * of value names to delete. WriteToRegistry sends the cache and pending deletions back only when
 * something changed, and Reload discards both and rereads. Keys are opened below the current user
 * hive, and a writable open creates the subkey when it is missing. Per-value write and delete
 * failures are logged as warnings and skipped, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Welnolin.IO;
using Microsoft.Win32;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._IO
{
	internal class RegistryConfigurationStorageSection : ConfigurationStorageSection
	{
		public readonly string SubKeyName;
		/// <summary>
		/// Maps value names to registry data or serialized values, using the default case-sensitive
		/// string comparison; it is also the lock for the removal list and the modified flag.
		/// </summary>
		private readonly Dictionary<string, object> m_Configuration;

		/// <summary>
		/// Lists value names to delete on the next write; it is cleared after a write or a reload.
		/// </summary>
		private readonly IList<string> m_RemovedKeys = new List<string>();
		protected readonly LogWriter p_Log;
		private bool m_hasBeenModified;

		public bool HasBeenModified { get { return m_hasBeenModified; } }

		public RegistryConfigurationStorageSection(LogWriter log, string subKeyName)
		{
			Constraints.NotNull(log, nameof(log));
			Constraints.NotNullOrEmpty(subKeyName, nameof(subKeyName));

			p_Log = log;
			SubKeyName = subKeyName;

			m_Configuration = ReadRegistry(subKeyName);
		}

		/// <see href="https://support.microsoft.com/sv-se/kb/323466"/>
		internal void WriteToRegistry()
		{
			p_Log.Verbose("WriteToRegistry()");

			if (!HasBeenModified)
				return;

			WriteRegistry(this);
			// The flag is reset only after WriteRegistry returns, and WriteRegistry logs per-value
			// failures rather than throwing.
			m_hasBeenModified = false;
		}

		/// <summary>
		/// Deletes the named child subkeys of this section's key; empty names are skipped and
		/// missing subkeys are ignored because DeleteSubKey gets throwOnMissingSubKey false. The
		/// caller's list is cleared afterwards, including names that failed.
		/// </summary>
		protected void DeleteKeys(List<string> keys)
		{
			var n = keys.Count;

			if (n == 0)
				return;

			using (var subKey = OpenKey(SubKeyName, true))
			{
				for (int i = 0; i < n; ++i)
				{
					var key = keys[i];

					if (string.IsNullOrEmpty(key))
						continue;

					try
					{
						subKey.DeleteSubKey(key, false);

						if (p_Log.IsVerboseEnabled)
							p_Log.Verbose("deleted subkey '" + key + "' in '" + SubKeyName + "'");
					}
					catch (Exception x)
					{
						p_Log.Warn("failed to delete subkey '" + key + "' in '" + SubKeyName + "': " + x.Message);
					}
				}
			}

			keys.Clear();
		}

		protected virtual bool Reload()
		{
			p_Log.Verbose("Reload()");

			lock (m_Configuration)
			{
				// Pending removals are dropped as well, so a reload discards unsaved deletes along
				// with unsaved sets.
				m_Configuration.Clear();
				m_RemovedKeys.Clear();
				ReadRegistry(SubKeyName, m_Configuration);

				m_hasBeenModified = false;
			}

			return true;
		}

		/// <summary>
		/// Always returns the current user hive and leaves the name unchanged.
		/// </summary>
		private static RegistryKey GetHive(ref string subKeyName)
		{
			//HKEY_CURRENT_USER
			return Registry.CurrentUser;
		}

		private static RegistryKey OpenKey(string subKeyName, bool writable)
		{
			// resolve hive
			var hive = GetHive(ref subKeyName);

			// open or create sub key for read or write
			var subKey = writable
			  ? hive.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl)
			  : hive.OpenSubKey(subKeyName, false);

			// Only a writable open creates the key; a read-only open of a missing key returns
			// null, which ReadRegistry treats as an empty section.
			if (subKey == null & writable)
				subKey = hive.CreateSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);

			return subKey;
		}

		private static Dictionary<string, object> ReadRegistry(string subKeyName)
		{
			var dict = new Dictionary<string, object>();

			ReadRegistry(subKeyName, dict);

			return dict;
		}

		private static void ReadRegistry(string subKeyName, Dictionary<string, object> dict)
		{
			using (var subKey = OpenKey(subKeyName, false))
			{
				// no such sub key
				if (subKey == null)
					return;

				var values = subKey.GetValueNames();

				for (int i = 0, n = values.Length; i < n; ++i)
				{
					var key = values[i];
					var value = subKey.GetValue(key);

					// Values whose data reads back as null are left out of the cache.
					if (value != null)
						dict.Add(key, value);
				}
			}
		}

		private static void WriteRegistry(RegistryConfigurationStorageSection section)
		{
			var log = section.p_Log;

			lock (section.m_Configuration)
			{
				using (var subKey = OpenKey(section.SubKeyName, true))
				{
					foreach (var item in section.m_Configuration)
					{
						var key = item.Key;
						var value = item.Value;
						// Maps each cached type to a value kind: true and false become DWord 1 and
						// 0, Int32 becomes DWord, Int64 becomes QWord, arrays become MultiString,
						// strings become String, and any other object is written as its ToString
						// text.
						var expectedValueKind = RegistryValueKind.String;

						if (value is Boolean)
						{
							value = (Boolean)value == false ? 0 : 1;
							expectedValueKind = RegistryValueKind.DWord;
						}
						else if (value is Int32)
							expectedValueKind = RegistryValueKind.DWord;
						else if (value is Int64)
							expectedValueKind = RegistryValueKind.QWord;
						else if (value is Array)
							expectedValueKind = RegistryValueKind.MultiString;
						else if (!(value is String) && value != null)
							value = value.ToString();

						try
						{
							subKey.SetValue(key, value, expectedValueKind);
						}
						catch (Exception x)
						{
							log.Warn(string.Format("failed to set '{0}' to value '{1}': {2}", key, value, x.Message));
						}
					}

					// Deletions run after the sets, in queued order, and the list is cleared even
					// if some of them fail.
					var n = section.m_RemovedKeys.Count;

					if (n > 0)
					{
						for (int i = 0; i < n; ++i)
						{
							var key = section.m_RemovedKeys[i];

							try
							{
								subKey.DeleteValue(key);
							}
							catch (Exception x)
							{
								log.Warn("failed to delete value '" + key + "': " + x.Message);
							}
						}

						section.m_RemovedKeys.Clear();
					}
				}
			}
		}

		int ConfigurationStorageSection.Count
		{
			get
			{
				lock (m_Configuration)
					return m_Configuration.Count;
			}
		}

		/// <summary>
		/// Checks only the cache, case-sensitively, not the registry itself.
		/// </summary>
		bool ConfigurationStorageSection.Contains(string key)
		{
			Constraints.NotNullOrEmpty(key, nameof(key));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("Contains(" + key + ")");

			lock (m_Configuration)
				return m_Configuration.ContainsKey(key);
		}

		bool ConfigurationStorageSection.Reload()
		{
			return Reload();
		}

		bool ConfigurationStorageSection.Remove(string key)
		{
			Constraints.NotNullOrEmpty(key, nameof(key));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("Remove(" + key + ")");

			lock (m_Configuration)
			{
				// Only cached keys are queued, so removing an unknown name returns false and
				// writes nothing.
				if (m_Configuration.Remove(key))
				{
					m_RemovedKeys.Add(key);

					m_hasBeenModified = true;

					return true;
				}
			}

			return false;
		}

		void ConfigurationStorageSection.Set<T>(string key, T value)
		{
			Constraints.NotNullOrEmpty(key, nameof(key));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("Set<{0}>({1}, {2})", typeof(T).Name, key, value));

			lock (m_Configuration)
			{
				// A non-null set cancels a pending delete of the same key.
				var wasPending = m_RemovedKeys.Remove(key);

				// Null removes the key from the cache and queues a registry delete.
				if (value == null)
				{
					// Setting null on a key that is neither cached nor already queued changes
					// nothing.
					if (m_Configuration.Remove(key) || wasPending)
					{
						m_RemovedKeys.Add(key);
						m_hasBeenModified = true;
					}

					return;
				}

				object prev;

				// Skips the update when the stored object equals the new value through
				// IEquatable<T>; for example, a cached Int32 5 with Set<int>(5) returns early. A
				// registry string "5" is not IEquatable<int>, so the same call stores it again and
				// marks the section modified.
				if (m_Configuration.TryGetValue(key, out prev))
				{
					var equatable = prev as IEquatable<T>;

					if (equatable != null && equatable.Equals(value))
						return;
				}

				// The stored object is whatever Utility2.Serialize returns, and WriteRegistry
				// later picks the value kind from that object's runtime type.
				m_Configuration[key] = Utility2.Serialize(value);
				m_hasBeenModified = true;
			}
		}

		/// <summary>
		/// Returns false with default(T) when the key is missing or its data is null. Otherwise it
		/// converts the cached object, and for types other than strings and booleans it uses
		/// Convert.ChangeType with no catch, so an incompatible value throws to the caller.
		/// </summary>
		bool ConfigurationStorageSection.TryGetValue<T>(string key, out T value)
		{
			Constraints.NotNullOrEmpty(key, nameof(key));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("TryGetValue<" + typeof(T).Name + ">(" + key + ")");

			bool has;
			object val;

			// Only the lookup is locked; the conversion runs outside the lock on the fetched
			// object.
			lock (m_Configuration)
				has = m_Configuration.TryGetValue(key, out val);

			// null-value incurs as-hoc type-specified default, which we can't do

			if (has && val != null)
			{
				// String data, such as registry String values, is parsed by Utility2.ConvertType;
				// a conversion that throws is logged and reported as a miss with default(T).
				if (val is string)
				{
					try
					{
						return Utility2.ConvertType((string)val, out value);
					}
					catch (Exception x)
					{
						p_Log.Warn(string.Format("failed to convert value '{0}' to type {1}: {2}", val, typeof(T).Name, x.Message));

						value = default(T);
						return false;
					}
				}

				// bool -> int, for legacy support

				if (typeof(T) == typeof(Boolean))
				{
					// Booleans are written as DWord 0 or 1 and read back as Int32, so any positive
					// integer reads as true, and 0 or a negative number reads as false.
					if (val is Int32)
					{
						value = (T)(object)(((Int32)val) > 0);
						return true;
					}

					if (val is Boolean)
					{
						value = (T)val;
						return true;
					}
				}

				// direct, could check for IConvertible, but not sufficient,
				// should be in try-catch block with nice warning log if desired...

				value = (T)Convert.ChangeType(val, typeof(T));

				return true;
			}

			value = default(T);

			return false;
		}
	}
}

/*
 * Provides a registry-backed configuration root. Its own values are handled by the inherited
 * section logic, and its named subsections are cached child sections stored on child subkeys. A
 * subsection is created on first request and keyed by its lower-cased name. Removed subsections
 * are queued by name until a write. WriteAsync saves the root values, then every cached section,
 * then deletes the queued subkeys, all under the m_Sections lock that also covers lookups and
 * removals. Stream reads and writes throw NotSupportedException.
 */
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Welnolin.IO;
using Microsoft.Win32;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._IO
{
	internal sealed class RegistryConfigurationStorage : RegistryConfigurationStorageSection, ConfigurationStorage, System.IDisposable
	{
		/// <summary>
		/// Holds the cached subsections keyed by lower-cased name; the dictionary is also the lock
		/// object for all subsection state.
		/// </summary>
		private readonly IDictionary<string, RegistryConfigurationStorageSection> m_Sections = new Dictionary<string, RegistryConfigurationStorageSection>();
		/// <summary>
		/// Holds subkey names to delete on the next WriteAsync, stored exactly as they were passed
		/// to RemoveSubSection.
		/// </summary>
		private readonly List<string> m_RemovedSections = new List<string>();

		public RegistryConfigurationStorage(LogWriter log, string subKeyName)
		: base(log, subKeyName)
		{
		}

		protected override bool Reload()
		{
			var result = base.Reload();

			// Uses the non-short-circuit | operator so every cached section reloads even after an
			// earlier call returned true.
			foreach (var section in m_Sections)
				result = ((ConfigurationStorageSection)section.Value).Reload() | result;

			return result;
		}


		private static string NormalizeSubSectionName(string name)
		{
			// Backslashes become dots so each subsection maps to one direct child subkey; for
			// example "A\B" becomes the subkey "A.B".
			return name.Replace('\\', '.');
		}

		bool ConfigurationStorage.CanWriteToStream { get { return false; } }

		bool ConfigurationStorage.HasBeenModified
		{
			get
			{
				if (HasBeenModified)
					return true;

				lock (m_Sections)
				{
					if (m_RemovedSections.Count > 0)
						return true;

					foreach (var item in m_Sections)
						if (item.Value.HasBeenModified)
							return true;
				}

				return false;
			}
		}

		ConfigurationStorageSection ConfigurationStorage.GetSubSection(string name)
		{
			Constraints.NotNullOrEmpty(name, nameof(name));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("GetSubSection(" + name + ")");

			lock (m_Sections)
			{
				RegistryConfigurationStorageSection section;

				if (m_Sections.TryGetValue(name.ToLower(), out section))
					return section;

				// The new section reads its current registry values in its constructor, so the
				// first request for a name hits the registry.
				section = new RegistryConfigurationStorageSection(p_Log[name], SubKeyName + "\\" + NormalizeSubSectionName(name));

				// Requesting a name again cancels any queued deletion for it, compared
				// case-insensitively, so the section survives the next write.
				m_RemovedSections.RemoveAll(removed => removed.ToLower() == name.ToLower());

				m_Sections.Add(name.ToLower(), section);

				return section;
			}
		}

		Task<bool> ConfigurationStorage.ReadAsync(System.IO.Stream stream)
		{
			throw new System.NotSupportedException();
		}

		bool ConfigurationStorage.RemoveSubSection(string name)
		{
			Constraints.NotNullOrEmpty(name, nameof(name));

			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose("RemoveSubSection(" + name + ")");

			lock (m_Sections)
			{
				var result = false;

				if (m_Sections.Remove(name.ToLower()))
					result = true;

				// Returns true when the section was cached or the name was newly queued; a second
				// removal of an uncached name returns false.
				if (!m_RemovedSections.Contains(name))
				{
					m_RemovedSections.Add(name);
					result = true;
				}

				return result;
			}
		}

		Task<bool> ConfigurationStorage.WriteAsync()
		{
			p_Log.Verbose("WriteAsync()");

			// Root values go first, then sections, then removed subkeys; a section removed and
			// re-added before a write is kept.
			lock (m_Sections)
			{
				WriteToRegistry();

				foreach (var item in m_Sections)
					item.Value.WriteToRegistry();

				DeleteKeys(m_RemovedSections);
			}

			return Task.FromResult(true);
		}

		Task<bool> ConfigurationStorage.WriteAsync(System.IO.Stream stream)
		{
			throw new System.NotSupportedException();
		}

		void System.IDisposable.Dispose()
		{
		}
	}
}

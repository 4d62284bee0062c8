/*
 * Supplies the desktop-specific parts of the shared log manager: a console writer and the
 * directory for file logs. The directory is a configured custom path if one is set. Otherwise it
 * is the roaming AppData folder, unless the working directory is requested. It falls back to the
 * current directory when nothing usable exists.
 */
using System;
using System.IO;
using Welnolin.Log;
using Welnolin.Runtime.Platform.Common._Log;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Log
{
	internal sealed class _LogManager : Common._Log._LogManager
	{
		private readonly PlatformSettings m_Settings;

		public _LogManager(PlatformSettings settings)
		  : base(settings)
		{
			m_Settings = settings;
		}

		protected override LogWriter CreateConsoleLogWriter(string sourceName, LogLevel level)
		{
			return new _ConsoleLogWriter(sourceName, level);
		}

		protected override _FileLogWriterSettings GetFileLogWriterSettings()
		{
			return new _FileLogWriterSettings(GetAppDataLogPath());
		}

		private string GetAppDataLogPath()
		{
			var path = m_Settings.CustomLogPath;

			// A custom path that cannot be created is dropped, so the AppData or working-directory
			// fallback takes over.
			if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch
				{
					path = null;
				}
			}

			// Unless LogCurrentWorkingDirectory is set, a missing custom path is replaced by the roaming
			// AppData folder.
			if (string.IsNullOrEmpty(path) && !m_Settings.LogCurrentWorkingDirectory)
			{
				path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			}

			// The working-directory fallback is used as it is, while a custom or AppData base
			// always gets the owner, the application name and Log appended.
			if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
				path = Environment.CurrentDirectory;
			else
			{
				var applicationOwner = m_Settings.ApplicationOwner;

				// An empty owner setting is replaced by a fixed default owner name.
				if (string.IsNullOrEmpty(applicationOwner))
					applicationOwner = "Welnolin AB";

				// For example AppData\\Welnolin AB\\AppName\\Log when no owner is configured.
				path = Path.Combine(path, applicationOwner, Welnolin.Platform.Current.Settings.ApplicationName, "Log");
			}

			// Creation failures are ignored, so the returned directory may not exist.
			if (!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch (Exception)
				{
				}
			}

			return path;
		}
	}
}

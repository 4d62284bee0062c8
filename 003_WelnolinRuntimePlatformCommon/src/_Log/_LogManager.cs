/*
 * Creates the log writers for each source and the shared Error and Warning file writers, and keeps
 * every file writer in one list for rotation, reading and disposal. Console and debug writers are
 * added when the static flags are set, and several sinks are combined into one MultiLogWriter.
 * Initialize rotates the files already on disk, zips pending backup files and arms a one-shot
 * timer for 00:00:05 the next day. Each timer tick rotates the live writers, archives under the
 * previous day's date and re-arms the timer. The constructor stores the instance in a static field
 * that LogPath reads, and Dispose clears that field only if it still points to this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Welnolin.Runtime;
using Welnolin.IO;

namespace Welnolin.Runtime.Platform.Common._Log
{
	internal class _LogManager : RuntimeObject, Log.LogManager
	{
		/// <summary>
		/// Gives four fractional-second digits, for example 13:05:09.1234.
		/// </summary>
		public const string TimeFormat = "HH:mm:ss.ffff";

		/// <summary>
		/// Reads through the static instance and its settings, so it throws NullReferenceException
		/// before construction, after Dispose, or before GetLogWriter or Initialize has created the
		/// settings.
		/// </summary>
		public static string LogPath
		{
			get
			{
				return ms_Instance.m_Settings.GetBasePath();
			}
		}

		public _LogManager( PlatformSettings settings )
		:
		base( new RuntimeObjectArgs( Log.NullLogWriter.Instance, null ) )
		{
			// The Timer(callback) constructor leaves the timer unarmed, and only StartBackupTimer
			// schedules it.
			m_BackupTimer = new Timer( OnBackupTimer );
			ms_Instance = this;
		}

		/// <summary>
		/// Time of day at which the backup timer fires: five seconds after midnight.
		/// </summary>
		private TimeSpan m_backupTimeOfDay = new TimeSpan( 0, 0, 5 );
		/// <summary>
		/// Read on each GetLogWriter call, so a change affects only writers created afterwards.
		/// </summary>
		public static bool EnableConsoleLogWriter;
		public static bool EnableDebugLogWriter;
		private readonly IList< _FileLogWriter > m_FileLogWriters = new List< _FileLogWriter >();
		private readonly Timer m_BackupTimer;
		private static _LogManager ms_Instance;
		private Log.LogLevel m_level;
		private Log.LogService m_LogService;
		private _FileLogWriterSettings m_Settings;
		private _FileLogWriter m_ErrorLog;
		private _FileLogWriter m_WarningLog;

		/// <summary>
		/// Example output: "13:05:09.1234 &lt;WARN &gt; (Net) [07] text". Without a sourceName the
		/// "(Net) " part is left out. The thread id is padded to at least two digits. An exception
		/// adds a new line with a tab-indented header giving its full type name, then ex.ToString()
		/// on the following line.
		/// </summary>
		public static string FormatDefaultLogString
		(
			DateTimeOffset local,
			Log.LogLevel level,
			string message,
			int managedThreadId,
			Exception ex,
			string sourceName
		)
		{
			string formattedMessage;
			if ( sourceName == null )
			{
				formattedMessage = local.ToString( TimeFormat )
				+ " <" + GetText( level ) + "> "
				+ "[" + managedThreadId.ToString( "00" ) + "] "
				+ message;
			}
			else
			{
				formattedMessage = local.ToString( TimeFormat )
				+ " <" + GetText( level ) + "> "
				+ "(" + sourceName + ") "
				+ "[" + managedThreadId.ToString( "00" ) + "] "
				+ message;
			}

			if ( ex != null )
			{
				formattedMessage += Environment.NewLine + "\t[EXCEPTION] (" + ex.GetType().FullName + ")" + Environment.NewLine
				+ ex.ToString();
			}

			return formattedMessage;
		}

		/// <summary>
		/// Opens each tracked file writer. A failed open is logged and skipped, and if nothing
		/// opens the method returns Stream.Null. Otherwise the opened streams are wrapped in a
		/// StreamCollection.
		/// </summary>
		public Stream GetLogReader()
		{
			List< Stream > s = new List< Stream >( m_FileLogWriters.Count );
			for ( int i = 0, n = m_FileLogWriters.Count; i < n; i++ )
			{
				try
				{
					s.Add( m_FileLogWriters[ i ].OpenRead() );
				}
				catch ( Exception ex )
				{
					Welnolin.Platform.Current.WriteDebug(
						this
					,	"failed to open file '" + m_FileLogWriters[ i ].CurrentFilePath + "'"
					,	ex
					,	"GetLogReader"
					);
				}
			}

			if ( s.Count == 0 )
			{
				return Stream.Null;
			}

			return new Welnolin.IO.StreamCollection( s );
		}

		/// <summary>
		/// Get the log writer.
		/// </summary>
		public LogWriter GetLogWriter( string sourceName )
		{
			// Creates the settings lazily, so this method can run before Initialize.
			if ( m_Settings == null )
			{
				m_Settings = GetFileLogWriterSettings();
			}

			// The Error and Warning writers are created once, on the first call, even when file
			// logging is disabled. Every source file writer created below receives them.
			if ( m_ErrorLog == null )
			{
				m_ErrorLog = new _FileLogWriter( "Error", Log.LogLevel.Error, m_Settings, null, null );
				m_FileLogWriters.Add( m_ErrorLog );
				m_WarningLog = new _FileLogWriter( "Warning", Log.LogLevel.Warning, m_Settings, null, null );
				m_FileLogWriters.Add( m_WarningLog );
			}

			// "error" and "warning", in any letter case, return the shared writers instead of a
			// new one. A null sourceName throws here.
			if ( sourceName.Equals( "error", StringComparison.OrdinalIgnoreCase ) )
			{
				return m_ErrorLog;
			}

			if ( sourceName.Equals( "warning", StringComparison.OrdinalIgnoreCase ) )
			{
				return m_WarningLog;
			}

			// m_level is set by Initialize, and before that it holds the enum's default value.
			Log.LogLevel level = m_level;
			LogWriter fileLogWriter = null,consoleLogWriter = null,debugLogWriter = null;
			int count = 0;

			// No lookup is done, so asking again for the same name creates and tracks another file
			// writer.
			if ( m_Settings.Enabled )
			{
				_FileLogWriter newWriter = new _FileLogWriter( sourceName, level, m_Settings, m_ErrorLog, m_WarningLog );
				m_FileLogWriters.Add( newWriter );
				fileLogWriter = newWriter;
				count++;
			}

			if ( EnableConsoleLogWriter )
			{
				if ( ( consoleLogWriter = CreateConsoleLogWriter( sourceName, level ) ) != null )
				{
					count++;
				}
			}

			if ( EnableDebugLogWriter )
			{
				if ( ( debugLogWriter = CreateDebugLogWriter( sourceName, level ) ) != null )
				{
					count++;
				}
			}

			// With no sinks the null writer is returned, and with one sink that writer is returned
			// directly. With two or three sinks they are combined, and absent ones are passed as
			// null. For example, file plus console gives MultiLogWriter(file, console, null).
			if ( count == 0 )
			{
				return Log.NullLogWriter.Instance;
			}

			LogWriter lr;
			if ( count == 1 )
			{
				lr = fileLogWriter ?? consoleLogWriter ?? debugLogWriter;
			}
			else
			{
				lr = new Log.MultiLogWriter( sourceName, level, fileLogWriter, consoleLogWriter, debugLogWriter );
			}

			return lr;
		}

		/// <summary>
		/// Each label is five characters wide, padded with a trailing space, so the columns line
		/// up. Unknown levels get five spaces.
		/// </summary>
		public static string GetText( Log.LogLevel level )
		{
			switch ( level )
			{
				case Log.LogLevel.Verbose: return "VERB ";
				case Log.LogLevel.Debug: return "DEBUG";
				case Log.LogLevel.Info: return "INFO ";
				case Log.LogLevel.Warning: return "WARN ";
				case Log.LogLevel.Error: return "ERROR";
				case Log.LogLevel.Exception: return "CRIT ";
				default: return "     ";
			}
		}

		/// <summary>
		/// Order matters here: the settings and level come first, then the existing files are
		/// rotated, the pending files are archived under today's date (midnight false), and finally
		/// the timer is armed.
		/// </summary>
		public void Initialize( PlatformSettings settings )
		{
			if ( m_Settings == null )
			{
				m_Settings = GetFileLogWriterSettings();
			}

			m_level = settings.LogLevel;

			RotateFiles();

			Backup( false );

			StartBackupTimer();
		}

		/// <summary>
		/// Repeated calls keep the first LogService.
		/// </summary>
		public virtual void PostConfigure()
		{
			if ( m_LogService == null )
			{
				m_LogService = new Log.LogService();
			}
		}

		/// <summary>
		/// An override that returns null drops this sink, because GetLogWriter does not count it.
		/// </summary>
		protected virtual LogWriter CreateConsoleLogWriter( string sourceName, Log.LogLevel level )
		{
			return new _ConsoleLogWriter( sourceName, level );
		}

		protected virtual LogWriter CreateDebugLogWriter( string sourceName, Log.LogLevel level )
		{
			return new Log.DebugLogWriter( sourceName, level );
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// The timer is disposed when this block ends, after it has been stopped and the
				// writers have been disposed.
				using ( m_BackupTimer )
				{
					StopBackupTimer();
					// The static field is cleared only if it still refers to this instance, so a
					// newer manager keeps its reference.
					Interlocked.CompareExchange( ref ms_Instance, null, this );

					SafeDispose( p_Log, m_FileLogWriters );
					m_FileLogWriters.Clear();
				}
			}
		}

		protected virtual _FileLogWriterSettings GetFileLogWriterSettings()
		{
			// By default the base folder is the directory of the assembly that defines
			// Log.LogManager.
			return new _FileLogWriterSettings(
				Path.GetDirectoryName(
					typeof( Log.LogManager ).Assembly.Location
				)
			);
		}

		private void Backup( bool midnight )
		{
			// Nothing is archived or pruned unless the backup directory already exists.
			string backupPath = m_Settings.GetBackupPath();
			if ( !Directory.Exists( backupPath ) )
			{
				return;
			}

			// Old archives are pruned before a new archive is written.
			DeleteOldBackups( backupPath );

			var files = m_Settings.GetBackupFiles();
			if ( files.Count == 0 )
			{
				return;
			}

			var now = DateTime.Today;
			// The timer fires just after midnight, so moving back one day dates that archive with
			// the day the logs cover.
			if ( midnight )
			{
				now = now.AddDays( -1 );
			}

			string filePath = _Utility.GetUniqueFileName(
				backupPath
			,	now.ToString( "yyyy-MM-dd" )
			,	".zip"
			);

			try
			{
				if ( !Directory.Exists( backupPath ) )
				{
					Directory.CreateDirectory( backupPath );
				}

				// Any failure while archiving is logged here and not rethrown.
				Backup( files, filePath );
			}
			catch ( Exception ex )
			{
				Welnolin.Platform.Current.WriteDebug(
					this
				,	"backup to '" + filePath + "' failed"
				,	ex
				,	nameof( Backup )
				);
			}
		}

		/// <summary>
		/// If adding a zip entry throws, the exception reaches the caller and no source file is
		/// deleted.
		/// </summary>
		private void Backup( IReadOnlyList< string > filePaths, string archiveFilePath )
		{
			using ( FileStream fs = File.OpenWrite( archiveFilePath ) )
			using ( ZipArchive zip = new ZipArchive( fs, ZipArchiveMode.Create ) )
			{
				for ( int i = 0, n = filePaths.Count; i < n; i++ )
				{
					string filePath = filePaths[ i ];
					zip.CreateEntryFromFile( filePath, Path.GetFileName( filePath ), CompressionLevel.Optimal );
				}

				fs.Flush();
			}

			// do not delete files in the previous loop!
			// you may cause the "The process cannot access the file '*.txt' because it is being used by another process."
			// error.

			for ( int i = 0, n = filePaths.Count; i < n; i++ )
			{
				string filePath = filePaths[ i ];
				try
				{
					// Each delete is tried separately, so one locked file does not stop the rest
					// from being removed.
					File.Delete( filePath );
				}
				catch ( Exception ex )
				{
					Welnolin.Platform.Current.WriteDebug(
						this
					,	"failed to delete old and backed up file: " + filePath
					,	ex
					,	nameof( Backup )
					);
				}
			}
		}

		/// <summary>
		/// Keeps archives for 7 days when no application settings exist, and otherwise for
		/// DaysToSaveLogs, raised to 1 when that value is zero or negative. For example, a value of
		/// 3 deletes zip files created before today minus three days.
		/// </summary>
		private void DeleteOldBackups( string path )
		{
			PlatformApplication app = Welnolin.Platform.Current.Settings.Application;
			int nDaysToSave = 7;
			if ( app != null )
			{
				if ( ( nDaysToSave = app.DaysToSaveLogs ) <= 0 )
				{
					nDaysToSave = 1;
				}
			}

			string[] files = Directory.GetFiles( path );
			DateTime time = DateTime.Today.AddDays( -nDaysToSave );
			string ext = m_Settings.LogExtension;
			for ( int i = 0, n = files.Length; i < n; i++ )
			{
				string filePath = files[ i ];

				// delete old backup archives
				if ( filePath.EndsWith( ".zip", StringComparison.OrdinalIgnoreCase ) )
				{
					FileInfo fileInfo = new FileInfo( filePath );
					// Refresh reloads the cached file attributes before CreationTime is compared.
					fileInfo.Refresh();
					if ( fileInfo.CreationTime < time )
					{
						try
						{
							fileInfo.Delete();
						}
						catch ( Exception ex )
						{
							Welnolin.Platform.Current.WriteDebug(
								this
							,	"failed to delete file '" + fileInfo.FullName + "'"
							,	ex
							,	nameof( DeleteOldBackups )
							);
						}
					}

					continue;
				}

				// Files other than zips are handled only when the extension is set and has no
				// leading dot.
				if ( String.IsNullOrEmpty( ext ) )
				{
					continue;
				}

				if ( ext[ 0 ] == '.' )
				{
					continue;
				}

				// A name that ends with the extension but lacks the dot is renamed to add it. For
				// example, with ext "log", "serverlog" loses three characters and becomes
				// "server.log".
				if ( filePath.EndsWith( ext, StringComparison.OrdinalIgnoreCase ) )
				{
					if ( filePath.EndsWith( "." + ext, StringComparison.OrdinalIgnoreCase ) )
					{
						continue;
					}

					string dest = null;
					try
					{
						dest = filePath.Substring( 0, filePath.Length - ext.Length ) + "." + ext;
						File.Move( filePath, dest );
					}
					catch ( Exception ex )
					{
						Welnolin.Platform.Current.WriteDebug(
							this
						,	"failed to move file '" + filePath + "' to '" + dest + "'"
						,	ex
						,	nameof( DeleteOldBackups )
						);
					}
				}
			}
		}

		/// <summary>
		/// The timer is re-armed in finally, so a failed rotation or backup still schedules the
		/// next tick.
		/// </summary>
		private void OnBackupTimer( object state )
		{
			try
			{
				RotateWriters();
				Backup( true );
			}
			catch ( Exception ex )
			{
				Welnolin.Platform.Current.WriteDebug( this, "rotate/backup failed", ex, nameof( OnBackupTimer ) );
			}
			finally
			{
				StartBackupTimer();
			}
		}

		private void RotateFiles()
		{
			var files = m_Settings.GetFiles();
			if ( files.Count == 0 )
			{
				return;
			}

			for ( int i = 0, n = files.Count; i < n; i++ )
			{
				string filePath = files[ i ];
				// Rotates only the files on disk that ShouldRotate accepts, and passes the name
				// without its extension.
				if ( _FileLogWriter.ShouldRotate( filePath ) )
				{
					_FileLogWriter.Rotate( m_Settings, Path.GetFileNameWithoutExtension( filePath ) );
				}
			}
		}

		private void RotateWriters()
		{
			for ( int i = 0, n = m_FileLogWriters.Count; i < n; i++ )
			{
				_FileLogWriter x = m_FileLogWriters[ i ];
				try
				{
					// A failure on one writer is logged and the loop continues with the rest.
					x.Rotate();
				}
				catch ( Exception ex )
				{
					Welnolin.Platform.Current.WriteDebug( this, "failed to rotate file: " + x.CurrentFilePath, ex, nameof( RotateWriters ) );
				}
			}
		}

		/// <summary>
		/// Start the backup timer to act 00:00:05
		/// </summary>
		private void StartBackupTimer()
		{
			var now = DateTime.Now;
			
			// calculate the next trip time
			// e.g. 00:00:05 + 1
			TimeSpan span = ( now.Date.AddDays( 1 ) ).Add( m_backupTimeOfDay ) - now;

			int msec = (int)span.TotalMilliseconds;
			if ( msec <= 0 )
			{
				msec = 24 * 60 * 60 * 1000; // 24 hours
			}

			// A period of -1 (Timeout.Infinite) makes the timer fire once, and OnBackupTimer
			// re-arms it.
			m_BackupTimer.Change( msec, -1 );
		}

		private void StopBackupTimer()
		{
			// Disables both the due time and the period.
			m_BackupTimer.Change( Timeout.Infinite, Timeout.Infinite );
		}
	}
}

using System;
using System.Diagnostics;
using System.Dynamic;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui.Media.Remotes.Spotify
{
	/// <summary>
	/// Provides Spotify remote control
	/// </summary>
	public class SpotifyRemote : IMediaPlayerRemote, IMediaPlayerController, IDisposable
	{
		#region Fields
		private readonly Welnolin.LogWriter _log;

		private Process _Process;
		private bool _wasPaused;
		#endregion Fields

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the SpotifyRemote
		/// </summary>
		public SpotifyRemote()
		{
			_log = Welnolin.Platform.Current.GetLogWriter("MediaPlayerRemote")[Name];
			_log.Level = Welnolin.Log.LogLevel.Off;
			if (_log.IsVerboseEnabled)
				_log.Verbose("Setup remote control.");

			_Process = null;
			_wasPaused = false;
		}

		/// <summary>
		/// Retrieves the process instance for the spotify media player
		/// </summary>
		/// <returns>The process instance if it is running, otherwise a null reference</returns>
		private Process GetSpotifyWindowProcess()
		{
			if (_Process != null)
			{
				// Process caches its properties, so the cached window title would otherwise go
				// stale.
				_Process.Refresh();

				if (_Process.HasExited == false)
				{
					if (_log.IsVerboseEnabled)
						_log.Verbose(string.Format("PID {0} still alive", _Process.Id));

					return _Process;
				}

				_log.Info(string.Format("Process exit: PID={0}", _Process.Id));
				_Process.Dispose();
				_Process = null;
				// A new process was never paused by this remote, so it must not be resumed later.
				_wasPaused = false;
			}

			if (_log.IsVerboseEnabled)
				_log.Verbose("Searching for a Spotify process with an attached mainwindow");

			var processes = System.Diagnostics.Process.GetProcessesByName("Spotify");

			Process process = null;
			foreach (var p in processes)
			{
				// Only a process with a main window has a title to read the state from; the first
				// such process is kept.
				if (p.MainWindowHandle != IntPtr.Zero)
				{
					process = p;
					break;
				}
			}

			if (process != null)
			{
				if (_log.IsVerboseEnabled)
					_log.Verbose(string.Format("Process found; PID={0}", process.Id));
			}
			else
			{
				if (_log.IsVerboseEnabled)
					_log.Verbose("Was unable to find a process with an attached mainwindow");
			}

			return _Process = process;
		}
		#endregion Constructor

		#region IMediaPlayerRemote Members
		/// <summary>
		/// Gets the name of the remote control
		/// </summary>
		public string Name { get { return "Spotify"; } }

		/// <summary>
		/// Initializes the remote, and establishes a connection if required
		/// </summary>
		/// <returns>True if the initialization was successfull, otherwise false</returns>
		public bool InitializeRemote()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("Initializing remote control.");

			_Process = GetSpotifyWindowProcess();

			// Returns true even when Spotify is not running, because the process is looked up
			// again on every state query.
			return true;
		}
		#endregion IMediaPlayerRemote Members

		#region IMediaPlayerController Members
		/// <summary>
		/// Resumes playing multimedia
		/// </summary>
		public void Play()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("Play()");

			// The media key toggles playback, so it is sent only after the state is checked, or a
			// playing Spotify would be paused.
			if (MediaState == MediaPlayerState.Paused)
			{
				// Resumes only what this remote paused itself.
				if (_wasPaused == false)
				{
					if (_log.IsDebugEnabled)
						_log.Debug("Spotify was not paused (or stopped) by this application");

					return;
				}

                // Cleared before the key is sent, so a failed send still clears it and is not
                // retried.
                _wasPaused = false;

				try
				{
					if (_log.IsDebugEnabled)
						_log.Debug("Play requested by sending key to spotify");

					WindowsMediaPlayback.PlayPause();
				}
				catch (Exception ex)
				{
					_log.Error("Failed to send media key to start playback", ex);
				}
			}
		}

		/// <summary>
		/// Pauses playing multimedia
		/// </summary>
		public void Pause()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("Pause()");

			if (MediaState == MediaPlayerState.Playing)
			{
				// Set before the key is sent, so a later Play still resumes even if the send
				// throws.
				_wasPaused = true;

				try
				{
					if (_log.IsDebugEnabled)
						_log.Debug("Pause requested by sending key to Spotify");

					WindowsMediaPlayback.PlayPause();
				}
				catch (Exception ex)
				{
					_log.Error("Failed to send media key to pause playback", ex);
				}
			}
		}

		/// <summary>
		/// Stops any playing multimedia
		/// </summary>
		public void Stop()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("Stop()");

            // Stop is a pause, so a later Play can resume the same playback.
            Pause();
		}

		/// <summary>
		/// Gets the current state of the media player
		/// </summary>
		public MediaPlayerState MediaState
		{
			get
			{
				var process = GetSpotifyWindowProcess();
				if (process == null)
				{
					if (_log.IsVerboseEnabled)
						_log.Verbose("MediaPlayer does not seem to be started");

					return MediaPlayerState.Stopped;
				}

				MediaPlayerState state;

				var type = process.MainWindowTitle;
				if (_log.IsVerboseEnabled)
					_log.Verbose("Spotify window title: " + type);

				// An empty title or the bare application name counts as paused; any other title
				// counts as playing.
				if (string.IsNullOrEmpty(type) ||
					type.Equals("Spotify", StringComparison.InvariantCultureIgnoreCase) ||
					type.Equals("Spotify Free", StringComparison.InvariantCultureIgnoreCase) ||
					type.Equals("Spotify Premium", StringComparison.InvariantCultureIgnoreCase))
				{
					state = MediaPlayerState.Paused;
				}
				else
				{
					state = MediaPlayerState.Playing;
				}

				if (_log.IsVerboseEnabled)
					_log.Verbose(string.Format("Mediaplayer seems to be '{0}'", state));

				return state;
			}
		}
		#endregion IMediaPlayerController Members

		#region IDisposable Members
		/// <summary>
		/// Called to dispose of the object instance
		/// </summary>
		/// <param name="disposing">Set if called from IDispose.Dispose</param>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
				return;

			if (disposing) {
				if (_Process != null) {
					if (_Process.HasExited)
						_Process.Dispose();
					_Process = null;
				}
			}

			_disposed = disposing;
		}
		private bool _disposed;

		/// <summary>
		/// Called to dispose of the object instance
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion IDispose Members
	}
}

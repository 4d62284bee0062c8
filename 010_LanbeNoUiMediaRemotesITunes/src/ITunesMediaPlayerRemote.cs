using System;
using System.Diagnostics;
using System.Linq;
using Welnolin;
using iTunesLib;
using JetBrains.Annotations;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Media.Remotes.ITunes
{
    public partial class ITunesMediaPlayerRemote : IMediaPlayerRemote, IMediaPlayerController, IDisposable
    {
        private iTunesApp _Itunes;
        private LogWriter _log;
        private bool _disposed;

        public ITunesMediaPlayerRemote()
        {
            // The logger is keyed by Name, so entries for this remote are grouped under "iTunes".
            _log = Platform.Current.GetLogWriter("MediaPlayerRemote")[Name];
            // Forcing the level to All makes every IsVerboseEnabled check below pass.
            _log.Level = Welnolin.Log.LogLevel.All;

            if(_log.IsVerboseEnabled) _log.Verbose("Setup remote control.");

            _Itunes = null;
        }

        /// <summary>
        /// Only logs the event; the track argument is ignored.
        /// </summary>
        private void ItunesOnPlayerPlayEvent(object iTrack)
        {
            if(_log.IsVerboseEnabled) _log.Verbose("Received playback started event");
        }

        private void ItunesOnPlayerStopEvent(object iTrack)
        {
            if(_log.IsVerboseEnabled) _log.Verbose("Received playback stopped event");
        }

        [NotNull]
        public string Name => "iTunes";

        /// <summary>
        /// Test whether itunes is even started
        /// </summary>
        /// <remarks>Starting itunes may have side-effects when we are planning to close it right away</remarks>
        private bool IsItunesStarted()
        {
            if(_log.IsVerboseEnabled) _log.Verbose("Checking for active client processes");

            // Looking only at process names means checking never launches the player. The name is
            // given without the ".exe" extension.
            var processes = Process.GetProcessesByName("iTunes");

            if(_log.IsVerboseEnabled) _log.Verbose(processes.Any() ? "Found at least one active process" : "No active itunes process found");

            return processes.Any();
        }

        public bool InitializeRemote()
        {
            if(_log.IsVerboseEnabled) _log.Verbose("Initializing remote control.");

            // Returns true even when the player is not running; the connection is tried again on
            // every later Play, Pause, Stop or MediaState read.
            ConnectToItunesIfStarted();

            return true;
        }

        /// <summary>
        /// Initiates play state for a media item. If the player is not connected then do nothing.
        /// </summary>
        public void Play()
        {
            // Connecting on every call means a player started after InitializeRemote is still
            // picked up. If it is not running, nothing is sent.
            ConnectToItunesIfStarted();

            if(_Itunes == null) return;

            if(_log.IsVerboseEnabled) _log.Verbose("Requesting to start Playback");

            _Itunes?.Play();

            if(_log.IsVerboseEnabled) _log.Verbose("Start play requested");
        }

        /// <summary>
        /// Initiates the pause state for a media player. If the player is not connected then do nothing.
        /// </summary>
        public void Pause()
        {
            ConnectToItunesIfStarted();

            if(_Itunes == null) return;

            if(_log.IsVerboseEnabled) _log.Verbose("Requesting pause playback");

            _Itunes?.Pause();

            if(_log.IsVerboseEnabled) _log.Verbose("Pause requested");
        }

        public void Stop()
        {
            ConnectToItunesIfStarted();

            if(_Itunes == null) return;

            if(_log.IsVerboseEnabled) _log.Verbose("Requesting stop playing");

            _Itunes.Stop();

            if(_log.IsVerboseEnabled) _log.Verbose("Stop requested");
        }

        /// <summary>
        /// Provides an abstract view into the current state of the media player.
        /// </summary>
        public MediaPlayerState MediaState
        {
            get
            {
                ConnectToItunesIfStarted();

                if(_Itunes == null)
                {
                    // This warning is logged on every read while the player is not running, so
                    // frequent polling repeats it.
                    _log.Warn("Remote has not been initialized correctly");
                    return MediaPlayerState.Unknown;
                }

                // Any player state not listed here, for example a value added by a newer player,
                // is reported as Unknown. Stopped maps to StandBy.
                var state = _Itunes.PlayerState switch 
                {
                    ITPlayerState.ITPlayerStatePlaying => MediaPlayerState.Playing,
                    ITPlayerState.ITPlayerStateStopped => MediaPlayerState.Stopped,
                    ITPlayerState.ITPlayerStateRewind => MediaPlayerState.Rewinding,
                    ITPlayerState.ITPlayerStateFastForward => MediaPlayerState.FastForwarding,
                    _ => MediaPlayerState.Unknown,
                };
            
                if(_log.IsVerboseEnabled) _log.Verbose($"Current media player state is '{state}'");

                return state;
            }
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Once disposed with disposing true, later calls do nothing.
            if(_disposed) return;

            if(disposing)
            {
                _Itunes = null;
                _log = null;
            }

            _disposed = disposing;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

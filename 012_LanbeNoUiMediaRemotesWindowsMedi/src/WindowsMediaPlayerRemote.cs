/*
 * Drives a Windows Media Player control through the WMPLib interfaces to start, pause and stop
 * playback, read the play state, and release the control. Each public operation creates an
 * AsyncState or AsyncGetMediaState and posts a matching Do* worker to the synchronization context
 * built in the constructor. It then waits a bounded time on that state and logs success, failure
 * or timeout. The workers share the lazily built _remoteWmp wrapper and the IWMPPlayer4 taken from
 * it, and report back only by setting Success. Playback workers do nothing while _wmp is null, so
 * InitializeRemote or a state read must create the control first.
 */
using System;
using System.Threading;
using Welnolin;
using Welnolin.Log;
using Welnolin.Threading;
using LanbeNo.Ui.Infrastructure;
using WMPLib;

namespace LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer
{
    public class WindowsMediaPlayerRemote : IMediaPlayerRemote, IMediaPlayerController, IDisposable
    {
        /// <summary>
        /// Set only by a completed Dispose(true), so repeated Dispose calls return at once.
        /// </summary>
        private bool _disposed;
        private readonly LogWriter _log;
        private readonly SynchronizationContext _syncContext;
        /// <summary>
        /// Wrapper that builds and hosts the player control; _wmp is the player interface cast from
        /// its OCX.
        /// </summary>
        private RemotedWMP _remoteWmp;
        private IWMPPlayer4 _wmp;
        /// <summary>
        /// Set in DoInitialize's finally block; Dispose uses it to decide whether a teardown must
        /// be posted.
        /// </summary>
        private bool _isInitialized;

        public WindowsMediaPlayerRemote()
        {
            // The writer is looked up by category and then indexed by Name. Name is a constant, so
            // reading it inside the constructor is fine. The level is forced to Verbose right
            // after.
            _log = Platform.Current.GetLogWriter("MediaPlayerRemote")[Name];
            _log.Level = LogLevel.Verbose;
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Windows Media Player remote control setup.");
            }
            // One context per instance, made with the DedicatedThread kind. Every Do* worker is
            // posted here, so control creation and player calls go through this context rather
            // than the caller's thread.
            _syncContext = Platform.Current.CreateSynchronizationContext(SynchronizationContextKind.DedicatedThread, "wmp");
        }
        public string Name => "WMP";

        public bool InitializeRemote()
        {
            var state = new AsyncState();
            _log.Verbose("Initializing remote control.");
            // Post returns immediately. If Wait gives up, DoInitialize may still run later and
            // fill the fields.
            _syncContext.Post(DoInitialize, state);
            if (state.Wait(10))
            {
                if (state.Success)
                {
                    _log.Info("Successfully initialized Windows Media Player remote control");
                }
                else
                {
                    _log.Warn("Failed to initialize Windows Media Player remote control");
                }
            }
            else
            {
                _log.Warn("Timeout while initializing Windows Media Player remote control");
            }

            // Returns true on success, failure and timeout alike, so the outcome shows up only in
            // the log.
            return true;
        }
        private void DoInitialize(object asyncState)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Initializing Windows Media Player..");
            }
            AsyncState state = (AsyncState)asyncState;

            try
            {
                // Only missing pieces are created. Calling again after CreateControl failed reuses
                // the wrapper and retries creating the control.
                if (_remoteWmp == null)
                {
                    _remoteWmp = new RemotedWMP(_log);
                }

                if (_wmp == null)
                {
                    _remoteWmp.CreateControl();
                    // The 'as' cast yields null rather than throwing when the OCX lacks
                    // IWMPPlayer4.
                    _wmp = _remoteWmp.GetOcx() as IWMPPlayer4;
                }
                return ;
            }
            catch (Exception ex)
            {
                // Log the failure
                _log.Error("Failed to initialize WMP monitor '" + ex.Message + "'", ex);
                return ;
            }
            finally
            {
               
                // The finally block runs after both returns. Either field being non-null counts as
                // initialized. For example, if RemotedWMP is built but CreateControl throws,
                // _isInitialized and Success are both true while _wmp stays null.
                _isInitialized = _remoteWmp != null || _wmp != null;
                state.Success = _isInitialized;
            }
           
        }

        /// <summary>
        /// Uses the same lazy creation as DoInitialize, but runs directly on the calling thread
        /// instead of being posted. It returns null if creation failed. It never sets
        /// _isInitialized.
        /// </summary>
        public IWMPPlayer4 GetWMPPlayer()
        {
            try
            {
                if (_remoteWmp == null)
                {
                    _remoteWmp = new RemotedWMP(_log);
                }

                if (_wmp == null)
                {
                    _remoteWmp.CreateControl();
                    _wmp = _remoteWmp.GetOcx() as IWMPPlayer4;
                }
            }
            catch (Exception ex)
            {
                // Log the failure
                _log.Error("Failed to initialize WMP monitor '" + ex.Message + "'", ex);
            }

            return _wmp;
        }


        public void Play()
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Requesting start Play");
            }
            var state = new AsyncState();
            _syncContext.Post(DoPlay, state);
            
            // The call blocks for at most the Wait(5) bound. A late DoPlay can still run after the
            // timeout has been logged.
            if (state.Wait(5))
            {
                if (state.Success)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("Play() successfully requested");
                    }
                }
                else
                {
                    _log.Warn("Failed to request begin playback");
                }
            }
            else
            {
                _log.Warn("Timeout while requesting play");
            }
        }

        private void DoPlay(object asyncState)
        {
            AsyncState state = (AsyncState)asyncState;
            bool ret = false;
            try
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Start play requested");
                }
                // When _wmp or controls is null, the null-conditional chain skips the call, yet
                // ret still becomes true, so Success reports true although nothing was played.
                _wmp?.controls?.play();
                ret = true;
            }
            catch (Exception ex)
            {
                _log.Error("Error when requesting start play", ex);
            }

            // Success is assigned last, after either the try or the catch, so the waiting caller
            // sees false only when play() threw.
            state.Success = ret;
        }
 
        public void Pause()
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("Requesting pause playback");
            }
            var state = new AsyncState();
            _syncContext.Post(DoPause, state);
            if (state.Wait(5))
            {
                if (state.Success)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("Pause() successfully requested");
                    }
                }
                else
                {
                    _log.Warn("Error when requestint pause playback");
                }
            }
            else
            {
                _log.Warn("Timeout while requesting pause playback");
            }
        }
        
        private void DoPause(object asyncState)
        {
            AsyncState state = (AsyncState)asyncState;
            bool ret = false;
            try
            {
                // As in DoPlay, a null _wmp skips the call and still counts as success.
                _wmp?.controls?.pause();
                ret = true;
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Pause requested");
                }
            }
            catch(Exception ex)
            {
                _log.Error("Error when trying to pause playback", ex);
            }

            state.Success = ret;
        }
        
        public void Stop()
        {
            var state = new AsyncState();
            _syncContext.Post(DoStop, state);

            if (state.Wait(5))
            {
                if (state.Success)
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose("Stop was successfully requested");
                    }
                }
                else
                {
                    _log.Warn("Failed to request stop playback");
                }
            }
            else
            {
                _log.Warn("Timeout while stopping playback..");
            }
        }

        private void DoStop(object asyncState)
        {
            var state = (AsyncState)asyncState;
            bool ret = false;
            try
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Requesting Stop playing");
                }
                // A null _wmp or controls skips stop() without raising an error, so ret is still
                // set to true.
                _wmp?.controls?.stop();
                ret = true;
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Stop requested");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when requesting stop playback", ex);
            }

            state.Success = ret;
        }

        /// <summary>
        /// The getter blocks the caller for up to the Wait(5) bound. Every failure or timeout path
        /// falls through to Unknown.
        /// </summary>
        public MediaPlayerState MediaState
        {
            get
            {
                var state = new AsyncGetMediaState();
                _syncContext.Post(DoGetMediaState, state);

                if (state.Wait(5))
                {
                    if (state.Success)
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"MediaState => {state.State}");
                        }
                        return state.State;
                    }

                    _log.Warn("Failed to retrieve media player state");
                }
                else
                {
                    _log.Warn("Timeout while getting MediaState");
                }

                return MediaPlayerState.Unknown;
            }
        }

        private void DoGetMediaState(object asyncMediaState)
        {
            AsyncGetMediaState state = (AsyncGetMediaState)asyncMediaState;

            try
            {
                MediaPlayerState ret = GetMediaStateInternal();
                state.State = ret;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to get media state", ex);
            }

            // Success is derived from the state rather than from the absence of an exception. A
            // real player state that maps to Unknown, such as buffering, counts as failure, and
            // the getter logs a warning before returning Unknown anyway.
            state.Success = state.State != MediaPlayerState.Unknown;
        }

        /// <summary>
        /// This method is public and runs on whatever thread calls it. DoGetMediaState calls it on
        /// the posted context. Like GetWMPPlayer, it may create the control without setting
        /// _isInitialized.
        /// </summary>
        public MediaPlayerState GetMediaStateInternal()
        {
            try
            {
                if (_remoteWmp == null)
                {
                    _remoteWmp = new RemotedWMP(_log);
                }

                if (_wmp == null)
                {
                    _remoteWmp.CreateControl();
                    _wmp = _remoteWmp.GetOcx() as IWMPPlayer4;
                }
            }
            catch (Exception ex)
            {
                // Log the failure
                _log.Error("Failed to initialize WMP monitor '" + ex.Message + "'", ex);
            }

            if (_wmp == null)
            {
                _log.Warn("Remote has not been initialized correctly");
                return MediaPlayerState.Unknown;
            }

            MediaPlayerState ret;
           
            // Only Playing, Paused and Stopped have counterparts. Every other WMPPlayState, such
            // as buffering, transitioning or media ended, maps to Unknown.
            switch (_wmp.playState)
            {
                case WMPPlayState.wmppsPlaying:
                    ret = MediaPlayerState.Playing;
                    break;
            
                case WMPPlayState.wmppsPaused:
                    ret = MediaPlayerState.Paused;
                    break;
            
                case WMPPlayState.wmppsStopped:
                    ret = MediaPlayerState.Stopped;
                    break;
            
                default:
                    ret = MediaPlayerState.Unknown;
                    break;
            }

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose($"Current media player state is '{ret}'");
            }
            return ret;
        }

        /// <summary>
        /// There is no try block here. If close() or the wrapper's Dispose throws, Success is never
        /// set and the waiting Dispose reports a timeout.
        /// </summary>
        private void DoDispose(object asyncDispose)
        {
            AsyncState state = (AsyncState)asyncDispose;
            
            if(_wmp != null)
            {
                // The player is closed and dropped before the wrapper that hosts it is disposed.
                _wmp.close();
                _wmp = null;
            }

            if (_remoteWmp != null)
            {
                _remoteWmp.Dispose();
                _remoteWmp = null;
            }
            state.Success = true;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Teardown is posted only after DoInitialize has run. Objects created only through
            // GetWMPPlayer or GetMediaStateInternal leave _isInitialized false, so this path skips
            // them.
            if (disposing && _isInitialized)
            {
                var state = new AsyncState();
                _syncContext.Post(DoDispose, state);

                // A timeout is only logged; disposal still completes and _disposed is set
                // regardless of whether DoDispose finished.
                if (state.Wait(5))
                {
                    if (state.Success)
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose("Successfully requested async dispose");
                        }
                    }
                    else
                    {
                        _log.Warn("Failed to request async dispose");
                    }
                }
                else
                {
                    _log.Warn("Timeout while requesting async dispose");
                }
            }

             // The flag follows the disposing argument. A Dispose(false) call leaves it false, so
             // a later Dispose(true) still performs the teardown.
             _disposed = disposing;
        }

        public void Dispose()
        {
            // Runs the managed teardown, which posts DoDispose and waits on it, before
            // finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

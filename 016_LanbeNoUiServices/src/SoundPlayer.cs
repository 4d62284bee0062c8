/*
 * Plays one local media file on several media devices at once and exposes the combined progress as
 * observable properties plus a status event. A lock-guarded map pairs each device with the
 * playback handle it currently runs, or null when none. Public methods take a snapshot of this
 * map, start or control playback on each device, then write the new handles back. A typical
 * sequence is Prepare, which sets the file, looping, start position and a shared cancellation
 * source, then PlayAsync, then Pause, Resume or Seek on the stored handles, and finally StopAsync,
 * which cancels the shared token, ends every handle and disposes the player. Playback callbacks
 * feed Position, Length and Status, and each setter raises events only when its value actually
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.IO;
using Welnolin.Media;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// One instance drives one logical player, identified by a process-wide id used in its log
    /// category and in every status event.
    /// </summary>
    public sealed class SoundPlayer : ISoundPlayer
    {
        #region Fields
        /// <summary>
        /// Keys are the target devices and values are the handles returned by BeginPlayAsync for
        /// them; a value is null when the device has not been started or failed to start.
        /// </summary>
        private readonly IDictionary<MediaDevice, MediaPlayback> _mediaDevices = new Dictionary<MediaDevice, MediaPlayback>();
        private readonly object _lock = new object();
        private readonly LogWriter _log;
        /// <summary>
        /// Shared by all instances and incremented atomically in the constructor, so the first
        /// player gets id 1 and each later one a new id.
        /// </summary>
        private static int _lastPlayerId;
        private PlayerState _status;
        private long _position;
        private long _length;
        private bool _isEnabled;
        private bool _isLooping;
        private Uri _fileUri;
        /// <summary>
        /// One source is shared by every playback started from PlayAsync or ResumeAsync, so
        /// cancelling it signals all of them; it is swapped out with Interlocked.Exchange so that
        /// only one caller cancels and disposes a given source.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Set only at the end of Dispose(true); PlayAsync and ResumeAsync check it after their
        /// awaits.
        /// </summary>
        private bool _disposed;
        #endregion Fields

        #region Events

        public event EventHandler<SoundPlayerDisposingEventArgs> Disposing;
        public event EventHandler<SoundPlayerProgressEventArgs> PlayerStatusChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Constructors

        public SoundPlayer(IList<MediaDevice> mediaDevices)
        {
            PlayerId = Interlocked.Increment(ref _lastPlayerId);
            // Gets the "Audio" writer and narrows it to a per-player category such as "Player#3".
            _log = Platform.Current.GetLogWriter("Audio")[$"Player#{PlayerId}"];
            _log.Level = Welnolin.Log.LogLevel.Trace;

            if (_log.IsVerboseEnabled)
                _log.Verbose("Initiating media devices");

            foreach (MediaDevice md in mediaDevices)
            {
                // Null entries are skipped; a device listed twice makes Dictionary.Add throw
                // ArgumentException.
                if (md != null)
                    _mediaDevices.Add(md, null);
            }

            // The player starts in Stopped when at least one device is Online, and in Unknown
            // otherwise.
            _status = HasActiveMediaDevices() ? PlayerState.Stopped : PlayerState.Unknown;
        }
        #endregion Constructors

        #region Properties
        public bool IsDisposed => _disposed;
        public int PlayerId { get; }

        public PlayerState Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    PlayerState oldValue = _status;
                    _status = value;
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"SoundPlayer changed state to #{PlayerId} : {value}");

                    OnPropertyChanged();
                    // IsPlaying is notified only when the status enters or leaves Playing; for
                    // example Paused to Playing raises it, while Paused to Stopped does not.
                    if ((oldValue == PlayerState.Playing && value != PlayerState.Playing) || (value == PlayerState.Playing && oldValue != PlayerState.Playing))
                        OnPropertyChanged(nameof(IsPlaying));

                    // Every real status change also emits a progress event carrying the current
                    // position and percentage.
                    RaisePlayerStatusChanged();
                }
            }
        }

        public long Position
        {
            get => _position;
            private set
            {
                if (_position != value)
                {
                    _position = value;
                    // Progress reports update this often, so OnPropertyChanged leaves Position
                    // changes out of the log.
                    OnPropertyChanged();
                    RaisePlayerStatusChanged();
                }
            }
        }
        public long Length
        {
            get => _length;
            private set
            {
                if (_length != value)
                {
                    // A negative length from a progress report is stored as 0, which keeps the
                    // percentage calculation at 0 instead of negative.
                    _length = value < 0 ? 0 : value;
                    OnPropertyChanged();
                    RaisePlayerStatusChanged();
                }
            }
        }

        public bool IsPlaying
        {
            get
            {
                PlayerState state = _status;
                // The field is read once so both comparisons see the same value. Any state other
                // than Stopped or Completed counts as playing, so Paused, Prepared and Unknown
                // return true.
                return state != PlayerState.Stopped && state != PlayerState.Completed;
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged();

                    // Disabling the player while IsPlaying is true cancels playback through
                    // InternalStop.
                    if (!value && IsPlaying)
                    {
                        InternalStop();
                    }
                }
            }
        }
        public bool IsLooping
        {
            get => _isLooping;
            private set
            {
                if (_isLooping != value)
                {
                    _isLooping = value;
                    OnPropertyChanged();
                }
            }
        }
        public Uri FileUri
        {
            get => _fileUri;
            private set
            {
                if (_fileUri != value)
                {
                    _fileUri = value;
                    OnPropertyChanged();
                }
            }
        }
        public IList<MediaDevice> Devices
        {
            get
            {
                lock (_lock)
                {
                    // Callers get a copy taken under the lock, so they can enumerate it while
                    // devices are added or removed.
                    return new List<MediaDevice>(_mediaDevices.Keys);
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Cancels the shared token and sets Stopped. It does not call EndPlay, so the stored
        /// handles stay in the map.
        /// </summary>
        private void InternalStop()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"InternalStop()");

            // Swapping the field to null means that when two stops race, only the one that
            // receives the non-null source cancels and disposes it.
            CancellationTokenSource cts = Interlocked.Exchange(ref _cancellationToken, null);
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
            }
            Status = PlayerState.Stopped;
        }

        /// <summary>
        /// Returns true when at least one mapped device is Online. Monitor locks are reentrant, so
        /// PlayAsync can call this while it already holds _lock.
        /// </summary>
        private bool HasActiveMediaDevices()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"HasActiveMediaDevices()");

            bool success = false;
            lock (_lock)
            {
                if (_mediaDevices.Any())
                {
                    MediaDevice md = _mediaDevices.Keys.FirstOrDefault(md => md.State == MediaDeviceState.Online);

                    if (_log.IsVerboseEnabled)
                        _log.Verbose(md == null ? $"No active devices found" : $"Found active Device('{md.DisplayName}')");

                    success = md != null;
                }
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"HasActiveMediaDevices() -> {success}");

            return success;
        }

        private void RaisePlayerStatusChanged(double? progressPercentage = null)
        {
            if (progressPercentage == null)
                progressPercentage =  _length == 0 ? 0 : Math.Ceiling(100.0 * ((double)_position / _length));

            RaisePlayerStatusChanged(PlayerId, _status, progressPercentage.Value, _position);
        }

        private void RaisePlayerStatusChanged(int playerId, PlayerState state, double progressPercentage, long position)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = PlayerStatusChanged;
            if (handler != null)
                handler(this, new SoundPlayerProgressEventArgs(playerId, state, progressPercentage, position));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName supplies the name of the calling property, so blank names can only
            // come from an explicit argument and are dropped.
            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            var handler = PropertyChanged;
            if (handler != null)
            {
                if (_log.IsVerboseEnabled && propertyName != nameof(Position))
                    _log.Verbose($"Sending OnPropertyChanged('{propertyName}')");

                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Receives the Progress&lt;StreamProgress&gt; reports from each device. Position is set
        /// before Length, and each setter raises its own status event, so one report can produce
        /// two events.
        /// </summary>
        private void OnPlayerProgress(StreamProgress playbackProgress)
        {
            Position = playbackProgress.CurrentPosition;
            Length = playbackProgress.TotalLength;
        }

        /// <summary>
        /// Completion callback given to BeginPlayAsync for every device. It maps the final state of
        /// the finished playback onto the player status, and it is async void so it can await
        /// StopAsync.
        /// </summary>
        private async void OnPlaybackCompleted(IAsyncResult ar)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"OnPlaybackCompleted()");

            // Results that are not a MediaPlayback are ignored and leave the status unchanged.
            if (!(ar is MediaPlayback completedPlayback))
                return;

            switch (completedPlayback.State)
            {
                case MediaPlaybackState.Completed:
                    {
                        // When looping, a completed pass leaves the status as it is rather than
                        // reporting Completed.
                        if (_isLooping == false)
                            Status = PlayerState.Completed;
                    }
                    break;

                case MediaPlaybackState.Error:
                    {
                        _log.Error($"Got OnPlaybackCompleted in Error state. Stopping sound");
                        // An error on any device stops the whole player. StopAsync also disposes
                        // it, so events are detached afterwards.
                        await StopAsync().ConfigureAwait(false);
                    }
                    break;

                case MediaPlaybackState.Paused:
                    Status = PlayerState.Paused;
                    break;

                case MediaPlaybackState.Playing:
                    Status = PlayerState.Playing;
                    break;
            }

        }

        private void ValidatePlayerState()
        {
            // After a device change, this resets the status to Stopped when any device is Online
            // and to Unknown otherwise, which discards any Prepared state.
            Status = HasActiveMediaDevices() ? PlayerState.Stopped : PlayerState.Unknown;
        }

        /// <summary>
        /// Ends each stored handle one after another, awaiting each in turn. Entries without a
        /// handle or device playback stream are skipped, and the map itself is not cleared here.
        /// </summary>
        private async Task EndAllMediaDevicesAsync(IDictionary<MediaDevice, MediaPlayback> mediaDevices)
        {
            if (mediaDevices?.Any() == false)
                return;

            foreach (KeyValuePair<MediaDevice, MediaPlayback> mp in mediaDevices)
            {
                MediaDevicePlaybackStream devicePlayback = mp.Key?.Playback;
                MediaPlayback mPlayback = mp.Value;
                if (devicePlayback != null && mPlayback != null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"EndPlayAsync()");

                    await devicePlayback.EndPlayAsync(mPlayback).ConfigureAwait(false);
                }
            }
        }
        /// <summary>
        /// Synchronous counterpart used by Dispose and by PlayAsync or ResumeAsync when disposal
        /// happened during their awaits. It returns early on a null or empty map.
        /// </summary>
        private void EndAllMediaDevices(IDictionary<MediaDevice, MediaPlayback> mediaDevices)
        {
            if (mediaDevices?.Any() != true)
                return;

            foreach (KeyValuePair<MediaDevice, MediaPlayback> mp in mediaDevices)
            {
                MediaDevicePlaybackStream devicePlayback = mp.Key?.Playback;
                MediaPlayback mPlayback = mp.Value;
                if (devicePlayback != null && mPlayback != null)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"EndPlay()");

                    devicePlayback.EndPlay(mPlayback);
                }
            }
        }

        public bool HasMediaDevice(MediaDevice device)
        {
            bool hasDevice = false;
            // A null device is reported as absent without touching the map.
            if (device != null)
            {
                lock (_lock)
                {
                    hasDevice = _mediaDevices.ContainsKey(device);
                }
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"HasMediaDevice({device}) -> {hasDevice}");

            return hasDevice;
        }
        /// <summary>
        /// Replaces the whole device set. Playback is stopped first when any device was mapped, and
        /// the new devices start without handles, so playback must be started again. A null or
        /// repeated entry makes Dictionary.Add throw inside the lock.
        /// </summary>
        public void SetMediaDevices(IList<MediaDevice> devices)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"SetMediaDevices({devices})");

            if (_mediaDevices.Any())
                InternalStop();

            lock (_lock)
            {
                _mediaDevices.Clear();

                foreach (MediaDevice device in devices)
                    _mediaDevices.Add(device, null);
            }

            // Recomputes Stopped or Unknown from the new set's online state.
            ValidatePlayerState();
        }
        public void AddMediaDevice(MediaDevice mediaDevice)
        {
            lock (_lock)
            {
                // HasMediaDevice takes the same lock again, which Monitor allows on the same
                // thread. A newly added device stops current playback and is not started
                // automatically.
                if (HasMediaDevice(mediaDevice) == false)
                {
                    InternalStop();
                    _mediaDevices.Add(mediaDevice, null);
                }
            }
        }
        public void ChangeMediaDevice(MediaDevice oldDevice, MediaDevice newDevice)
        {
            lock (_lock)
            {
                // Only an existing old device triggers the swap, and a null oldDevice makes
                // TryGetValue throw ArgumentNullException.
                if (_mediaDevices.TryGetValue(oldDevice, out MediaPlayback oldMediaPlayback))
                {
                    InternalStop();

                    _mediaDevices.Remove(oldDevice);
                    // The new device gets no handle. If it was already mapped, its handle is
                    // overwritten with null, and a null newDevice just removes the old entry.
                    if (newDevice != null)
                        _mediaDevices[newDevice] = null;
                }
                else if (_log.IsVerboseEnabled)
                    _log.Verbose($"Unable to find old mediaPlayback instance..");
            }
        }
        public void RemoveMediaDevice(MediaDevice mediaDevice)
        {
            // Unknown or null devices are ignored; otherwise playback stops, the device is removed
            // and the state is recomputed.
            if (HasMediaDevice(mediaDevice))
            {
                InternalStop();
                lock (_lock)
                    _mediaDevices.Remove(mediaDevice);
                ValidatePlayerState();
            }
        }

        /// <summary>
        /// Asynchronously plays
        /// </summary>
        /// <param name="initialPosition">Initial position</param>
        public async Task<bool> PlayAsync(long initialPosition = 0)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"PlayAsync() - Init @pos={initialPosition}");

            bool success = false;

            Uri mediaUri = FileUri;
            // Only file URIs are played; with no file or a non-file URI the method returns false
            // and changes nothing.
            if (mediaUri != null && mediaUri.IsFile)
            {
                // An active session is cancelled first, which sets Stopped, so a second PlayAsync
                // restarts from initialPosition instead of being ignored.
                if (_status == PlayerState.Playing)
                    InternalStop();

                PlayerState state = _status;
                // Unknown is not handled, so without online devices or after a failed Prepare the
                // method returns false.
                switch (state)
                {
                    case PlayerState.Stopped:
                    case PlayerState.Completed:
                    case PlayerState.Paused:
                    case PlayerState.Prepared:
                        {
                            IDictionary<MediaDevice, MediaPlayback> mediaDevices = null;
                            IDictionary<MediaDevice, MediaPlayback> tempMediaDevices = null;
                            lock (_lock)
                            {
                                if (HasActiveMediaDevices())
                                {
                                    // Two copies are taken: one to iterate and one to collect the
                                    // new handles. This way the awaits below run without holding
                                    // the lock and the shared map is not changed mid-loop.
                                    mediaDevices = new Dictionary<MediaDevice, MediaPlayback>(_mediaDevices);
                                    tempMediaDevices = new Dictionary<MediaDevice, MediaPlayback>(_mediaDevices);
                                }
                            }

                            if (mediaDevices?.Any() == true)
                            {
                                CancellationTokenSource cts = _cancellationToken ?? new CancellationTokenSource();

                                // After the stop above the state can no longer be Playing here, so
                                // the per-device loop is what normally runs.
                                if (state != PlayerState.Playing)
                                {
                                    foreach (MediaDevice device in mediaDevices.Keys)
                                    {
                                        bool started = false;
                                        // Offline devices are skipped and end up with a null
                                        // handle.
                                        if (device.State == MediaDeviceState.Online)
                                        {
                                            if (_log.IsVerboseEnabled)
                                                _log.Verbose($"Starting Playback on '{device.DisplayName}' in state '{device.State}'");

                                            try
                                            {
                                                // Devices start one after another with the same
                                                // token. Progress goes to OnPlayerProgress and
                                                // completion goes to OnPlaybackCompleted, with the
                                                // device passed as the state object.
                                                MediaPlayback mp = await device.Playback.BeginPlayAsync(
                                                    mediaUri, _isLooping, OnPlaybackCompleted, device, cts.Token,
                                                    new Progress<StreamProgress>(OnPlayerProgress), initialPosition).ConfigureAwait(false);

                                                if (_log.IsVerboseEnabled)
                                                    _log.Verbose($"Playback request done on '{device.DisplayName}' in state '{device.State}'");

                                                if (mp != null)
                                                {
                                                    // With several devices, Length and Position end up
                                                    // taken from the last device that started.
                                                    Length = mp.Progress.TotalLength;
                                                    Position = mp.Progress.CurrentPosition;

                                                    tempMediaDevices[device] = mp;
                                                    started = true;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failing device is logged and skipped, and the
                                                // loop continues with the next one.
                                                _log.Error($"Failed to request BeginPlayAsync(Uri: '{_fileUri}', IsLooping: '{_isLooping}, Device: '{device}' in state '{device?.State}')", ex);
                                            }
                                        }

                                        if (started == false)
                                            tempMediaDevices[device] = null;

                                        // The call succeeds when at least one device started; for
                                        // example, two devices where only one starts still gives
                                        // true.
                                        success |= started;
                                    }
                                }
                                else
                                {
                                    success = true;
                                }

                                lock (_lock)
                                {
                                    // Handles are written back only if the player was not disposed
                                    // during the awaits; the token is stored either way.
                                    if (_disposed == false)
                                    {
                                        foreach (KeyValuePair<MediaDevice, MediaPlayback> kp in tempMediaDevices)
                                            _mediaDevices[kp.Key] = kp.Value;
                                    }

                                    _cancellationToken = cts;
                                }

                                if (success)
                                {
                                    Status = PlayerState.Playing;
                                }
                                else
                                {
                                    // When no device started, position and length are reset and
                                    // the status becomes Unknown.
                                    Length = 0;
                                    Position = 0;
                                    Status = PlayerState.Unknown;
                                }

                                if (_disposed)
                                {
                                    // Keeping above code to ensure sync code reset of states, but this makes sure we close the previously stored playback instances
                                    EndAllMediaDevices(tempMediaDevices);
                                }
                            }
                        }
                        break;
                }
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"PlayAsync() -> {success}");

            return success;
        }

        /// <summary>
        /// For each device, a paused handle is resumed and a playing handle counts as resumed. A
        /// device without a handle is started again from the current _position. Handles in any
        /// other state are left alone.
        /// </summary>
        public async Task<bool> ResumeAsync()
        {
            bool playbackResumed = false;

            IDictionary<MediaDevice, MediaPlayback> mediaDevices;
            IDictionary<MediaDevice, MediaPlayback> tempDevicesPlaybackState;
            lock (_lock)
            {
                mediaDevices = new Dictionary<MediaDevice, MediaPlayback>(_mediaDevices);
                tempDevicesPlaybackState = new Dictionary<MediaDevice, MediaPlayback>(_mediaDevices);
            }

            // With no devices the method returns false and leaves the status unchanged.
            if (mediaDevices.Any())
            {

                // After a stop the field is null, so resumed playbacks get a new shared source,
                // which is stored below.
                CancellationTokenSource cts = _cancellationToken ?? new CancellationTokenSource();
                foreach (KeyValuePair<MediaDevice, MediaPlayback> kp in mediaDevices)
                {
                    MediaPlayback mp = kp.Value;
                    if (mp != null)
                    {
                        switch (mp.State)
                        {
                            case MediaPlaybackState.Paused:
                                playbackResumed |= mp.Resume();
                                break;

                            case MediaPlaybackState.Playing:
                                playbackResumed = true;
                                break;
                        }
                    }
                    else
                    {
                        MediaDevice md = kp.Key;
                        if (md != null)
                        {
                            if (_log.IsVerboseEnabled)
                                _log.Verbose($"Resuming playback on '{md.DisplayName}' in state '{md.State}' @pos '{_position}'");

                            try
                            {
                                MediaPlayback rmp = await md.Playback.BeginPlayAsync(_fileUri, _isLooping,
                                    OnPlaybackCompleted, md, cts.Token, new Progress<StreamProgress>(OnPlayerProgress),
                                    _position).ConfigureAwait(false);
                                if (_log.IsVerboseEnabled)
                                    _log.Verbose($"Playback request done on '{md.DisplayName}' in state '{md.State}'");

                                // Only a playback that reports Playing right away counts and gets
                                // stored; any other result is logged and the device keeps a null
                                // handle.
                                if (rmp != null && rmp.State == MediaPlaybackState.Playing)
                                {
                                    playbackResumed = true;
                                    tempDevicesPlaybackState[md] = rmp;
                                }
                                else
                                {
                                    _log.Warn(
                                        $"MediaPlayback is in state {rmp?.State} after BeginPlayAsync during resume.. Expected Playing");
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"Failed to request BeginPlayAsync(Uri: '{_fileUri}', IsLooping: '{_isLooping}, Device: '{md}' in state '{md.State}')", ex);
                            }
                        }
                    }
                }

                lock (_lock)
                {
                    if (_disposed == false)
                    {
                        foreach (KeyValuePair<MediaDevice, MediaPlayback> kp in tempDevicesPlaybackState)
                        {
                            // Devices removed while the awaits ran are not added back.
                            if (_mediaDevices.ContainsKey(kp.Key))
                                _mediaDevices[kp.Key] = kp.Value;
                        }
                    }

                    _cancellationToken = cts;
                }

                if (_disposed)
                {
                    // Keeping above code to ensure sync code reset of states, but this makes sure we close the previously stored playback instances
                    EndAllMediaDevices(tempDevicesPlaybackState);
                }
            }

            // The status changes only if some device resumed; otherwise it stays as it was.
            if (playbackResumed)
                Status = PlayerState.Playing;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Resume() -> {playbackResumed}");

            return playbackResumed;
        }

        public void Prepare(Uri fileToPlay = null, bool loop = false, bool stopCurrentPlaying = true, long startPlayingFromPosition = 0)
        {

            // Requires an online device and a file URI. Otherwise the status becomes Unknown, for
            // example when fileToPlay is null.
            if (HasActiveMediaDevices() && fileToPlay != null && fileToPlay.IsFile)
            {
                // Verify no playing is active
                if (IsPlaying)
                    InternalStop();

                // IsPlaying also covers Prepared, Paused and Unknown, so those are stopped first
                // and the state here is Stopped or Completed. Calling Prepare twice in a row
                // therefore succeeds.
                switch (Status)
                {
                    case PlayerState.Stopped:
                    case PlayerState.Completed:
                    case PlayerState.Unknown:
                        IsLooping = loop;
                        FileUri = fileToPlay;
                        // A new source is installed only when none is stored, so an existing one
                        // is kept for the next PlayAsync.
                        Interlocked.CompareExchange(ref _cancellationToken, new CancellationTokenSource(), null);
                        Position = startPlayingFromPosition;
                        // Length is reset after the status changes, so the Prepared event reports
                        // the percentage using the previous length.
                        Status = PlayerState.Prepared;
                        Length = 0;
                        break;
                }
            }
            else
            {
                Status = PlayerState.Unknown;
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Prepare() - State is '{Status}'");
        }
        public async Task<bool> StopAsync()
        {
            // A disposed player reports false and does nothing.
            if (_disposed)
                return false;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Stop()");

            bool success = false;
            // The result is true only when a token existed, meaning playback was prepared or
            // started since the last stop.
            CancellationTokenSource cts = Interlocked.Exchange(ref _cancellationToken, null);
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
                success = true;
            }

            // Every stored handle is ended, whether or not a token was found.
            await EndAllMediaDevicesAsync(_mediaDevices).ConfigureAwait(false);

            // Without a token the status is left as it was.
            if (success)
                Status = PlayerState.Stopped;

            // Stopping also disposes the player: handlers are detached and the device map is
            // cleared. A later PlayAsync finds no active devices and returns false.
            Dispose();
            return success;
        }
        public async Task<bool> PauseAsync()
        {
            // Runs on the thread pool over a snapshot of the handles. Playing handles are paused,
            // an already paused handle counts as success, and the status becomes Paused if any
            // handle succeeded.
            return await Task.Run(() =>
            {
                bool success = false;
                MediaPlayback[] mediaDevices = _mediaDevices.Values.ToArray();
                if (mediaDevices.Any())
                {
                    foreach (MediaPlayback md in mediaDevices)
                    {
                        if (md != null)
                        {
                            switch (md.State)
                            {
                                case MediaPlaybackState.Playing:
                                    success |= md.Pause();
                                    break;

                                case MediaPlaybackState.Paused:
                                    success = true;
                                    break;
                            }
                        }
                    }
                }

                if (success)
                    Status = PlayerState.Paused;

                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Pause() -> {success}");

                return success;
            }).ConfigureAwait(false);
        }

        public bool SeekTo(long position)
        {
            bool success = false;
            // Only handles that report CanSeek are sought. Position is updated only when at least
            // one of them accepted the new position.
            MediaPlayback[] mediaDevices = _mediaDevices.Values.ToArray();
            if (mediaDevices.Any())
            {
                foreach (MediaPlayback md in mediaDevices)
                {
                    if (md != null && md.CanSeek)
                        success |= md.Seek(position);
                }
            }

            if (success)
                Position = position;


            if (_log.IsVerboseEnabled)
                _log.Verbose($"SeekToPosition({position}) -> {success}");

            return success;
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(false) does nothing, so a finalizer would have no work here.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (_log.IsVerboseEnabled)
                _log.Verbose($"Dispose({disposing})");

            if (disposing)
            {
                // Dispose managed resources
                Disposing?.Invoke(this, new SoundPlayerDisposingEventArgs(PlayerId));
                // Disposing is raised before the handlers are cleared, so its subscribers see it
                // exactly once. After this point, late status or property changes reach no one.
                Disposing = null;
                PlayerStatusChanged = null;
                PropertyChanged = null;

                CancellationTokenSource cts = Interlocked.Exchange(ref _cancellationToken, null);
                if (cts != null)
                {
                    // A source already disposed elsewhere throws ObjectDisposedException here, and
                    // that exception is ignored.
                    try
                    {
                        cts.Cancel();
                        cts.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignore..
                    }
                }

                // Handles are ended synchronously and the map is emptied. _disposed is set last,
                // so PlayAsync or ResumeAsync finishing afterwards see it and end the handles they
                // started.
                EndAllMediaDevices(_mediaDevices);
                _mediaDevices.Clear();

                _disposed = true;
            }
        }

        #endregion Methods
    }
}

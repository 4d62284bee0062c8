/*
 * Plays application sounds and arbitrary sound files on audio devices chosen through an injected
 * media device manager, and keeps a registry of live players keyed by player id. An
 * ApplicationSound is turned into a device kind and a file path; that path comes from an 'Audio'
 * setting, or failing that a default in the Media folder. Prepare then resolves the devices for
 * the kind and may stop or refuse players already on them. It creates a SoundPlayer wrapped in a
 * SoundManagerPlayer, registers it and subscribes to its events, and PlayAsync starts it. Player
 * status, property and disposing events drive callbacks, removal of finished players and the
 * aggregate Status with its StateChanged event, and selected-device changes move players to the
 * new device. Every dictionary access happens under _lock, while awaited stops and plays run
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Welnolin;
using Welnolin.Media;
using LanbeNo.Ui.Infrastructure;
using MediaDeviceKind = LanbeNo.Ui.Infrastructure.MediaDeviceKind;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Implements ISoundManager. An entry stays in the registry until the player completes without
    /// a progress delegate, is stopped through the manager, disposes itself, or the manager is
    /// disposed.
    /// </summary>
    public sealed class SoundManager : ISoundManager
    {
        /// <summary>
        /// Guards _soundPlayerIdToPlayerStateMapping. It is also held while Prepare and
        /// ChangeMediaDevice are called on players, which serializes those two calls. It is never
        /// held across an await.
        /// </summary>
        private readonly object _lock = new object();
        private readonly LogWriter _log;
        /// <summary>
        /// Registry of live players keyed by ISoundPlayer.PlayerId. Entries are added in
        /// LoadSoundPlayer and removed by the two stop methods, OnSoundPlayerDisposing,
        /// OnSoundPlayerStatusChanged and Dispose.
        /// </summary>
        private readonly IDictionary<int, SoundManagerPlayer> _soundPlayerIdToPlayerStateMapping = new Dictionary<int, SoundManagerPlayer>();
        /// <summary>
        /// Aggregate state: Playing when any registered player reports PlayerState.Playing,
        /// otherwise Stopped. It is recomputed only in ValidateManagerState.
        /// </summary>
        private SoundManagerState _soundManagerStatus;
        /// <summary>
        /// Set to null in Dispose. After that GetSelectedMediaDeviceForDeviceKind yields no device,
        /// so no new player can be loaded.
        /// </summary>
        private IMediaDeviceManager _deviceManager;
        private bool _disposed;

        public SoundManager(IMediaDeviceManager deviceManager)
        {
            _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            _log = Platform.Current.GetLogWriter("Audio")["SM"];
            // The level set here decides the IsVerboseEnabled and IsDebugEnabled guards used
            // throughout. The Warn and Error calls are not wrapped in such guards.
            _log.Level = Welnolin.Log.LogLevel.None;
            // Removed again in Dispose(true); the finalizer path does not touch this subscription.
            deviceManager.SelectedDeviceChanged += this.DeviceManagerOnSelectedDeviceChanged;
        }

        /// <inheritdoc />
        public event EventHandler<SoundManagerStateEventArgs> StateChanged;

        /// <inheritdoc />
        public SoundManagerState Status
        {
            get => _soundManagerStatus;
            private set
            {
                // StateChanged is raised only on an actual change, so repeated
                // ValidateManagerState calls with the same outcome produce no event.
                if (_soundManagerStatus != value)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Changing status to: {value}");
                    _soundManagerStatus = value;
                    // Raised synchronously on whichever thread called ValidateManagerState, which
                    // is usually a player's status-changed callback.
                    this.RaiseStatusChanged();
                }
            }
        }

        /// <inheritdoc />
        public Task<ISoundPlayerController> PlayAsync(ApplicationSound applicationSound, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
        {
            MediaDeviceKind deviceKind;

            // IncomingCall, IncomingChat, Login and Logout map to Ringtone; every other sound maps
            // to Speaker.
            deviceKind = GetDeviceKindForApplicationSound(applicationSound);

            return this.PlayAsync(deviceKind, applicationSound, loopPlayback, stopCurrentDevicePlaying, progressCallback,propertyChangedCallback);
        }

        /// <inheritdoc />
        public Task<ISoundPlayerController> PlayAsync(MediaDeviceKind deviceKind, ApplicationSound applicationSound, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
        {
            string fileToPlay;

            // An empty result from GetFileToPlay makes Prepare return null, so the returned task
            // completes with null.
            fileToPlay = GetFileToPlay(applicationSound);

            return this.PlayAsync(deviceKind, fileToPlay, loopPlayback, stopCurrentDevicePlaying, progressCallback, propertyChangedCallback);
        }

        /// <inheritdoc />
        public async Task<ISoundPlayerController> PlayAsync(MediaDeviceKind deviceKind, string fileToPlay, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
        {
            const long startPlayingFromPosition = 0;
            SoundManagerPlayer player;

            if (_log.IsDebugEnabled) _log.Debug($"PlayAsync('{deviceKind}', '{fileToPlay}', {loopPlayback}, {stopCurrentDevicePlaying})");

            // Prepare returns null when the path is empty or not a file URI. It also returns null
            // when the device is busy and stopCurrentDevicePlaying is false, or when no device is
            // selected for the kind.
            player = (SoundManagerPlayer)this.Prepare(deviceKind, fileToPlay, loopPlayback, stopCurrentDevicePlaying, progressCallback, propertyChangedCallback, startPlayingFromPosition);
            if (player != null)
            {
                // The wrapper always starts at position 0 and its boolean result is discarded. The
                // wrapper itself is returned so the caller can pause, seek, resume or stop it.
                await player.PlayAsync().ConfigureAwait(false);
            }

            // A null result means nothing was prepared or played.
            return player;
        }

        /// <inheritdoc />
        public ISoundPlayerController Prepare(ApplicationSound sound, bool loopPlayback = false, bool stopActivePlayback = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
        {
            MediaDeviceKind deviceKind = GetDeviceKindForApplicationSound(sound);
            return this.Prepare(deviceKind, sound, loopPlayback, stopActivePlayback, progressCallback, propertyChangedCallback);
        }

        /// <inheritdoc />
        public ISoundPlayerController Prepare(MediaDeviceKind deviceKind, ApplicationSound sound, bool loopPlayback = false, bool stopActivePlaybackOnThisDeviceKind = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
        {
            string fileToPlay = GetFileToPlay(sound);
            const long startPlayingFromPosition = 0;
            // Application sounds always start at position 0.
            return this.Prepare(deviceKind, fileToPlay, loopPlayback, stopActivePlaybackOnThisDeviceKind, progressCallback, propertyChangedCallback, startPlayingFromPosition);
        }

        /// <inheritdoc />
        public ISoundPlayerController Prepare(MediaDeviceKind deviceKind, string fileToPlay, bool loopPlayback = false, bool stopActivePlaybackOnThisDeviceKind = true, Action<SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null, long startPlayingFromPosition = 0)
        {
            const int fromPlayerId = -1; // Since we do not have a player at this point
            Uri fileUri;
            IList<MediaDevice> devices;
            bool deviceIsInUse;

            if (_log.IsDebugEnabled) _log.Debug($"Prepare('{deviceKind}', '{fileToPlay}', {loopPlayback}, {stopActivePlaybackOnThisDeviceKind})");

            // For Ringtone this can hold both the ringtone and the speaker device; see
            // GetMediaDevicesForDeviceKind.
            devices = this.GetMediaDevicesForDeviceKind(deviceKind);
            // With the stop flag true, other players on these devices are stopped without awaiting
            // and this returns false. With it false, this returns true when any undisposed player
            // on them is not Stopped, and then no new player is created.
            deviceIsInUse = this.PrePrepareDevice(fromPlayerId, devices, stopActivePlaybackOnThisDeviceKind);

            SoundManagerPlayer player = null;
            // A whitespace path or a busy device leaves player null.
            if (!string.IsNullOrWhiteSpace(fileToPlay) && !deviceIsInUse)
            {
                // System.Uri throws UriFormatException for a relative or malformed path, so such a
                // configured path ends in an exception rather than a null result.
                fileUri = new Uri(fileToPlay);
                // Only local file URIs are played; a path that parses to another scheme returns
                // null.
                if (fileUri.IsFile)
                {
                    // Resolves the devices for the kind again, then creates the SoundPlayer and
                    // registers it before Prepare is called on it. Returns null when no device is
                    // selected.
                    player = LoadSoundPlayer(deviceKind, progressCallback, propertyChangedCallback);
                    if (player != null)
                    {
                        lock (_lock)
                        {
                            // Runs under _lock, which serializes it with the ChangeMediaDevice
                            // calls in DeviceManagerOnSelectedDeviceChanged. The stop flag and
                            // start position are passed on to the player.
                            player.Player?.Prepare(fileUri, loopPlayback, stopActivePlaybackOnThisDeviceKind, startPlayingFromPosition);
                        }
                    }
                }
            }

            return player;
        }

        /// <summary>
        /// Id-based playback. The player is looked up under the lock and awaited outside it,
        /// because C# forbids await inside a lock statement. Returns false for unknown or disposed
        /// ids.
        /// </summary>
        internal async Task<bool> PlayAsync(int soundPlayerId, long initialPosition = 0)
        {
            bool playingWithSuccess;
            ISoundPlayer soundPlayer;

            if (_log.IsDebugEnabled) _log.Debug($"PlayAsync({soundPlayerId}, @pos={initialPosition})");

            playingWithSuccess = false;
            soundPlayer = null;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(soundPlayerId, out var soundManagerPlayer))
                {
                    soundPlayer = soundManagerPlayer.Player;
                }
            }

            // The disposed check is made after the lock is released, so disposal during the await
            // itself is not covered.
            if (soundPlayer != null && !soundPlayer.IsDisposed)
            {
                playingWithSuccess = await soundPlayer.PlayAsync(initialPosition).ConfigureAwait(false);
            }

            return playingWithSuccess;
        }

        /// <summary>
        /// Same lookup-then-await pattern as the id-based PlayAsync. Here the disposed check is
        /// done both under the lock and again outside it.
        /// </summary>
        internal async Task<bool> PauseAsync(int playerId)
        {
            bool successfulPause;
            ISoundPlayer soundPlayer;

            if (_log.IsVerboseEnabled) _log.Verbose($"PauseAsync({playerId})");

            successfulPause = false;
            soundPlayer = null;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(playerId, out var playerState))
                {
                    var state = playerState.Player;
                    if (state != null && !state.IsDisposed)
                    {
                        soundPlayer = state;
                    }
                }
            }

            // The second IsDisposed test covers a player disposed between leaving the lock and
            // this line.
            if (soundPlayer != null && !soundPlayer.IsDisposed)
            {
                successfulPause = await soundPlayer.PauseAsync().ConfigureAwait(false);
            }
            else
            {
                // This branch is also taken for ids that are not in the registry at all.
                _log.Warn($"PauseAsync({playerId}) : Player was already disposed..");
            }

            if (_log.IsDebugEnabled) _log.Debug($"PauseAsync({playerId}) -> {successfulPause}");

            return successfulPause;
        }

        /// <summary>
        /// Reads IsPlaying under the lock; unknown or disposed ids report false.
        /// </summary>
        public bool IsPlaying(int id)
        {
            bool playing;

            playing = false;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(id, out var playerState))
                {
                    var state = playerState.Player;
                    if (state != null && !state.IsDisposed)
                    {
                        playing = playerState.Player.IsPlaying;
                    }
                }
            }

            return playing;
        }

        /// <summary>
        /// Stops, unhooks, disposes and unregisters every player whose FileUri equals the sound's
        /// resolved file. Returns true when at least one StopAsync reported success.
        /// </summary>
        public async Task<bool> StopAllPlayersPlayingSpecificSoundAsync(ApplicationSound sound)
        {
            IList<SoundManagerPlayer> playersThatIsAbleToStop;
            Uri fileUri;

            if (_log.IsVerboseEnabled) _log.Verbose($"StopAsync() : sound={sound}:");

            // None counts as stopped and no player is touched.
            if (sound == ApplicationSound.None) return true;

            bool successfullyStopped = false;
            playersThatIsAbleToStop = null;
            fileUri = null;
            string fileToPlay = GetFileToPlay(sound);
            // If the sound resolves to no file or to a non-file URI, the snapshot stays null and
            // the method returns false.
            if (!string.IsNullOrWhiteSpace(fileToPlay))
            {
                fileUri = new Uri(fileToPlay);
                if (fileUri.IsFile)
                {
                    lock (_lock)
                    {
                        // A snapshot copy is made so the awaits below run without holding the
                        // lock.
                        if (_soundPlayerIdToPlayerStateMapping.Any())
                            playersThatIsAbleToStop = new List<SoundManagerPlayer>(_soundPlayerIdToPlayerStateMapping.Values);
                    }
                }
            }

            List<int> playerIdsToRemove = new List<int>();
            if (playersThatIsAbleToStop != null && playersThatIsAbleToStop.Any())
            {
                foreach (var state in playersThatIsAbleToStop)
                {
                    // A player whose FileUri is null counts as a match, because
                    // GetValueOrDefault(true) turns the null comparison into true.
                    if ((state.Player.FileUri?.Equals(fileUri)).GetValueOrDefault(true))
                    {
                        ISoundPlayer player = state.Player;
                        if (player != null)
                        {
                            // Disposing is detached before the stop, so a disposal triggered by
                            // stopping does not reach OnSoundPlayerDisposing and remove or dispose
                            // this entry there.
                            player.Disposing -= this.OnSoundPlayerDisposing;

                            bool stopped = await player.StopAsync().ConfigureAwait(false);
                            playerIdsToRemove.Add(player.PlayerId);
                            // The status and property handlers stay attached during the awaited
                            // stop. Its final status change can therefore still reach
                            // OnSoundPlayerStatusChanged and the caller's delegates.
                            player.PropertyChanged -= this.OnSoundPlayerPropertyChanged;
                            player.PlayerStatusChanged -= this.OnSoundPlayerStatusChanged;

                            successfullyStopped |= stopped;
                        }

                        // Unless the player is already disposed, disposing the wrapper sends a
                        // final progress callback and an IsDisposed property notification, then
                        // disposes the player.
                        state.Dispose();
                    }
                }

                if (playerIdsToRemove.Any())
                {
                    lock (_lock)
                    {
                        foreach (var playerId in playerIdsToRemove)
                        {
                            // Removal is a second locked pass. Remove simply returns false for ids
                            // that a status callback already took out during the stop.
                            _soundPlayerIdToPlayerStateMapping.Remove(playerId);
                        }
                    }

                    if (_log.IsVerboseEnabled) _log.Verbose($"Stopping soundplayers({sound}) so removed them. Got {_soundPlayerIdToPlayerStateMapping.Count} soundplayers left");
                }
            }
            if (_log.IsDebugEnabled) _log.Debug($"StopAllPlayersPlayingSpecificSoundAsync('{sound}') -> {successfullyStopped}");
            return successfullyStopped;
        }

        /// <summary>
        /// Empties the registry under the lock, then stops, unhooks and disposes every snapshot
        /// entry. Returns true if any stop succeeded, and false when nothing was registered.
        /// </summary>
        public async Task<bool> StopAllAsync()
        {
            if (_log.IsVerboseEnabled) _log.Verbose("StopAllAsync()");

            bool success = false;
            IList<SoundManagerPlayer> players = null;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.Any())
                {
                    players = new List<SoundManagerPlayer>(_soundPlayerIdToPlayerStateMapping.Values);
                    // Because the registry is cleared first, OnSoundPlayerStatusChanged finds no
                    // entry for these ids during the stops. It skips disposal and the progress
                    // callback and only recomputes Status.
                    _soundPlayerIdToPlayerStateMapping.Clear();
                    if (_log.IsVerboseEnabled) _log.Verbose($"Stopping all soundplayers so removed them. Got {_soundPlayerIdToPlayerStateMapping.Count} soundplayers left");
                }
            }

            // This has to be outside the lock since it in the end will trigger OnSoundPlayerStatusChanged which will dispose players and remove them
            if (players != null && players.Any())
            {
                foreach (var state in players)
                {
                    ISoundPlayer player = state.Player;
                    if (player != null)
                    {
                        // Handlers are detached only after the awaited stop, so the stop's own
                        // events still arrive.
                        bool stopped = await player.StopAsync().ConfigureAwait(false);
                        player.PropertyChanged -= this.OnSoundPlayerPropertyChanged;
                        player.PlayerStatusChanged -= this.OnSoundPlayerStatusChanged;
                        player.Disposing -= this.OnSoundPlayerDisposing;

                        success |= stopped;
                    }

                    // Disposes each wrapper even when its player is null; when the player is not
                    // yet disposed, the wrapper's delegates fire once more.
                    state.Dispose();
                }
            }
            if (_log.IsDebugEnabled) _log.Debug($"StopAllAsync() -> {success}");

            return success;
        }

        /// <inheritdoc />
        public void Play(ApplicationSound sound, bool loop = false, bool stopCurrentDevicePlaying = true)
        {
            if (_log.IsDebugEnabled) _log.Debug($"Play(sound='{sound}', loop='{loop}', stop-current-playing='{stopCurrentDevicePlaying}')");

            // The task is handed to Forget and not awaited, so Play returns before playback starts
            // and the controller is not returned.
            this.PlayAsync(sound, loop, stopCurrentDevicePlaying).Forget();
        }

        /// <summary>
        ///     Plays the target DTMF (numeric) sound
        /// </summary>
        /// <notes>
        ///     Only buttons 0 to 9, # and * are supported
        /// </notes>
        /// <param name="digit">The digit for button to be clicked.</param>
        public void PlayDtmfTone(string digit)
        {
            if (_log.IsDebugEnabled) _log.Debug("PlayDtmfTone('" + digit + "')");

            if (!string.IsNullOrWhiteSpace(digit))
            {
                // The trimmed text names the file, with '*' mapped to 'star' and '#' to 'square';
                // for example '5' plays media/dtmf-5.wav beside the entry assembly. The two
                // comparisons use the untrimmed input, so ' *' keeps '*' as the resource name.
                string resource = digit.Trim();
                if (string.Equals(digit, "*", StringComparison.InvariantCultureIgnoreCase))
                {
                    resource = "star";
                }
                else if (string.Equals(digit, "#", StringComparison.InvariantCultureIgnoreCase))
                {
                    resource = "square";
                }

                var assemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // No directory for the entry assembly means nothing is played and nothing is
                // logged.
                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    return;
                }
                // This path uses the lowercase folder name 'media'.
                var soundResource = Path.Combine(assemblyLocation, "media", "dtmf-" + resource + ".wav");
                FileInfo file = new FileInfo(soundResource);
                if (!file.Exists)
                {
                    _log.Warn($"Missing file for dtmf digit '{resource}' expected path '{soundResource}')");
                    // DTMF sound is not critical to the application
                    return;
                }

                // Always plays on the Speaker kind from the start, without looping, and stops
                // whatever is on that device; the task is not awaited.
                this.PlayAsync(MediaDeviceKind.Speaker, soundResource, false, true).Forget();
            }
        }

        /// <summary>
        ///     Validate the managers state
        /// </summary>
        private void ValidateManagerState()
        {
            if (_log.IsVerboseEnabled) _log.Verbose("ValidateManagerState()");

            bool atLeastOnePlayerActive = false;
            lock (_lock)
            {
                // Scans under the lock for any player whose Status is Playing. The Status setter
                // runs after the lock is released, so StateChanged handlers never run with _lock
                // held.
                if (_soundPlayerIdToPlayerStateMapping.Any())
                {
                    foreach (var playerState in _soundPlayerIdToPlayerStateMapping.Values)
                    {
                        if (playerState?.Player?.Status == PlayerState.Playing)
                        {
                            atLeastOnePlayerActive = true;
                            break;
                        }
                    }
                }
            }

            // Stopped is also the result when the registry is empty.
            this.Status = atLeastOnePlayerActive ? SoundManagerState.Playing : SoundManagerState.Stopped;
        }

        private void RaiseStatusChanged()
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe between the null
            // check and the call from leaving it null.
            EventHandler<SoundManagerStateEventArgs> handler = this.StateChanged;

            if (handler != null)
            {
                // Carries the status already stored by the setter.
                SoundManagerStateEventArgs eventArgs = new SoundManagerStateEventArgs(_soundManagerStatus);
                if (_log.IsVerboseEnabled) _log.Verbose("RaiseStatusChanged()");

                handler(this, eventArgs);
            }
        }

        /// <summary>
        /// The playerId lets a caller exempt one player from being stopped. Prepare passes -1 for
        /// it.
        /// </summary>
        private bool PrePrepareDevice(int playerId, IList<MediaDevice> devices, bool stopPlayersCurrentlyUsingTheDevice = true)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"PrePrepareDevice(playerId: {playerId}, stopPlayersCurrentlyUsingTheDevice: {stopPlayersCurrentlyUsingTheDevice})");

            bool deviceIsInUse = false;

            if (devices != null && devices.Any())
            {
                foreach (var device in devices)
                {
                    // Collects players whose HasMediaDevice reports this device, as a snapshot
                    // taken under the lock.
                    IList<ISoundPlayer> playersUsingDevice = GetSoundPlayersUsingDevice(device);
                    if (playersUsingDevice != null && playersUsingDevice.Any())
                    {
                        if (stopPlayersCurrentlyUsingTheDevice)
                        {
                            // Invoked async since these can take some time to complete
                            foreach (var player in playersUsingDevice)
                            {
                                // The stops are not awaited, so the new player may be prepared
                                // while the old ones are still stopping.
                                if (player != null && !player.IsDisposed && player.PlayerId != playerId)
                                    player.StopAsync().Forget();
                            }
                        }
                        else
                        {
                            foreach (var player in playersUsingDevice)
                            {
                                if (!player.IsDisposed)
                                {
                                    // Any status other than Stopped, including Disposing, marks
                                    // the device busy and ends the scan of this device's players.
                                    // The outer loop still goes through the remaining devices.
                                    if (player.Status != PlayerState.Stopped || player.Status == PlayerState.Disposing)
                                    {
                                        deviceIsInUse = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"PrePrepareDevice({playerId}, {devices}, {stopPlayersCurrentlyUsingTheDevice}) -> {deviceIsInUse}");

            return deviceIsInUse;
        }

        /// <summary>
        /// Returns a new list, empty when nothing matches, so callers can iterate and call into the
        /// players outside the lock.
        /// </summary>
        private IList<ISoundPlayer> GetSoundPlayersUsingDevice(MediaDevice device)
        {
            List<ISoundPlayer> availablePlayer = new List<ISoundPlayer>();

            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.Any())
                {
                    foreach (var playerState in _soundPlayerIdToPlayerStateMapping.Values)
                    {
                        ISoundPlayer player = playerState?.Player;
                        if (player != null && player.HasMediaDevice(device))
                        {
                            availablePlayer.Add(player);
                        }
                    }
                }
            }

            return availablePlayer;
        }

        /// <inheritdoc />
        public string GetFileToPlay(ApplicationSound sound)
        {
            // An empty string is the shared signal for nothing to play; Prepare and the stop
            // method both test for it.
            if (sound == ApplicationSound.None)
            {
                return "";
            }

            // Sound file configuration
            string applicationAssemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Default files live in the 'Media' folder beside the entry assembly.
            DirectoryInfo mediaDirectory = new DirectoryInfo(Path.Combine(applicationAssemblyLocation, "Media"));
            // Sounds without a default name, such as those falling to the discard arm, get an
            // empty name.
            string defaultFile = sound switch
            {
                ApplicationSound.IncomingCall => "wp_incoming_call.wav",
                ApplicationSound.OutboundCall => "wp_outbound_call.wav",
                ApplicationSound.CallBusy => "wp_call_busy.wav",
                ApplicationSound.CallFailure => "wp_call_error.wav",
                ApplicationSound.ConferenceJoin => "wp_conference_join.wav",
                ApplicationSound.ConferenceLeave => "wp_conference_leave.wav",
                ApplicationSound.Disconnect => "wp_call_disconnected.wav",
                ApplicationSound.IncomingChat => "wp_incoming_chat.wav",
                ApplicationSound.Login => "wp_login.wav",
                ApplicationSound.Logout => "wp_logout.wav",
                _ => "",
            };
            string defaultFileToPlay = mediaDirectory.FullName;
            // With no default name the fallback stays the Media directory path itself. File.Exists
            // returns false for a directory, so such a sound plays only if a setting names a file.
            if (!string.IsNullOrWhiteSpace(defaultFile))
            {
                defaultFileToPlay = Path.Combine(defaultFileToPlay, defaultFile);
            }

            // Five sounds read named RingTone keys. Any other sound reads 'Sound' plus its enum
            // name; for example CallBusy reads 'SoundCallBusy'.
            string settingFile = sound switch
            {
                ApplicationSound.IncomingCall => "RingToneInbound",
                ApplicationSound.OutboundCall => "RingToneOutbound",
                ApplicationSound.Login => "RingToneLogin",
                ApplicationSound.Logout => "RingToneLogout",
                ApplicationSound.Disconnect => "RingToneWhenCallHungup",
                _ => string.Intern($"Sound{sound}"),
            };

            // Reads the 'Audio' section, using the computed default as the fallback. A configured
            // value replaces the default entirely.
            string fileToPlay = LanbeNoSettings.GetSetting<string>("Audio", settingFile, defaultFileToPlay);

            // An empty or whitespace setting turns the sound off.
            if (string.IsNullOrWhiteSpace(fileToPlay))
            {
                // No sound configured for '{sound}'
                return "";
            }

            // A configured path that does not exist logs an error and returns empty. It does not
            // fall back to the default file.
            if (File.Exists(fileToPlay))
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Found file '{fileToPlay}' for '{sound}'");
            }
            else
            {
                _log.Error($"Unable to locate file '{fileToPlay}' for '{sound}'");
                return "";
            }

            return fileToPlay;
        }

        private MediaDeviceKind GetDeviceKindForApplicationSound(ApplicationSound sound)
        {
            // Speaker is the default kind; only the four sounds below are sent to Ringtone.
            MediaDeviceKind deviceKind = MediaDeviceKind.Speaker;
            if (sound == ApplicationSound.IncomingCall || sound == ApplicationSound.IncomingChat || sound == ApplicationSound.Login || sound == ApplicationSound.Logout)
            {
                deviceKind = MediaDeviceKind.Ringtone;
            }
            if (_log.IsVerboseEnabled) _log.Verbose($"GetDeviceKindForApplicationSound('{sound}') -> '{deviceKind}'");
            return deviceKind;
        }

        private MediaDevice GetSelectedMediaDeviceForDeviceKind(MediaDeviceKind deviceKind)
        {
            MediaDevice device = null;
            // _deviceManager is null after Dispose, which makes this return null.
            if (_deviceManager != null)
            {
                device = _deviceManager.GetSelectedDeviceForKind(deviceKind);
            }
            if (_log.IsVerboseEnabled) _log.Verbose($"GetSelectedMediaDeviceForDeviceKind('{deviceKind}') -> '{device}'");
            return device;
        }

        private IList<MediaDevice> GetMediaDevicesForDeviceKind(MediaDeviceKind deviceKind)
        {
            List<MediaDevice> devices = new List<MediaDevice>();

            // For Ringtone there are four outcomes. Both devices are used (ringtone first) when
            // both are selected and differ, and only the ringtone when no speaker is selected.
            // Only the speaker is used when there is no ringtone device or it equals the speaker,
            // and the list is empty when neither is selected.
            if (deviceKind == MediaDeviceKind.Ringtone)
            {
                MediaDevice ringtoneDevice = this.GetSelectedMediaDeviceForDeviceKind(MediaDeviceKind.Ringtone);
                MediaDevice speakerDevice = this.GetSelectedMediaDeviceForDeviceKind(MediaDeviceKind.Speaker);

                if (speakerDevice != null && ringtoneDevice != null && !ringtoneDevice.Equals(speakerDevice))
                {
                    devices.Add(ringtoneDevice);
                    devices.Add(speakerDevice);
                }
                else if (speakerDevice == null)
                {
                    if (ringtoneDevice != null)
                    {
                        devices.Add(ringtoneDevice);
                    }
                }
                else if (ringtoneDevice == null || ringtoneDevice.Equals(speakerDevice))
                {
                    devices.Add(speakerDevice);
                }
            }
            else
            {
                // Other kinds yield the selected device, or an empty list when none is selected.
                MediaDevice device = this.GetSelectedMediaDeviceForDeviceKind(deviceKind);
                if (device != null)
                {
                    devices.Add(device);
                }
            }

            return devices;
        }

        /// <summary>
        /// Used as a cheap pre-check in DeviceManagerOnSelectedDeviceChanged. It returns true as
        /// soon as one registered player reports the device.
        /// </summary>
        private bool HaveAnyPlayerWithSpecificDeviceLoaded(MediaDevice device)
        {
            bool isInUse = false;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.Any())
                {
                    foreach (var playerState in _soundPlayerIdToPlayerStateMapping.Values)
                    {
                        if (playerState.Player.HasMediaDevice(device))
                        {
                            isInUse = true;
                            break;
                        }
                    }
                }
            }
            if (_log.IsVerboseEnabled) _log.Verbose($"HaveAnyPlayerWithSpecificDeviceLoaded('{device}') -> {isInUse}");
            return isInUse;
        }

        /// <summary>
        /// Returns null with a warning when the kind resolves to no device.
        /// </summary>
        private SoundManagerPlayer LoadSoundPlayer(MediaDeviceKind kind, Action<SoundPlayerProgressEventArgs> progressDelegate, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback)
        {
            SoundManagerPlayer managerPlayer = null;

            IList<MediaDevice> devices = GetMediaDevicesForDeviceKind(kind);
            if (devices.Any())
            {
                SoundPlayer soundPlayer = new SoundPlayer(devices);
                lock (_lock)
                {
                    managerPlayer = new SoundManagerPlayer(soundPlayer, progressDelegate, propertyChangedCallback);
                    // Dictionary.Add throws ArgumentException if an entry with this PlayerId is
                    // already registered.
                    _soundPlayerIdToPlayerStateMapping.Add(soundPlayer.PlayerId, managerPlayer);
                }
                // Handlers are attached after registration, because every handler finds its entry
                // by looking up the sender's PlayerId.
                soundPlayer.PropertyChanged += this.OnSoundPlayerPropertyChanged;
                soundPlayer.PlayerStatusChanged += this.OnSoundPlayerStatusChanged;
                soundPlayer.Disposing += this.OnSoundPlayerDisposing;

                if (_log.IsDebugEnabled) _log.Debug($"LoadSoundPlayer('{kind}') -> {soundPlayer.PlayerId} - Loaded with {devices.Count} devices");
            }
            else
            {
                _log.Warn($"Could not LoadSoundPlayer('{kind}') because could not find any device for MediaDeviceKind");
            }

            return managerPlayer;
        }

        private void OnSoundPlayerDisposing(object sender, SoundPlayerDisposingEventArgs e)
        {
            // Ids of zero or below are ignored.
            if (e == null || e.PlayerId <= 0) return;

            // Removes the entry, detaches the handlers and disposes the wrapper, all under _lock.
            // The wrapper calls the caller's progress and property delegates only when the player
            // is not yet disposed, and those calls run with the lock held.
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(e.PlayerId, out var playerState))
                {
                    _soundPlayerIdToPlayerStateMapping.Remove(e.PlayerId);
                    if (_log.IsVerboseEnabled) _log.Verbose($"Soundplayer ({e.PlayerId}) disposed so removing reference");

                    ISoundPlayer player = playerState.Player;
                    if (player != null)
                    {
                        player.PropertyChanged -= this.OnSoundPlayerPropertyChanged;
                        player.PlayerStatusChanged -= this.OnSoundPlayerStatusChanged;
                        player.Disposing -= this.OnSoundPlayerDisposing;
                    }

                    playerState.Dispose();

                    if (_log.IsVerboseEnabled) _log.Verbose($"Got {_soundPlayerIdToPlayerStateMapping.Count} soundplayers left");
                }
            }
        }

        private void OnSoundPlayerStatusChanged(object sender, SoundPlayerProgressEventArgs e)
        {
            if (e == null || !(sender is ISoundPlayer player)) return;
            if (_log.IsVerboseEnabled) _log.Verbose($"OnSoundPlayerStatusChanged('{sender}', '{e}')");

            SoundManagerPlayer playerState = null;
            lock (_lock)
            {
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(player.PlayerId, out playerState))
                {
                    ISoundPlayer state = playerState.Player;

                    // Completed is the only state that ends a non-looping player here.
                    bool reachedTheEnd = e.State == PlayerState.Completed;

                    // If there is a delegate it is expected to handle the dispose etc. of the player
                    if (!playerState.HasProgressDelegate)
                    {
                        // Auto-cleanup applies only to wrappers without a progress delegate. For
                        // those, a missing player or a non-looping player reaching Completed leads
                        // to removal, unhooking and disposal. Wrappers with a delegate stay
                        // registered.
                        if (state == null || (!state.IsLooping && reachedTheEnd))
                        {
                            _soundPlayerIdToPlayerStateMapping.Remove(player.PlayerId);
                            if (state != null)
                            { 
                                if (_log.IsVerboseEnabled) _log.Verbose($"Non looping soundplayer reached the end ({state.Position} == {state.Length}) so it will be disposed and removed.");
                                state.PropertyChanged -= this.OnSoundPlayerPropertyChanged;
                                state.PlayerStatusChanged -= this.OnSoundPlayerStatusChanged;
                                state.Disposing -= this.OnSoundPlayerDisposing;
                            }

                            // Disposal here runs under the lock and may call the caller's property
                            // delegate.
                            playerState.Dispose();
                            
                            if (_log.IsVerboseEnabled) _log.Verbose($"Got {_soundPlayerIdToPlayerStateMapping.Count} soundplayers left");

                            // Set to null so the call below is skipped; without a progress
                            // delegate there would be nothing to call anyway.
                            playerState = null;
                        }
                    }
                }
            }
            // Invoked outside the lock. Ids not found in the registry get no callback.
            playerState?.PlayerProgressDelegate?.Invoke(e);
            // Status is recomputed after every status event, including those from unregistered
            // players.
            this.ValidateManagerState();
        }

        private void OnSoundPlayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e == null || !(sender is ISoundPlayer player)) return;

            Action<ISoundPlayer, PropertyChangedEventArgs> propertyChanged = null;
            lock (_lock)
            {
                // The delegate is looked up under the lock and called outside it. Players without
                // one, or missing from the registry, return early.
                if (_soundPlayerIdToPlayerStateMapping.TryGetValue(player.PlayerId, out var playerState))
                {
                    propertyChanged = playerState.PlayerPropertyDelegate;
                }
            }

            if (propertyChanged == null) return;

            // Position changes are left out of the verbose log.
            if (_log.IsVerboseEnabled && e.PropertyName != nameof(ISoundPlayer.Position)) _log.Verbose("SoundPlayerOnPropertyChanged('" + e.PropertyName + "')");

            propertyChanged(player, e);
        }

        /// <summary>
        ///     Moves the players using the previously selected device to the newly selected device
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e"><see cref="SelectedDeviceChangedEventArgs"/> instance containing the event data.</param>
        private void DeviceManagerOnSelectedDeviceChanged(object sender, SelectedDeviceChangedEventArgs e)
        {
            if (e == null) return;
            if (_log.IsVerboseEnabled) _log.Verbose($"DeviceManagerOnSelectedDeviceChanged('{sender}', '{e}')");

            // The pre-check takes and releases the lock, and the move below takes it again.
            if (this.HaveAnyPlayerWithSpecificDeviceLoaded(e.OldDevice))
            {
                lock (_lock)
                {
                    // ToArray copies the values, and each player still holding the old device is
                    // moved with ChangeMediaDevice under the lock.
                    var soundPlayers = _soundPlayerIdToPlayerStateMapping.Values.ToArray();
                    foreach (var soundManagerPlayer in soundPlayers)
                    {
                        if (soundManagerPlayer.Player.HasMediaDevice(e.OldDevice))
                        {
                            soundManagerPlayer.Player.ChangeMediaDevice(e.OldDevice, e.NewDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Finalizes an instance of the <see cref="SoundManager"/> class.
        /// </summary>
        ~SoundManager()
        {
            // With disposing false nothing is released and _disposed stays false.
            this.Dispose(false);
        }

        /// <summary>
        ///     Dispose of the SoundManager instance
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is skipped because Dispose(true) already did the work.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///     Dispose of the SoundManager instance
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Disposing SoundManager..");

                // The device manager is detached first so no device-change callback arrives during
                // teardown. Nulling it makes any later Prepare find no devices.
                var mediaDeviceManager = _deviceManager;
                _deviceManager = null;
                if (mediaDeviceManager != null)
                {
                    mediaDeviceManager.SelectedDeviceChanged -= this.DeviceManagerOnSelectedDeviceChanged;
                }

                IList<SoundManagerPlayer> players = null;
                lock (_lock)
                {
                    if (_soundPlayerIdToPlayerStateMapping.Any())
                    {
                        players = new List<SoundManagerPlayer>(_soundPlayerIdToPlayerStateMapping.Values);
                        // The registry is emptied while the handlers stay attached. During
                        // disposal OnSoundPlayerDisposing and OnSoundPlayerStatusChanged therefore
                        // find no entry and do no further removal, though the latter still calls
                        // ValidateManagerState.
                        _soundPlayerIdToPlayerStateMapping.Clear();
                    }
                }

                // This has to be outside the lock since it in the end will trigger OnSoundPlayerStatusChanged which will dispose players and remove them
                if (players != null && players.Any())
                {
                    // Dispose of all remaining players
                    foreach (var managerPlayer in players)
                    {
                        // Players are disposed without being stopped first; each wrapper still
                        // sends its final delegate calls if its player is live.
                        managerPlayer?.Dispose();
                    }
                }

                // All subscribers are dropped, so a later status change raises nothing.
                this.StateChanged = null;
            }
            // After Dispose(true) this is true and later calls return immediately.
            _disposed = disposing;
        }

        /// <summary>
        ///     Internal player class to block access to setting delegate for <see cref="SoundPlayerProgressEventArgs"/>.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public sealed class SoundManagerPlayer : ISoundPlayerController
        {
            /// <summary>
            /// Tracks this wrapper's own disposal, which IsDisposed reports; it is separate from
            /// the player's IsDisposed.
            /// </summary>
            private bool _disposed;

            /// <summary>
            /// Initializes a new instance of the <see cref="SoundManagerPlayer"/> class.
            /// </summary>
            /// <param name="player">The player.</param>
            /// <param name="progressDelegate">The delegate to be invoked when progress is updated during playback</param>
            /// <param name="propertyChangedCallback">The delegate to be invoked when a player property changes value during playback</param>
            public SoundManagerPlayer(ISoundPlayer player, Action<SoundPlayerProgressEventArgs> progressDelegate = null, Action<ISoundPlayer, PropertyChangedEventArgs> propertyChangedCallback = null)
            {
                this.Player = player;
                this.PlayerProgressDelegate = progressDelegate;
                this.PlayerPropertyDelegate = propertyChangedCallback;
            }

            /// <summary>
            /// Gets the player.
            /// </summary>
            /// <value>
            /// The player.
            /// </value>
            public ISoundPlayer Player { get; }

            /// <summary>
            ///     Gets the current player delegate, will be invoked when the state of the player has a progress change
            /// </summary>
            /// <value>
            /// The player delegate.
            /// </value>
            public Action<SoundPlayerProgressEventArgs> PlayerProgressDelegate { get; private set; }

            /// <summary>
            /// Gets the player property delegate, will be invoked when a Player property change value
            /// </summary>
            /// <value>
            /// The player property delegate.
            /// </value>
            public Action<ISoundPlayer, PropertyChangedEventArgs> PlayerPropertyDelegate { get; private set; }

            /// <summary>
            /// Gets a value indicating whether this instance has progress delegate.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance has progress delegate; otherwise, <c>false</c>.
            /// </value>
            public bool HasProgressDelegate => this.PlayerProgressDelegate != null;

            /// <summary>
            /// Gets a value indicating whether this instance has property delegate.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance has property delegate; otherwise, <c>false</c>.
            /// </value>
            public bool HasPropertyDelegate => this.PlayerPropertyDelegate != null;

            /// <inheritdoc />
            public void SeekTo(long position)
            {
                long seekPosition = position;
                // Positions at or past Length wrap to 0. For example, with Length 5000,
                // SeekTo(5000) seeks to 0 while 4999 is passed through; values below Length,
                // negative ones included, pass unchanged.
                if (seekPosition >= Player.Length)
                {
                    seekPosition = 0;
                }
                Player.SeekTo(seekPosition);
            }

            /// <inheritdoc />
            public Task<bool> PlayAsync()
            {
                // Always plays from position 0, so an earlier seek or pause position is not kept;
                // ResumeAsync is the call that continues.
                return Player.PlayAsync(0);
            }

            /// <inheritdoc />
            public Task<bool> PauseAsync()
            {
                return Player.PauseAsync();
            }

            /// <inheritdoc />
            public Task<bool> ResumeAsync()
            {
                return Player.ResumeAsync();
            }

            /// <inheritdoc />
            public Task<bool> StopAsync()
            {
                return Player.StopAsync();
            }

            /// <inheritdoc />
            public bool IsDisposed => _disposed;

            /// <inheritdoc />
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
            /// </summary>
            /// <param name="disposing">if set to <c>true</c> [disposing].</param>
            private void Dispose(bool disposing)
            {
                if (_disposed) return;
                if (disposing)
                {
                    // If the player is already disposed, no final callbacks are sent.
                    if (!Player.IsDisposed)
                    {
                        // A final progress event carries the current status and position with the
                        // literal 100. It is followed by an IsDisposed property notification, both
                        // before the player is disposed.
                        PlayerProgressDelegate?.Invoke(new SoundPlayerProgressEventArgs(Player.PlayerId, Player.Status, 100, Player.Position));
                        PlayerPropertyDelegate?.Invoke(Player, new PropertyChangedEventArgs(nameof(ISoundPlayer.IsDisposed)));
                        Player.Dispose();
                    }
                    // The delegates are dropped in every case, so no later callback reaches the
                    // caller through this wrapper.
                    PlayerProgressDelegate = null;
                    PlayerPropertyDelegate = null;
                }
                // After Dispose(true) further calls return at the guard above.
                _disposed = disposing;
            }
        }
    }
}

/*
 * Handles a recorded call or voicemail whose audio is downloaded on demand into a temporary .wav
 * file, played through a sound player controller, and optionally copied to the user's Downloads
 * folder. The public playback methods first call SetupAsync, which downloads the audio if needed
 * and then asks the sound manager for a controller. The controller's progress callback then drives
 * PlayerState and Position, and it drops the controller when playback completes or stops. Before
 * playback starts, the shared broker is told so it can pause the previous recording. Disposing
 * stops any controller and deletes the playback file in the background, retrying on failure.
 */
using Welnolin;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Helpers;
using LanbeNo.Ui.Infrastructure.Results;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// Derived types supply RecordingType, which picks the file name prefix used when saving, and
    /// Refresh.
    /// </summary>
    public abstract class RecordedCall : Recording
    {
        #region -- Fields ---
        /// <summary>
        /// Makes Dispose do its cleanup only once after a disposing call.
        /// </summary>
        private bool _isDisposed = false;
        private string _fromAddress;
        private string _fromName;
        private BitmapImage _picture;
        private Uri _uri;
        private bool _isDownloading;
        private bool _isDownloaded;
        /// <summary>
        /// Local audio path; after a download it points at the temp file, and Dispose deletes
        /// whatever file it names.
        /// </summary>
        private string _playbackFilename;
        private long _length;
        /// <summary>
        /// Null until PrepareAsync succeeds, and reset to null on Completed/Stopped and in Dispose,
        /// so IsPrepared turns false and the next playback call prepares a fresh controller.
        /// </summary>
        private ISoundPlayerController _soundPlayerController;
        /// <summary>
        /// Last known playback offset. It is passed to Prepare as the start position and used in
        /// SeekTo before play or resume, so a re-created controller continues where the old one
        /// left off.
        /// </summary>
        private long _position;
        private PlayerState _playerState;
        #endregion

        #region -- Publics --- //////////////////////////////////////////////////

        protected abstract CallRecordingType RecordingType { get; }

        public abstract void Refresh();

        public RecordingPlaybackBroker Broker { get; set; }

        public string FromAddress
        {
            get { return _fromAddress; }
            // The address becomes the Title only while no name is set, so a known name keeps
            // priority whichever setter runs first.
            set
            { if (SetValue(ref _fromAddress, value, nameof(FromAddress)))
                if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(FromName)) { Title = value; } }
        }

        public string FromName
        {
            get { return _fromName; }
            // A non-blank name always replaces Title, including one taken from FromAddress
            // earlier.
            set
            { if (SetValue(ref _fromName, value, nameof(FromName)))
                if (!string.IsNullOrWhiteSpace(value)) { Title = value; } }
        }

        public bool HaveFromName
        { get { return ! string.IsNullOrEmpty(_fromName); } }

        public bool HaveFromAddress
        { get { return ! string.IsNullOrEmpty(_fromAddress); } }

        public BitmapImage Picture
        {
            get { return _picture; }
            set
            { if ( _picture != value)
                { _picture = value;
                    OnPropertyChanged(nameof(Picture)); } }
        }

        public Uri Uri
        {
            get { return _uri; }
            set
            { if ( _uri != value)
                { _uri = value;
                    OnPropertyChanged(nameof(Uri)); } }
        }

        public string PlaybackFilename
        {
            get { return _playbackFilename; }
            protected set
            {
                if (_playbackFilename != value)
                {
                    _playbackFilename = value;
                    OnPropertyChanged(nameof(PlaybackFilename));
                }
            }
        }

        public long Length
        {
            get { return _length; }
            set
            {
                if (_length != value)
                {
                    _length = value;
                    OnPropertyChanged(nameof(Length));
                }
            }
        }

        public bool IsDownloading
        {
            get { return _isDownloading; }
            internal set
            { if (_isDownloading != value)
                {
                    _isDownloading = value;
                    OnPropertyChanged(nameof(IsDownloading)); } }
        }

        public bool IsDownloaded
        {
            get { return _isDownloaded; }
            internal set
            { if (_isDownloaded != value)
                { _isDownloaded = value;
                    OnPropertyChanged(nameof(IsDownloaded)); } }
        }

        private AudioDownloadResult DownloadResult { get; set; }

        /// <summary>
        /// The field is copied to a local so that a concurrent reset to null between the null check
        /// and the IsDisposed read cannot dereference null.
        /// </summary>
        public bool IsPrepared
        { get { var spc = _soundPlayerController; return spc != null && !spc.IsDisposed; } }

        public bool IsPlaying
        { get { return PlayerState == PlayerState.Playing; } }

        public PlayerState PlayerState
        {
            get { return _playerState; }
            // IsPlaying is derived from this value, so both change notifications are raised
            // together.
            set
            {
                if (_playerState != value)
                {
                    if(_log.IsVerboseEnabled) _log.Verbose($"PlayerState set to: '{value}'");
                    _playerState = value;
                    OnPropertyChanged(nameof(PlayerState));
                    OnPropertyChanged(nameof(IsPlaying));
                }
            }
        }

        public long Position
        {
            get { return _position; }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    OnPropertyChanged(nameof(Position));
                }
            }
        }

        /// <summary>
        /// Returns false when the download yields no file; if a controller already exists, the
        /// short-circuit below skips PrepareAsync. DownloadAsync returns the existing file when
        /// PlaybackFilename already names one, so no network fetch happens then.
        /// </summary>
        private async Task<bool> SetupAsync()
        {
            if (_log.IsVerboseEnabled) { _log.Verbose($"SetupAsync()"); }
            if (!IsDownloaded)
            {
                var newFileName = await DownloadAsync(PlaybackFilename).ConfigureAwait(false);
                if (newFileName == null || !newFileName.Exists)
                {
                    return false;
                }

                PlaybackFilename = newFileName.FullName;
                // Set here, not inside DownloadAsync, so IsDownloaded only turns true once the
                // file is confirmed to exist and is recorded as PlaybackFilename.
                IsDownloaded = true;
            }

            return IsPrepared || await PrepareAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on the thread pool. A controller is created only when none exists and a file name
        /// is known, starting at Position and with both callbacks registered. It returns true for
        /// an existing or new controller, and SignalListened runs only when a new one is created.
        /// </summary>
        private async Task<bool> PrepareAsync()
        {
            return await Task.Run(() =>
            {
                if (_log.IsVerboseEnabled) { _log.Verbose("PrepareSoundPlayer()"); }

                var spc = _soundPlayerController;
                var fileName = PlaybackFilename;

                if (spc == null && !string.IsNullOrWhiteSpace(fileName))
                {
                    spc = ClientService.ClientContext.SoundManager.Prepare(
                        MediaDeviceKind.Headset,
                        fileName,
                        progressCallback: OnPlayerProgressCallback,
                        propertyChangedCallback: OnPropertyChangedCallback,
                        startPlayingFromPosition: Position);

                    if (spc != null)
                    {
                        _soundPlayerController = spc;

                        SignalListened();
                    }
                }

                return spc != null;
            });

        }

        /// <summary>
        /// Prepares the controller if needed, then pauses only while playing; it returns false when
        /// not playing or when setup fails. The broker calls this on the previously playing
        /// recording.
        /// </summary>
        [SuppressMessage("ReSharper", "ArgumentsStyleStringLiteral")]
        public async Task<bool> PauseAsync()
        {
            if (_log.IsVerboseEnabled) { _log.Verbose("PauseAsync()"); }

            bool canPause = IsPrepared;
            if (!canPause)
            {
                canPause = await SetupAsync().ConfigureAwait(true);
            }

            var spc = _soundPlayerController;
            return canPause
                   && IsPlaying
                   && spc != null
                   && await spc.PauseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Starts playback only when not already playing. Prepared goes to ResumeAsync, while
        /// Unknown, Completed, Paused and Stopped go to PlayAsync, which also notifies the broker.
        /// It returns false if setup fails or playback is already running.
        /// </summary>
        [SuppressMessage("ReSharper", "ArgumentsStyleStringLiteral")]
        public async Task<bool> ToggleResumeAsync()
        {
            var canPause = IsPrepared;
            if (!canPause)
            {
                canPause = await SetupAsync().ConfigureAwait(true);
            }

            if (canPause && !IsPlaying)
            {
                switch (PlayerState)
                {
                    case PlayerState.Unknown:
                    case PlayerState.Completed:
                    case PlayerState.Paused:
                    case PlayerState.Stopped:
                        return await PlayAsync().ConfigureAwait(false);
                    case PlayerState.Prepared:
                        return await ResumeAsync().ConfigureAwait(false);
                    case PlayerState.Playing:
                        if(_log.IsVerboseEnabled) _log.Verbose("ToggleResumeAsync() : Already playing!!");
                        return true;
                    default:return false;
                }

                
            }
            return false;
        }

        [SuppressMessage("ReSharper", "ArgumentsStyleStringLiteral")]
        public async Task<bool> TogglePauseAsync()
        {
            if (_log.IsVerboseEnabled) { _log.Verbose("TogglePauseAsync()"); }

            if (await SetupAsync().ConfigureAwait(true) && IsPlaying)
            {
                if(_log.IsVerboseEnabled) _log.Verbose("TogglePauseAsync() : Pausing..");
                await PauseAsync().ConfigureAwait(false);
                return true;
            }
            else
            {
                if(_log.IsVerboseEnabled) _log.Verbose("TogglePauseAsync() : Already paused!!");
                return false;
            }
        }

        /// <summary>
        /// Prepares if needed, notifies the broker, seeks to Position and starts the controller; it
        /// returns false if setup failed, playback is already running, or no controller exists.
        /// </summary>
        public async Task<bool> PlayAsync()
        {
            if (_log.IsVerboseEnabled) { _log.Verbose("PlayAsync()"); }
            bool canPlay = IsPrepared;
            
            if (!canPlay)
            {
                canPlay = await SetupAsync().ConfigureAwait(true);
            }

            if (canPlay && !IsPlaying)
            {
                var broker = Broker;
                if (broker != null)
                {
                    // Awaited before starting so the broker can pause another recording first and
                    // two recordings do not play at once.
                    await broker.PlayingAsync(this).ConfigureAwait(true);
                }

                var spc = _soundPlayerController;
                if (spc != null)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Playing {PlaybackFilename}...");

                    // Seeking to the stored Position makes playback continue from the last
                    // reported progress instead of the beginning.
                    spc.SeekTo(Position);
                    return await spc.PlayAsync();
                }
            }

            return false;
        }

        /// <summary>
        /// Same flow as PlayAsync but without notifying the broker; reached from ToggleResumeAsync
        /// for the Prepared state.
        /// </summary>
        private async Task<bool> ResumeAsync(bool wasPlaying = false)
        {
            if (_log.IsVerboseEnabled) { _log.Verbose("ResumeAsync()"); }

            bool canPlay = IsPrepared;
            if (!canPlay)
            {
                canPlay = await SetupAsync().ConfigureAwait(true) ;
            }

            if (canPlay && !IsPlaying)
            {
                var spc = _soundPlayerController;
                if (spc != null)
                {
                    spc.SeekTo(Position);

                    return await spc.ResumeAsync();
                }
            }

            return false;
        }

        /// <summary>
        /// When nothing is playing it returns true at once; with a controller present it returns
        /// the controller's stop result.
        /// </summary>
        public async Task<bool> StopAsync()
        {
            if (_log.IsVerboseEnabled) { _log.Verbose("StopAsync()"); }
            if (IsPlaying)
            {
                var spc = _soundPlayerController;
                if (spc != null)
                {
                    return await spc.StopAsync();
                }
                else
                if(_log.IsVerboseEnabled) _log.Verbose($"Stopping {PlaybackFilename}...");
                    
                OnPropertyChanged(nameof(IsPlaying));
                Broker?.Stopped(this);
            }
            return true;
        }

        /// <summary>
        /// Uses the local audio file if it exists, otherwise downloads it, then copies it to
        /// Downloads under a free name. It returns the copy, or null on failure, and any exception
        /// is logged and turned into null.
        /// </summary>
        public async Task<FileInfo> SaveToDiskAsync(LogWriter log)
        {
            try
            {
                var showing = _playbackFilename;
                FileInfo audioFile = null;
                if (!string.IsNullOrWhiteSpace(showing) && File.Exists(showing))
                {
                    audioFile = new FileInfo(showing);
                }
                else
                { 
                    audioFile = await DownloadAsync(showing).ConfigureAwait(true);
                }

                if (audioFile.Exists)
                {
                    // Writing the field directly updates the path without raising PropertyChanged
                    // for PlaybackFilename.
                    _playbackFilename = audioFile.FullName;
                    var newFile = CopyFileToDownloadFolder(log, audioFile);
                    if (newFile.Exists)
                    {
                        return newFile;
                    }
                }
              
            }
            catch (Exception e)
            {
                log.Error("Error when saving message to disk", e);
            }

            return null;
        }

        /// <summary>
        /// Returns the existing file when the path exists, and File.Exists is false for null or
        /// empty paths, so those download. Otherwise it fetches through the parameterless overload,
        /// writes the audio to a new temp file, sets Length to the file size in bytes and keeps the
        /// result for GetFileExtension. On failure it clears DownloadResult and returns null.
        /// </summary>
        private async Task<FileInfo> DownloadAsync(string destinationFile)
        {
            if (File.Exists(destinationFile))
            {
                return new FileInfo(destinationFile);
            }

            IsDownloading = true;
            IsDownloaded = false;
            
            var msg = await DownloadAsync().ConfigureAwait(true);

            IsDownloading = false;
            FileInfo audioFile = null;
            if (msg.Success)
            {
                // Path.GetTempFileName creates an empty file at the returned path; appending
                // ".wav" gives a different, new path that the stream below creates.
                var tempFile = Path.GetTempFileName() + ".wav" ;
                using (
                    var fs = new FileStream(
                        tempFile, 
                        FileMode.OpenOrCreate, 
                        FileAccess.ReadWrite, 
                        FileShare.ReadWrite,
                        512, 
                        FileOptions.None))
                using (var audioStream = msg.Audio)
                {
                    // Rewinds so the copy starts at the first byte regardless of where the stream
                    // was left.
                    audioStream.Seek(0, SeekOrigin.Begin);
                    await audioStream.CopyToAsync(fs).ConfigureAwait(true);
                    fs.Close();

                    audioFile = new FileInfo(tempFile);
                    // This is the byte size; OnPropertyChangedCallback later replaces it with the
                    // player's own Length when the player reports one.
                    Length = audioFile.Length;
                    DownloadResult = msg;
                }
            }
            else
            {
                DownloadResult = null;
            }
            return audioFile;
        }

        /// <summary>
        /// Returns null when the source is missing or the chosen destination already exists;
        /// GetFilename normally picks a name that does not exist yet.
        /// </summary>
        private FileInfo CopyFileToDownloadFolder(LogWriter log ,FileInfo sourceFile)
        {
            string directoryPath = KnownFolders.GetPath(KnownFolder.Downloads);
            var destinationFile = GetFilename(directoryPath);
            log.Info("Copying message to folder: [" + directoryPath + "] filename: [" + destinationFile + "]");

            if (sourceFile.Exists && !File.Exists(destinationFile))
            {
                return sourceFile.CopyTo(destinationFile);
            }

            return null;
        }

        /// <summary>
        /// Builds "&lt;prefix&gt; &lt;created time as yyyy-MM-dd HHmmss&gt;&lt;extension&gt;". If
        /// that file exists, it tries " (1)", then " (2)" and so on before the extension until a
        /// free name is found; the postfix increment makes the first suffix 1.
        /// </summary>
        private string GetFilename(string directoryPath)
        {
            string prefix = GetPrefix();
            var extension = GetFileExtension();
            var destinationName = $"{prefix} {DateCreated:yyyy-MM-dd HHmmss}{extension}";
            var destinationPath = Path.Combine(directoryPath, destinationName);

            int count = 1;
            while(File.Exists(destinationPath))
            {
                destinationName = $"{prefix} {DateCreated:yyyy-MM-dd HHmmss} ({count++}){extension}";
                destinationPath = Path.Combine(directoryPath, destinationName);
            }

            return destinationPath;
        }

        /// <summary>
        /// A call recording gets the recording title, and every other type gets the voicemail
        /// title; a missing resource yields an empty prefix.
        /// </summary>
        private string GetPrefix()
        {
            if (RecordingType == CallRecordingType.Recording)
            {
                return LanbeNo.Ui.Infrastructure.Properties.Resources.CallRecordingTitle ?? "";
            }
            else
            {
                return LanbeNo.Ui.Infrastructure.Properties.Resources.VoiceMailTitle ?? "";
            }
        }

        /// <summary>
        /// Takes the extension from the downloaded file name, for example "msg.mp3" gives ".mp3".
        /// It falls back to ".wav" when there is no download result, no name or no extension.
        /// </summary>
        private string GetFileExtension()
        {
            var originalFilename = DownloadResult?.Filename;
            if (string.IsNullOrEmpty(originalFilename))
            {
                return ".wav";
            }

            var fileInfo = new FileInfo(originalFilename);
            var extension = fileInfo.Extension;

            if (!string.IsNullOrEmpty(extension))
            {
                return extension;
            }

            return ".wav";
        }


        #endregion

        #region -- Overrides ---

        /// <summary>
        /// Only the player's Length is mirrored onto this object; other property changes are
        /// ignored.
        /// </summary>
        private void OnPropertyChangedCallback(ISoundPlayer player, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Length")
            {
                Length = player.Length;
            }
        }

        /// <summary>
        /// Maps controller progress onto this object. While playing, Position follows the player
        /// except on the first report after Paused, so the stored offset is not overwritten then.
        /// Completed or Stopped drops the controller and turns off the speaker phone, so the next
        /// play prepares a new controller from Position.
        /// </summary>
        private void OnPlayerProgressCallback(SoundPlayerProgressEventArgs e)
        {
            if(_log.IsVerboseEnabled) _log.Verbose($"PlayerProgress event for player: {e}");

            var previous = PlayerState;
            switch (e.State)
            {

                case PlayerState.Playing:

                    if (previous != PlayerState.Paused)
                    {
                        Position = e.Position;
                    }
                    break;

                case PlayerState.Completed:
                case PlayerState.Stopped:
                    if(_log.IsVerboseEnabled) _log.Verbose("Playback completed, reseting sound player..");
                    _soundPlayerController = null;
                    ClientService.ClientContext.MediaDeviceManager.DeactivateSpeakerPhone();
                    break;
            }

            // Assigned last so the switch above can compare against the previous state.
            PlayerState = e.State;
        }
         

        /// <summary>
        /// Detaches the broker and controller before stopping the old controller synchronously,
        /// then deletes the local audio file.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                Broker = null;
                var controller = _soundPlayerController;
                _soundPlayerController = null;
                if (controller != null)
                {
                    AsyncHelper.RunSync(async () => await controller.StopAsync());
                }

                DeleteFile(_log, PlaybackFilename);
            }
            _isDisposed = disposing;
        }

        /// <summary>
        /// Runs in the background without being awaited. It tries the delete up to 10 times, 500 ms
        /// apart, stops at the first success and logs each failure.
        /// </summary>
        private static void DeleteFile(LogWriter log, string filename)
        {
            // best effort to delete the temp file from disk
            if (string.IsNullOrWhiteSpace(filename) || !File.Exists(filename))
            {
                return;
            }
            Task.Run(async () => {

                var maxAttempts = 10;
                var attempts = 1;
                while(attempts <= maxAttempts)
                {
                    try
                    {
                        File.Delete(filename);
                        if(log?.IsVerboseEnabled ?? false) log.Verbose($"Successfully removed file {filename} after {attempts} attempts");
                        break;
                    }
                    catch (Exception e)
                    {
                        log?.Error("Failed to remove temporary voicemail while disposing", e);
                    }

                    if (attempts < maxAttempts)
                    {
                        log?.Warn("Waiting a bit before trying to remove file from disk");
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                    attempts++;
                }

                return;

            }).ConfigureAwait(false).Forget();
        }
        #endregion
    }
}

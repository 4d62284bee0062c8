using System;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides methods for managing and controlling sound players.
    /// </summary>
    public interface ISoundManager : IDisposable
    {
        /// <summary>
        /// Raised when the state of the manager has changed. E.g if a sound player was activated or deactivated.
        /// </summary>
        event EventHandler<SoundManagerStateEventArgs> StateChanged;

        /// <summary>
        /// The manager's current state, which StateChanged reports when it changes.
        /// </summary>
        SoundManagerState Status { get; }

        /// <summary>
        /// Creates a player controller based on a predefined sound.
        /// </summary>
        /// <param name="applicationSound"></param>
        /// <param name="loopPlayback"></param>
        /// <returns></returns>
        ISoundPlayerController Prepare(ApplicationSound applicationSound, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null);

        /// <summary>
        /// Creates a player controller based on the specified sound file
        /// </summary>
        /// <param name="deviceKind"></param>
        /// <param name="fileToPlay"></param>
        /// <returns></returns>
        ISoundPlayerController Prepare(MediaDeviceKind deviceKind, string fileToPlay, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null, long startPlayingFromPosition = 0L);

        /// <summary>
        /// Prepare only creates a controller and does not start playback. Call PlayAsync on it, or
        /// use the PlayAsync overloads, to start. The sound goes to the device selected for the
        /// given kind. When stopCurrentDevicePlaying is true, the default, whatever that device is
        /// already playing is stopped first. progressCallback receives progress events and
        /// propertyChangedCallback receives player property changes. Only the file overload can
        /// start from a given position.
        /// </summary>
        ISoundPlayerController Prepare(MediaDeviceKind deviceKind,
            ApplicationSound applicationSound,
            bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null);

        /// <summary>
        /// Creates and starts a player based on predefined sound
        /// </summary>
        /// <param name="applicationSound"></param>
        /// <param name="loopPlayback"></param>
        /// <returns></returns>
        Task<ISoundPlayerController> PlayAsync(ApplicationSound applicationSound, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null);

        /// <summary>
        /// Creates and starts a player based on specified media file
        /// </summary>
        /// <param name="deviceKind"></param>
        /// <param name="fileToPlay"></param>
        /// <param name="loopPlayback"></param>
        /// <param name="stopCurrentDevicePlaying"></param>
        /// <returns></returns>
        Task<ISoundPlayerController> PlayAsync(MediaDeviceKind deviceKind, string fileToPlay, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null);

        /// <summary>
        /// Creates and starts a player based on the specified media file
        /// </summary>
        /// <param name="deviceKind"></param>
        /// <param name="applicationSound"></param>
        /// <param name="loopPlayback"></param>
        /// <param name="stopCurrentDevicePlaying"></param>
        /// <returns></returns>
        Task<ISoundPlayerController> PlayAsync(MediaDeviceKind deviceKind, ApplicationSound applicationSound, bool loopPlayback = false, bool stopCurrentDevicePlaying = true, Action<LanbeNo.Ui.Infrastructure.Events.SoundPlayerProgressEventArgs> progressCallback = null, Action<ISoundPlayer, System.ComponentModel.PropertyChangedEventArgs> propertyChangedCallback = null);

        /// <summary>
        /// Stops all players that is playing the specified sound
        /// </summary>
        /// <param name="applicationSound"></param>
        /// <returns></returns>
        Task<bool> StopAllPlayersPlayingSpecificSoundAsync(ApplicationSound applicationSound);

        /// <summary>
        /// Stops and disposes of all players
        /// </summary>
        /// <returns></returns>
        Task<bool> StopAllAsync();

        /// <summary>
        /// Ids match ISoundPlayer.PlayerId.
        /// </summary>
        bool IsPlaying(int soundPlayerId);

        /// <summary>
        /// Plays the specified sound a single time
        /// </summary>
        /// <param name="applicationSound"></param>
        void Play(ApplicationSound applicationSound, bool loop = false, bool stopCurrentDevicePlaying = true);

        /// <summary>
        /// Plays the keypad tone for one digit.
        /// </summary>
        void PlayDtmfTone(string digit);

        /// <summary>
        /// Returns the file behind a predefined sound, for callers that need the file rather than
        /// playback.
        /// </summary>
        string GetFileToPlay(ApplicationSound applicationSound);
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin.Media;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A single audio player that can output to several devices. Position and Length are in
    /// seconds.
    /// </summary>
    public interface ISoundPlayer : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised when the player's status or progress changes.
        /// </summary>
        event EventHandler<SoundPlayerProgressEventArgs> PlayerStatusChanged;
        /// <summary>
        /// Raised before disposal, so owners can release their references to the player.
        /// </summary>
        event EventHandler<SoundPlayerDisposingEventArgs> Disposing;

        bool IsDisposed { get; }
        int PlayerId { get; }

        PlayerState Status { get; }

        /// <summary>
        /// Gets the current postion of the file being played, in seconds
        /// </summary>
        /// <value>The current postion.</value>
        long Position { get; }

        /// <summary>
        /// Gets the length of the associated file
        /// </summary>
        /// <value>The length in seconds.</value>
        long Length { get; }

        /// <summary>
        /// Gets a flag indicating whether or not this player is currently playing audio.
        /// </summary>
        bool IsPlaying { get; }

        /// <summary>
        /// Shows whether the player is enabled.
        /// </summary>
        bool IsEnabled { get; }

        bool IsLooping { get; }

        Uri FileUri { get; }

        /// <summary>
        /// A player can output to more than one device at once.
        /// </summary>
        IList<MediaDevice> Devices { get; }

        bool HasMediaDevice(MediaDevice device);

        /// <summary>
        /// Replaces the whole device list, unlike the add, change and remove calls below.
        /// </summary>
        void SetMediaDevices(IList<MediaDevice> devices);

        void AddMediaDevice(MediaDevice mediaDevice);

        /// <summary>
        /// Swaps one output device for another in place.
        /// </summary>
        void ChangeMediaDevice(MediaDevice oldDevice, MediaDevice newDevice);

        void RemoveMediaDevice(MediaDevice mediaDevice);

        /// <summary>
        /// Prepare must run before PlayAsync. With no file, the file already set on the player is
        /// used. Position is in seconds.
        /// </summary>
        void Prepare(Uri fileToPlay = null, bool loop = false, bool stopCurrentPlaying = true, long startPlayingFromPosition = 0L);

        Task<bool> PlayAsync(long initialPosition = 0L);

        Task<bool> PauseAsync();

        Task<bool> ResumeAsync();

        Task<bool> StopAsync();

        /// <summary>
        /// Returns false when the position cannot be reached, for example beyond Length.
        /// </summary>
        bool SeekTo(long position);
    }
}

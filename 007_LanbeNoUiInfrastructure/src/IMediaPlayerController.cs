namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Defines a generic interface for media playback.
    /// </summary>
    public interface IMediaPlayerController
    {
        /// <summary>
        /// Reports the current playback state after the Play, Pause and Stop calls.
        /// </summary>
        MediaPlayerState MediaState { get; }

        void Play();

        void Pause();

        void Stop();
    }
}

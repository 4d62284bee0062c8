/*
 * Pending is 0; Initialized, Stopped and Faulted alias Pending, Completed and Error.
 */
namespace Welnolin.Media
{
    public enum MediaPlaybackState
    {
        Pending,
        Playing,
        Paused,
        Completed,
        Error,
        Aborted,

        Initialized = Pending,
        Stopped = Completed,
        Faulted = Error
    }
}

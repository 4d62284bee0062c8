/*
 * Media player states, from Unknown through fast forwarding.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum MediaPlayerState
    {
        Unknown,
        Stopped,
        Playing,
        Paused,
        Rewinding,
        FastForwarding
    }
}

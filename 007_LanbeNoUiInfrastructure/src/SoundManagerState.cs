/*
 * Sound manager states, from Unknown to Disposed.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum SoundManagerState
    {
        Unknown,
        Playing,
        Stopped,
        Disposed
    }
}

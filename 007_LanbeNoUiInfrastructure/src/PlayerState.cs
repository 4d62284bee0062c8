/*
 * Player lifecycle states, including Prepared, Completed and Disposing.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum PlayerState
    {
        Unknown,
        Stopped,
        Prepared,
        Playing,
        Paused,
        Completed,

        Disposing
    }
}

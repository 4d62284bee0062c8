/*
 * Lists the states a monitor can be in.
 */
namespace Welnolin.LanbeNo.Wallboard
{
    public enum WBMonitorState
    {
        /// <summary>
        /// Init is 0, so an unassigned field of this type reads Init.
        /// </summary>
        Init,
        Running,
        Paused,
        Error,
        Disposed
    }
}

/*
 * Reasons an update runs: timer, user request, call ended, critical download completed, or idle.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum UpdateReason
    {
        Timer,
        UserRequest,
        CallEnded,
        CriticalDownloadCompleted,

        NowIdle
    }
}

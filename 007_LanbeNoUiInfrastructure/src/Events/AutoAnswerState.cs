/*
 * Progress states for an automatic-answer countdown: progressed, ended or aborted.
 */
namespace LanbeNo.Ui.Infrastructure.Events
{
    public enum AutoAnswerState
    {
        CountDownProgressed,
        EndReached,
        Aborted
    }
}

/*
 * Search progress and outcome states.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum SearchStatus
    {
        Searching,
        NotFound,
        Found,

        Completed
    }
}

/*
 * Carries the text of a search.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ISearchEventArgs
    {
        string Text { get; }
    }
}

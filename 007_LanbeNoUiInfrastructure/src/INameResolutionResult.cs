/*
 * Holds a resolved item, a flag telling whether one exists, and the SearchStatus.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface INameResolutionResult
    {
        ILanbeNoNameResolutionItem ResolvedItem { get; }

        bool HaveResolvedItem { get; }

        SearchStatus State { get; }
    }
}

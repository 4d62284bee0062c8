/*
 * Holds a search status and an optional resolved item, both fixed at construction;
 * HaveResolvedItem depends only on the item being non-null, not on the status.
 */
using System.Diagnostics;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    [DebuggerStepThrough]
    public class NameResolutionResult : INameResolutionResult
    {
        #region Construction
        public NameResolutionResult(SearchStatus state, ILanbeNoNameResolutionItem resolvedItem = null)
        {
            State = state;
            ResolvedItem = resolvedItem;
        }
        #endregion

        #region Properties
        public ILanbeNoNameResolutionItem ResolvedItem { get; }
        public bool HaveResolvedItem => ResolvedItem != null;
        public SearchStatus State { get; }
        #endregion
    }
}

/*
 * A disposable subscription that takes search result updates and can be cancelled.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface INameResolutionSubscription : IDisposable
    {
        void UpdateSearchResult(IResolveNameResultEventArgs args);

        void Cancel();
    }
}

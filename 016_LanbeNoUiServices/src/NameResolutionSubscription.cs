/*
 * Links one callback to one topic. The topic pushes each outcome through UpdateSearchResult, and
 * Cancel or Dispose detaches the callback and removes the subscription from the topic. Dispose
 * runs its Cancel once; Cancel itself may be called again at any time.
 */
using System;
using System.Diagnostics;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    [DebuggerStepThrough]
    public sealed class NameResolutionSubscription : INameResolutionSubscription, IDisposable
    {
        #region Fields
        private bool _disposed;
        private readonly NameResolutionTopic _topic;
        private NameResolvedDelegate _dataChanged;
        #endregion

        #region Construction
        public NameResolutionSubscription(NameResolutionTopic topic, NameResolvedDelegate nameResolved)
        {
            _topic = topic ?? throw new ArgumentNullException(nameof(topic));
            _dataChanged = nameResolved;
        }

        #endregion

        #region Methods
        public void UpdateSearchResult(IResolveNameResultEventArgs searchResult)
        {
            // A null argument throws; a cleared or null callback makes the call a no-op.
            if (searchResult == null) throw new ArgumentNullException(nameof(searchResult));

            _dataChanged?.Invoke(this, searchResult);
        }

        public void Cancel()
        {
            // The callback is cleared first. A notification that already copied the topic's list
            // can still call UpdateSearchResult on this subscription, but the call then invokes
            // nothing. A repeated Cancel is harmless because Remove ignores an absent entry.
            _dataChanged = null;
            _topic.Unsubscribe(this);
        }

        public override string ToString()
        {
            return $"{_topic}";
        }
        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Cancel();
            }

            _disposed = disposing;
        }
        #endregion
    }
}

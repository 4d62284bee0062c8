/*
 * Tracks one search term: its current result, the last notification sent and the subscribers
 * waiting for it. A topic starts in Searching, and SetResult replaces the result and notifies.
 * Only NotFound, or Completed with an item that has a name, produces a notification. That
 * notification is cached so later subscribers get it at once. The subscriber list is locked; the
 * result fields are not, and readers take local copies of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    [System.Diagnostics.DebuggerStepThrough]
    public sealed class NameResolutionTopic : INameResolutionTopic, IDisposable
    {
        #region Fields
        private bool _disposed;
        private INameResolutionResult _result;
        /// <summary>
        /// Null until the first notification is sent, and never cleared afterwards. A later
        /// Completed item without a name leaves the older notification in place.
        /// </summary>
        private IResolveNameResultEventArgs _lastSearchResult;
        private readonly LogWriter _log;
        private readonly List<INameResolutionSubscription> _subscriptions;
        #endregion


        #region Construction
        public NameResolutionTopic(LogWriter log, string searchTerm)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            SearchTerm = searchTerm ?? throw new ArgumentNullException(nameof(searchTerm));
            // Starts as Searching, so the service's re-evaluation skips this topic until its first
            // search has finished.
            _result = new NameResolutionResult(SearchStatus.Searching, null);
            _subscriptions = new List<INameResolutionSubscription>();

            if (_log.IsDebugEnabled)
                _log.Debug("New topic created for '" + searchTerm + "'");
        }
        #endregion


        #region Methods
        public INameResolutionSubscription CreateAndAddSubscription(NameResolvedDelegate dataChangedCallback)
        {
            var returnValue = new NameResolutionSubscription(this, dataChangedCallback);

            // Subscribed before the cached result is read, so a notify that runs at the same
            // moment either finds this subscription or has already cached its result here.
            Subscribe(returnValue);

            // The callback can run here, on the caller's thread, before this method returns. If a
            // notification arrives between Subscribe and this read, the new subscription can
            // receive the same result twice.
            var lastSearchResult = _lastSearchResult;
            if (lastSearchResult != null)
                returnValue.UpdateSearchResult(lastSearchResult);

            return returnValue;
        }

        public void Subscribe(INameResolutionSubscription subscription)
        {
            lock (_subscriptions)
            {
                // Adding the same subscription twice keeps a single entry.
                if (_subscriptions.Contains(subscription) == false)
                    _subscriptions.Add(subscription);
            }
        }

        public void Unsubscribe(INameResolutionSubscription subscription)
        {
            lock (_subscriptions)
                _subscriptions.Remove(subscription);
        }

        public void SetResult(ILanbeNoNameResolutionItem data)
        {
            // A null item means NotFound and anything else means Completed. Completed still
            // notifies only when the item has a name.
            var searchStatus = (data == null)
                 ? SearchStatus.NotFound
                 : SearchStatus.Completed;

            if (_log.IsDebugEnabled)
                _log.Debug($"Updating topic: {SearchTerm}# with '{data}', new-status: {searchStatus}");

            var result = new NameResolutionResult(searchStatus, data);
            _result = result;

            NotifyDataChanged();
        }
        public string SearchTerm { get; }

        public INameResolutionResult Result => _result;


        /// <summary>
        /// Example: an item with HaveName false becomes Completed but falls to the default branch,
        /// so nobody is notified. Search then skips the topic because it has an item, and
        /// re-evaluation skips it because it is not NotFound. The initial Searching state also
        /// falls to the default branch.
        /// </summary>
        public void NotifyDataChanged()
        {
            var result = _result;
            if (result == null)
                return;

            var resolvedItem = _result.ResolvedItem;

            IResolveNameResultEventArgs args;
            switch (result.State)
            {
                case SearchStatus.NotFound:
                    args = new ResolveNameResultEventArgs(SearchTerm, SearchStatus.NotFound, null);
                    break;
                case SearchStatus.Completed when (resolvedItem.HaveName):
                    args = new ResolveNameResultEventArgs(SearchTerm, SearchStatus.Completed, resolvedItem);
                    break;
                default:
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose($"{SearchTerm}# Still searching, wont send status update");
                        }

                        return;
                    }
            }

            _lastSearchResult = args;

            INameResolutionSubscription[] subscriptionCopy;
            // The list is copied under the lock and the callbacks run outside it, so a callback
            // can Cancel, and thus modify the list, without disturbing the loop.
            lock (_subscriptions)
            {
                subscriptionCopy = _subscriptions.ToArray();
            }

            // The try wraps the whole loop, so a callback that throws stops delivery to the
            // subscribers after it. The error is logged.
            try
            {
                if (_log.IsDebugEnabled)
                    _log.Debug($"{SearchTerm}# Updating {subscriptionCopy.Length} subscriptions with searchresult {args}");

                foreach (var subscription in subscriptionCopy)
                    subscription.UpdateSearchResult(args);
            }
            catch (Exception ex)
            {
                _log.Error($"Error when updating search result for topic {SearchTerm}:{result.State}", ex);
            }
        }

        public override string ToString()
        {
            return string.Format("'{0}' : '{1}'", SearchTerm, _result.State);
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
                lock (_subscriptions)
                {
                    // Each Dispose cancels its subscription, and that calls Unsubscribe, which
                    // re-enters this lock on the same thread and removes the entry. Iterating a
                    // copy keeps the loop valid while the list shrinks.
                    foreach (var subscription in _subscriptions.ToArray())
                        ((IDisposable)subscription).Dispose();

                    if (_subscriptions.Any())
                        _subscriptions.Clear();
                }
            }

            _disposed = disposing;
        }
        #endregion
    }
}

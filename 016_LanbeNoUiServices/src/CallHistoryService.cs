/*
 * Keeps an in-memory list of call history entries, newest first, and raises HistoryLoaded whenever
 * that list is replaced or changes. Starting the service kicks off an unawaited full load through
 * a "call-history" query, and the data object monitor's created, updated and deleted events then
 * keep the list in step by object id. Every read and write of the list locks on the list itself,
 * and entries leave it through Clear or a delete, which dispose them outside the lock. When the
 * client reports a date change, each entry is refreshed on a background task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using LanbeNo.Ui.Infrastructure;
using Welnolin;

namespace LanbeNo.Ui.Services
{
    public sealed class CallHistoryService<TParent> : ServiceBase<TParent>, ICallHistoryService where TParent : class
    {
        /// <summary>
        /// Makes Dispose run its cleanup at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Raised after every full load, even an empty one, and after each monitor event that
        /// actually changed the list; never raised while the lock is held.
        /// </summary>
        public event EventHandler HistoryLoaded;

        /// <summary>
        /// Sorted by DateCreatedUtc descending by AddCallHistory, and also the lock object for
        /// every access in this class.
        /// </summary>
        private readonly List<CallHistory> _history = new List<CallHistory>();

        public CallHistoryService(TParent owner) : base(Platform.Current.GetLogWriter("ContentService")["CallHistory"])
        {
            Owner = owner;
        }

        protected override void OnStarting()
        {
            var clientService = ClientService.ClientContext;

            clientService.SetServiceStateChanged(this);

            // Date-change handling is only wired for an owner that is an identity IUser; removing
            // the handler before adding it keeps a repeated start from subscribing twice.
            if (Owner is IUser user)
            {
                if (user.IsIdentityUser)
                {
                    clientService.PropertyChanged -= OnClientService_PropertyChanged;
                    clientService.PropertyChanged += OnClientService_PropertyChanged;
                }
            }

            // Important! DO NOT await because we are in a non-async method.
            LoadCallHistoryAsync().Forget();
        }

        protected override void OnStopping()
        {
            var clientService = ClientService.ClientContext;

            // Removed whether or not OnStarting added it, so stopping needs no knowledge of the
            // owner.
            clientService.PropertyChanged -= OnClientService_PropertyChanged;

            clientService.SetServiceStateChanged(this);
        }

        #region Registration and handling of call history DOM

        // Called directly after connect to cp. Hook all your event handlers to the data object monitor.
        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"CallHistory data object monitor created for context: '{dataMonitor.Context.Id}'");
            }

            // UnregisterDataObjectMonitor must detach these same three handlers, or the monitor
            // keeps calling into this service.
            dataMonitor.DataObjectCreated += OnCallHistory_Created;
            dataMonitor.DataObjectDeleted += OnCallHistory_Deleted;
            dataMonitor.DataObjectUpdated += OnCallHistory_Updated;
        }

        // Hook off all your call history event handlers.
        public override void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"CallHistory data object monitor removed for context: '{dataMonitor.Context.Id}'");
            }

            dataMonitor.DataObjectCreated -= OnCallHistory_Created;
            dataMonitor.DataObjectDeleted -= OnCallHistory_Deleted;
            dataMonitor.DataObjectUpdated -= OnCallHistory_Updated;
        }

        private void OnCallHistory_Created(MDataObjectMonitor arg1, DataObject dataObject)
        {
            // Null for data objects that are not call history, which are then ignored.
            var historyObject = dataObject.AsCallHistory();

            if (historyObject != null)
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"OnDataObjectCallHistoryCreatedEventHandler({historyObject.OtherParty}).");
                }

                var refreshTriggered = false;

                // The lock is taken here as well as inside the helpers; C# locks are reentrant, so
                // the nested locks in Add, Update and Delete do not block, and the add-or-replace
                // runs as one step. If the id already exists, AddCallHistory returns false and
                // UpdateCallHistory deletes and re-adds it, so a repeated create replaces the
                // entry.
                lock (_history)
                {
                    // if not AddCallHistory(historyObject) then UpdateCallHistory(historyObject)
                    refreshTriggered = AddCallHistory(historyObject) || UpdateCallHistory(historyObject);
                }

                // NOTE! The HistoryLoaded event must be outside the lock because the App binds this event
                // to the ObservableCollection and the beans in this service does not match the UI until
                // a refresh.
                if (refreshTriggered)
                {
                    HistoryLoaded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnCallHistory_Updated(MDataObjectMonitor arg1, DataObject dataObject)
        {
            var historyObject = dataObject.AsCallHistory();

            // An update for an id that is not in the list changes nothing and raises no event,
            // because UpdateCallHistory only adds after a successful delete.
            if (historyObject != null && UpdateCallHistory(historyObject))
            {
                HistoryLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnCallHistory_Deleted(MDataObjectMonitor objectMonitor, DataObjectReference dataObject)
        {
            // The event fires only when an entry with that id was found and removed.
            if (DeleteCallHistoryWithId(dataObject.ObjectId))
            {
                HistoryLoaded?.Invoke(this, EventArgs.Empty);
            }
        }
        #endregion

        public IReadOnlyList<ICallHistory> History
        {
            get
            {
                lock (_history)
                {
                    // Returns a copy of the list taken under the lock, so callers can enumerate it
                    // freely; the entries are the same objects and can still be disposed later by
                    // Clear or a delete.
                    return new List<ICallHistory>(_history).AsReadOnly();
                }
            }
        }

        /// <summary>
        /// With no context, or with an unsuccessful query result, the list is cleared, the event
        /// fires and true is returned. Only an exception returns false, leaving the list and event
        /// untouched.
        /// </summary>
        public async Task<bool> LoadCallHistoryAsync()
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Loading Flexi Call History..");
            }

            var historyItems = new List<CallHistory>();

            var context = ClientService.ClientContext.Context;

            if (context != null)
            {
                try
                {
                    var queryResult = await context.Core.QueryDataObjectsAsync("call-history").ConfigureAwait(false);

                    if (queryResult.Result)
                    {
                        // The writer is fetched only when there is at least one result; with none,
                        // no entry is built and the null is never used.
                        var logWriter = queryResult.Value.Any()
                            ? Platform.Current.GetLogWriter("ContentService")["CallHistory"]
                            : null;

                        var unsortedHistoryItems = new List<CallHistory>();

                        foreach (var resultEntry in queryResult.Value)
                        {
                            var historyObject = resultEntry?.AsCallHistory();

                            if (historyObject != null)
                            {
                                var historyEntry = new CallHistory(historyObject, logWriter);
                                unsortedHistoryItems.Add(historyEntry);
                            }
                        }

                        // Order the call history (latest history items first):
                        historyItems = unsortedHistoryItems.OrderByDescending(o => o.DateCreatedUtc).ToList();
                    }
                    else
                    {
                        Log.Error($"Failed to query callhistory, [{queryResult.Result.Code}] {queryResult.Result.DetailedText}.");
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error when loading callhistory", e);
                    return false;
                }
            }

            // Replaces the whole list in one locked step, so readers see either the old list or
            // the new one.
            lock (_history)
            {
                _history.Clear();
                _history.AddRange(historyItems);
            }
            HistoryLoaded?.Invoke(this, EventArgs.Empty);

            if (!historyItems.Any())
            {
                Log.Warn("Not a single call history record returned.");
            }
            else
            {
                Log.Info($"{historyItems.Count} history items has been loaded.");
            }

            return true;
        }

        // Clear the contents of the services.
        public override void Clear()
        {
            // Entries are taken out under the lock and disposed after it is released, so Dispose
            // never runs while holding the lock; an exception from any Dispose ends the loop and
            // is logged instead of thrown.
            try
            {
                List<ICallHistory> entries = null;

                lock (_history)
                {
                    // Remove memory entries but dispose it after this point.
                    if (_history.Any())
                    {
                        entries = new List<ICallHistory>(_history);
                        _history.Clear();
                    }
                }

                if (entries != null && entries.Any())
                {
                    foreach (var entry in entries)
                    {
                        entry.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to clear old history during logoff", e);
            }
        }

        private bool HasCallHistoryWithId(string objectId)
        {
            lock (_history)
            {
                // Linear search by object id over the whole list.
                return _history.FirstOrDefault(h => h.ObjectId == objectId) != null;
            }
        }

        /// <summary>
        /// Returns false when the id is already present; otherwise inserts the new entry before the
        /// first one whose date is not later than its own. For dates 10:05, 10:03, 10:01 and a new
        /// 10:03, index 0 is skipped and the entry goes in at index 1, ahead of the older 10:03; an
        /// entry older than all others, or one added to an empty list, is appended.
        /// </summary>
        private bool AddCallHistory(CallHistoryDataObject historyObject)
        {
            var stopwatch = new Stopwatch();
            try
            {
                stopwatch.Start();
                Log.Verbose($"AddCallHistory: {historyObject}, {historyObject.CallType}");
                if (HasCallHistoryWithId(historyObject.ObjectId))
                {
                    // Don't update a history entry, it'll only lead to duplicates.
                    return false;
                }

                // Entries added from monitor events log through the service's own log writer.
                var history = new CallHistory(historyObject, Log);

                lock (_history)
                {
                    var historyIndex = 0;

                    foreach (var otherHistory in _history)
                    {
                        // Insert history item at this position in sorted collection.
                        if (DateTime.Compare(otherHistory.DateCreatedUtc, history.DateCreatedUtc) <= 0)
                        {
                            _history.Insert(historyIndex, history);
                            // Returning right after Insert matters: changing a List<T> and then
                            // continuing its foreach would throw on the next step.
                            return true;
                        }

                        historyIndex++;
                    }

                    _history.Add(history);
                }

                return true;
            }
            finally
            {
                stopwatch.Stop();
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose($"AddCallHistory took {stopwatch.ElapsedMilliseconds} ms to complete");
                }
            }
        }

        private bool UpdateCallHistory(CallHistoryDataObject history)
        {
            lock (_history)
            {
                // Short-circuits, so an id that is not present is never added and false is
                // returned; on success the old entry has been disposed and a fresh CallHistory is
                // built from the data object.
                return DeleteCallHistoryWithId(history.ObjectId) && AddCallHistory(history);
            }
        }

        private bool DeleteCallHistoryWithId(string objectId)
        {
            var result = false;

            ICallHistory history = null;

            lock (_history)
            {
                // Only the first matching entry is removed; the break stops the foreach before it
                // resumes over the changed list.
                foreach (var historyItem in _history)
                {
                    if (historyItem.ObjectId == objectId)
                    {
                        history = historyItem;
                        result = _history.Remove(historyItem);
                        break;
                    }
                }
            }

            // Disposed after the lock is released, and only when a match was found.
            history?.Dispose();

            return result;
        }


        private void OnClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // nameof yields the string "DateChangedProperty", so only a change notification
            // carrying exactly that property name triggers a refresh.
            if (e.PropertyName == nameof(ClientService.DateChangedProperty))
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose("OnDateChanged()");
                }

                RefreshHistory().Forget();
            }
        }

        /// <summary>
        /// Runs on the thread pool and the caller discards the task; DoRefreshAllHistoryItems
        /// catches its own exceptions.
        /// </summary>
        private Task RefreshHistory() => Task.Run(DoRefreshAllHistoryItems);

        private void DoRefreshAllHistoryItems()
        {
            try
            {
                Log.Verbose("Refresh history");

                CallHistory[] history;

                lock (_history)
                {
                    // Snapshot under the lock so ForceRefresh on each entry runs without holding
                    // it and cannot block the monitor handlers.
                    history = _history.ToArray();
                }

                // Make sure that the history is not kept while locking down this service.
                foreach (var entry in history)
                {
                    entry.ForceRefresh();
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to refresh history items", e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Drops all subscribers first, so the Clear that follows disposes the entries
                // without notifying anyone.
                HistoryLoaded = null;
                Clear();
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}

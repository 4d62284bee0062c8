/*
 * Turns a recording's history entries into list rows and keeps those rows in step as the history
 * changes. HistoryItemViewModel builds one row by mapping the entry's status to a localized title
 * and joining the formatted time with the actor's name for the subtitle. HistoryRecordingViewModel
 * listens to the recording's HistoryUpdated event while it has a context. On each update, or on
 * activation, it copies the history and hands the copy to the UI thread. DoLoad then reconciles
 * Content: it marks every row stale, reuses or inserts rows newest first, and removes whatever is
 * still stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleMainWindow.Voicemail
{
    #region Using Directives
    using Welnolin;
    using Welnolin.CommonControls;
    using Welnolin.LanbeNo.DataObjects.Classes;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Events;
    using Prism.Commands;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;
    using Properties = LanbeNo.Ui.Infrastructure.Properties;
    #endregion

    #region HistoryItemViewModel Class
    /// <summary>
    /// One history entry shown as a title and subtitle row; equality, hashing and ordering are
    /// keyed on ObjectId, which comes from a per-instance GUID and not from the entry.
    /// </summary>
    public sealed class HistoryItemViewModel : ContentItemBaseViewModel
    {
        #region Private Members
        private readonly LogWriter _log;
        private readonly IRecordingHistoryItem _history;
        #endregion

        #region Constructor
        public HistoryItemViewModel(IRecordingHistoryItem historyEntry, LogWriter log)
		{
		    _history = historyEntry ?? throw new ArgumentNullException(nameof(historyEntry));
		    _log = log ?? throw new ArgumentNullException(nameof(log));
            // A fresh GUID for every instance, so two view models built from the same entry still
            // have different ObjectIds.
            ObjectId = Guid.NewGuid().ToString();

            // Unknown and any status without its own case both produce the HistoryUnknown text.
            string value = historyEntry.Status switch
            {
                MessageStatus.Unknown => Properties.Resources.HistoryUnknown,
                MessageStatus.New => Properties.Resources.HistoryNew,
                MessageStatus.Old => Properties.Resources.HistoryMarkedAsOld,
                MessageStatus.Removed => Properties.Resources.HistoryMarkedForDeletion,
                MessageStatus.SavedAsNew => Properties.Resources.HistorySavedAsNew,
                MessageStatus.Archived => Properties.Resources.HistoryArchived,
                MessageStatus.CheckedIn => Properties.Resources.HistoryCheckedIn,
                MessageStatus.CheckedOut => Properties.Resources.HistoryCheckedOut,
                MessageStatus.UserListened => Properties.Resources.HistoryListenedByUser,
                MessageStatus.Forwarded => Properties.Resources.HistoryForwarded,
                _ => Properties.Resources.HistoryUnknown,
            };
            // Kept as a raw DateTime because DoLoad orders rows by it; the formatted text below is
            // used only for display.
            When = historyEntry.LocalTime;

            var formattedWhen = FriendlyTime.FriendlyDateTimeFromDate("", historyEntry.LocalTime);

            var subtitle = "";
            // A null or empty name gives the time alone; otherwise the resource format receives
            // the time as argument 0 and the name as argument 1.
            if (string.IsNullOrEmpty(historyEntry.CommonName))
                subtitle = formattedWhen;
            else
                subtitle = string.Format(Properties.Resources.HistoryEventDateByWhom, formattedWhen, historyEntry.CommonName);

            SetTitle(value);
            SetSubtitle(subtitle);
        }

        #endregion Constructor

        #region Public Properties
        public DateTime When { get; }
        #endregion

        #region Equality Comparers
        public bool Equals(HistoryItemViewModel x, HistoryItemViewModel y)
        {
            if (x == null)
                return false;

            return string.Equals(x.ObjectId, y.ObjectId, StringComparison.InvariantCulture);
        }

        public int GetHashCode(HistoryItemViewModel obj)
        {
            var result = 13 * 7;
            result = result + obj.GetHashCode();
            return result;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Distinct references fall through to the base comparison.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets 91 plus the string hash wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                var result = 13 * 7;
                result = result + this.ObjectId.GetHashCode();
                return result;
            }
        }

        public int CompareTo(HistoryItemViewModel other)
        {
            // A null other is compared as the empty string, so any non-empty id compares greater;
            // ordering follows current-culture rules.
            return string.Compare(this.ObjectId, other?.ObjectId ?? string.Empty, StringComparison.CurrentCulture);
        }

        private bool _disposed = false;
        protected override void Dispose(bool disposing)
        {
            // Once a disposing call has set the flag, later calls return here without reaching the
            // base again.
            if (_disposed) return;

            _disposed = disposing;

            base.Dispose(disposing);
        }

        #endregion
    }

    #endregion HistoryItemViewModel Class

    public class HistoryRecordingViewModel : RecordingContentBaseViewModel
	{
        #region Private Members
        private HistoryItemViewModel _selectedItem;
        private readonly LogWriter _log; 
        #endregion

        #region Constructor
        public HistoryRecordingViewModel()
		{
            _log = Platform.Current.GetLogWriter($"UI");
            NoContentViewModel = new CommonViews.MissingContentItemViewModel("");
            NoContentViewModel.Title = Properties.Resources.RecordingNoHistoryAvailable;

            this.SelectFirstItemCommand = new DelegateCommand<object>(_ =>
            {
            }, (o) => false);

            this.ReturnKeyCommand = new DelegateCommand<object>(_ =>
            {
            }, (o) => false);

            this.SpaceKeyCommand = new DelegateCommand<object>(_ =>
            {
            }, (o) => false);
        }
        #endregion

        #region Public Properties
        public ObservableCollection<HistoryItemViewModel> Content { get; } = new ObservableCollection<HistoryItemViewModel>();
        public bool IsEmpty => !Content.Any();

        public CommonViews.MissingContentItemViewModel NoContentViewModel { get; }

        public DelegateCommand<object> ReturnKeyCommand { get; }
        public DelegateCommand<object> SpaceKeyCommand { get; }
        public DelegateCommand<object> SelectFirstItemCommand { get; }

        public HistoryItemViewModel SelectedItem
        {
            get
            {
                return this._selectedItem;
            }
            set
            {
                // The previous row is deselected before the change check. The new row is selected,
                // and the key commands are re-queried, only when Set reports that the value
                // actually changed.
                var item = this._selectedItem;
                if (item != null)
                    item.IsSelected = false;

                if(this.Set(ref this._selectedItem, value))
                {
                    if (value != null) value.IsSelected = true;
                    this.ReturnKeyCommand.RaiseCanExecuteChanged();
                    this.SpaceKeyCommand.RaiseCanExecuteChanged();
                }
            }
        }
        #endregion

        /// <summary>
        /// Called from the base Context setter once a context is assigned; the cast throws
        /// InvalidCastException if the recording object is not a LanbeNo.Ui.Services.Recording.
        /// </summary>
        protected override void OnLoad()
        {
            ((LanbeNo.Ui.Services.Recording)Context.RecordingViewModel.RecordingObject).HistoryUpdated += RecordingObject_HistoryUpdated;
        }

        private void RecordingObject_HistoryUpdated(object sender, HistoryUpdatedEventArgs e)
        {
            var rec = (IRecording)sender;
            // Updates are dropped while the view is inactive; OnActivated reloads the full
            // history, so the rows catch up when the view becomes active again.
            if (!IsActivated)
                return;

            if (_log.IsVerboseEnabled) _log.Verbose($"History Loaded.");
            // The history is copied into a new list here, so the UI-thread load works from what
            // the recording held when the event fired.
            var items = new List<IRecordingHistoryItem>(rec.History);
            LanbeNoObject.RunOnUiThread(DebugDoLoad, items, nameof(RecordingObject_HistoryUpdated));
        }
   
        protected override void OnUnload()
        {
            ((LanbeNo.Ui.Services.Recording)Context.RecordingViewModel.RecordingObject).HistoryUpdated -= RecordingObject_HistoryUpdated;
        }

        /// <summary>
        /// Loads the whole current history every time the view is activated, whether or not an
        /// update event arrived.
        /// </summary>
        protected override void OnActivated()
        {
            var items = new List<IRecordingHistoryItem>(((LanbeNo.Ui.Services.Recording)Context.RecordingViewModel.RecordingObject).History);
            LanbeNoObject.RunOnUiThread(DebugDoLoad, items, nameof(OnActivated));
        }

        private void Group_CallRemoved(object sender, GroupQueueCallRemovedEventArgs e)
        {
            var group = (IRecording)sender;
            if (!IsActivated)
                return;

            if (_log.IsVerboseEnabled) _log.Verbose("Reloading history due to call being removed from queue.");
        }

        /// <summary>
        /// Timing wrapper whose finally block logs the elapsed time even when DoLoad throws.
        /// </summary>
        private void DebugDoLoad(List<IRecordingHistoryItem> itemsToLoad)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                DoLoad(itemsToLoad);
            }
            finally
            {
                sw.Stop();
                if (_log.IsVerboseEnabled) _log.Verbose($"It took {sw.ElapsedMilliseconds} ms to load {itemsToLoad.Count} history items...");
            }
        }
        private void DoLoad(List<IRecordingHistoryItem> itemsToLoad)
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"Loading {itemsToLoad.Count} history items");

            // Mark all existing items as stale
            foreach(HistoryItemViewModel vm in Content)
            {
                vm.IsStale = true;
            }

            // Add the new items.
            var logger = Platform.Current.GetLogWriter("ContentService");
            // For each incoming entry, a row with the same ObjectId is kept and unmarked;
            // otherwise a new row is created with the ContentService logger.
            foreach(var item in itemsToLoad)
            {
                HistoryItemViewModel historyItem = null;
                foreach(HistoryItemViewModel vm in Content)
                {
                    if (item.ObjectId == vm.ObjectId)
                    {
                        historyItem = vm;
                    }
                }
                if (historyItem != null)
                {
                    historyItem.IsStale = false;
                }
                else
                {
                    historyItem = new HistoryItemViewModel(item, logger);

                    // Content stays newest first, and i counts the leading rows that are strictly
                    // later than the new one. With rows at 10:00, 9:00 and 8:00 and a new 9:00
                    // entry, only the 10:00 row counts, so i is 1 and the new row lands ahead of
                    // the existing 9:00 row.
                    int i = 0;
                    foreach (HistoryItemViewModel vm in Content)
                    {
                        if (DateTime.Compare(vm.When, historyItem.When) > 0)
                        {
                            i++;
                        }
                        else
                        {
                            break;      // The list is sorted by "when" in desc, so we can stop looking now
                        }
                    }
                    Content.Insert(i, historyItem);
                }
            }

            // Remove all of the entries that are stale
            var staleItemsList = new List<HistoryItemViewModel>(Content.Count);
            // Stale rows go into a separate list first, because removing from Content while
            // enumerating it would throw.
            foreach (HistoryItemViewModel vm in Content)
            {
                if (vm.IsStale) staleItemsList.Add(vm);
            }
            if (staleItemsList.Any())
            {
                foreach(HistoryItemViewModel vm in staleItemsList)
                {
                    Content.Remove(vm);
                }
            }

            // Update the IsEmpty property to reflect the new reality.
            OnPropertyChanged(nameof(IsEmpty));

            if (_log.IsVerboseEnabled) _log.Verbose($"Done loading {itemsToLoad.Count} history items");
        }
    }
}

/*
 * Keeps a newest-first list of call-history item view models in step with the group's History.
 * Loading, activation and the group's HistoryLoaded event each copy History into a new list and
 * pass it to DebugDoLoad on the UI thread, which times DoLoad. DoLoad reuses items whose ObjectId
 * still appears, inserts new ones by creation time and drops the rest, then raises IsEmpty. OnLoad
 * subscribes to HistoryLoaded and OnUnload removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

using Welnolin;
using Prism.Commands;
using Prism.Events;

using ModuleMainWindow.CommonViews;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.Groups
{
	public class GroupCallHistoryViewModel : GroupBaseViewModel
	{
		private readonly LogWriter _log;
		private GroupCallHistoryItemViewModel _selectedItem;

		public ObservableCollection<GroupCallHistoryItemViewModel> Content { get; } = new ObservableCollection<GroupCallHistoryItemViewModel>();

		public GroupCallHistoryViewModel()
		{
			_log = Platform.Current.GetLogWriter("UI");

			NoContentViewModel = new MissingContentItemViewModel("");
			NoContentViewModel.Title = LanbeNo.Ui.Infrastructure.Properties.Resources.GroupNoHistoryAvailable;

			// All three key commands get a can-execute that returns false, so bound controls stay
			// disabled; SelectedItem still raises their CanExecuteChanged.
			SelectFirstItemCommand = new DelegateCommand<object>(o => { }, o => false);
			ReturnKeyCommand = new DelegateCommand<object>(o => { }, o => false);
			SpaceKeyCommand = new DelegateCommand<object>(o => { }, o => false);
		}

		public bool IsEmpty => !Content.Any();

		public MissingContentItemViewModel NoContentViewModel { get; }

		public DelegateCommand<object> ReturnKeyCommand { get; }

		public DelegateCommand<object> SpaceKeyCommand { get; }

		public DelegateCommand<object> SelectFirstItemCommand { get; }

		public GroupCallHistoryItemViewModel SelectedItem
		{
			get { return _selectedItem; }
			set
			{
				// The outgoing item's IsSelected is cleared first, and the new value's flag is set
				// only when Set reports a change.
				GroupCallHistoryItemViewModel currItem = _selectedItem;
				if (currItem != null)
					currItem.IsSelected = false;

				if (this.Set(ref _selectedItem, value))
				{
					if (value != null)
						value.IsSelected = true;

					ReturnKeyCommand.RaiseCanExecuteChanged();
					SpaceKeyCommand.RaiseCanExecuteChanged();
				}
			}
		}

		protected override void OnLoad()
		{
			IGroup group = GroupContext.Group;
			group.HistoryLoaded += OnHistoryLoaded;
			// Copying History into a new list fixes the items at this moment, so the deferred
			// UI-thread load does not read the live collection.
			var itemsToLoad = new List<ICallHistory>(group.History);
			LanbeNoObject.RunOnUiThread(DebugDoLoad, itemsToLoad, nameof(OnLoad));
		}

		protected override void OnUnload()
		{
			GroupContext.Group.HistoryLoaded -= OnHistoryLoaded;
		}

		protected override void OnActivated() 
		{
			var itemsToLoad = new List<ICallHistory>(GroupContext.Group.History);
			LanbeNoObject.RunOnUiThread(DebugDoLoad, itemsToLoad, nameof(OnActivated));
		}

		private void OnHistoryLoaded(object sender, EventArgs e)
		{
			IGroup group = (IGroup)sender;
			// Changes that arrive while the view is not activated are skipped; OnActivated reloads
			// from History when the view becomes active again.
			if (!IsActivated)
				return;
			if (_log.IsVerboseEnabled)
				_log.Verbose("History Loaded.");

			var itemsToLoad = new List<ICallHistory>(group.History);
			LanbeNoObject.RunOnUiThread(DebugDoLoad, itemsToLoad, nameof(OnHistoryLoaded));
		}

		private void DebugDoLoad(List<ICallHistory> itemsToLoad)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				DoLoad(itemsToLoad);
			}
			finally
			{
				sw.Stop();
				if (_log.IsVerboseEnabled)
					_log.Verbose($"It took {sw.ElapsedMilliseconds} ms to load {itemsToLoad.Count} history items...");
			}
		}

		private void DoLoad(List<ICallHistory> itemsToLoad)
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose($"Loading {itemsToLoad.Count} history items");

			// Every existing item starts stale; only those matched by ObjectId below are cleared,
			// and the rest are removed at the end.
			foreach (var item in Content)
			{
				item.IsStale = true;
			}

			// Add all new items
			var logWriter = Platform.Current.GetLogWriter("ContentService");
			foreach (ICallHistory callHistory in itemsToLoad)
			{
				GroupCallHistoryItemViewModel newItem = null;
				foreach (var currItem in Content)
				{
					// There is no break, so if several items share an ObjectId the last one in
					// Content is reused.
					if ((callHistory.ObjectId == currItem.ObjectId))
					{
						newItem = currItem;
					}
				}

				if (newItem != null)
				{
					newItem.IsStale = false;
				}
				else
				{
					newItem = new GroupCallHistoryItemViewModel(callHistory, logWriter);
					// Find position to insert this new item
					int idx = 0;
					// The new item goes before the first item that is not newer than it. With
					// items at 10:00 and 9:00 and a new one at 9:30, 10:00 is passed (idx 1) and
					// 9:00 stops the scan, giving 10:00, 9:30, 9:00; an equal time goes ahead of
					// the existing item.
					foreach (var item in Content)
					{
						if (DateTime.Compare(item.DateTimeCreatedUtc, newItem.DateTimeCreatedUtc) <= 0)
							break;

						idx++;
					}
					Content.Insert(idx, newItem);
				}
			}

			// Stale items are gathered first and removed afterwards because removing from Content
			// while enumerating it would throw.
			var staleItems = new List<GroupCallHistoryItemViewModel>(Content.Count);
			foreach (var item in Content)
			{
				if (item.IsStale)
				{
					staleItems.Add(item);
				}
			}

			if (staleItems.Any())
			{
				foreach (var staleItem in staleItems)
				{
					Content.Remove(staleItem);
				}
			}

			this.OnPropertyChanged(nameof(IsEmpty));

			if (_log.IsVerboseEnabled)
				_log.Verbose($"Done loading {itemsToLoad.Count} history items");
		}
	}
}

/*
 * Shows the group's queued calls as GroupCallViewModel items, ordered longest queue time first,
 * together with the queue count, the longest wait and an open-or-closed text. OnLoad reads the
 * group's counters and loads the calls. It then subscribes to the context, to the group's property
 * changes and to its call added and removed events. OnUnload removes each of those subscriptions
 * and clears Items. Each added call rebuilds the list from a snapshot of QueuedCalls on the UI
 * thread, while a removal deletes only the matching item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

using ModuleMainWindow.CommonViews;

namespace ModuleMainWindow.Groups
{
	public class GroupCallsViewModel : GroupBaseViewModel
	{
		private readonly MissingContentItemViewModel _missingItem;
		private GroupDetailsWindowViewModel _windowViewModel;
		private int _numQueueingCalls;
		private TimeSpan? _longestWaitTime = null;

		public ObservableCollection<GroupCallViewModel> Items { get; } = new ObservableCollection<GroupCallViewModel>();

		public GroupCallsViewModel(GroupDetailsWindowViewModel windowViewModel)
		{
			_windowViewModel = windowViewModel ?? throw new ArgumentNullException(nameof(windowViewModel));

			_missingItem = new MissingContentItemViewModel(LanbeNo.Ui.Infrastructure.Properties.Resources.GroupNoWaitingCalls);
		}

		public int NumQueueingCalls
		{
			get { return _numQueueingCalls; }
			set
			{
				if (_numQueueingCalls != value)
				{
					_numQueueingCalls = value;
					this.OnPropertyChanged("NumQueueingCalls");
					this.OnPropertyChanged("NumQueueingCallsText");
				}
			}
		}

		public string NumQueueingCallsText
		{
			get
			{
				if (_windowViewModel == null)
					return "";

				if (_windowViewModel?.IsQueueOpen ?? false)
					return LanbeNo.Ui.Infrastructure.Properties.Resources.GroupCallsQueueingCalls;

				return LanbeNo.Ui.Infrastructure.Properties.Resources.GroupCallsQueueIsClosed;
			}
		}

		public TimeSpan? LongestWaitTime
		{
			get { return _longestWaitTime; }
			set
			{
				if (_longestWaitTime != value)
				{
					_longestWaitTime = value;
					this.OnPropertyChanged("LongestWaitTime");
					this.OnPropertyChanged("LongestWaitTimeText");
				}
			}
		}

		public string LongestWaitTimeText
		{
			// A null wait time shows --:--:--, but unlike the per-call QueueTime a zero value
			// shows 00:00:00.
			get { return _longestWaitTime?.ToString("hh':'mm':'ss") ?? "--:--:--"; }
		}

		public string LongestWaitTimeTextDescription => LanbeNo.Ui.Infrastructure.Properties.Resources.GroupCallsLongestWaitTime;

		private static readonly GroupCallSortComparer _defaultCallSorter = new GroupCallSortComparer();
		private class GroupCallSortComparer : IComparer<GroupCallViewModel>
		{
			public int Compare(GroupCallViewModel x, GroupCallViewModel y)
			{
				// Negating the comparison sorts in descending order: a call queued for 5 minutes
				// orders before one queued for 2 minutes.
				return -1 * x.QueueTime.CompareTo(y.QueueTime);
			}
		}

		public bool HaveItems => Items.Any();

		public MissingContentItemViewModel MissingContentItem => _missingItem;

		protected override void OnLoad()
		{
			IGroupDetailsContext ctx = GroupContext;
			if (ctx == null)
				throw new InvalidOperationException("Unable to retrieve GroupContext since current reference is null.");

			ctx.PropertyChanged += GroupContext_PropertyChanged;

			IGroup group = ctx.Group;
			int numQueued = group.NumQueuedCalls;
			NumQueueingCalls = numQueued;
			LongestWaitTime = group.LongestQueuedCallTime;
			LoadQueueingCalls(group);

			((INotifyPropertyChanged)group).PropertyChanged += OnGroup_PropertyChanged;
			group.CallAdded += OnGroup_QueuedCallAdded;
			group.CallRemoved += OnGroup_QueuedCallRemoved;
		}

		private void OnGroup_QueuedCallAdded(object sender, GroupQueueCallAddedEventArgs e)
		{
			// An added call triggers a full reload rather than an insert of only that call, so the
			// list follows QueuedCalls as a whole.
			LoadQueueingCalls(GroupContext.Group);
		}

		private void LoadQueueingCalls(IGroup group)
		{
			if (group == null)
				return;

			// Values are copied into an array so the deferred UI-thread work sees a fixed set of
			// calls.
			var calls = group.QueuedCalls.Values.ToArray();
			LanbeNoObject.RunOnUiThread(DoLoadCalls, calls, nameof(LoadQueueingCalls));
		}

		private void DoLoadCalls(IGroupCall[] calls)
		{
			GroupCallViewModel[] currItems = Items.ToArray();
			// Items is rebuilt from scratch: existing view models are reused by CallId, and calls
			// no longer present are not added back.
			Items.Clear();

			// Add all new items
			if (calls.Any())
			{
				foreach (IGroupCall call in calls)
				{
					GroupCallViewModel newItem = null;
					foreach (var currItem in currItems)
					{
						if (currItem.Call.CallId == call.CallId)
						{
							newItem = currItem;
							break;
						}
					}
					if (newItem == null)
					{
						newItem = new GroupCallViewModel(call);
					}

					// Find position to insert this new item
					int idx = 0;
					// Scans for the first item whose queue time is not longer than the new call's.
					// With 5m and 2m listed, a 3m call passes 5m (idx 1), stops at 2m and lands
					// between them; an equal time goes ahead of the existing item. Order is set
					// only on insertion, so later QueueTime changes take effect only at the next
					// reload.
					foreach (var item in Items)
					{
						if (_defaultCallSorter.Compare(newItem, item) <= 0)
							break;

						idx++;
					}
					Items.Insert(idx, newItem);
				}
			}

			// Here the count comes from the rebuilt list, while OnGroup_PropertyChanged sets it
			// from the group's NumQueuedCalls.
			NumQueueingCalls = Items.Count;
			UpdateViews();
		}

		private void OnGroup_QueuedCallRemoved(object sender, GroupQueueCallRemovedEventArgs e)
		{
			IGroupCall call = e.Call;
			if (call != null)
			{
				LanbeNoObject.RunOnUiThread(DoRemoveCall, call, nameof(OnGroup_QueuedCallRemoved));
			}
		}

		private void DoRemoveCall(IGroupCall call)
		{
			if (call == null)
				return;

			foreach (var item in Items)
			{
				if (item != null && item.Call.CallId == call.CallId)
				{
					Items.Remove(item);
					// The break is also required because removing from Items and then continuing
					// the foreach would throw.
					break;
				}
			}

			NumQueueingCalls = Items.Count;
			UpdateViews();
		}

		private void UpdateViews()
		{
			OnPropertyChanged(nameof(HaveItems));
			OnPropertyChanged(nameof(NumQueueingCalls));
			OnPropertyChanged(nameof(NumQueueingCallsText));
		}

		private void GroupContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
				return;

			// If group changes some values then its children need to be informed as well.
			switch (e.PropertyName)
			{
				case "IsQueueOpen":
					OnPropertyChanged(nameof(NumQueueingCallsText));
					break;
			}
		}

		private void OnGroup_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
				return;

			IGroup group = GroupContext?.Group;
			if (group == null)
				return;

			switch (e.PropertyName)
			{
				case nameof(IGroup.NumQueuedCalls):
					NumQueueingCalls = group.NumQueuedCalls;
					break;
				case nameof(IGroup.LongestQueuedCallTime):
					LongestWaitTime = group.LongestQueuedCallTime;
					break;
			}

			// UpdateViews runs for every group property change, not just the two handled above.
			UpdateViews();
		}

		protected override void OnUnload()
		{
			IGroupDetailsContext ctx = GroupContext;
			// Unlike OnLoad, a null Group is tolerated here; each handler removed matches a
			// subscription made in OnLoad, so none of them runs after unload.
			if (ctx == null)
				throw new InvalidOperationException("Unable to retrieve GroupContext since current reference is null.");

			ctx.PropertyChanged -= GroupContext_PropertyChanged;

			IGroup group = ctx.Group;
			if (group != null)
			{
				((INotifyPropertyChanged)group).PropertyChanged -= OnGroup_PropertyChanged;
				group.CallAdded -= OnGroup_QueuedCallAdded;
				group.CallRemoved -= OnGroup_QueuedCallRemoved;
			}

			// Clearing Items drops the call view models, and the next OnLoad rebuilds them from
			// QueuedCalls.
			Items.Clear();
		}
	}
}

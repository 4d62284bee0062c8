/*
 * Presents one queued group call: its caller number and name, a queue time shown as hh:mm:ss, a
 * tooltip, and context-menu entries for picking the call and searching the number. The constructor
 * reads the call's current state, then subscribes to the call's PropertyChanged. SetCallParty
 * moves a second subscription to whichever party the call currently has. Both handlers marshal
 * their updates onto the UI thread, where the setters raise PropertyChanged and refresh the
 * commands' CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using Welnolin;
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow.Groups
{
	public sealed class GroupCallViewModel : BaseViewModel
	{
		private readonly LogWriter _log;
		private string _displayname;
		private string _phonenumber;
		private TimeSpan _queueTime;
		private string _queueTimeText = "--:--:--";
		private bool _isSearchEnabled;
		private string _tooltip;

		public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<object>>();

		public GroupCallViewModel(IGroupCall call)
		{
			Call = call ?? throw new ArgumentNullException("call");
			_log = Platform.Current.GetLogWriter("ui")[$"Call#{call.CallId}"];

			SearchPhonenumberCommand = new DelegateCommand<object>(OnSearchPhonenumber, CanSearchPhonenumber);
			PickCallCommand = new DelegateCommand<object>(OnPickCall, CanPickCall);

			// GetValueOrDefault turns a missing QueuedTime into TimeSpan.Zero, which QueueTime
			// leaves shown as --:--:--.
			QueueTime = call.QueuedTime.GetValueOrDefault();
			SetCallParty(call.CallParty);
			// Read once here; IsSearchEnabled keeps this value, while CanSearchPhonenumber checks
			// the provider on each call.
			_isSearchEnabled = ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider.IsEnabled;

			call.PropertyChanged += Call_PropertyChanged;
			// The menu reflects the state at construction and nothing in this class rebuilds it;
			// later changes only refresh the commands' CanExecute.
			CreateContextMenu();

			if (call.AllowPickCall)
				ToolTip = LanbeNo.Ui.Infrastructure.Properties.Resources.ToolTipDoubleClickToPickCall;
		}

		private void CreateContextMenu()
		{
			ContextMenuItems.Clear();
			if (Call == null)
				return;

			if (CanPickCall(null))
			{
				var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
				string toolTip = LanbeNo.Ui.Infrastructure.Properties.Resources.CallActionAnswerToolTip;
				var item = new ContextMenuItemViewModel<object>(icon, toolTip, PickCallCommand, this);
				ContextMenuItems.Add(item);
				// The null entry is added only together with the pick item, directly after it.
				ContextMenuItems.Add(null);
			}

			if (CanSearchPhonenumber(null))
			{
				var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Search];
				string toolTip = LanbeNo.Ui.Infrastructure.Properties.Resources.ClickToSearch + " - " + _phonenumber;
				var item = new ContextMenuItemViewModel<object>(icon, toolTip, SearchPhonenumberCommand, _phonenumber);
				ContextMenuItems.Add(item);
			}
		}

		private bool CanPickCall(object obj)
		{
			return Call.AllowPickCall;
		}

		private void OnPickCall(object obj)
		{
			try
			{
				Call.PickCall();
			}
			catch (Exception ex)
			{
				_log.Error("Failed to pick call", ex);
			}
		}

		private bool CanSearchPhonenumber(object obj)
		{
			if (!HavePhonenumber)
				return false;

			// The null-conditional makes a missing provider count as disabled.
			return ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider?.IsEnabled ?? false;
		}

		private void OnSearchPhonenumber(object obj)
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("OnSearchPhonenumber() .. ");

			ModuleMainWindowModule.Client.ExternalWebSearchService.SearchAsync(_phonenumber).Forget();
		}

		internal IGroupCall Call { get; private set; }

		private void Call_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
				return;

			if (e.PropertyName != "QueuedTime")
			{
				if (_log.IsVerboseEnabled)
					_log.Verbose($"Call_PropertyChanged() : '{e.PropertyName}'");
			}
			// AllowPickCall re-queries the pick command, QueuedTime goes through SetQueuedTime,
			// and CallParty swaps the party subscription; other properties are ignored.
			switch (e.PropertyName)
			{
				case "AllowPickCall":
					LanbeNoObject.RunOnUiThread(PickCallCommand.RaiseCanExecuteChanged, "Call_PropertyChanged");
					break;
				case "QueuedTime":
					LanbeNoObject.RunOnUiThread(SetQueuedTime, Call.QueuedTime.GetValueOrDefault(), "Call_PropertyChanged");
					break;
				case "CallParty":
					LanbeNoObject.RunOnUiThread(SetCallParty, Call.CallParty, "Call_PropertyChanged");
					return;
			}
		}

		private void OnCallPartyPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
				return;

			// Reads the current CallParty rather than the sender, and forwards only Name changes,
			// which SetDisplayname maps from null to an empty string.
			IGroupCallParty party = CallParty;
			if (party == null)
				return;

			if (e.PropertyName == "Name")
			{
				LanbeNoObject.RunOnUiThread(SetDisplayname, party.Name, "OnCallPartyPropertyChanged");
			}
		}

		private void SetCallParty(IGroupCallParty newParty)
		{
			IGroupCallParty currParty = CallParty;
			// Assigning the same party again returns early, which keeps the handler from being
			// subscribed twice.
			if (currParty == newParty)
				return;

			// The old party is unsubscribed before the property changes, so its later events no
			// longer reach OnCallPartyPropertyChanged.
			if (currParty != null)
			{
				// Unsubscribe from events
				currParty.PropertyChanged -= OnCallPartyPropertyChanged;
			}
			CallParty = newParty;

			// With a null party, Phonenumber and Displayname keep their previous values.
			if (newParty != null)
			{
				// Subscribe to events
				newParty.PropertyChanged += OnCallPartyPropertyChanged;

				string phonenumber = newParty.Address;
				// An empty address is replaced by the unknown-caller resource text, and
				// HavePhonenumber and the search then see that text.
				Phonenumber = !string.IsNullOrEmpty(phonenumber) ? phonenumber : LanbeNo.Ui.Infrastructure.Properties.Resources.UnknownCallerAddress;

				string dispName = newParty.Name;
				// An empty name leaves Displayname unchanged here, unlike the Name event path,
				// which sets an empty string.
				if (!string.IsNullOrEmpty(dispName))
					Displayname = dispName;
			}
		}

		private IGroupCallParty CallParty { get; set; }

		public string ToolTip
		{
			get { return _tooltip; }
			set
			{
				if (this.Set(ref _tooltip, value))
					this.OnPropertyChanged("HaveToolTip");
			}
		}

		public override bool HaveToolTip => !string.IsNullOrEmpty(_tooltip);

		public string Displayname
		{
			get { return _displayname; }
			set
			{
				// The comparison ignores case, so changing only the letter case (abc to ABC)
				// neither stores the text nor raises PropertyChanged; Phonenumber behaves the same
				// way.
				if (!string.Equals(_displayname, value, StringComparison.InvariantCultureIgnoreCase))
				{
					_displayname = value;
					this.OnPropertyChanged("Displayname");
				}
			}
		}

		public bool HavePhonenumber => !string.IsNullOrWhiteSpace(_phonenumber);

		public string Phonenumber
		{
			get { return _phonenumber; }
			set
			{
				if (!string.Equals(_phonenumber, value, StringComparison.InvariantCultureIgnoreCase))
				{
					_phonenumber = value;
					this.OnPropertyChanged("Phonenumber");
					// Both commands' CanExecute is re-queried on the UI thread after the number
					// changes; the search command's result depends on HavePhonenumber.
					LanbeNoObject.RunOnUiThread(PickCallCommand.RaiseCanExecuteChanged, "Phonenumber");
					LanbeNoObject.RunOnUiThread(SearchPhonenumberCommand.RaiseCanExecuteChanged, "Phonenumber");
				}
			}
		}

		public TimeSpan QueueTime
		{
			get { return _queueTime; }
			set
			{
				if (_queueTime != value)
				{
					_queueTime = value;
					this.OnPropertyChanged("QueueTime");
					// hh is only the hours component, so 1 minute 5 seconds shows 00:01:05 and a
					// span over a day loses its days.
					QueueTimeText = value == TimeSpan.Zero ? "--:--:--" : value.ToString("hh':'mm':'ss");
				}
			}
		}

		public string QueueTimeText
		{
			get { return _queueTimeText; }
			set
			{
				if (!String.Equals(_queueTimeText, value, StringComparison.InvariantCulture))
				{
					_queueTimeText = value;
					this.OnPropertyChanged("QueueTimeText");
				}
			}
		}

		public DelegateCommand<object> PickCallCommand { get; }

		public DelegateCommand<object> SearchPhonenumberCommand { get; }

		public bool IsSearchEnabled => _isSearchEnabled;

		/// <summary>
		/// Because zero is ignored, a QueuedTime that becomes null after having a value leaves the
		/// last shown time in place.
		/// </summary>
		private void SetQueuedTime(TimeSpan time)
		{
			if (time == TimeSpan.Zero)
				return; // Don't change anything if time is 'Zero'

			QueueTime = time;
		}

		private void SetDisplayname(string name)
		{
			Displayname = name ?? "";
		}

		/// <summary>
		/// Title and Subtitle are always empty and ignore assignments, so HaveTitle and
		/// HaveSubtitle are always false.
		/// </summary>
		public string Title
		{
			get { return string.Empty; }
			set { } // Does nothing
		}

		public string Subtitle
		{
			get { return string.Empty; }
			set { } // Does nothing
		}

		public bool HaveTitle => !string.IsNullOrWhiteSpace(Title);

		public bool HaveSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
	}
}

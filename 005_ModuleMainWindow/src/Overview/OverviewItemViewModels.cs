using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Prism.Commands;
using Welnolin;
using Welnolin.LanbeNo.Monitoring;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using _Resources = ModuleMainWindow.Properties.Resources;

namespace ModuleMainWindow.Overview
{
    /// <summary>
    /// Header of the overview: the user's name with the extension below.
    /// </summary>
    public sealed class OverviewGroupHeaderTwoRowViewModel : OverviewItemViewModelBase
    {
        public OverviewGroupHeaderTwoRowViewModel(string title)
        {
            Title = title;
        }
    }

    /// <summary>
    /// A coloured status tile (line state, presence, Teams status).
    /// </summary>
    public sealed class OverviewStatusViewModel : OverviewItemViewModelBase
    {
        private Brush _background;

        public Brush Background
        {
            get => _background;
            set => Set(ref _background, value);
        }
    }

    /// <summary>
    /// The user's line state, fixed device presence and Teams status, filled by the overview.
    /// </summary>
    public sealed class OverviewPresenceViewModel : OverviewItemViewModelBase
    {
        public OverviewStatusViewModel FixedDeviceLinestate { get; } = new OverviewStatusViewModel();
        public OverviewStatusViewModel FixedDevicePresence { get; } = new OverviewStatusViewModel();
        /// <summary>
        /// The Teams tile starts hidden, unlike the two fixed device tiles.
        /// </summary>
        public OverviewStatusViewModel TeamsStatus { get; } = new OverviewStatusViewModel { IsVisible = false };
    }

    /// <summary>
    /// Offers to move a call the user has on another device to the softphone; shown while the line
    /// is busy without a call here.
    /// </summary>
    public sealed class OverviewRetrieveCallViewModel : OverviewItemViewModelBase
    {
        private IUser _user;

        public OverviewRetrieveCallViewModel()
        {
            Title = _Resources.RetrieveCallTitle;
            Glyph = GlyphMapping.MoveCall;
            IsVisible = false;
            // CanExecute follows IsVisible, so the command is enabled only while the row is shown.
            ClickCommand = new DelegateCommand<object>(OnRetrieveCall, o => IsVisible);
        }

        public DelegateCommand<object> ClickCommand { get; }

        public IUser User
        {
            get => _user;
            set
            {
                _user = value;
                var callService = value?.CallService;
                // A null user or call service hides the row; otherwise it shows only when the
                // aggregated line state is Busy, no call is active here and the service allows
                // moving a call.
                IsVisible = callService != null
                            && value.AggregatedLineState == SPLineState.Busy
                            && !callService.HaveActiveCall
                            && callService.AllowsMoveCall;
                // IsVisible has just changed, so the command's enabled state is refreshed after
                // it.
                ClickCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The retrieve task is not awaited; the click returns at once.
        /// </summary>
        private void OnRetrieveCall(object obj) => _user?.CallService.RetrieveCallAsync().Forget();
    }

    /// <summary>
    /// The current user's call profiles; choosing one makes it the profile calls are made with.
    /// </summary>
    public sealed class OverviewCallProfilesViewModel : OverviewItemViewModelBase
    {
        private ICallProfileService _service;

        public OverviewCallProfilesViewModel()
        {
            IsVisible = false;
            // The row stays hidden until a user instance provides more than one profile.
            ModuleMainWindowModule.Client.CurrentUserInstanceChanged += OnCurrentUserInstanceChanged;
        }

        public ObservableCollection<ICallProfile> Profiles { get; } = new ObservableCollection<ICallProfile>();

        public ICallProfile SelectedProfile
        {
            get => _service?.SelectedProfile;
            set
            {
                var service = _service;
                // A null from the binding, as when Profiles is cleared in LoadProfiles, is not
                // passed on; choosing the profile already selected writes nothing.
                if (service == null || value == null || value == service.SelectedProfile)
                    return;
                service.SelectedProfile = value;
            }
        }

        private void OnCurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            // Handlers come off the previous user's service first, so its events no longer reload
            // this row.
            if (_service != null)
            {
                _service.CallProfilesLoaded -= OnCallProfilesLoaded;
                _service.CallProfileSelectionChanged -= OnCallProfileSelectionChanged;
            }
            _service = e.NewInstance?.CallProfileService;
            if (_service != null)
            {
                _service.CallProfilesLoaded += OnCallProfilesLoaded;
                _service.CallProfileSelectionChanged += OnCallProfileSelectionChanged;
            }
            // Reloading even when the new instance is null clears the previous user's profiles.
            LanbeNoObject.RunOnUiThread(LoadProfiles);
        }

        /// <summary>
        /// Profiles is bound to the view, so it is rebuilt only on the UI thread.
        /// </summary>
        private void OnCallProfilesLoaded(object sender, CallProfilesLoadedEventArgs e) => LanbeNoObject.RunOnUiThread(LoadProfiles);

        private void OnCallProfileSelectionChanged(object sender, CallProfileSelectionChangedEventArgs e) => LanbeNoObject.RunOnUiThread(LoadProfiles);

        private void LoadProfiles()
        {
            var service = _service;
            Profiles.Clear();
            // Profiles are listed only when the service allows them; a null list counts as empty.
            if (service != null && service.AllowCallProfiles)
                Profiles.AddRange(service.CallProfiles ?? Enumerable.Empty<ICallProfile>());

            // A single profile leaves nothing to choose.
            IsVisible = Profiles.Count > 1;
            Title = service?.SelectedProfile?.DisplayName ?? "";
            // SelectedProfile has no field of its own and reads through to the service, so it is
            // re-raised after every reload.
            OnPropertyChanged(nameof(SelectedProfile));
        }
    }

    /// <summary>
    /// Today's call counts of the user (inbound, outbound, lost) from the telephony statistics.
    /// </summary>
    public sealed class OverviewCallStatisticsSummaryViewModel : OverviewItemViewModelBase
    {
        public OverviewCallStatisticsSummaryViewModel()
        {
            Title = Resources.GroupStatsCallsTodayTitle;
            IsVisible = false;
        }

        public int Inbound { get; private set; }
        public int Outbound { get; private set; }
        public int Lost { get; private set; }

        /// <summary>
        /// Null statistics hide the tile; missing counts show as 0.
        /// </summary>
        public void LoadStatistics(MTelephonyDataStore statistics)
        {
            // Null statistics hide the tile and leave the last counts as they were.
            IsVisible = statistics != null;
            if (statistics == null)
                return;

            Inbound = statistics.CallsTodayInbound.GetValueOrDefault();
            Outbound = statistics.CallsTodayOutbound.GetValueOrDefault();
            Lost = statistics.CallsTodayLost.GetValueOrDefault();
            // The count setters are private and raise nothing, so the change is announced here.
            OnPropertyChanged(nameof(Inbound));
            OnPropertyChanged(nameof(Outbound));
            OnPropertyChanged(nameof(Lost));

            // Inbound / outbound / lost, e.g. 4 in, 2 out, 1 lost gives "4 / 2 / 1".
            Subtitle = $"{Inbound} / {Outbound} / {Lost}";
            ToolTip = $"{Resources.GroupStatsIncomingCallsTodayTitle}: {Inbound}\n{Resources.CallHistoryOutboundCall}: {Outbound}\n{Resources.GroupStatsMissedCallsTitle}: {Lost}";
        }
    }

    /// <summary>
    /// Number of missed calls the user has not seen: calls missed after the overview was last left.
    /// </summary>
    public sealed class OverviewMissedCallsViewModel : OverviewItemViewModelBase
    {
        private ICallHistoryService _service;
        /// <summary>
        /// Until the overview has been left once, every missed call in the history counts as
        /// unseen.
        /// </summary>
        private DateTime _seenUntilUtc = DateTime.MinValue;
        private int _count;

        public OverviewMissedCallsViewModel()
        {
            Title = Resources.MissedCall;
            Glyph = GlyphMapping.PhoneHistory;
            IsVisible = false;
            ModuleMainWindowModule.Client.CurrentUserInstanceChanged += OnCurrentUserInstanceChanged;
        }

        public int Count
        {
            get => _count;
            private set => Set(ref _count, value);
        }

        /// <summary>
        /// Leaving the overview marks the missed calls shown as seen.
        /// </summary>
        protected override void OnDeactivated()
        {
            // Only calls created strictly after this moment count again; leaving at 10:00 and
            // missing a call at 10:05 gives a count of 1.
            _seenUntilUtc = DateTime.UtcNow;
            Update();
        }

        private void OnCurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (_service != null)
                _service.HistoryLoaded -= OnHistoryLoaded;
            _service = e.NewInstance?.CallHistoryService;
            if (_service != null)
                _service.HistoryLoaded += OnHistoryLoaded;
            LanbeNoObject.RunOnUiThread(Update);
        }

        private void OnHistoryLoaded(object sender, EventArgs e) => LanbeNoObject.RunOnUiThread(Update);

        private void Update()
        {
            var history = _service?.History;
            // A missing service or history gives 0, and null entries are skipped.
            Count = history?.Count(h => h != null && h.IsMissedCall && h.DateCreatedUtc > _seenUntilUtc) ?? 0;
            Subtitle = Count.ToString();
            IsVisible = Count > 0;
        }
    }

    /// <summary>
    /// Number of new voicemail messages of the user.
    /// </summary>
    public sealed class OverviewNewVoicemailsViewModel : OverviewItemViewModelBase
    {
        private IVoicemailService _service;

        public OverviewNewVoicemailsViewModel()
        {
            Title = Resources.VoiceMailTitle;
            Glyph = GlyphMapping.casette;
            ModuleMainWindowModule.Client.CurrentUserInstanceChanged += OnCurrentUserInstanceChanged;
        }

        public int Count { get; private set; }

        /// <summary>
        /// The count is recomputed each time the row becomes active, besides the service events.
        /// </summary>
        protected override void OnActivated() => Update();

        private void OnCurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (_service != null)
            {
                _service.MessagesLoaded -= OnMessagesChanged;
                _service.PropertyChanged -= OnServicePropertyChanged;
            }
            _service = e.NewInstance?.VoicemailService;
            if (_service != null)
            {
                _service.MessagesLoaded += OnMessagesChanged;
                _service.PropertyChanged += OnServicePropertyChanged;
            }
            LanbeNoObject.RunOnUiThread(Update);
        }

        private void OnServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of NewMessagesCount triggers an update; other property changes are
            // ignored.
            if (e?.PropertyName == nameof(IVoicemailService.NewMessagesCount))
                LanbeNoObject.RunOnUiThread(Update);
        }

        private void OnMessagesChanged(object sender, EventArgs e) => LanbeNoObject.RunOnUiThread(Update);

        private void Update()
        {
            Count = _service?.NewMessagesCount ?? 0;
            // Count's setter raises nothing, so the change is announced here.
            OnPropertyChanged(nameof(Count));
            Subtitle = Count.ToString();
            // Exactly 1 uses the single text, more than 1 formats the count into the text (3 gives
            // the text with 3), and 0 uses the plain tooltip.
            ToolTip = Count == 1 ? Resources.VoiceMailToolTipSingle
                    : Count > 1 ? string.Format(Resources.VoiceMailToolTipMultiple, Count)
                    : Resources.VoiceMailToolTip;
        }
    }

    /// <summary>
    /// The groups of the user and how many of them the user is logged on to.
    /// </summary>
    public sealed class OverviewGroupsViewModel : OverviewItemViewModelBase
    {
        private IGroupService _service;

        public OverviewGroupsViewModel()
        {
            Title = Resources.GroupsButtonTitle;
            ToolTip = Resources.GroupsToolTip;
            ModuleMainWindowModule.Client.CurrentUserInstanceChanged += OnCurrentUserInstanceChanged;
        }

        public ObservableCollection<IGroup> Groups { get; } = new ObservableCollection<IGroup>();

        private void OnCurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (_service != null)
            {
                _service.GroupsLoaded -= OnGroupsChanged;
                _service.GroupLoginStateChanged -= OnGroupsChanged;
            }
            _service = e.NewInstance?.GroupService;
            if (_service != null)
            {
                _service.GroupsLoaded += OnGroupsChanged;
                _service.GroupLoginStateChanged += OnGroupsChanged;
            }
            LanbeNoObject.RunOnUiThread(Update);
        }

        private void OnGroupsChanged(object sender, EventArgs e) => LanbeNoObject.RunOnUiThread(Update);

        private void Update()
        {
            Groups.Clear();
            Groups.AddRange(_service?.Groups ?? Enumerable.Empty<IGroup>());
            // Logged-on groups over all groups, e.g. logged on to 2 of 5 gives "2 / 5".
            Subtitle = $"{Groups.Count(g => g.LoggedOn)} / {Groups.Count}";
        }
    }
}

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Welnolin;
using Welnolin.LanbeNo.Presence;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Details window of one group: its pages (information, queue, members, modes, history,
    /// voicemail, recordings), the login and revert buttons, and the group's login state.
    /// </summary>
    public sealed class GroupDetailsWindowViewModel : BaseWindowViewModel, IGroupDetailsContext, INavigationContext
    {
        /// <summary>
        /// Every category uses this same grey, RGB 192,192,192.
        /// </summary>
        private static readonly Color Grey = Color.FromRgb(192, 192, 192);
        private bool _disposed;
        private IGroup _group;
        private GroupCategoryViewModel _selectedCategory;

        public GroupDetailsWindowViewModel(string groupObjectId)
            : base("GroupDetails", Platform.Current.GetLogWriter("UI")["GroupDetailsWindowViewModel"], true, false, new Size(0d, 795d))
        {
            // A blank or whitespace id is rejected, since Load finds the group by this id.
            if (string.IsNullOrWhiteSpace(groupObjectId))
                throw new ArgumentException("specified parameter may not be null or empty", nameof(groupObjectId));

            GroupObjectId = groupObjectId;
            CurrentWindowState = WindowState.Normal;
            CurrentWindowVisible = true;

            // The order here is the order of the pages. Load selects the first one, the
            // information page.
            Categories = new ObservableCollection<GroupCategoryViewModel>
            {
                new GroupCategoryViewModel(Resources.UserDetailsInformationCategoryTitle, new GroupInformationViewModel(), "h", Grey, true, true),
                new GroupCategoryViewModel(Resources.GroupCallsQueueingCalls, new GroupCallsViewModel(this), "q", Grey),
                new GroupCategoryViewModel(Resources.FreeAndLoggedInMembers, new GroupMembersViewModel(), "m", Grey),
                new GroupCategoryViewModel(Resources.GroupActiveModeTitle, new GroupModesViewModel(), "g", Grey),
                new GroupCategoryViewModel(Resources.CallHistoryButtonTitle, new GroupCallHistoryViewModel(), "X", Grey),
                new GroupCategoryViewModel(Resources.VoiceMailTitle, new GroupVoicemailViewModel(), "U", Grey),
                new GroupCategoryViewModel(Resources.RecordingsButtonTitle, new GroupRecordingsViewModel(), "2", Grey),
            };

            Content = new GroupContentViewModel();
            ActionButtons = new GroupActionButtonsViewModel(this);
            // A null or non-selectable category cannot be chosen.
            SelectCategoryCommand = new DelegateCommand<GroupCategoryViewModel>(c => SelectedCategory = c, c => c != null && c.IsSelectable);
        }

        public string GroupObjectId { get; }

        public IGroup Group => _group;

        public INavigationContext NavigationContext => this;

        public ObservableCollection<GroupCategoryViewModel> Categories { get; }

        public GroupContentViewModel Content { get; }

        public GroupActionButtonsViewModel ActionButtons { get; }

        public DelegateCommand<GroupCategoryViewModel> SelectCategoryCommand { get; }

        public GroupCategoryViewModel SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                var current = _selectedCategory;
                // Setting the current instance again does nothing and reloads nothing.
                if (ReferenceEquals(current, value))
                    return;

                // The previous page is deselected before the new one is marked, so at most one
                // page is selected. A null value clears the selection and loads no content.
                if (current != null)
                    current.IsSelected = false;
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));

                if (value != null)
                {
                    value.IsSelected = true;
                    Content.LoadCategory(value);
                }
            }
        }

        public bool IsLoggedIn => _group?.LoggedOn ?? false;

        public bool IsQueueOpen => _group?.GroupStatus?.Availability == PresenceStatus.Online;

        public IActiveGroupMode ActiveGroupMode => _group?.ActiveMode;

        /// <summary>
        /// For example, "Sales (200)". Before Load finds the group, the base title is used.
        /// </summary>
        public override string WindowTitle => _group is IGroup group ? $"{group.DisplayName} ({group.Extension})" : base.WindowTitle;

        /// <summary>
        /// Finds the group among the current user's groups and gives every page this window as its
        /// context; the first page is shown.
        /// </summary>
        public void Load()
        {
            // Once the group has been found, Load does nothing more. If the group was not found,
            // _group stays null and a later call searches again.
            if (_group != null)
                return;

            // Ids must match exactly, case included. With no current user or group service the
            // result is null, and only a warning is logged.
            var group = ModuleMainWindowModule.Client.CurrentUser?.GroupService?.Groups
                .FirstOrDefault(g => string.Equals(g.ObjectId, GroupObjectId, StringComparison.InvariantCulture));
            if (group == null)
            {
                p_log.Warn($"Unable to find the group with id '{GroupObjectId}'");
                return;
            }

            _group = group;
            group.PropertyChanged += Group_PropertyChanged;
            // The login state is copied now and kept in step by Group_PropertyChanged.
            ActionButtons.IsLoggedIn = group.LoggedOn;

            foreach (var category in Categories)
                category.Content.GroupContext = this;

            InvalidateWindowTitle();
            OnPropertyChanged(nameof(Group));
            SelectedCategory = Categories.FirstOrDefault();
        }

        public async Task Login()
        {
            // A local copy is taken so that Dispose clearing _group during the await has no
            // effect. Before Load or after disposal this does nothing. A failed logon is only
            // logged.
            var group = _group;
            if (group == null)
                return;

            if (!await group.LogOnAsync().ConfigureAwait(true))
                p_log.Warn($"Log on to group '{group.Extension}' failed");
        }

        public async Task Logout()
        {
            var group = _group;
            if (group == null)
                return;

            if (!await group.LogOffAsync().ConfigureAwait(true))
                p_log.Warn($"Log off from group '{group.Extension}' failed");
        }

        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            switch (e.PropertyName)
            {
                case nameof(IGroup.LoggedOn):
                    ActionButtons.IsLoggedIn = _group?.LoggedOn ?? false;
                    OnPropertyChanged(nameof(IsLoggedIn));
                    break;
                case nameof(IGroup.GroupStatus):
                    OnPropertyChanged(nameof(IsQueueOpen));
                    break;
                case nameof(IGroup.ActiveMode):
                    OnPropertyChanged(nameof(ActiveGroupMode));
                    // The revert button's availability depends on the active mode, so its
                    // can-execute is raised again through the UI thread.
                    LanbeNoObject.RunOnUiThread(() => ((DelegateCommandBase)ActionButtons.RevertToScheduleViewModel.ActionButtonCommand).RaiseCanExecuteChanged(), nameof(Group_PropertyChanged));
                    break;
                case nameof(IGroup.DisplayName):
                case nameof(IGroup.Extension):
                    InvalidateWindowTitle();
                    break;
            }
        }

        public void OnWindowActivated(object sender, EventArgs e)
        {
            var window = sender as Window;
            SetWindow(window);

            // While always-on-top is set and the window is not minimized, activation restores
            // Topmost.
            if (window != null && CurrentWindowState != WindowState.Minimized && ShowAlwaysOnTop && !window.Topmost)
                window.Topmost = true;
        }

        public void OnWindow_Deactivated(object sender, EventArgs e)
        {
            // An always-on-top window that loses focus is raised back to the top and reactivated.
            if (sender is Window window && ShowAlwaysOnTop && CurrentWindowState != WindowState.Minimized && !window.Topmost)
            {
                window.Topmost = true;
                window.Activate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed records only a Dispose(true). A finalizer-path call leaves it false, so a
            // later Dispose(true) still releases everything.
            if (_disposed)
                return;

            if (disposing)
            {
                var group = _group;
                if (group != null)
                    group.PropertyChanged -= Group_PropertyChanged;

                foreach (var category in Categories)
                {
                    // Each page is released on its own. One failing page is logged, and the rest
                    // are still cleared.
                    try
                    {
                        category.Content.GroupContext = null;
                    }
                    catch (Exception ex)
                    {
                        p_log.Error("Error when unloading groupContext", ex);
                    }
                }

                ActionButtons.Dispose();
                _group = null;
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}

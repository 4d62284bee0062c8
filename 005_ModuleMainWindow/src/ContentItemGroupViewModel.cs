using System;
using System.ComponentModel;
using System.Windows;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// A group in a list: name, extension and queue state; a double click opens the group details
    /// window, the menu calls the group and logs the user on or off.
    /// </summary>
    public sealed class ContentItemGroupViewModel : ContentItemBaseViewModel, IContentSearch
    {
        private readonly LogWriter _log;
        private bool _disposed;

        public ContentItemGroupViewModel(LogWriter log, IGroup group)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            Group = group ?? throw new ArgumentNullException(nameof(group));
            ObjectId = group.ObjectId;
            SearchParameter = group.Extension;
            Glyph = "g";

            // Call is enabled only for a non-blank extension; Group is null after Dispose, which
            // also disables it.
            CallCommand = new DelegateCommand<object>(o => ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(Group.Extension, Group.DisplayName),
                o => !string.IsNullOrWhiteSpace(Group?.Extension));
            // The command does not wait for the change of log-on state.
            ToggleLoginCommand = new DelegateCommand<object>(o => ToggleLoginAsync().Forget());
            ShowDetailsCommand = new DelegateCommand<object>(OnShowDetails);

            UpdateTexts();
            CreateContextMenu();
            // Subscribed last, so no event arrives before the texts and the menu are built.
            group.PropertyChanged += Group_PropertyChanged;
        }

        public IGroup Group { get; private set; }

        public ContentItemType ContentType => ContentItemType.Group;

        public bool IsLoggedOn => Group?.LoggedOn ?? false;

        public DelegateCommand<object> CallCommand { get; }

        public DelegateCommand<object> ToggleLoginCommand { get; }

        public DelegateCommand<object> ShowDetailsCommand { get; }

        /// <summary>
        /// Logs the user off a group they are logged on to, else on.
        /// </summary>
        public async System.Threading.Tasks.Task ToggleLoginAsync()
        {
            // Group is read once, since Dispose may set it to null during the await.
            var group = Group;
            if (group == null)
                return;

            // The state is read before the call, so the toggle goes by the state at the moment of
            // the click.
            var success = group.LoggedOn ? await group.LogOffAsync().ConfigureAwait(true) : await group.LogOnAsync().ConfigureAwait(true);
            if (!success)
                _log.Warn($"Changing the login state of group '{group.Extension}' failed");
        }

        protected override void OnDoubleClickCommand(object arg)
        {
            OnShowDetails(arg);
        }

        private void OnShowDetails(object obj)
        {
            try
            {
                // Does nothing when the main window's data context is not the shell.
                if (Application.Current?.MainWindow?.DataContext is IShellViewModel shell)
                    shell.ShowGroupDetailsWindow(ObjectId);
            }
            catch (Exception e)
            {
                _log.Error("Error when trying to display group details window for group: " + ObjectId, e);
            }
        }

        private void CreateContextMenu()
        {
            // Rebuilt from scratch on each log-on change, so the log-on or log-off text follows
            // IsLoggedOn.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer],
                $"{Resources.MenuItemCall} {Group.DisplayName} ({Group.Extension})", CallCommand, this));
            ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Logout],
                string.Format(IsLoggedOn ? Resources.GroupContextMenuLogOffMemberFromGroup : Resources.GroupContextMenuLogOnMemberToGroup,
                    ModuleMainWindowModule.Client.CurrentUser?.Title, Group.DisplayName), ToggleLoginCommand, this));
            ContextMenuItems.Add(null);
            ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Info],
                Resources.ShowUserInfoContextMenu, ShowDetailsCommand, this));
        }

        private void UpdateTexts()
        {
            var group = Group;
            Title = group.DisplayName;
            Subtitle = group.Extension;
            // The queue text is shown only while calls wait; for example, 3 queued calls give the
            // queue label followed by 3.
            SubSubtitle = group.NumQueuedCalls > 0 ? $"{Resources.GroupCallsQueueingCalls} {group.NumQueuedCalls}" : "";
        }

        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e?.PropertyName)
            {
                case nameof(IGroup.DisplayName):
                case nameof(IGroup.Extension):
                case nameof(IGroup.NumQueuedCalls):
                    LanbeNoObject.RunOnUiThread(UpdateTexts, nameof(Group_PropertyChanged));
                    break;
                // IsLoggedOn is raised at once, while the menu is rebuilt on the UI thread because
                // its text depends on it.
                case nameof(IGroup.LoggedOn):
                    OnPropertyChanged(nameof(IsLoggedOn));
                    LanbeNoObject.RunOnUiThread(CreateContextMenu, nameof(Group_PropertyChanged));
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Group is cleared after unsubscribing, so afterward IsLoggedOn reads false and Call
            // is disabled.
            if (disposing && Group != null)
            {
                Group.PropertyChanged -= Group_PropertyChanged;
                Group = null;
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}

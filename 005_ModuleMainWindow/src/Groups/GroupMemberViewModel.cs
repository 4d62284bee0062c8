/*
 * Wraps one member of a group as a list item that tracks whether the member is logged on and
 * offers log on, log off and toggle commands. The constructor copies the member's log-on state and
 * the display names, creates the commands, subscribes to the member's changes and builds the
 * context menu. When IsLoggedOn changes, the flag is updated and, on the UI thread, the menu item
 * is swapped, so a member who can log on has the item for the opposite action. Logging off the
 * last logged-on member first opens a confirmation dialog. Dispose drops the references and
 * unsubscribes.
 */
using System;
using System.ComponentModel;
using Welnolin.Collections.Generic;
using ModuleMainWindow.CommonViews;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Must be disposed to remove the handler the constructor attaches to the member.
    /// </summary>
    public sealed class GroupMemberViewModel : ContentItemUserViewModel
    {
        private IGroup _group;
        private IGroupMember _member;
        private bool _disposed;

        private bool _isLoggedIn;

        private string _callMemberTooltip;

        /// <summary>
        /// Each item is created on first need and reused, so a later swap can find the existing
        /// item in the menu by reference.
        /// </summary>
        private ContextMenuItemViewModel<object> _contextMenuItemLogon;
        private ContextMenuItemViewModel<object> _contextMenuItemLogoff;

        /// <summary>
        /// Captured at construction for the menu titles.
        /// </summary>
        private string _userDisplayname;
        private string _groupDisplayname;

        /// <summary>
        /// The member must be a user; its log on state and menu follow the member from here on.
        /// </summary>
        public GroupMemberViewModel(IGroup group, IGroupMember member)
            : base(member?.User, ContentItemType.GroupMember)
        {
            _group = group ?? throw new ArgumentNullException(nameof(group));
            _member = member;
            _userDisplayname = member.User.Title;
            _groupDisplayname = group.DisplayName;
            _isLoggedIn = member.IsLoggedOn;

            // The commands must exist before AddOrUpdateContextMenuItems runs, because it hands
            // LogonCommand and LogoffCommand to the menu items; in the other order the items would
            // get null commands.
            LogonCommand = new DelegateCommand<object>(OnLogon, OnCanLogon);
            LogoffCommand = new DelegateCommand<object>(OnLogoff, OnCanLogoff);
            ToggleLoginCommand = new DelegateCommand<object>(OnToggleLogin, CanToggleLogin);

            member.PropertyChanged += OnMember_PropertyChanged;
            AddOrUpdateContextMenuItems(member);
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    OnPropertyChanged(nameof(IsLoggedIn));
                }
            }
        }

        /// <summary>
        /// False once the member reference is cleared, e.g. after Dispose.
        /// </summary>
        public bool IsFree => _member?.IsFree ?? false;

        /// <summary>
        /// Members without log-on rights get no menu items. For a logged-in member the log on item
        /// is replaced by log off, and the other way round; on the first call neither item is in
        /// the menu, so the wanted one is appended.
        /// </summary>
        private void AddOrUpdateContextMenuItems(IGroupMember member)
        {
            if (member == null) return;
            if (!member.CanLogOn)
            {
                return; // This member do not have Logon privileges
            }

            var logoff = _contextMenuItemLogoff;
            var logon = _contextMenuItemLogon;
            var groupName = _groupDisplayname ?? "";
            var userDisplayname = _userDisplayname ?? "";

            if (logoff == null)
            {
                var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.SwitchedOff];
                // The user name fills placeholder 0 and the group name placeholder 1 of the
                // resource format.
                var logoffTitle = string.Format(Resources.GroupContextMenuLogOffMemberFromGroup, userDisplayname, groupName);
                logoff = new ContextMenuItemViewModel<object>(icon, logoffTitle, this.LogoffCommand);
                _contextMenuItemLogoff = logoff;
            }
            if (logon == null)
            {
                var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.SwitchedOn];
                var logonTitle = string.Format(Resources.GroupContextMenuLogOnMemberToGroup, userDisplayname, groupName);
                logon = new ContextMenuItemViewModel<object>(icon, logonTitle, this.LogonCommand);
                _contextMenuItemLogon = logon;
            }

            if (_isLoggedIn)
            {
                AddOrReplaceContextMenuitem(logon, logoff);
            }
            else
            {
                AddOrReplaceContextMenuitem(logoff, logon);
            }
        }

        /// <summary>
        /// Replaces target in place, so the item keeps its position. If target is absent,
        /// replacement is added unless it is already there, so repeated calls with the same state
        /// change nothing.
        /// </summary>
        private void AddOrReplaceContextMenuitem(ContextMenuItemViewModel<object> target, ContextMenuItemViewModel<object> replacement)
        {
            var index = ContextMenuItems.FindIndex(c => ReferenceEquals(c, target));
            if (index > -1)
            {
                ContextMenuItems[index] = replacement;
                return;
            }
            if (!ContextMenuItems.Contains(replacement))
            {
                ContextMenuItems.Add(replacement);
            }
        }

        private bool OnCanLogon(object obj)
        {
            return _member?.CanLogOn ?? false;
        }

        private void OnLogon(object obj)
        {
            _member?.Logon();
        }

        private bool OnCanLogoff(object obj)
        {
            return _member?.CanLogOff ?? false;
        }

        private void OnLogoff(object obj)
        {
            DoLogoffMember();
        }

        private bool CanToggleLogin(object obj)
        {
            // Always enabled; any exception raised while toggling is caught and logged in
            // OnToggleLogin.
            return true;
        }

        private void OnToggleLogin(object obj)
        {
            try
            {
                // Decides from the cached flag, which follows the member's IsLoggedOn
                // notifications.
                if (_isLoggedIn)
                {
                    DoLogoffMember();
                }
                else
                {
                    _member.Logon();
                }
            }
            catch (Exception ex)
            {
                var log = Platform.Current.GetLogWriter("error");
                log.Error("Error when toggling logon state for member", ex);
            }
        }

        private void DoLogoffMember()
        {
            var group = _group;
            var member = _member;
            if (group == null) return;
            if (member == null) return;
            // Tried to log off last group member, confirm with user first
            if (member.IsLoggedOn && group.LoggedOnMemberCount == 1)
            {
                var dialog = new WarningDialogViewModel()
                {
                    Message = Resources.ConfirmLogoutLastGroupMember,
                    ActivateTitle = Resources.LogoutButtonTitle,
                    CancelTitle = Resources.Cancel,
                    ActivateCommand = new DelegateCommand<WarningDialogViewModel>(OnLogoutConfirmed),
                    CancelCommand = new DelegateCommand<WarningDialogViewModel>(OnCancelDialog),
                    IsVisible = true,
                };
                ShowWarning(dialog);
                return;
            }
            _member.Logoff();
        }

        private void OnLogoutConfirmed(WarningDialogViewModel dialogViewModel)
        {
            _member.Logoff();
            // The view is closed after Logoff returns, so an exception from Logoff leaves the
            // dialog open.
            dialogViewModel?.View.Close();
        }

        private void OnCancelDialog(WarningDialogViewModel dialogViewModel)
        {
            dialogViewModel?.View.Close();
        }

        public DelegateCommand<object> ToggleLoginCommand { get; }
        public DelegateCommand<object> LogonCommand { get; }
        public DelegateCommand<object> LogoffCommand { get; }

        private void OnMember_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null) { return; }
            if (e == null) { return; }

            var member = _member;
            if (member == null) { return; }

            switch (e.PropertyName)
            {
                case nameof(member.IsLoggedOn):
                    IsLoggedIn = member.IsLoggedOn;
                    // The menu swap is run through RunOnUiThread, while the IsLoggedIn
                    // notification above is raised on the thread that delivered the change.
                    LanbeNoObject.RunOnUiThread(AddOrUpdateContextMenuItems, member);
                    break;
                case nameof(member.IsFree):
                    this.OnPropertyChanged(nameof(IsFree));
                    break;
            }
        }

        public override string ToString()
        {
            return $"'{Title}', isLoggedIn: {_isLoggedIn}";
        }

        /// <summary>
        /// After the member is unsubscribed and cleared, it no longer holds a reference to this
        /// view model through its event, and the commands and IsFree see a null member.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _group = null;
                var member = _member;
                _member = null;
                if (member != null)
                {
                    member.PropertyChanged -= OnMember_PropertyChanged;
                }
            }
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}

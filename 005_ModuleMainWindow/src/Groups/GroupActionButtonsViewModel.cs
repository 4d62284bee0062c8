/*
 * Drives the two action buttons of the group details window: a login/logout toggle and a
 * revert-to-schedule button, each an ActionButtonViewModel wrapping a Prism DelegateCommand. The
 * owner sets IsLoggedIn, which retitles the toggle and re-evaluates its command. Clicking the
 * toggle either asks the window view model to log in or runs the logout path. That path first
 * shows a modal confirmation dialog when the group has exactly one logged-on member. Both commands
 * act through the window view model given to the constructor, and Dispose drops that reference.
 */
using System;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure.Properties;
using ModuleMainWindow.CommonViews;
using System.Windows;
using Welnolin.LanbeNo;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Handles action buttons at the bottom of group details 
    /// </summary>
    public class GroupActionButtonsViewModel : BaseViewModel
    {
        private bool _isDisposed;

        /// <summary>
        /// Source of group state and of the login, logout and window calls; Dispose sets it to
        /// null, which DoLogout and the revert handlers check for.
        /// </summary>
        private GroupDetailsWindowViewModel _windowVm;
        private bool _isLoggedIn;

        /// <summary>
        /// Holds the confirmation dialog's view model only while that dialog is open; ShowWarning
        /// sets it and the dialog's Closing event clears it.
        /// </summary>
        private WarningDialogViewModel _warningDialogViewModel;

        public GroupActionButtonsViewModel(GroupDetailsWindowViewModel windowViewModel)
        {
            _windowVm = windowViewModel ?? throw new ArgumentNullException(nameof(windowViewModel));

            //---- Create login/logout button ----
            // If no login state available then assume logged out
            string initialText = Resources.LoginButtonTitle;
            string initialToolTip = string.Empty;
            var buttonCommand = new DelegateCommand<object>(OnChangeLoginState, CanChangeLoginState);
            LoginStateViewModel = new ActionButtonViewModel("p", initialText, initialToolTip, buttonCommand);

            //---- Create revert to schedule button ----
            string revertButtonTitle = Resources.RevertButtonTitle;
            string revertToScheduleClickToolTip = Resources.TooltipRevertGroupModeToSchedule;
            var revertToScheduleCommand = new DelegateCommand<object>(OnRevertToSchedule, CanRevertToSchedule);
            RevertToScheduleViewModel = new ActionButtonViewModel("H",revertButtonTitle, revertToScheduleClickToolTip, revertToScheduleCommand);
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
                    // The property change is raised first on the calling thread; the title and
                    // can-execute refresh are handed to LanbeNoObject.RunOnUiThread.
                    LanbeNoObject.RunOnUiThread(UpdateLoginState, nameof(IsLoggedIn));
                }
            }
        }

        public ActionButtonViewModel LoginStateViewModel { get; }
        public ActionButtonViewModel RevertToScheduleViewModel { get; }


        private void UpdateLoginState()
        {
            if (_isLoggedIn)
            {
                LoginStateViewModel.Title = Resources.LogoutButtonTitle;
            }
            else
            {
                LoginStateViewModel.Title = Resources.LoginButtonTitle;
            }

            ((DelegateCommandBase)LoginStateViewModel.ActionButtonCommand).RaiseCanExecuteChanged();
        }

        private bool CanChangeLoginState(object arg)
        {
            return true;
        }


        /// <summary>
        /// Declared async void because it is a command callback, so the catch logs any failure
        /// instead of letting it leave the handler; ConfigureAwait(true) resumes on the captured
        /// context.
        /// </summary>
        private async void OnChangeLoginState(object obj)
        {
            try
            {
                // Branches on this view model's flag, not on the window view model's own
                // IsLoggedIn.
                if (_isLoggedIn)
                {
                    await DoLogout().ConfigureAwait(true);
                }
                else
                {
                    await _windowVm.Login().ConfigureAwait(true);
                }
            }
            catch (Exception exc)
            {
                Platform.Current.GetLogWriter(nameof(Groups))
                    .Error($"Error when changing login state previous state was {_isLoggedIn}", exc);
            }
        }

        private async Task DoLogout()
        {
            // Copied to a local so the null check and the later calls use one reference even if
            // Dispose clears the field meanwhile.
            var windowVm = _windowVm;
            if (windowVm == null)
            {
                return;
            }

            // if last member - show warning
            if (windowVm.IsLoggedIn && windowVm.Group.LoggedOnMemberCount == 1)
            {
                var warningViewModel = new WarningDialogViewModel
                {
                    Message = Resources.ConfirmLogoutLastGroupMember,
                    ActivateTitle = Resources.LogoutButtonTitle,
                    CancelTitle = Resources.Cancel,
                    ActivateCommand = new DelegateCommand<WarningDialogViewModel>(OnLogoutConfirmed),
                    CancelCommand = new DelegateCommand<WarningDialogViewModel>(OnCancelDialog),
                    IsVisible = true,
                };

                ShowWarning(warningViewModel);
            }
            else
            {
                await windowVm.Logout().ConfigureAwait(true);
            }
        }

        private void ShowWarning(WarningDialogViewModel warningViewModel)
        {
            var groupWindow = _windowVm.GetWindow();
            var warningDialog = new WarningDialog(warningViewModel)
            {
                Owner = groupWindow,
                WindowStartupLocation = WindowStartupLocation.Manual,
                ShowInTaskbar = false,
                Topmost = false
            };

            // Subscribed before ShowDialog, which is modal and returns only after the dialog
            // closes.
            warningViewModel.Closing += (o, e) => {  _warningDialogViewModel = null; };

            _warningDialogViewModel = warningViewModel;

            warningDialog.ShowDialog();
        }

        private async void OnLogoutConfirmed(WarningDialogViewModel dialogViewModel)
        {
            try
            {
                // Logout completes before the dialog closes; if it throws, the dialog stays open
                // and the error is only logged.
                await _windowVm.Logout().ConfigureAwait(true);

                dialogViewModel?.View?.Close();
            }
            catch (Exception e)
            {
                Platform.Current.GetLogWriter("error").Error("Error when logging out member from group", e);
            }
        }

        private void OnCancelDialog(WarningDialogViewModel dialogViewModel)
        {
            dialogViewModel?.View?.Close();
        }

        private bool CanRevertToSchedule(object arg)
        {
            // With no window view model or no active mode the button stays enabled; otherwise the
            // mode's CanRevertToSchema decides.
            var mode = _windowVm?.ActiveGroupMode;
            return mode == null || mode.CanRevertToSchema;
        }

        private void OnRevertToSchedule(object obj)
        {
            var modeToRevert = _windowVm?.ActiveGroupMode;
            // Does nothing when either the window view model or its active mode is null.
            modeToRevert?.RevertToSchedule();
        }

        protected override void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                _warningDialogViewModel = null;
                _windowVm = null;
            }

            // The early return only applies after a call with disposing true, since _isDisposed
            // takes that argument's value.
            _isDisposed = disposing;

            base.Dispose(disposing);
        }
    }
}

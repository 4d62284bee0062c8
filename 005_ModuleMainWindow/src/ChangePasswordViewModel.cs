/*
 * Drives a dialog that changes either a PIN or a password. A ChangePasswordEvent supplies the mode
 * and the object that performs the change, the bound fields are validated through IDataErrorInfo,
 * and the change command runs the async call and then publishes the outcome.
 * ResetingPasswordStarted acts as a lock: while it is true, the text boxes and both commands are
 * disabled, Error reads as empty and validation is skipped. Each input setter raises
 * CanExecuteChanged, so the change command tracks the fields as they are typed. On success the new
 * value is saved to the client's credential store and a completion or logon event is published.
 */
namespace ModuleMainWindow
{
    using LanbeNo.Ui.Infrastructure;
    using CommonServiceLocator;
    using Prism.Commands;
    using Prism.Events;
    using global::LanbeNo.Ui.Infrastructure.Events;
    using System;
    using System.ComponentModel;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using LanbeNo.Ui.Services;

    /// <summary>
    /// Interaction logic for ChangePasswordViewModel.cs
    /// </summary>
    public class ChangePasswordViewModel : BaseViewModel, IDataErrorInfo, IChangePasswordViewModel
    {
        /// <summary>
        /// The disposed indicator.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The old password
        /// </summary>
        private string _oldPassword;

        /// <summary>
        /// The new password
        /// </summary>
        private string _newPassword;

        /// <summary>
        /// The confirm new password
        /// </summary>
        private string _newPasswordConfirm;

        /// <summary>
        /// A value indicating whether the ui changes pin or password.
        /// </summary>
        private bool _changePin;

        /// <summary>
        /// Whether the form asks for a token. It starts true, and each ChangePasswordEvent replaces
        /// it with the change object's own flag, or with false when that object is absent.
        /// </summary>
        private bool _requiresToken;

        /// <summary>
        /// The information text
        /// </summary>
        private string _informationText;

        /// <summary>
        /// The information text level
        /// </summary>
        private MessageInfoLevel _informationTextLevel;

        /// <summary>
        /// The error message.
        /// </summary>
        private string _error;

        /// <summary>
        /// A value indicating whether the reset password process has started
        /// </summary>
        private bool _resetingPasswordStarted;

        /// <summary>
        /// Changed only through PasswordChanged. While it is true the change command cannot
        /// execute, and ResetForm clears it.
        /// </summary>
        private bool _passwordChanged;

        /// <summary>
        /// Token of the ChangePasswordEvent subscription, kept so Dispose can unsubscribe. It is
        /// null when the aggregator returned no event.
        /// </summary>
        private SubscriptionToken _changePasswordToken;

        /// <summary>
        /// Whether the requested change is mandatory, copied from the last ChangePasswordEvent.
        /// </summary>
        private bool _requirePasswordChange;

        /// <summary>
        /// Performs the actual PIN or password change. It is supplied by ChangePasswordEvent and is
        /// disposed and cleared after a cancel, after a successful change and in Dispose. While it
        /// is null the change command cannot execute.
        /// </summary>
        private ChangePasswordPinObject _changePasswordAndPinObject;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangePasswordViewModel" /> class.
        /// </summary>
        public ChangePasswordViewModel()
        {
            this.LoginLogo = LoginViewModel.GetLoginLogo();

            _requiresToken = true;

            // commands
            this.CancelChangePasswordCommand = new DelegateCommand(OnCancelCommand, OnCanCancelCommand);

            // Both commands must exist before ResetForm runs, because the setters it calls invoke
            // RaiseCanExecuteChanged on them.
            this.ChangePasswordCommand = new DelegateCommand(OnChangePasswordCommand, this.OnCanChangePasswordCommand);
            // The handler is delivered on the UI thread, and the subscription keeps a strong
            // reference to it, so it stays alive until Dispose unsubscribes.
            _changePasswordToken = ModuleMainWindowModule.Client.EventAggregator.GetEvent<ChangePasswordEvent>()?.Subscribe(this.OnChangePasswordEventReceived, ThreadOption.UIThread, true);

            this.ResetForm();
        }

        private void OnChangePasswordEventReceived(ChangePasswordEventArgs e)
        {
            // A null payload is ignored, and the form keeps its current mode and change object.
            if(e == null)
            {
                return;
            }
            _changePin = e.ChangePIN;
            _requirePasswordChange = e.ChangeIsMandatory;
            _changePasswordAndPinObject = e.ChangePasswordPinObject;
            RequiresToken = _changePasswordAndPinObject != null && _changePasswordAndPinObject.RequiresToken;
            // Clearing through the setters rather than the fields raises the notifications and
            // re-evaluates the change command, discarding anything typed for an earlier request.
            OldPassword = "";
            NewPassword = "";
            NewPasswordConfirm = "";

            // After a successful change the lock stays set, so a new request must clear it here to
            // re-enable the fields and commands. PasswordChanged and InformationText are not reset
            // here.
            ResetingPasswordStarted = false;
        }

        private bool OnCanChangePasswordCommand()
        {
            // The command is enabled only when all of these hold: a change object is present, no
            // change is running or done, all three fields hold non-whitespace text, and the
            // confirmation equals the new value. For example, new "abc" with confirmation "abd"
            // keeps it disabled.
            return HasChangePasswordAndPinObject && !PasswordChanged && !_resetingPasswordStarted
                   && this.HasOldPassword 
                   && this.HasNewPassword 
                   && this.HasNewPasswordConfirm 
                   && this.NewPasswordConfirm.Equals(this.NewPassword, StringComparison.InvariantCulture);
        }

        private async void OnChangePasswordCommand()
        {
            await this.ChangePinOrPasswordAsync().ConfigureAwait(false);
        }

        private bool OnCanCancelCommand()
        {
            // Cancel is blocked while a change runs, and also after a successful one, because
            // success leaves the flag set.
            return !_resetingPasswordStarted;
        }

        private void OnCancelCommand()
        {
            CancelChangePassword();
        }

        /// <summary>
        /// Gets the logon logo to display in the upper left of the login window.
        /// </summary>
        public ImageSource LoginLogo { get; }

        public bool HasChangePasswordAndPinObject => _changePasswordAndPinObject != null;

        public bool RequiresToken
        {
            get { return _requiresToken; }
            set
            {
                if (_requiresToken != value)
                {
                    _requiresToken = value;
                    this.OnPropertyChanged(nameof(this.RequiresToken));
                }
            }
        }


        /// <summary>
        /// Lock flag for the whole form. Its setter also notifies TextBoxesEnabled and re-queries
        /// both commands, since each of them depends on this flag.
        /// </summary>
        public bool ResetingPasswordStarted
        {
            get { return _resetingPasswordStarted; }

            private set
            {
                if(value != _resetingPasswordStarted)
                {
                    _resetingPasswordStarted = value;
                    this.OnPropertyChanged(nameof(this.ResetingPasswordStarted));
                    this.OnPropertyChanged(nameof(this.TextBoxesEnabled));
                    CancelChangePasswordCommand.RaiseCanExecuteChanged();
                    ChangePasswordCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the text boxes are enabled.
        /// </summary>
        public bool TextBoxesEnabled => !_resetingPasswordStarted;

        public bool PasswordChanged
        {
            get
            {
                return _passwordChanged;
            }

            private set
            {
                if(value != _passwordChanged)
                {
                    _passwordChanged = value;
                    this.OnPropertyChanged(nameof(this.PasswordChanged));
                }
            }
        }

        public DelegateCommand CancelChangePasswordCommand { get; }

        public DelegateCommand ChangePasswordCommand { get; }

        public string OldPassword
        {
            get
            {
                return _oldPassword;
            }

            set
            {
                if (value != _oldPassword)
                {
                    _oldPassword = value;
                    this.OnPropertyChanged(nameof(this.OldPassword));
                    this.OnPropertyChanged(nameof(this.HasOldPassword));
                    this.ChangePasswordCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool HasOldPassword => !string.IsNullOrWhiteSpace(this.OldPassword);

        public string NewPassword
        {
            get
            {
                return _newPassword;
            }

            set
            {
                if (value != _newPassword)
                {
                    _newPassword = value;
                    this.OnPropertyChanged(nameof(this.NewPassword));
                    this.OnPropertyChanged(nameof(this.HasNewPassword));
                    // NewPasswordConfirm is notified too, so its binding re-reads its
                    // IDataErrorInfo entry and the mismatch message follows edits to the new
                    // value.
                    this.OnPropertyChanged(nameof(this.NewPasswordConfirm));
                    this.ChangePasswordCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool HasNewPassword => !string.IsNullOrWhiteSpace(this.NewPassword);

        public string NewPasswordConfirm
        {
            get
            {
                return _newPasswordConfirm;
            }

            set
            {
                if (value != _newPasswordConfirm)
                {
                    _newPasswordConfirm = value;
                    this.OnPropertyChanged(nameof(this.NewPasswordConfirm));
                    this.OnPropertyChanged(nameof(this.HasNewPasswordConfirm));
                    // NewPassword is notified for the same reason, so both fields re-validate
                    // whenever either one changes.
                    this.OnPropertyChanged(nameof(this.NewPassword));
                    this.ChangePasswordCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private bool HasNewPasswordConfirm => !string.IsNullOrWhiteSpace(_newPasswordConfirm);

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string Error
        {
            get
            {
                // While a change runs, the error reads as empty, so HasError is false and no
                // validation text shows.
                if (_resetingPasswordStarted) return string.Empty;
                return _error;
            }

            private set
            {
                if (value != _error)
                {
                    _error = value;
                    this.OnPropertyChanged(nameof(this.Error));
                    this.OnPropertyChanged(nameof(this.HasError));
                    // A non-empty error is copied into the information line at Error level.
                    // Clearing the error removes that text only if the line still shows an error,
                    // so a status text at Information level survives.
                    if (this.HasError)
                    {
                        this.InformationTextLevel = MessageInfoLevel.Error;
                        this.InformationText = value;
                    }
                    else if (this.InformationTextLevel == MessageInfoLevel.Error)
                    {
                        this.InformationTextLevel = MessageInfoLevel.Information;
                        this.InformationText = "";
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether an error exists.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(Error);

        /// <summary>
        /// Gets or sets the information text.
        /// </summary>
        public string InformationText
        {
            get
            {
                return _informationText;
            }

            set
            {
                if (_informationText != value)
                {
                    _informationText = value;
                    this.OnPropertyChanged(nameof(this.InformationText));
                    this.OnPropertyChanged(nameof(this.HasInformationText));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether an information text exists.
        /// </summary>
        public bool HasInformationText => !string.IsNullOrWhiteSpace(InformationText);

        /// <summary>
        /// Gets or sets the information text level.
        /// </summary>
        public MessageInfoLevel InformationTextLevel
        {
            get
            {
                return _informationTextLevel;
            }

            set
            {
                if (_informationTextLevel != value)
                {
                    _informationTextLevel = value;
                    this.OnPropertyChanged(nameof(this.InformationTextLevel));
                }
            }
        }

        /// <summary>
        /// Gets the error string for the specified column name.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <returns>The error string.</returns>
        public string this[string columnName]
        {
            get
            {
                // Validation is skipped while a change runs: every column reports no error and
                // Error keeps its value.
                if (_resetingPasswordStarted) return null;

                string result = null;

                var changingPin = _changePin;

                // This is the per-column message returned to the binding. The new and confirmation
                // fields share one chain, so both report the same first unmet rule.
                switch (columnName)
                {
                    case nameof(this.OldPassword):
                        if (!this.HasOldPassword)
                        {
                            result = changingPin ? LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterOldPin : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterOldPassword;
                        }

                        break;
                    case nameof(this.NewPassword):
                    case nameof(this.NewPasswordConfirm):
                        if (!this.HasNewPassword)
                        {
                            result = changingPin ? LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPIN : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPassword;
                        }
                        else if (!this.HasNewPasswordConfirm)
                        {
                            result = changingPin ?
                                LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPINConfirmation : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPasswordConfirmation;
                        }
                        else if (!this.NewPasswordConfirm.Equals(this.NewPassword, StringComparison.InvariantCulture))
                        {
                            result = LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwConfirmationMustMatch;
                        }

                        break;
                }

                // Whatever column was asked for, Error is recomputed for the whole form in the
                // order old, new, confirmation, match, and the first unmet rule wins. For example,
                // with old "a", new "x" and confirmation "y", the OldPassword column returns null
                // but Error becomes the must-match message. Reading this indexer therefore also
                // updates InformationText through the Error setter.
                if (!this.HasOldPassword)
                {
                    this.Error = changingPin ? LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterOldPin : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterOldPassword;
                }
                else if (!this.HasNewPassword)
                {
                    this.Error = changingPin ? LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPIN : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPassword;
                }
                else if (!this.HasNewPasswordConfirm)
                {
                    this.Error = changingPin ?
                        LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPINConfirmation : LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwEnterNewPasswordConfirmation;
                }
                else if (!this.NewPasswordConfirm.Equals(this.NewPassword, StringComparison.InvariantCulture))
                {
                    this.Error = LanbeNo.Ui.Infrastructure.Properties.Resources.ChangePwConfirmationMustMatch;
                }
                else
                {
                    this.Error = string.Empty;
                }

                return result;
            }
        }

        /// <summary>
        /// Resets the form.
        /// </summary>
        private void ResetForm()
        {
            // The lock is released before the fields are cleared; the field setters raise
            // CanExecuteChanged, which reads the lock state.
            PasswordChanged = false;
            ResetingPasswordStarted = false;
            OldPassword = "";
            NewPassword = "";
            NewPasswordConfirm = "";
            InformationTextLevel = MessageInfoLevel.Information;
            InformationText = "";
        }

        public async Task<bool> ChangePinOrPasswordAsync()
        {
            // Locks the form before the await, so the fields and both commands stay disabled for
            // the whole call.
            ResetingPasswordStarted = true;
            InformationTextLevel = MessageInfoLevel.Information;
            InformationText = LanbeNo.Ui.Infrastructure.Properties.Resources.SettingYourPassword;

            ILanbeNoResult result;

            try
            {
                // _changePin selects the operation. Both operations receive the old and new
                // values; the confirmation is not passed on, and its match is required by the
                // command's CanExecute.
                if(_changePin)
                {
                    // ConfigureAwait(true) resumes on the captured context, so the property
                    // changes below are raised on the thread that started the call.
                    result = await _changePasswordAndPinObject.ChangePin(OldPassword, NewPassword).ConfigureAwait(true);
                }
                else
                {
                    result = await _changePasswordAndPinObject.ChangePassword(OldPassword, NewPassword).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                // A thrown exception becomes the error text, and the form is unlocked for another
                // attempt.
                this.InformationTextLevel = MessageInfoLevel.Error;
                this.InformationText = ex.Message;
                ResetingPasswordStarted = false;
                return true;
            }
            
            // On success the lock stays set, so the form remains disabled and cancel stays
            // unavailable until a new ChangePasswordEvent clears it.
            if (result.StatusCode == StatusCode.Success)
            {
                this.OnCredentialsChanged(NewPassword);
            }
            else
            {
                this.InformationTextLevel = MessageInfoLevel.Error;
                this.InformationText = result.StatusDescription;
                ResetingPasswordStarted = false;
            }

            // True is returned on every path that completes. The outcome is conveyed through
            // InformationText and the published events.
            return true;
        }

        public void CancelChangePassword()
        {
            // Cancel tolerates a missing event, and it disposes and clears the change object
            // afterwards, whether or not one exists.
            ModuleMainWindowModule.Client.EventAggregator.GetEvent<ChangePasswordCompletedEvent>()?.Publish(new ChangePasswordCompletedEventArgs { WasCanceled = true });
            _changePasswordAndPinObject?.Dispose();
            _changePasswordAndPinObject = null;
        }

        private void OnCredentialsChanged(string newPassword)
        {
            // The change object is released first, then the value entered as NewPassword replaces
            // the stored Password, and then one of two events is published.
            var client = ModuleMainWindowModule.Client;
            _changePasswordAndPinObject?.Dispose();
            _changePasswordAndPinObject = null;

            var credentialStore = client.CreateCredentialStore();
            credentialStore.Load();
            credentialStore.Password = newPassword;
            credentialStore.Save();
            // If the client is in the invalid-credentials logon state, a non-canceled completion
            // event is published; otherwise a LogonEvent reports that the credentials changed.
            if (client.LogonState == LogonState.InvalidCredentials)
            {
                client.EventAggregator.GetEvent<ChangePasswordCompletedEvent>().Publish(new ChangePasswordCompletedEventArgs());
            }
            else
            {
                client.EventAggregator.GetEvent<LogonEvent>().Publish(new LogonEventArgs { CredentialsChanged = true });
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Repeat calls return at once once the flag is set.
            if (_disposed) { return; }
            if (disposing)
            {
                _changePasswordAndPinObject?.Dispose();
                _changePasswordAndPinObject = null;

                // Unsubscribing needs the aggregator. The token is cleared before use, so a second
                // pass finds nothing to unsubscribe.
                var eventAgg = ModuleMainWindowModule.Client.EventAggregator;
                if(eventAgg != null)
                {
                    var token = _changePasswordToken;
                    _changePasswordToken = null;
                    if(token != null)
                    {
                        eventAgg.GetEvent<ChangePasswordEvent>()?.Unsubscribe(token);
                    }
                }
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}

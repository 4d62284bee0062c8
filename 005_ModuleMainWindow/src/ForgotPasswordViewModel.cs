using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media;
using Welnolin;
using ModuleMainWindow.Properties;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using _Resources = ModuleMainWindow.Properties.Resources;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model for the forgot-password form. It fills in its fields from stored credentials,
    /// requests the reset and reports the outcome through ForgotPasswordCompletedEvent.
    /// </summary>
    public class ForgotPasswordViewModel : BaseViewModel, IDataErrorInfo, IForgotPasswordViewModel
    {
        private readonly LogWriter _log;
        private readonly Prism.Events.SubscriptionToken _forgotPasswordToken;
        private string _userId;
        private string _serverAddress;
        private bool _validationStarted;
        private string _errorMessage;
        private bool _isRequestingReset;

        public ForgotPasswordViewModel()
        {
            _log = Platform.Current.GetLogWriter("ui")["ForgotPasswordViewModel"];
            _validationStarted = false;
            LoginLogo = LoginViewModel.GetLoginLogo();
 
            // Listen to event published by LoginViewModel
            _forgotPasswordToken = ModuleMainWindowModule.Client.EventAggregator.GetEvent<ForgotPasswordEvent>().Subscribe(OnOpeningForgotPassword, Prism.Events.ThreadOption.UIThread, true);

            CancelRequestPassword = new DelegateCommand(OnCancelRequestPasswordReset, CanCancelRequestPasswordReset);
            RequestPassword = DelegateCommand.FromAsyncHandler(OnRequestPasswordReset, CanRequestPasswordReset);
        }

        private void OnOpeningForgotPassword(ForgotPasswordEventArgs e)
        {
            // Check ForgotPasswordEvent args for non-null values, use values from args if they exist
            var cs = ModuleMainWindowModule.Client.CreateCredentialStore();
            cs.Load(); // load stored credentialstore values first so we dont risk interfering  with the location of an external user .config file
            var serverList = e.ServerList;
            // An event server list that is empty or whitespace falls back to the stored one.
            if (string.IsNullOrWhiteSpace(serverList))
            {
                 serverList = cs.ServerList; // Use default value if event does not supply one as part of args
            }

            ServerAddress = serverList;

            var userId = cs.UserId;

            // A blank stored user id leaves any value already entered in place.
            if (!string.IsNullOrWhiteSpace(userId))
            {
                UserId = userId;
            }
        }

        public ImageSource LoginLogo { get; }

        public string ServerAddress
        {
            get => _serverAddress;
            set
            {
                if (value != _serverAddress)
                {
                    // Any change to this field turns on validation messages, including the change
                    // made while prefilling from the event.
                    _validationStarted = true;
                    _serverAddress = value;
                    OnPropertyChanged(nameof(ServerAddress));
                    RequestPassword.RaiseCanExecuteChanged();
                }
            }
        }

        public string UserId
        {
            get => _userId;
            set
            {
                if (value != _userId)
                {
                    _validationStarted = true;
                    _userId = value;
                    OnPropertyChanged(nameof(UserId));
                    RequestPassword.RaiseCanExecuteChanged();
                }
            }
        }

        public DelegateCommand CancelRequestPassword { get; }

        private void OnCancelRequestPasswordReset()
        {
            // Publish event announcing that the request has been completed
            ModuleMainWindowModule.Client.EventAggregator.GetEvent<ForgotPasswordCompletedEvent>()?.Publish(new ForgotPasswordCompletedEventArgs(false, true));
        }

        private bool CanCancelRequestPasswordReset()
        {
            return true;
        }

        public DelegateCommand RequestPassword { get; }

        private async Task OnRequestPasswordReset()
        {
            try
            {
                ErrorMessage = null;
                IsRequestingReset = true;

                // This check sits inside try, so the finally block still clears IsRequestingReset
                // after an early return.
                if (string.IsNullOrWhiteSpace(_serverAddress))
                {
                    _log.Warn("No serveraddress specified, cant request password reset");
                    return;
                }

                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose("Requesting password reset");
                }

                // ConfigureAwait(true) resumes on the UI thread, which the bound properties and
                // the event publish below need.
                var result = await ModuleMainWindowModule.Client.ResetPasswordAsync(_serverAddress, _userId).ConfigureAwait(true);

                if (result.Success)
                {
                    // Publish event announcing that the request has been completed
                    ModuleMainWindowModule.Client.EventAggregator.GetEvent<ForgotPasswordCompletedEvent>()?.Publish(new ForgotPasswordCompletedEventArgs(result.Success, false));
                }
                else
                {
                    // A failed reset keeps the form open and shows the server's status text.
                    ErrorMessage = result.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. ErrorMessage stays null, so nothing is shown to the
                // user.
                _log.Error("Error when requesting password reset", ex);
            }
            finally
            {
                IsRequestingReset = false;
            }
        }


        public bool IsRequestingReset
        {
            get => _isRequestingReset;
            set
            {
                if (_isRequestingReset != value)
                {
                    _isRequestingReset = value;
                    OnPropertyChanged(nameof(IsRequestingReset));
                    // Both commands are re-queried so that buttons bound to them update while a
                    // request is running.
                    CancelRequestPassword.RaiseCanExecuteChanged();
                    RequestPassword.RaiseCanExecuteChanged();
                }
            }
        }

        public int ResetPasswordProgress
        {
            get { return 20; }
            set { }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                // A message that differs only in case counts as unchanged and raises no
                // notification.
                if (!string.Equals(_errorMessage, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        private bool CanRequestPasswordReset()
        {
            // Only the user id is required here. A blank server address is caught inside the
            // handler instead.
            return !IsRequestingReset && !string.IsNullOrWhiteSpace(_userId);
        }

        #region IDataErrorInfo Implementation

        /* For this data entry form we wont need the Error property as it is based on the assumption that there exists an aggregate error
         * on the object level and cell errors on the individual properties. We want to provide the data validation messages directly on the layer
         * below the properties themselves (icon with tooltip below property textbox on hovering over it) */
        public string Error => null;

        /// <summary>
        /// We need this mechanism to ensure that we won't show any error messages before any data has been entered in any textbox.
        /// BindingMode must be set to PropertyChanged or the textboxes wont operate with the error messaging out of the box
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // Until either field has changed, no field reports an error.
                if (_validationStarted == false)
                {
                    return null;
                }

                // Service URL and user's username are both required
                if (columnName == "ServerAddress")
                {
                    if (!string.IsNullOrWhiteSpace(_serverAddress))
                    {
                        return null;
                    }

                    return LanbeNo.Ui.Infrastructure.Properties.Resources.ServerCannotBeEmpty;
                }

                if (columnName == "UserId")
                {
                    if (!string.IsNullOrWhiteSpace(_userId))
                    {
                        return null;
                    }

                    return LanbeNo.Ui.Infrastructure.Properties.Resources.UserIdCannotBeEmpty;
                }

                return null;
            }
        }

        #endregion //IDataErrorInfo Implementation
    }
}

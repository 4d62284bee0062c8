using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Welnolin;
using Prism.Commands;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// View model of the login form. It fills in its fields from the stored credentials, logs on
    /// through the client's authentication, shows why a logon was refused, and saves the
    /// credentials of a logon that succeeded.
    /// </summary>
    public class LoginViewModel : BaseViewModel, IDataErrorInfo, ILoginViewModel
    {
        private readonly IClientService _client;
        private readonly LogWriter _log;
        /// <summary>
        /// Kept so that Dispose can unsubscribe. The strong subscription would otherwise keep this
        /// view model alive.
        /// </summary>
        private readonly SubscriptionToken _logonToken;
        private string _serverAddress;
        private string _userId;
        private string _password;
        private bool _useWindowsCredentials;
        private bool _validationStarted;
        private bool _isLoggingOn;
        private bool _needsUpgrade;
        private bool _credentialsLoaded;
        private string _errorMessage;

        public LoginViewModel(IClientService client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _log = Platform.Current.GetLogWriter("ui")["LoginViewModel"];

            // CanLogon also excludes a logon already running, so a second click cannot start
            // another.
            LoginCommand = DelegateCommand.FromAsyncHandler(() => LogonAsync(LoginInitiatorSource.User), CanLogon);
            CancelLoginCommand = new DelegateCommand(() => _client.CancelLogin(), () => IsLoggingOn);
            ForgotPasswordCommand = new DelegateCommand(OnForgotPassword, () => !IsLoggingOn);
            RetryUpgradeCommand = new DelegateCommand(() => _client.UpdateService?.RetryUpgrade(), () => NeedsUpgrade);

            // Published after a password change; the new credentials are stored, so log on with them.
            _logonToken = client.EventAggregator.GetEvent<LogonEvent>().Subscribe(OnLogonRequested, ThreadOption.UIThread, true);
        }

        /// <summary>
        /// The login pages show the application's icon, in its largest size.
        /// </summary>
        public static ImageSource GetLoginLogo()
        {
            var decoder = new IconBitmapDecoder(new Uri("pack://application:,,,/Resources/Icons/wp_appicon.ico", UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The icon's frames are sorted by width so the largest is taken. An icon with no
            // frames gives null.
            return decoder.Frames.OrderByDescending(f => f.PixelWidth).FirstOrDefault();
        }

        /// <summary>
        /// Each read decodes the icon again.
        /// </summary>
        public ImageSource LoginLogo => GetLoginLogo();

        public DelegateCommand LoginCommand { get; }

        public DelegateCommand CancelLoginCommand { get; }

        public DelegateCommand ForgotPasswordCommand { get; }

        public DelegateCommand RetryUpgradeCommand { get; }

        public string ServerAddress
        {
            get => _serverAddress;
            set => SetField(ref _serverAddress, value);
        }

        public string UserId
        {
            get => _userId;
            set => SetField(ref _userId, value);
        }

        public string Password
        {
            get => _password;
            set => SetField(ref _password, value);
        }

        public bool UseWindowsCredentials
        {
            get => _useWindowsCredentials;
            set => SetField(ref _useWindowsCredentials, value);
        }

        public bool IsLoggingOn
        {
            get => _isLoggingOn;
            private set
            {
                // The three commands depend on IsLoggingOn, so they are re-evaluated only when it
                // actually changes.
                if (Set(ref _isLoggingOn, value))
                    RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// The server refused this client's version; the view offers the upgrade.
        /// </summary>
        public bool NeedsUpgrade
        {
            get => _needsUpgrade;
            private set
            {
                if (Set(ref _needsUpgrade, value))
                    RetryUpgradeCommand.RaiseCanExecuteChanged();
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (Set(ref _errorMessage, value))
                    OnPropertyChanged(nameof(HasErrorMessage));
            }
        }

        public bool HasErrorMessage => !string.IsNullOrEmpty(_errorMessage);

        /// <summary>
        /// Any edit of a form field turns on validation messages and re-evaluates whether logon is
        /// allowed.
        /// </summary>
        private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (Set(ref field, value, propertyName))
            {
                _validationStarted = true;
                LoginCommand.RaiseCanExecuteChanged();
            }
        }

        private void RaiseCanExecuteChanged()
        {
            LoginCommand.RaiseCanExecuteChanged();
            CancelLoginCommand.RaiseCanExecuteChanged();
            ForgotPasswordCommand.RaiseCanExecuteChanged();
        }

        private bool CanLogon()
        {
            // Windows credentials make the user id optional. The password is not required for the
            // command to be enabled.
            return !IsLoggingOn && !string.IsNullOrWhiteSpace(_serverAddress) && (_useWindowsCredentials || !string.IsNullOrWhiteSpace(_userId));
        }

        /// <summary>
        /// The first showing fills in the stored credentials, and logs on with them when the user
        /// chose to log on at start-up.
        /// </summary>
        protected override void OnActivated()
        {
            // Only the first activation loads the stored values, so later activations keep what
            // the user typed.
            if (_credentialsLoaded)
                return;

            LoadCredentials();
            // An automatic logon also needs a stored password unless Windows credentials are used.
            if (LanbeNoSettings.GetSetting<bool>("Logon", "AutoLogon") && CanLogon() && (_useWindowsCredentials || !string.IsNullOrEmpty(_password)))
                LogonAsync(LoginInitiatorSource.Automatic).Forget();
        }

        private void LoadCredentials()
        {
            var cs = _client.CreateCredentialStore().Load();
            // The setters below turn validation on, so it is switched off again after them.
            _credentialsLoaded = true;
            // The stored server list is preferred; the single stored server is the fallback.
            ServerAddress = string.IsNullOrWhiteSpace(cs.ServerList) ? cs.Server : cs.ServerList;
            UserId = cs.UserId;
            Password = cs.Password;
            UseWindowsCredentials = cs.UseWindowsCredentials;
            // Stored values show no validation messages until the user edits a field.
            _validationStarted = false;
        }

        private void OnLogonRequested(LogonEventArgs e)
        {
            // The request is ignored unless the credentials changed, and while already logged on.
            if (e == null || !e.CredentialsChanged || _client.LogonState == LogonState.LoggedOn)
                return;

            LoadCredentials();
            LogonAsync(LoginInitiatorSource.Automatic).Forget();
        }

        private void OnForgotPassword()
        {
            _client.EventAggregator.GetEvent<ForgotPasswordEvent>().Publish(new ForgotPasswordEventArgs { ServerList = _serverAddress });
        }

        /// <summary>
        /// A server address and, without Windows credentials, a user name are required; without
        /// them nothing is sent and the form says what is missing.
        /// </summary>
        internal async Task LogonAsync(LoginInitiatorSource source)
        {
            // A previous message is cleared first so that it does not stay on screen for the new
            // attempt.
            ErrorMessage = null;
            if (string.IsNullOrWhiteSpace(_serverAddress))
            {
                ErrorMessage = Resources.ServerCannotBeEmpty;
                return;
            }

            if (!_useWindowsCredentials && string.IsNullOrWhiteSpace(_userId))
            {
                ErrorMessage = Resources.UserIdCannotBeEmpty;
                return;
            }

            IsLoggingOn = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the bound properties need.
                var result = await _client.LogonAsync(_serverAddress, _userId, _password, _useWindowsCredentials, source).ConfigureAwait(true);
                // This is set from every result, so a later successful logon clears it.
                NeedsUpgrade = result.NeedsUpgrade;
                if (result.Success)
                {
                    SaveCredentials(result.LoggedOnServer);
                }
                else
                {
                    _log.Warn($"Logon refused: {result.Result?.StatusCode} {result.Result?.StatusDescription}");
                    // With no Result this is null, and HasErrorMessage becomes false.
                    ErrorMessage = result.Result?.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when logging on", ex);
                ErrorMessage = ex.Message;
            }
            finally
            {
                // This runs even after an exception, so the commands are re-enabled whatever the
                // outcome.
                IsLoggingOn = false;
            }
        }

        private void SaveCredentials(Uri server)
        {
            try
            {
                // The existing store is loaded and overwritten field by field, so stored values
                // not set here are kept.
                var cs = _client.CreateCredentialStore().Load();
                cs.ServerList = _serverAddress;
                cs.Server = server?.Authority ?? _serverAddress;
                cs.UserId = _userId;
                cs.Password = _password;
                cs.UseWindowsCredentials = _useWindowsCredentials;
                cs.Save();
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the logon still stands.
                _log.Error("Unable to save the credentials", ex);
            }
        }

        #region IDataErrorInfo Implementation

        /// <summary>
        /// There is no whole-object error, only per-field messages.
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                // No messages before the user has edited a field.
                if (!_validationStarted)
                    return null;

                switch (columnName)
                {
                    case nameof(ServerAddress):
                        return string.IsNullOrWhiteSpace(_serverAddress) ? Resources.ServerCannotBeEmpty : null;
                    case nameof(UserId):
                        return !_useWindowsCredentials && string.IsNullOrWhiteSpace(_userId) ? Resources.UserIdCannotBeEmpty : null;
                    case nameof(Password):
                        // The user id rejects whitespace, but the password only rejects empty, so
                        // a password of spaces passes.
                        return !_useWindowsCredentials && string.IsNullOrEmpty(_password) ? Resources.PasswordCannotBeEmpty : null;
                    default:
                        return null;
                }
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _client.EventAggregator?.GetEvent<LogonEvent>().Unsubscribe(_logonToken);

            base.Dispose(disposing);
        }
    }
}

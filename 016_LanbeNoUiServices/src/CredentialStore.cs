/*
 * Keeps the sign-in settings (user ID, server, server list, Windows-credentials flag) in the
 * "Authentication" configuration subsection and the password in the platform credential store, and
 * exposes them as bindable, validated properties. Load must be called to fill the fields from
 * storage; until then they hold the empty strings set by the constructor. Load also subscribes to
 * platform credential changes, so later external updates flow in through the property setters.
 * Save and Reset write back synchronously, and the IDataErrorInfo members report which required
 * fields are blank.
 */
using Welnolin;
using Welnolin.IO;
using Welnolin.Security;
using System;
using System.ComponentModel;
using System.Net;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace LanbeNo.Ui.Services
{
    public class CredentialStore : ICredentialStore, IDataErrorInfo
    {
        #region Private Fields

        /// <summary>
        /// Subsection handle obtained once in the constructor; every load and save goes through it.
        /// </summary>
        private readonly ConfigurationStorageSection _credentials;

        private bool _isLoaded;
        private bool _useWindowsCredentials;
        private string _userId;
        private string _password;
        private string _serverList;
        private string _server;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Only NetworkCredential payloads are used, and the key is matched case-insensitively, so
        /// "UserId" and "USERID" both update the user ID; any other key is ignored.
        /// </summary>
        private void Configuration_CredentialsChanged(object sender, CredentialsChangedEventArgs e)
        {
            if (!(e.Credentials is NetworkCredential credentials)) return;
            switch (e.Key.ToLower())
            {
                case "userid":
                    // Going through the property setter raises PropertyChanged, so bound views see
                    // the external change.
                    UserId = credentials.UserName;
                    break;
                case "password":
                    Password = credentials.Password;
                    break;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Fields are assigned directly rather than through the properties, so loading raises no
        /// change notifications except the final one from IsLoaded.
        /// </summary>
        private void LoadCredentials()
        {
            _credentials.Reload();
            _credentials.TryGetValue("UserId", out _userId);
            _credentials.TryGetValue("Server", out string server);
            _credentials.TryGetValue("ServerList", out _serverList);
            _credentials.TryGetValue("UseWindowsCredentials", out _useWindowsCredentials);
            _server = server;   // Set this without firing the property change notification

            // The password is looked up only for a non-blank server in non-Windows mode; when no
            // stored credential exists, _password keeps its current value.
            if (!string.IsNullOrWhiteSpace(server) && !UseWindowsCredentials)
            {
                Platform.Current.Configuration.TryGetCredentials("Password", out ICredentials pwCreds);
                if (pwCreds != null)
                {
                    var uri = new Uri("http://" + server);
                    var creds = pwCreds.GetCredential(uri, "Basic");
                    _password = creds?.Password ?? "";
                }
            }

            // Removing before adding keeps exactly one subscription from this instance even when
            // Load runs several times.
            Platform.Current.Configuration.CredentialsChanged -= Configuration_CredentialsChanged;
            Platform.Current.Configuration.CredentialsChanged += Configuration_CredentialsChanged;
            // Set last so listeners of IsLoaded see fully populated fields.
            IsLoaded = true;
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Fields start empty rather than null, so validation and equality checks work before Load.
        /// </summary>
        public CredentialStore()
        {
            _userId = "";
            _password = "";
            _server = "";
            _serverList = "";
            _credentials = ((ConfigurationStorage)Platform.Current.Configuration).GetSubSection("Authentication");
        }
        #endregion

        #region Implementation of ICredentialStore

        /// <summary>
        /// Loads the credentials from storage.
        /// </summary>
        /// <returns>This ICredentialStore (for fluid configuration).</returns>
        public ICredentialStore Load()
        {
            LoadCredentials();
            return this;
        }

        /// <summary>
        /// Clears only the in-memory password and the loaded flag; nothing is written to storage.
        /// </summary>
        public void Unload()
        {
            Password = "";
            IsLoaded = false;
        }

        /// <summary>
        /// Saves the credentials to storage.
        /// </summary>
        /// <returns>True if the server (required) was provided, false if not</returns>
        public bool Save()
        {
            return SaveInternal(true);
        }

        /// <summary>
        /// Returns false without writing anything when Server is blank, so nothing is stored in
        /// either mode without a server.
        /// </summary>
        private bool SaveInternal(bool denySaveEmptyPassword = true)
        {
            if (string.IsNullOrWhiteSpace(Server))
                return false;
            // In Windows mode the stored user ID and server are blanked, the server list is kept,
            // and no password credential is written.
            if (_useWindowsCredentials)
            {
                _credentials.Set("UserId", "");
                _credentials.Set("Server", "");
                _credentials.Set("ServerList", _serverList);
                _credentials.Set("UseWindowsCredentials", true);
            }
            else
            {
                _credentials.Set("UserId", _userId);
                _credentials.Set("Server", _server);
                _credentials.Set("ServerList", _serverList);
                _credentials.Set("UseWindowsCredentials", false);

                // The password goes to the platform credential store rather than the plain
                // subsection, paired with the current user ID.
                Platform.Current.Configuration.SetCredentials("Password", new NetworkCredential(_userId, _password));
            }

            ((ConfigurationStorage)Platform.Current.Configuration).WriteAsync().Wait();
            return true;
        }

        /// <summary>
        /// Clears the password and saves, so in non-Windows mode with a server set the stored
        /// password becomes empty; failures are logged and swallowed, and IsLoaded is cleared
        /// either way.
        /// </summary>
        public ICredentialStore Reset()
        {
            try
            {
                Password = "";
                SaveInternal(false);
            }
            catch (Exception e)
            {
                Platform.Current.GetLogWriter("LanbeNo").Error("Error when resetting credentials", e);
            }
            IsLoaded = false;
            return this;
        }

        /// <summary>
        /// The user ID.
        /// </summary>
        public string UserId
        {
            get => _userId;
            set
            {
                // Each setter returns early on an unchanged value so no redundant PropertyChanged
                // events fire.
                if (value == _userId)
                    return;
                _userId = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserId)));
            }
        }

        /// <summary>
        /// The password.
        /// </summary>
        public string Password
        {
            get => _password;
            set
            {
                if (value == _password)
                    return;
                _password = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
            }
        }

        /// <summary>
        /// The TCP/IP address of a WonderDesk server that has been visited during this session.
        /// </summary>
        public string Server
        {
            get => _server;
            set
            {
                if (value == _server)
                    return;
                _server = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Server)));
            }
        }

        /// <summary>
        /// A semicolon-delimited list of TCP/IP addresses of WonderDesk servers that have been visited, stored for convenience
        /// so the user doesn't need to re-enter the same server each time.
        /// </summary>
        public string ServerList
        {
            get => _serverList;
            set
            {
                if (value == _serverList) return;
                _serverList = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ServerList)));
            }
        }

        /// <summary>
        /// True to use Windows (Active Directory) credentials, False to use the user's supplies userid, password and server.
        /// </summary>
        public bool UseWindowsCredentials
        {
            get => _useWindowsCredentials;
            set
            {
                if (_useWindowsCredentials == value)
                    return;
                _useWindowsCredentials = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseWindowsCredentials)));
            }
        }

        /// <summary>
        /// True if the credentials have been loaded.
        /// </summary>
        public bool IsLoaded
        {
            get => _isLoaded;
            private set
            {
                if (_isLoaded == value)
                    return;
                _isLoaded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsLoaded"));
            }
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Implementation of IDataErrorInfo

        /// <summary>
        /// Returns an empty string for a valid field or an unknown column name, and a localized
        /// message otherwise.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = "";
                switch (columnName)
                {
                    case "UserId":
                        // User ID and password are required only when Windows credentials are off.
                        if (string.IsNullOrWhiteSpace(_userId) && !_useWindowsCredentials)
                            result = Resources.UserIdCannotBeEmpty;
                        break;
                    case "Password":
                        if (string.IsNullOrWhiteSpace(_password) && !_useWindowsCredentials)
                            result = Resources.PasswordCannotBeEmpty;
                        break;
                    // The "Server" column is checked against the server list field, not the single
                    // server value.
                    case "Server":
                        if (string.IsNullOrWhiteSpace(_serverList))
                            result = Resources.ServerCannotBeEmpty;
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Checks in the order user ID, password, server list and returns the first message found;
        /// for example with Windows credentials on and ServerList "a;b" it returns null.
        /// </summary>
        public string Error
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_userId) && !_useWindowsCredentials)
                    return Resources.UserIdCannotBeEmpty;
                if (string.IsNullOrWhiteSpace(_password) && !_useWindowsCredentials)
                    return Resources.PasswordCannotBeEmpty;
                if (string.IsNullOrWhiteSpace(_serverList))
                    return Resources.ServerCannotBeEmpty;
                return null;
            }
        }

        #endregion
    }
}

using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Login credentials with data error validation; IsLoaded tells whether they were loaded from
    /// the secure store.
    /// </summary>
    public interface ICredentialStore : IDataErrorInfo
    {

        event PropertyChangedEventHandler PropertyChanged;
        bool UseWindowsCredentials { get; set; }
        string UserId { get; set; }
        string Password { get; set; }

        string Server { get; set; }

        string ServerList { get; set; }

        /// <summary>
        ///     Returns true if an unlocked set of credentials, i.e. in memory, has
        ///     been "Loaded" from a secure store
        /// </summary>
        bool IsLoaded { get; }

        /// <summary>
        /// If not loaded, writes properties to secure store. Otherwise simply re-writes the secure store values when loaded
        /// </summary>
        bool Save();

        /// <summary>
        /// Reset and Load return the store, so calls can be chained.
        /// </summary>
        ICredentialStore Reset();

        ICredentialStore Load();

        void Unload();
    }
}

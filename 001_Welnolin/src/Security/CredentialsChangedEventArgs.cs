/*
 * Event data pairing a credential key with its credentials; both are set only by the internal
 * constructor.
 */
using System.Net;

namespace Welnolin.Security
{
    public sealed class CredentialsChangedEventArgs : System.EventArgs
    {
        public ICredentials Credentials { get; private set; }
        public string Key { get; private set; }

        internal CredentialsChangedEventArgs(string key, ICredentials credentials)
        {
            Key = key;
            Credentials = credentials;
        }
    }
}

using System;
using System.Net;
using Welnolin.IO;
using Welnolin.Security;

namespace Welnolin
{
    /// <summary>
    /// The application's persistent settings (root values and named sub-sections) plus its
    /// stored credentials.
    /// </summary>
    public interface PlatformConfiguration : ConfigurationStorageSection
    {
        event EventHandler<CredentialsChangedEventArgs> CredentialsChanged;

        ConfigurationStorageSection GetSubSection(string name);

        void SetCredentials(string key, ICredentials credentials);

        bool TryGetCredentials(string key, out ICredentials credentials);
    }
}

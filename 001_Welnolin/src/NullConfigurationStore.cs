using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Welnolin.IO;
using Welnolin.Security;

namespace Welnolin
{
    /// <summary>
    /// The configuration of a platform that stores nothing: every section is this same empty
    /// store, values and credentials are dropped, and writes report false.
    /// </summary>
    public sealed class NullConfigurationStore : PlatformConfiguration, ConfigurationStorage
    {
        /// <summary>
        /// The only instance, since the constructor is private.
        /// </summary>
        public static readonly NullConfigurationStore Instance = new NullConfigurationStore();

        private NullConfigurationStore()
        {
        }

        /// <summary>
        /// Handlers are not kept, so the event is never raised and no subscriber is held.
        /// </summary>
        event EventHandler<CredentialsChangedEventArgs> PlatformConfiguration.CredentialsChanged { add { } remove { } }

        public bool CanWriteToStream => false;

        public int Count => 0;

        public bool HasBeenModified => false;

        public bool Contains(string key) => false;

        /// <summary>
        /// Does nothing, so Instance stays usable after being disposed.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Every sub-section, at any depth, is this same empty store.
        /// </summary>
        public ConfigurationStorageSection GetSubSection(string name) => this;

        /// <summary>
        /// The stream is not read, and its position is left as it was.
        /// </summary>
        public Task<bool> ReadAsync(Stream stream) => Task.FromResult(false);

        public bool Reload() => false;

        public bool Remove(string key) => false;

        public bool RemoveSubSection(string name) => false;

        /// <summary>
        /// The value is dropped, so TryGetValue still returns false for the key.
        /// </summary>
        public void Set<T>(string key, T value)
        {
        }

        public void SetCredentials(string key, ICredentials credentials)
        {
        }

        public bool TryGetCredentials(string key, out ICredentials credentials)
        {
            credentials = null;
            return false;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default(T);
            return false;
        }

        public Task<bool> WriteAsync() => Task.FromResult(false);

        public Task<bool> WriteAsync(Stream stream) => Task.FromResult(false);
    }
}

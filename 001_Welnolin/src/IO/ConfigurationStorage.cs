using System;
using System.IO;
using System.Threading.Tasks;

namespace Welnolin.IO
{
    /// <summary>
    /// One level of key/value settings. Values are kept as text and converted on read.
    /// </summary>
    public interface ConfigurationStorageSection
    {
        int Count { get; }

        bool HasBeenModified { get; }

        bool Contains(string key);

        /// <summary>
        /// Drops unsaved changes and reads the values again from the backing store.
        /// </summary>
        bool Reload();

        bool Remove(string key);

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        void Set<T>(string key, T value);

        bool TryGetValue<T>(string key, out T value);
    }

    /// <summary>
    /// The root section of a store, which also owns the named sub-sections and writes everything
    /// back to the backing store (or to a stream when CanWriteToStream).
    /// </summary>
    public interface ConfigurationStorage : ConfigurationStorageSection, IDisposable
    {
        bool CanWriteToStream { get; }

        /// <summary>
        /// Also true when a sub-section has been modified.
        /// </summary>
        new bool HasBeenModified { get; }

        ConfigurationStorageSection GetSubSection(string name);

        Task<bool> ReadAsync(Stream stream);

        bool RemoveSubSection(string name);

        Task<bool> WriteAsync();

        Task<bool> WriteAsync(Stream stream);
    }
}

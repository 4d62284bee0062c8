using System.Collections.Generic;

namespace Welnolin.Collections.Specialized
{
    /// <summary>
    /// A source of named values, shown through a ReadOnlyPropertyStore.
    /// </summary>
    public interface PropertyProvider
    {
        IReadOnlyList<string> Keys { get; }

        /// <summary>
        /// The value as text, or null for an unknown key.
        /// </summary>
        string GetValue(string key);

        bool TryGetDouble(string key, out double value);

        bool TryGetInt64(string key, out long value);
    }

    /// <summary>
    /// An object whose properties come from several providers, asked for each time they are read.
    /// </summary>
    public interface PropertyProviderAggregate
    {
        IEnumerable<PropertyProvider> GetProviders();
    }

    /// <summary>
    /// Read-only string properties; the indexer gives null for an unknown key.
    /// </summary>
    public interface ReadOnlyPropertyStore : IEnumerable<KeyValuePair<string, string>>
    {
        string this[string key] { get; }

        int Count { get; }

        bool Contains(string key);
    }

    public static class NullPropertyStore
    {
        /// <summary>
        /// A store with no properties.
        /// </summary>
        public static readonly ReadOnlyPropertyStore Instance = Utility2.EmptyReadOnlyPropertyStore.Instance;
    }
}

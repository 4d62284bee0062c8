using System.Collections;
using System.Collections.Generic;

namespace Welnolin.Collections.Specialized
{
    /// <summary>
    /// Shows the values of the registered providers as one store. A provider registered with a
    /// prefix shows its keys as prefix + key. Aggregates are asked for their providers on every
    /// read, so providers they add later show up too. Null providers are skipped. Thread-safe.
    /// </summary>
    public sealed class SharedPropertyStore : ReadOnlyPropertyStore
    {
        /// <summary>
        /// Guarded by its own lock, which also guards m_Aggregates. Registration order is lookup
        /// order.
        /// </summary>
        private readonly List<KeyValuePair<string, PropertyProvider>> m_Providers = new List<KeyValuePair<string, PropertyProvider>>();
        private readonly List<PropertyProviderAggregate> m_Aggregates = new List<PropertyProviderAggregate>();

        public void RegisterProvider(PropertyProvider provider, string prefix = null)
        {
            Constraints.NotNull(provider, nameof(provider));

            // Duplicate providers and prefixes are kept. A null prefix is stored as "", which
            // matches every key.
            lock (m_Providers)
                m_Providers.Add(new KeyValuePair<string, PropertyProvider>(prefix ?? "", provider));
        }

        public void RegisterProviderAggregate(PropertyProviderAggregate aggregate)
        {
            Constraints.NotNull(aggregate, nameof(aggregate));

            lock (m_Providers)
                m_Aggregates.Add(aggregate);
        }

        public string this[string key]
        {
            get
            {
                // The first provider whose prefix starts the key and which holds the rest of it
                // wins. With prefix "net." the key "net.port" asks that provider for "port". An
                // unknown key gives null.
                foreach (var pair in GetProviders())
                {
                    if (key.StartsWith(pair.Key) && Contains(pair.Value.Keys, key.Substring(pair.Key.Length)))
                        return pair.Value.GetValue(key.Substring(pair.Key.Length));
                }
                return null;
            }
        }

        /// <summary>
        /// Sums each provider's keys, so a key offered by two providers counts twice, though the
        /// indexer returns only the first.
        /// </summary>
        public int Count
        {
            get
            {
                var count = 0;
                foreach (var pair in GetProviders())
                    count += pair.Value.Keys.Count;
                return count;
            }
        }

        public bool Contains(string key)
        {
            foreach (var pair in GetProviders())
            {
                if (key.StartsWith(pair.Key) && Contains(pair.Value.Keys, key.Substring(pair.Key.Length)))
                    return true;
            }
            return false;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            foreach (var pair in GetProviders())
            {
                foreach (var key in pair.Value.Keys)
                    yield return new KeyValuePair<string, string>(pair.Key + key, pair.Value.GetValue(key));
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Ordinal, case-sensitive match by a linear scan.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> keys, string key)
        {
            for (int i = 0, n = keys.Count; i < n; i++)
            {
                if (keys[i] == key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A snapshot of the providers, so they are read outside the lock.
        /// </summary>
        private List<KeyValuePair<string, PropertyProvider>> GetProviders()
        {
            List<KeyValuePair<string, PropertyProvider>> list;
            PropertyProviderAggregate[] aggregates;
            lock (m_Providers)
            {
                // Copied inside the lock, so registrations from other threads can't change the
                // list while it is read.
                list = new List<KeyValuePair<string, PropertyProvider>>(m_Providers);
                aggregates = m_Aggregates.ToArray();
            }
            // Aggregates are asked outside the lock. Their providers come after the registered
            // ones and have no prefix, so registered providers win a lookup.
            foreach (var aggregate in aggregates)
            {
                foreach (var provider in aggregate.GetProviders())
                {
                    if (provider != null)
                        list.Add(new KeyValuePair<string, PropertyProvider>("", provider));
                }
            }
            return list;
        }
    }
}

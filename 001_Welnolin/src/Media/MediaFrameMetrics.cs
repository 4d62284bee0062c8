/*
 * Counts media frames by MediaFrameResult and publishes the counts as read-only properties. Create
 * builds an instance whose dictionary holds a zero for each result value; Increment and Clear
 * update those counts, while the PropertyProvider members map property names, optionally prefixed,
 * back to enum values to read them. The enum's names and values are cached once in static arrays
 * shared by all instances.
 */
using Welnolin.Collections.Specialized;
using System;
using System.Collections.Generic;

namespace Welnolin.Media
{
    /// <summary>
    /// Represents a set of media frame metrics, usually section of a
    /// <see cref="ReadOnlyPropertyStore"/>.
    /// </summary>
    public sealed class MediaFrameMetrics : PropertyProvider
    {
        public void Clear()
        {
            // Resets by writing zero to each known key instead of emptying the dictionary, so
            // every result can still be looked up afterwards.
            for (int i = 0, l = m_values.Length; i < l; i++)
            {
                m_Metrics[m_values[i]] = 0;
            }
        }

        public static MediaFrameMetrics Create(string propertyNamePrefix = null)
        {
            return new MediaFrameMetrics(propertyNamePrefix);
        }

        public void Increment(MediaFrameResult result)
        {
            // The indexer reads then writes; a value outside the seeded set, such as an undefined
            // cast, would throw KeyNotFoundException.
            m_Metrics[result]++;
        }

        IReadOnlyList<string> PropertyProvider.Keys
        {
            get
            {
                // Without a prefix the cached name array is returned directly; with one, a new
                // list is built on every call, e.g. prefix "rx." turns "Dropped" into
                // "rx.Dropped".
                if (String.IsNullOrEmpty(m_propertyNamePrefix))
                {
                    return m_names;
                }

                var list = new List<string>(m_names.Length);
                for (int i = 0, l = m_names.Length; i < l; i++)
                {
                    list.Add(m_propertyNamePrefix + m_names[i]);
                }

                return list;
            }
        }

        string PropertyProvider.GetValue(string key)
        {
            if (!String.IsNullOrEmpty(m_propertyNamePrefix))
            {
                // Keys without the prefix do not belong to this provider and yield null; matching
                // keys lose the prefix before parsing, e.g. "rx.Dropped" becomes "Dropped".
                if (!key.StartsWith(m_propertyNamePrefix))
                {
                    return null;
                }
                key = key.Substring(m_propertyNamePrefix.Length);
            }
            // This Enum.TryParse overload is case-sensitive and also accepts numeric text, so
            // "Dropped" maps to its counter, and an alias name resolves to the same counter as the
            // value it shares.
            if (Enum.TryParse(key, out MediaFrameResult result) && m_Metrics.TryGetValue(result, out var value))
            {
                return value.ToString();
            }
            return null;
        }

        bool PropertyProvider.TryGetDouble(string key, out double value)
        {
            if (!String.IsNullOrEmpty(m_propertyNamePrefix))
            {
                if (!key.StartsWith(m_propertyNamePrefix))
                {
                    value = default(double);
                    return false;
                }
                key = key.Substring(m_propertyNamePrefix.Length);
            }
            if (Enum.TryParse(key, out MediaFrameResult result) && m_Metrics.TryGetValue(result, out var count))
            {
                // The int count widens to double; TryGetInt64 below uses the same prefix and parse
                // steps.
                value = count;
                return true;
            }
            value = default(double);
            return false;
        }

        bool PropertyProvider.TryGetInt64(string key, out long value)
        {
            if (!String.IsNullOrEmpty(m_propertyNamePrefix))
            {
                if (!key.StartsWith(m_propertyNamePrefix))
                {
                    value = default(long);
                    return false;
                }
                key = key.Substring(m_propertyNamePrefix.Length);
            }
            if (Enum.TryParse(key, out MediaFrameResult result) && m_Metrics.TryGetValue(result, out var count))
            {
                value = count;
                return true;
            }
            value = default(long);
            return false;
        }

        static MediaFrameMetrics()
        {
            m_names = Enum.GetNames(typeof(MediaFrameResult));
            m_values = (MediaFrameResult[])Enum.GetValues(typeof(MediaFrameResult));
        }

        private MediaFrameMetrics(string propertyNamePrefix)
        {
            m_propertyNamePrefix = propertyNamePrefix;

            m_Metrics = new Dictionary<MediaFrameResult, int>();

            // Every result starts at zero, so Increment and lookups never find a key missing.
            // Aliases (None, Ok) share the key of Success.
            for (int i = 0, l = m_values.Length; i < l; i++)
            {
                m_Metrics[m_values[i]] = 0;
            }
        }

        private static readonly string[] m_names;

        private readonly IDictionary<MediaFrameResult, int> m_Metrics;

        private readonly string m_propertyNamePrefix;

        private static readonly MediaFrameResult[] m_values;
    }
}

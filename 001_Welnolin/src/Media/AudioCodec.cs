/*
 * Describes an audio codec by its name, sample rate and channel count, along with a read-only
 * table of string parameters that can be queried by key. The public constructor chains to the
 * private one, which validates the three core values before storing them. Parameter lookups return
 * false when the key is absent, and the integer lookup also returns false when the text does not
 * parse.
 */
using System.Collections.Generic;

namespace Welnolin.Media
{
    public sealed class AudioCodec : MediaCodec
    {
        private readonly byte m_channels;
        private readonly IReadOnlyDictionary<string, string> m_Parameters;
        private readonly string m_name;
        private readonly int m_sampleRate;

        public byte AudioChannels => m_channels;

        public string Name => m_name;

        public int SampleRate => m_sampleRate;

        /// <summary>
        /// Validates the core values, so every constructed codec has a non-empty name and checked
        /// rate and channel count.
        /// </summary>
        private AudioCodec(string name, int sampleRate, byte channels)
        {
            name.NotNullOrEmpty(nameof(name));
            Constraints.PositiveInteger(sampleRate, nameof(sampleRate));
            Constraints.PositiveInteger(channels, nameof(channels));

            m_name = name;
            m_sampleRate = sampleRate;
            m_channels = channels;
        }

        public AudioCodec(string name, int sampleRate, byte channels, IReadOnlyDictionary<string, string> parameters)
            : this(name, sampleRate, channels)
        {
            // A null parameter table is replaced by an empty one, so the lookups never have to
            // handle null.
            m_Parameters = parameters ?? Empty<string, string>.ReadOnlyDictionary;
        }

        public bool TryGetInt32(string key, out int value)
        {
            key.NotNullOrEmpty(nameof(key));

            value = 0;

            // If the key is missing, value stays 0. If the key is present but fails to parse,
            // int.TryParse sets value to 0. For example, "48000" yields true and 48000, while
            // "abc" yields false and 0.
            return m_Parameters.TryGetValue(key, out string s) && int.TryParse(s, out value);
        }

        public bool TryGetString(string key, out string value)
        {
            key.NotNullOrEmpty(nameof(key));
            return m_Parameters.TryGetValue(key, out value);
        }
    }
}

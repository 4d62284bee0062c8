using System;

namespace Welnolin.Globalization
{
    /// <summary>
    /// A BCP 47 language tag such as "en", "sv-SE" or "zh-Hant-TW". Invariant (the default value)
    /// stands for no particular language and is not valid.
    /// </summary>
    public struct LanguageTag : IEquatable<LanguageTag>
    {
        public static readonly LanguageTag Invariant = default(LanguageTag);

        private readonly string m_tag;

        private LanguageTag(string tag)
        {
            m_tag = tag;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_tag);

        /// <summary>
        /// Accepts a primary language of 2 to 8 letters followed by subtags of 1 to 8 letters or
        /// digits, separated by '-' or '_'. The result uses '-', e.g. "sv_se" gives "sv-se".
        /// </summary>
        public static bool TryParse(string text, out LanguageTag tag)
        {
            tag = Invariant;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var parts = text.Trim().Split('-', '_');
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                if (part.Length == 0 || part.Length > 8 || (i == 0 && part.Length < 2))
                    return false;
                foreach (var c in part)
                {
                    var letter = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
                    if (!letter && (i == 0 || c < '0' || c > '9'))
                        return false;
                }
            }

            tag = new LanguageTag(string.Join("-", parts));
            return true;
        }

        public bool Equals(LanguageTag other)
        {
            return string.Equals(m_tag ?? "", other.m_tag ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is LanguageTag other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(m_tag ?? "");
        }

        public override string ToString()
        {
            return m_tag ?? "";
        }
    }

    public enum GregorianMonth
    {
        January = 1,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}

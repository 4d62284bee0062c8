using System;
using System.Text;

namespace Welnolin
{
    /// <summary>
    /// A dialable number in a normal form: an optional leading '+', then digits, '*' and '#'.
    /// Parsing accepts a "tel:" or "sip:"/"sips:" URI (the user part before '@'), drops visual
    /// separators (space, '-', '.', '/', '(' and ')') and parameters after ';'. So
    /// "tel:+46 (8) 123-45" and "+46812345" are the same number.
    /// </summary>
    public sealed class PhoneNumber : IEquatable<PhoneNumber>
    {
        private readonly string m_number;

        private PhoneNumber(string number)
        {
            m_number = number;
        }

        public static PhoneNumber Parse(string text)
        {
            // Null throws ArgumentNullException. Blank or malformed text throws FormatException.
            Constraints.NotNull(text, nameof(text));

            PhoneNumber number;
            if (!TryParse(text, out number))
                throw new FormatException("Not a phone number: " + text);
            return number;
        }

        public static bool TryParse(string text, out PhoneNumber number)
        {
            number = null;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var s = text.Trim();
            // Only the first matching scheme is removed. "sips:" is not caught by "sip:", because
            // their fourth characters differ.
            foreach (var scheme in new[] { "tel:", "sip:", "sips:" })
            {
                if (s.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(scheme.Length);
                    // The host part is cut only after a scheme. A bare "123@host" fails, since '@'
                    // is not allowed.
                    var at = s.IndexOf('@');
                    if (at >= 0)
                        s = s.Substring(0, at);
                    break;
                }
            }
            // Parameters are cut with or without a scheme, so "+4681;ext=2" gives "+4681".
            var semicolon = s.IndexOf(';');
            if (semicolon >= 0)
                s = s.Substring(0, semicolon);

            var sb = new StringBuilder(s.Length);
            var digits = 0;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c >= '0' && c <= '9')
                {
                    sb.Append(c);
                    digits++;
                }
                else if (c == '*' || c == '#' || (c == '+' && sb.Length == 0))
                    sb.Append(c);
                else if (c != ' ' && c != '-' && c != '.' && c != '/' && c != '(' && c != ')')
                    return false;
            }
            // Text with only '*', '#' or '+' and no digit is not a number.
            if (digits == 0)
                return false;

            number = new PhoneNumber(sb.ToString());
            return true;
        }

        public bool Equals(PhoneNumber other)
        {
            // Ordinal match on the normal form, so "+46812345" and "046812345" differ.
            return other != null && other.m_number == m_number;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhoneNumber);
        }

        public override int GetHashCode()
        {
            return m_number.GetHashCode();
        }

        public override string ToString()
        {
            return m_number;
        }
    }
}

using System;
using System.Text;

namespace Welnolin.Text
{
    public static class TextUtility
    {
        /// <summary>
        /// Two hex digits per octet, e.g. { 0xAB, 0x01 } gives "ab01" (or "AB01").
        /// </summary>
        public static string ToHexString(this byte[] data, int offset, int count, bool lowerCase)
        {
            Constraints.NotNull(data, nameof(data));

            var digits = lowerCase ? "0123456789abcdef" : "0123456789ABCDEF";
            var chars = new char[count * 2];
            for (int i = 0; i < count; i++)
            {
                var b = data[offset + i];
                chars[2 * i] = digits[b >> 4];
                chars[2 * i + 1] = digits[b & 0x0F];
            }
            return new string(chars);
        }

        /// <summary>
        /// The octets of a hex string of either case; throws FormatException on an odd length or
        /// a character that is not a hex digit.
        /// </summary>
        public static byte[] FromHexString(string text)
        {
            Constraints.NotNull(text, nameof(text));

            if (text.Length % 2 != 0)
                throw new FormatException("Hex string has an odd length.");

            var data = new byte[text.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte) (GetNibble(text[2 * i]) << 4 | GetNibble(text[2 * i + 1]));
            return data;
        }

        private static int GetNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new FormatException("Not a hex digit: " + c);
        }
    }

    public static class EncodingUtility
    {
        /// <summary>
        /// UTF-8 without a byte order mark.
        /// </summary>
        public static readonly Encoding UTF8 = new UTF8Encoding(false);
    }
}

/*
 * Extension helpers that draw a random number of random bytes and encode them as Base64 or hex,
 * and that run a string's encoded bytes through a crypto transform and return the output as hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Welnolin.Text;

namespace Welnolin.Security.Cryptography
{
    public static class CryptographyExtensionMethods
    {
        public static string GetBase64String(this NumberGenerator @this, int minOctets, int maxOctets)
        {
            Constraints.PositiveInteger(minOctets, nameof(minOctets));
            Constraints.PositiveInteger(maxOctets, nameof(maxOctets));

            // The byte count is drawn from the generator between the two bounds. Base64 produces 4
            // characters for every 3 bytes, rounded up, so 16 bytes give 24 characters.
            var length = @this.GetInt32(minOctets, maxOctets);
            var octets = new byte[length];
            @this.Read(octets, 0, length);

            return Convert.ToBase64String(octets);
        }

        public static string GetHexString(this NumberGenerator @this, int minOctets, int maxOctets)
        {
            Constraints.PositiveInteger(minOctets, nameof(minOctets));
            Constraints.PositiveInteger(maxOctets, nameof(maxOctets));

            var length = @this.GetInt32(minOctets, maxOctets);
            var octets = new byte[length];
            @this.Read(octets, 0, length);

            // Hex encoding gives two characters per byte, so 16 bytes give 32 characters.
            return octets.ToHexString(0, octets.Length, true);
        }

        public static string TransformHexString(this CryptoTransform @this, string input, Encoding encoding = null)
        {
            input.NotNullOrEmpty(nameof(input));

            // UTF-8 is used when no encoding is given.
            if (encoding == null)
                encoding = Encoding.UTF8;

            var inputData = encoding.GetBytes(input);
            // The transform writes into a 4096-byte scratch array, and only the reported output
            // length is hex-encoded.
            var outputData = new byte[4096];
            var outputLength = @this.TransformBlock(inputData, 0, inputData.Length, outputData, 0);

            return outputData.ToHexString(0, outputLength, true);
        }
    }
}

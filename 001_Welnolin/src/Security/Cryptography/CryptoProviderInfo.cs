/*
 * Describes a crypto provider by kind, algorithm and supported key sizes. ToString appends the
 * sizes in parentheses, for example "Kind:alg ( 128 256)".
 */
using System.Collections.Generic;

namespace Welnolin.Security.Cryptography
{
    public struct CryptoProviderInfo
    {
        public readonly string Algorithm;
        public readonly IReadOnlyList<int> KeySizes;
        public readonly CryptoProviderKind Kind;

        internal CryptoProviderInfo(string algorithm, CryptoProviderKind kind, params int[] keySizes)
        {
            Algorithm = algorithm;
            Kind = kind;
            KeySizes = keySizes;
        }

        public override string ToString()
        {
            // With no key sizes, the output is just "Kind:Algorithm" with no parentheses.
            if (KeySizes == null || KeySizes.Count == 0)
                return Kind.ToString() + ":" + Algorithm;

            var result = (Kind.ToString() + ":" + Algorithm) + " (";

            // Each size is preceded by a space, which is why a space follows the opening
            // parenthesis.
            for (int i = 0, c = KeySizes.Count; i < c; i++)
                result += " " + KeySizes[i].ToString();

            return result + ")";
        }
    }
}

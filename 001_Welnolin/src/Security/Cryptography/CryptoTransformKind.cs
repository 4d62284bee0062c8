/*
 * Decryptor is 0, so it is the default; Decrypt, Encrypt and Create are aliases.
 */
namespace Welnolin.Security.Cryptography
{
    public enum CryptoTransformKind
    {
        Decryptor,
        Encryptor,
        HashFunction,
        Decrypt = Decryptor,
        Encrypt = Encryptor,
        Create = HashFunction
    }
}

/*
 * None is 0 and is also the default mode in GetCryptoProvider.
 */
namespace Welnolin.Security.Cryptography
{
    public enum CipherMode
    {
        None,
        CBC,
        ECB,
        OFB,
        CFB,
        CTS
    }
}

namespace Welnolin.Security.Cryptography
{
    /// <summary>
    /// Category used to filter supported providers.
    /// </summary>
    public enum CryptoProviderKind
    {
        Asymmetric,
        Symmetric,
        HashFunction,
        Transform = HashFunction,
        /// <summary>
        /// Keys used directly as raw octets, i.e. the symmetric providers.
        /// </summary>
        Raw = Symmetric
    }
}

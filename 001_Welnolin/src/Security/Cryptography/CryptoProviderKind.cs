namespace Welnolin.Security.Cryptography
{
    /// <summary>
    /// Category used to filter supported providers.
    /// </summary>
    public enum CryptoProviderKind
    {
        Asymmetric,
        Symmetric,
        HashFunction
    }
}

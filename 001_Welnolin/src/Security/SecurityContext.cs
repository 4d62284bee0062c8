/*
 * Security services in one place: it is itself an ICredentials, stores credentials per Uri, hashes
 * and verifies streams, verifies file signatures, and hands out crypto providers and a number
 * generator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Welnolin.Security
{
    using Cryptography;

    public interface SecurityContext : ICredentials
    {
        Account Account { get; }
        bool FIPSEnabled { get; }
        NumberGenerator NumberGenerator { get; }
        void AddCredentials(Uri uri, ICredentials credentials);
        /// <summary>
        /// An MD5 digest is 16 bytes, so dest needs 16 free bytes from offset onward.
        /// </summary>
        int ComputeHashMd5(Stream stream, byte[] dest, int offset = 0);
        /// <summary>
        /// options defaults to null and mode to CipherMode.None.
        /// </summary>
        CryptoProvider GetCryptoProvider(string algorithm, IReadOnlyDictionary<string, string> options = null, CipherMode mode = CipherMode.None);
        IReadOnlyList<CryptoProviderInfo> GetSupportedCryptoProviders(CryptoProviderKind? kind = null);
        void RemoveCredentials(Uri uri);
        bool VerifyChecksum(Stream stream, string checksum);
        /// <summary>
        /// The message out parameter explains the outcome; welnolinOnly defaults to true.
        /// </summary>
        bool VerifyFileSignature(string filePath, out string message, bool welnolinOnly = true);
    }
}

/*
 * A singleton that acts as both a crypto provider and a transform, and copies input to output
 * unchanged. CreateTransform returns the same instance for any kind, even though Supports reports
 * false for every kind.
 */
using System;

namespace Welnolin.Security.Cryptography
{
    public sealed class NullCrypto : CryptoProvider, CryptoTransform
    {
        private static readonly NullCrypto ms_Instance = new NullCrypto();

        public static CryptoProvider Provider => ms_Instance;

        public static CryptoTransform Transform => ms_Instance;

        private NullCrypto() { }

        CryptoTransform CryptoProvider.CreateTransform(CryptoTransformKind kind) => this;

        bool CryptoProvider.Supports(CryptoTransformKind kind) => false;

        /// <summary>
        /// Block sizes of 1 mean any input length counts as aligned, for example in CryptoStream's
        /// Test.
        /// </summary>
        int CryptoTransform.InputBlockSize => 1;

        int CryptoTransform.OutputBlockSize => 1;

        int CryptoTransform.TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // A straight byte copy, so the output length always equals the input length.
            Buffer.BlockCopy(inputBuffer, inputOffset, outputBuffer, outputOffset, inputCount);
            return inputCount;
        }

        void IDisposable.Dispose() { }
    }
}

/*
 * Block transform whose TransformBlock has the same parameter list as
 * ICryptoTransform.TransformBlock in .NET.
 */
using System;

namespace Welnolin.Security.Cryptography
{
    public interface CryptoTransform : IDisposable
    {
        int InputBlockSize { get; }
        int OutputBlockSize { get; }

        int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
    }
}

/*
 * Builds transforms by kind and reports which kinds it supports; disposable.
 */
using System;

namespace Welnolin.Security.Cryptography
{
    public interface CryptoProvider : IDisposable
    {
        CryptoTransform CreateTransform(CryptoTransformKind kind);
        bool Supports(CryptoTransformKind kind);
    }
}

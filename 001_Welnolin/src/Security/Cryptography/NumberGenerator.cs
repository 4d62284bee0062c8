/*
 * GetInt32 defaults to the whole int range, and Read fills a slice of a buffer.
 */
using System;

namespace Welnolin.Security.Cryptography
{
    public interface NumberGenerator
    {
        int GetInt32(int min = Int32.MinValue, int max = Int32.MaxValue);
        void Read(byte[] buffer, int offset, int count);
        double Sample();
    }
}

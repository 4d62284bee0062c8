/*
 * A MediaStream that adds Read, Clear and a format Update.
 */
using System;

namespace Welnolin.Media
{
    public interface MediaJitterBuffer : MediaStream, IDisposable
    {
        void Clear();

        /// <summary>
        /// count is passed by ref, so check its value after the call.
        /// </summary>
        MediaFrameResult Read(byte[] buffer, int offset, ref int count);

        void Update(int sampleRate, int bitsPerChannel, int channels);
    }
}

/*
 * Decode takes the source segment first and fills the destination, encoded into decoded.
 */
using System;

namespace Welnolin.Media.Codecs
{
    [TODO("this is actually an AudioDecoder")]
    public interface Decoder : IDisposable
    {
        PCMCodec Codec { get; }
        int Decode(MediaMemorySegment encoded, MediaMemorySegment decoded);
    }
}

/*
 * Mirror of Decoder: Encode takes the decoded segment first and fills the encoded one.
 */
using System;

namespace Welnolin.Media.Codecs
{
    [TODO("this is actually an AudioEncoder")]
    public interface Encoder : IDisposable
    {
        PCMCodec Codec { get; }
        int Encode(MediaMemorySegment decoded, MediaMemorySegment encoded);
    }
}

/*
 * Wraps a CSCore Media Foundation encoder behind the Encoder interface. Create only accepts AAC,
 * compared case-insensitively. The encoder writes into one TargetableWriteStream, and each Encode
 * call points that stream at the caller's output segment. The call then returns the growth of
 * Position as the encoded byte count.
 */
using System;
using System.IO;

using CSCore;
using CSCore.MediaFoundation;

using Welnolin.IO;
using Welnolin.Media;
using Welnolin.Media.Codecs;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs
{
    internal sealed class _CSCoreMFEncoder : IDisposable, Encoder
    {
        private PCMCodec m_Codec;
        private readonly MediaFoundationEncoder m_Encoder;
        private TargetableWriteStream m_InnerStream;

        private _CSCoreMFEncoder(MediaCodec codec, Func<WaveFormat, Stream, MediaFoundationEncoder> factory)
        {
            Constraints.NotNull(codec, nameof(codec));

            m_Codec = new PCMCodec(codec.SampleRate, 32, (int)codec.AudioChannels, true, false);
            // The stream starts on an empty array. Encode supplies the real buffer before any
            // write.
            m_InnerStream = new TargetableWriteStream(Empty<byte>.Array, 0);

            // The encoder's input format is derived from the PCM codec built above.
            m_Encoder = factory(
                    _Media._MediaUtility.GetWaveFormat(m_Codec),
                    m_InnerStream
                );
        }

        public static bool Create(MediaCodec codec, out Encoder encoder)
        {
            Constraints.NotNull(codec, nameof(codec));

            if (codec.Name.ToUpper() == "AAC")
            {
                encoder = new _CSCoreMFEncoder(
                        codec,
                        (wf, s) => new CSCore.Codecs.AAC.AacEncoder(wf, s)
                    );

                return true;
            }

            encoder = null;
            return false;
        }

        PCMCodec Encoder.Codec => m_Codec;

        int Encoder.Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            m_InnerStream.SetBuffer(encoded.Memory.UInt8, encoded.UInt8Offset);
            // Taking a delta makes the result independent of where SetBuffer leaves Position. For
            // example, if Position goes from 1024 to 1536, Encode returns 512.
            long position = m_InnerStream.Position;

            m_Encoder.Write(decoded.Memory.UInt8, decoded.UInt8Offset, decoded.UInt8Length);
            return (int)(m_InnerStream.Position - position);
        }

        void IDisposable.Dispose()
        {
            m_Encoder.Dispose();
        }
    }
}

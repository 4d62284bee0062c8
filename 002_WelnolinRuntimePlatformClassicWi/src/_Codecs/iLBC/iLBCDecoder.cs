/*
 * Decodes iLBC by cutting the encoded input into fixed-size chunks, decoding each through one
 * ilbc_decoder and appending the samples to the output. The constructor accepts only 20 or 30 ms
 * timing and sizes both scratch buffers for it. Every Decode call reuses those buffers and the
 * decoder state, so one instance serves one stream at a time.
 */
using Welnolin.Media;
using Welnolin.Media.Codecs;
using iLBC;
using System;
using System.Runtime.CompilerServices;
using static Welnolin.Constraints;

#pragma warning disable CA1063 // Implement IDisposable Correctly

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.iLBC
{
    /// <summary>
    /// Implements a decoder for the iLBC-codec.
    /// </summary>
    internal sealed class iLBCDecoder : Decoder, IDisposable
    {
        private readonly PCMCodec m_Codec;
        private readonly short[] m_decodedBuffer;
        private readonly short[] m_encodedBuffer;
        private readonly ilbc_decoder m_Decoder;

        /// <summary>
        /// Initializes a new instance of the <see cref="iLBCDecoder"/> class.
        /// </summary>
        /// <param name="codec">The codec to use.</param>
        public iLBCDecoder(MediaCodec codec)
        {
            Constraints.NotNull(codec, nameof(codec));

            byte timing;
            // && binds tighter than ||, so this rejects a failed lookup or any timing other than
            // 20 and 30.
            if (!codec.TryGetTiming(out timing) || timing != 20 && timing != 30)
            {
                throw new ArgumentException("invalid timing: " + timing, nameof(codec));
            }

            this.m_Codec = new PCMCodec(codec.SampleRate, 16, (int)codec.AudioChannels, true, false);
            this.m_Decoder = new ilbc_decoder(timing, 1);
            // This holds one decoded frame, at eight samples per millisecond: 160 for 20 ms and
            // 240 for 30 ms.
            this.m_decodedBuffer = new short[timing == 20 ? 160 : 240];
            // This holds one encoded frame as shorts: 19 (38 bytes) for 20 ms, 25 (50 bytes) for
            // 30 ms.
            this.m_encodedBuffer = new short[timing == 20 ? 19 : 25];
        }

        /// <summary>
        /// Gets the codec.
        /// </summary>
        PCMCodec Decoder.Codec => this.m_Codec;

        /// <summary>
        /// Decodes the specified buffer.
        /// </summary>
        /// <param name="encoded">The encoded buffer.</param>
        /// <param name="decoded">The decoded buffer.</param>
        /// <returns>The number of written bytes.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int Decoder.Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            // With 30 ms timing a chunk is 25 × 2 = 50 bytes, so 120 input bytes give two chunks
            // and the trailing 20 bytes are ignored.
            int encodedChunkSize = this.m_encodedBuffer.Length * sizeof(short);
            int numberOfWrittenOctets = 0;

            for (int i = 0, j = encoded.UInt8Length / encodedChunkSize; i < j; i++)
            {
                Buffer.BlockCopy(
                    src: encoded.Memory.UInt8,
                    srcOffset: encoded.UInt8Offset + i * encodedChunkSize,
                    dst: this.m_encodedBuffer,
                    dstOffset: 0,
                    count: encodedChunkSize);

                // The decoder returns a sample count, and doubling it gives the decoded byte count
                // that BlockCopy needs.
                var encodedSize = this.m_Decoder.decode(this.m_decodedBuffer, this.m_encodedBuffer, 1) * sizeof(short);

                // decoded must have room for every chunk's output; if it does not, BlockCopy
                // throws ArgumentException partway through, leaving earlier chunks already
                // written.
                Buffer.BlockCopy(
                    src: this.m_decodedBuffer,
                    srcOffset: 0,
                    dst: decoded.Memory.UInt8,
                    dstOffset: decoded.UInt8Offset + numberOfWrittenOctets,
                    count: encodedSize);

                numberOfWrittenOctets += encodedSize;
            }

            return numberOfWrittenOctets;
        }

        /// <summary>
        /// Releases all unmanaged resources.
        /// </summary>
        void IDisposable.Dispose()
        {
        }
    }
}

/*
 * Encodes 16-bit PCM to iLBC by cutting the input into fixed-size sample chunks, encoding each
 * through one ilbc_encoder and appending the results to the output. The constructor accepts only
 * 20 or 30 ms timing and sizes both scratch buffers for it. Every Encode call reuses those buffers
 * and the encoder state, so one instance serves one stream at a time.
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
    /// Implements an encoder for the iLBC codec.
    /// </summary>
    internal sealed class iLBCEncoder : Encoder, IDisposable
    {
        private readonly PCMCodec m_Codec;
        private readonly short[] m_decodedBuffer;
        private readonly short[] m_encodedBuffer;
        private readonly ilbc_encoder m_Encoder;

        /// <summary>
        /// Initializes a new instance of the <see cref="iLBCEncoder"/> class.
        /// </summary>
        /// <param name="codec">The codec to use.</param>
        public iLBCEncoder(MediaCodec codec)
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
            this.m_Encoder = new ilbc_encoder(timing);
            // The encoded frame is 19 shorts for 20 ms and 25 for 30 ms.
            this.m_encodedBuffer = new short[timing == 20 ? 19 : 25];
            // Samples per frame: 160 for 20 ms and 240 for 30 ms.
            this.m_decodedBuffer = new short[timing == 20 ? 160 : 240];
        }

        /// <summary>
        /// Gets the codec.
        /// </summary>
        PCMCodec Encoder.Codec => this.m_Codec;

        /// <summary>
        /// Encodes the specified buffer.
        /// </summary>
        /// <param name="decoded">The decoded buffer.</param>
        /// <param name="encoded">The encoded buffer.</param>
        /// <returns>The number of written bytes.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int Encoder.Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            // With 20 ms timing a chunk is 160 × 2 = 320 bytes, so 1000 input bytes give three
            // chunks and the trailing 40 bytes are dropped.
            int decodedChunkSize = this.m_decodedBuffer.Length * sizeof(short);
            int numberOfWrittenOctets = 0;

            for (int i = 0, j = decoded.UInt8Length / decodedChunkSize; i < j; i++)
            {
                Buffer.BlockCopy(
                    src: decoded.Memory.UInt8,
                    srcOffset: decoded.UInt8Offset + i * decodedChunkSize,
                    dst: this.m_decodedBuffer,
                    dstOffset: 0,
                    count: decodedChunkSize);

                // The encoder's return value is passed to BlockCopy as the byte count, unlike the
                // decoder, which multiplies by sizeof(short).
                var encodedSize = this.m_Encoder.encode(this.m_encodedBuffer, this.m_decodedBuffer);

                // encoded must have room for every chunk's output; otherwise BlockCopy throws
                // ArgumentException after earlier chunks are already written.
                Buffer.BlockCopy(
                    src: this.m_encodedBuffer,
                    srcOffset: 0,
                    dst: encoded.Memory.UInt8,
                    dstOffset: encoded.UInt8Offset + numberOfWrittenOctets,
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

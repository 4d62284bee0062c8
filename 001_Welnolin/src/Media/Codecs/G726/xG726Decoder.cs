/*
 * A decoder that turns G.726 codes, one per byte, into 8 kHz 16-bit mono little-endian PCM. It
 * uses one xG726 instance created for linear output and no packing.
 */
namespace Welnolin.Media.Codecs.G726
{
    using System;
    using System.Runtime.CompilerServices;
    
    using Welnolin.Media;

    sealed class xG726Decoder : Decoder
    {
        #region Static (Read-Only) Data...

        static readonly PCMCodec ms_PCMCodec = new PCMCodec(
            sampleRate: 8000,
            bitsPerSample: 16,
            channels: 1,
            le: true);

        #endregion

        readonly xG726 m_State;

        public PCMCodec Codec
        {
            get
            {
                return (ms_PCMCodec);
            }
        }

        xG726Decoder(Int32 bitRate)
        {
            m_State = new xG726(bitRate, xG726.Encoding.Linear, xG726.Packing.None);
        }

        public static Decoder Create(Int32 bitRate)
        {
            return new xG726Decoder(bitRate);
        }

        /// <summary>
        /// One Int16 sample is written per encoded byte, so the result is the PCM length in bytes:
        /// 160 codes give 320. The state of m_State carries across calls, so segments must arrive
        /// in stream order, and decoded must hold one Int16 per encoded byte.
        /// </summary>
        public Int32 Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            Int32 bytes;

            bytes = m_State.decode(
                amp: decoded.Memory.Int16,
                g726_data: encoded.Memory.UInt8,
                bytes: encoded.UInt8Length);

            return bytes * 2;
        }

        public void Dispose()
        {
        }
    }
}

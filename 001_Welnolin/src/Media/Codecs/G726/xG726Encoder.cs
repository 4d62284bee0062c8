/*
 * An encoder that compresses 8 kHz 16-bit mono PCM into G.726 codes, one per output byte. It uses
 * one xG726 instance created for linear input and no packing.
 */
namespace Welnolin.Media.Codecs.G726
{
    using System;
    using System.Runtime.CompilerServices;
    
    using Welnolin.Media;
    
    sealed class xG726Encoder : Encoder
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

        private xG726Encoder(Int32 bitRate)
        {
            m_State = new xG726(bitRate, xG726.Encoding.Linear, xG726.Packing.None);
        }

        public static Encoder Create(Int32 bitRate)
        {
            return new xG726Encoder(bitRate);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns the number of code bytes written, which equals the input's Int16 count: 160
        /// samples give 160 bytes. encoded must hold that many bytes, and calls must follow stream
        /// order because the adaptive state persists between them.
        /// </summary>
        public Int32 Encode(MediaMemorySegment decoded, MediaMemorySegment encoded)
        {
            Int32 frames;

            frames = m_State.encode(
                g726_data: encoded.Memory.UInt8,
                amp: decoded.Memory.Int16,
                len: decoded.Int16Length);

            return frames;
        }
    }
}

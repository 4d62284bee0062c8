/*
 * Wraps a native Opus decoder that turns encoded packets into interleaved 32-bit float PCM through
 * the Decoder interface. The constructor pins a managed buffer, creates the native decoder for the
 * codec's sample rate and channel count, and publishes a PCMCodec that describes the output.
 * Decode pins both segments for each call and hands raw pointers to the native routine. Dispose
 * and the finalizer share one cleanup path that releases the pin and destroys the native handle.
 */
using Welnolin.Media;
using Welnolin.Media.Codecs;
using System;
using System.Runtime.InteropServices;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.Opus {
    internal sealed class OpusDecoder : Decoder, IDisposable {
        private readonly MediaMemory m_buffer;
        private unsafe float* m_bufferPointer;
        private GCHandle m_gcHandle;
        private unsafe NativeMethods.OpusDecoder* m_handle;
        private readonly PCMCodec m_Codec;
        PCMCodec Decoder.Codec { get { return m_Codec; } }

        public unsafe OpusDecoder(MediaCodec codec) {
            Constraints.NotNull(codec, "codec");
            m_buffer = MediaMemory.Allocate(384000);
            m_gcHandle = GCHandle.Alloc(m_buffer.UInt8, GCHandleType.Pinned);
            m_bufferPointer = (float*)m_gcHandle.AddrOfPinnedObject().ToPointer();
            NativeMethods.ErrorCode error;
            m_handle = NativeMethods.opus_decoder_create(codec.SampleRate,
 codec.AudioChannels,
 &error);
            // The native call reports failure through error rather than by throwing, so the code
            // is checked right after creation.
            if (error != NativeMethods.ErrorCode.OPUS_OK)
                throw new ArgumentException("invalid codec: " + error, nameof(codec));
            m_Codec = new PCMCodec(
                codec.SampleRate,
                32,
                (int)codec.AudioChannels,
                true,
                true);
        }
        ~OpusDecoder() {
            Dispose(false);
        }
        private unsafe void Dispose(bool disposing) {
            // NOTA BENE does not have managed data to free.
            if (m_gcHandle.IsAllocated) m_gcHandle.Free();
            // The handle is copied and cleared before it is destroyed, so a repeated call finds
            // null and returns without destroying it twice.
            NativeMethods.OpusDecoder* handle = m_handle;
            if (handle == null) return;
            m_handle = null;
            NativeMethods.opus_decoder_destroy(handle);
        }

        unsafe int Decoder.Decode(MediaMemorySegment encoded, MediaMemorySegment decoded) {
            var length = 0;
            fixed (byte* pEncoded = encoded.Memory.UInt8, pDecoded = decoded.Memory.UInt8) {
                // Output capacity is passed as samples per channel: 1920 floats with 2 channels
                // allow 960 samples each. The final 0 leaves forward error correction decoding
                // off.
                length = NativeMethods.opus_decode_float(
                    m_handle,
                    pEncoded + encoded.UInt8Offset,
                    encoded.UInt8Length,
                    (float*)(pDecoded + decoded.UInt8Offset),
                    decoded.FloatLength / m_Codec.Channels,
                    0
                );
            }
            // A negative result is a codec error code. It is reported as zero decoded bytes, so
            // callers never see negatives; otherwise samples per channel become bytes.
            if (length < 0) return 0;
            // For example, 960 samples per channel in stereo give 960 × 4 × 2 = 7680 bytes.
            return length * sizeof(float) * m_Codec.Channels;
        }
        void IDisposable.Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

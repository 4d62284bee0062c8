/*
 * Wraps a native Opus encoder that compresses interleaved 32-bit float PCM into packets through
 * the Encoder interface. The constructor pins a buffer and creates the native encoder for the
 * codec's sample rate and channel count. It then applies optional settings that it reads from the
 * codec by name. The private properties read and write encoder settings through GetCtl and SetCtl,
 * which forward a request id and an int to the native control call. Dispose and the finalizer
 * share one cleanup path that frees the pin and destroys the native handle.
 */
using Welnolin.Media;
using Welnolin.Media.Codecs;
using System;
using System.Runtime.InteropServices;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.Opus {
    internal sealed class OpusEncoder : Encoder, IDisposable {
        private readonly MediaMemorySegment m_buffer;
        private readonly unsafe float* m_bufferPointer;
        private readonly PCMCodec m_Codec;
        private GCHandle m_gcHandle;
        private unsafe NativeMethods.OpusEncoder* m_handle;
        /// <summary>
        /// Each property is a live view of the native encoder. Getters query it, and setters push
        /// the value at once, so all of them need a valid handle.
        /// </summary>
        private int Application {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_APPLICATION_REQUEST); }
            set { SetCtl(NativeMethods.CTL.OPUS_SET_APPLICATION_REQUEST, value); }
        }
        private int Bandwidth {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_BANDWIDTH_REQUEST); }
            set { SetCtl(NativeMethods.CTL.OPUS_SET_BANDWIDTH_REQUEST, value); }
        }
        private int Bitrate {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_BITRATE_REQUEST); }
            set { SetCtl(NativeMethods.CTL.OPUS_SET_BITRATE_REQUEST, value); }
        }
        /// <summary>
        /// Boolean settings are sent as 1 or 0, and any positive value reads back as true.
        /// </summary>
        private bool InbandFec {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_INBAND_FEC_REQUEST) > 0; }
            set { SetCtl(NativeMethods.CTL.OPUS_SET_INBAND_FEC_REQUEST, value == true ? 1 : 0); }
        }
        private int SampleRate {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_SAMPLE_RATE_REQUEST); }
        }
        private bool UseDTX {
            get { return GetCtl(NativeMethods.CTL.OPUS_GET_DTX_REQUEST) > 0; }
            set { SetCtl(NativeMethods.CTL.OPUS_SET_DTX_REQUEST, value == true ? 1 : 0); }
        }

        public unsafe OpusEncoder(MediaCodec codec) {
            Constraints.NotNull(codec, "codec");
            m_buffer = MediaMemorySegment.Allocate();
            m_gcHandle = GCHandle.Alloc(m_buffer.Memory.UInt8, GCHandleType.Pinned);
            m_bufferPointer = (float*)m_gcHandle.AddrOfPinnedObject().ToPointer();
            m_Codec = new PCMCodec(
                codec.SampleRate,
                32,
                (int)codec.AudioChannels,
                true,
                true);
            // error starts at 0 and is overwritten by the native call. Any code other than OK
            // aborts construction.
            var error = 0;
            m_handle = NativeMethods.opus_encoder_create(
                codec.SampleRate,
                codec.AudioChannels,
                2048,
                &error
            );
            if (error != (int)NativeMethods.ErrorCode.OPUS_OK)
                throw new ArgumentException("invalid codec: " + (NativeMethods.ErrorCode)error, nameof(codec));
            // Options are applied only after the handle exists, because the setters talk to it.
            // usedtx turns DTX on only when it equals 1, and any other value leaves the encoder's
            // default.
            var v = 0;
            if (codec.TryGetInt32("maxcodedaudiobandwidth", out v)) Bandwidth = v;
            if (codec.TryGetInt32("usedtx", out v) && v == 1) UseDTX = true;
        }

        ~OpusEncoder() {
            Dispose(false);
        }
        private unsafe void Dispose(bool disposing) {
            // NOTA BENE does not have managed data to free.
            if (m_gcHandle.IsAllocated) m_gcHandle.Free();
            // The handle is cleared before it is destroyed, so a second call returns early instead
            // of destroying it again.
            NativeMethods.OpusEncoder* handle = m_handle;
            if (handle == null) return;
            m_handle = null;
            NativeMethods.opus_encoder_destroy(handle);
        }
        /// <summary>
        /// The native call writes into the local through its address. Its return code is ignored,
        /// so a request that writes nothing yields 0.
        /// </summary>
        private unsafe int GetCtl(NativeMethods.CTL request) {
            var value = 0;
            NativeMethods.opus_encoder_ctl(m_handle, request, &value);
            return value;
        }
        Welnolin.Media.PCMCodec Encoder.Codec { get { return m_Codec; } }
        unsafe int Encoder.Encode(MediaMemorySegment decoded, MediaMemorySegment encoded) {
            var written = 0;
            fixed (byte* pDecoded = decoded.Memory.UInt8, pEncoded = encoded.Memory.UInt8) {
                // Frame size is given in samples per channel, for example 1920 floats in stereo
                // give 960. Output capacity is the encoded segment's byte length.
                written = NativeMethods.opus_encode_float(
                    m_handle,
                    (float*)(pDecoded + decoded.UInt8Offset),
                    decoded.FloatLength / m_Codec.Channels,
                    pEncoded + encoded.UInt8Offset,
                    encoded.UInt8Length
                );
            }
            // The native byte count is returned unchanged, so a negative error code reaches the
            // caller as it is, unlike Decode, which maps it to 0.
            return written;
        }
        void IDisposable.Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Sends the request with the new value, and the native return code is not checked.
        /// </summary>
        private unsafe void SetCtl(NativeMethods.CTL request, int value) {
            NativeMethods.opus_encoder_ctl(m_handle, request, &value);
        }
    }
}

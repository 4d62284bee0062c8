/*
 * Binds the native libopus library through P/Invoke and mirrors its numeric constants as enums, so
 * that managed code can encode, decode, inspect and repacketize Opus packets. Encoder, decoder and
 * repacketizer states are opaque native pointers. Each one is either allocated by a *_create call
 * and released by the matching *_destroy call, or placed in caller-owned memory sized by
 * *_get_size and set up by *_init. Every import uses raw pointers, so callers must pin managed
 * buffers for the length of each call. Many imports return int, where a negative value is an
 * ErrorCode and zero or more is a count or length.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable CA5392 // Use DefaultDllImportSearchPaths attribute for P/Invokes
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.Opus
{
    /// <summary>
    /// Provides all NATIVE-methods for the opus codec.
    /// </summary>
    internal static partial class NativeMethods
    {
        /// <summary>
        /// The DLL is resolved by the normal Windows search on the first call to any import, so a
        /// missing library surfaces as DllNotFoundException at that call rather than when the class
        /// loads.
        /// </summary>
        private const string LIBOPUS = "libopus.dll";

        /// <summary>
        /// opus_encoder_create and opus_encoder_init take the application as a plain int, so these
        /// values must be cast when passed.
        /// </summary>
        public enum Application
        {
            OPUS_APPLICATION_VOIP = 2048,
            OPUS_APPLICATION_AUDIO = 2049,
            OPUS_APPLICATION_RESTRICTED_LOWDELAY = 2051
        }

        /// <summary>
        /// libopus exports C functions, so Cdecl must match them; a mismatch corrupts the stack on
        /// 32-bit x86.
        /// </summary>
        private const CallingConvention CC = CallingConvention.Cdecl;

        /// <summary>
        /// The int returned by opus_packet_get_bandwidth can be cast to this enum; a negative
        /// result is an ErrorCode instead.
        /// </summary>
        internal enum Bandwidth
        {
            OPUS_BANDWIDTH_NARROWBAND = 1101,
            OPUS_BANDWIDTH_MEDIUMBAND = 1102,
            OPUS_BANDWIDTH_WIDEBAND = 1103,
            OPUS_BANDWIDTH_SUPERWIDEBAND = 1104,
            OPUS_BANDWIDTH_FULLBAND = 1105
        }

        /// <summary>
        /// Most pairs follow SET = n and GET = n + 1 (bitrate 4002/4003), but gain is 4034/4045, so
        /// a GET code must never be derived from its SET code.
        /// </summary>
        internal enum CTL
        {
            /// <summary>
            /// These two entries are not request codes but special values passed with a request,
            /// for example as the bitrate.
            /// </summary>
            OPUS_AUTO = -1000,
            OPUS_MAX_BITRATE = -1,
            OPUS_GET_APPLICATION_REQUEST = 4001,
            OPUS_GET_BANDWIDTH_REQUEST = 4009,
            OPUS_GET_BITRATE_REQUEST = 4003,
            OPUS_GET_COMPLEXITY_REQUEST = 4011,
            OPUS_GET_DTX_REQUEST = 4017,
            OPUS_GET_EXPERT_FRAME_DURATION_REQUEST = 4041,
            OPUS_GET_FINAL_RANGE_REQUEST = 4031,
            OPUS_GET_FORCE_CHANNELS_REQUEST = 4023,
            OPUS_GET_GAIN_REQUEST = 4045,
            OPUS_GET_INBAND_FEC_REQUEST = 4013,
            OPUS_GET_LAST_PACKET_DURATION_REQUEST = 4039,
            OPUS_GET_LOOKAHEAD_REQUEST = 4027,
            OPUS_GET_LSB_DEPTH_REQUEST = 4037,
            OPUS_GET_MAX_BANDWIDTH_REQUEST = 4005,
            OPUS_GET_PACKET_LOSS_PERC_REQUEST = 4015,
            OPUS_GET_PITCH_REQUEST = 4033,
            OPUS_GET_PREDICTION_DISABLED_REQUEST = 4043,
            OPUS_GET_SAMPLE_RATE_REQUEST = 4029,
            OPUS_GET_SIGNAL_REQUEST = 4025,
            OPUS_GET_VBR_CONSTRAINT_REQUEST = 4021,
            OPUS_GET_VBR_REQUEST = 4007,
            OPUS_SET_APPLICATION_REQUEST = 4000,
            OPUS_SET_BANDWIDTH_REQUEST = 4008,
            OPUS_SET_BITRATE_REQUEST = 4002,
            OPUS_SET_COMPLEXITY_REQUEST = 4010,
            OPUS_SET_DTX_REQUEST = 4016,
            OPUS_SET_EXPERT_FRAME_DURATION_REQUEST = 4040,
            OPUS_SET_FORCE_CHANNELS_REQUEST = 4022,
            OPUS_SET_GAIN_REQUEST = 4034,
            OPUS_SET_INBAND_FEC_REQUEST = 4012,
            OPUS_SET_LSB_DEPTH_REQUEST = 4036,
            OPUS_SET_MAX_BANDWIDTH_REQUEST = 4004,
            OPUS_SET_PACKET_LOSS_PERC_REQUEST = 4014,
            OPUS_SET_PREDICTION_DISABLED_REQUEST = 4042,
            OPUS_SET_SIGNAL_REQUEST = 4024,
            OPUS_SET_VBR_CONSTRAINT_REQUEST = 4020,
            OPUS_SET_VBR_REQUEST = 4006
        }

        /// <summary>
        /// Zero is success and every failure is negative, which lets the int-returning imports
        /// share this range.
        /// </summary>
        internal enum ErrorCode
        {
            OPUS_OK = 0,
            OPUS_BAD_ARG = -1,
            OPUS_BUFFER_TOO_SMALL = -2,
            OPUS_INTERNAL_ERROR = -3,
            OPUS_INVALID_PACKET = -4,
            OPUS_UNIMPLEMENTED = -5,
            OPUS_INVALID_STATE = -6,
            OPUS_ALLOC_FAIL = -7
        }

        /// <summary>
        /// These are values for OPUS_SET_EXPERT_FRAME_DURATION_REQUEST; OPUS_FRAMESIZE_ARG leaves
        /// the duration to the frame_size given to each encode call.
        /// </summary>
        internal enum FrameSize
        {
            OPUS_FRAMESIZE_ARG = 5000,
            OPUS_FRAMESIZE_2_5_MS = 5001,
            OPUS_FRAMESIZE_5_MS = 5002,
            OPUS_FRAMESIZE_10_MS = 5003,
            OPUS_FRAMESIZE_20_MS = 5004,
            OPUS_FRAMESIZE_40_MS = 5005,
            OPUS_FRAMESIZE_60_MS = 5006,
        }

        /// <summary>
        /// These are values for OPUS_SET_SIGNAL_REQUEST, next to OPUS_AUTO.
        /// </summary>
        internal enum Signal
        {
            OPUS_SIGNAL_VOICE = 3001,
            OPUS_SIGNAL_MUSIC = 3002,
        }

        /// <summary>
        /// The result is the number of samples per channel written, or a negative ErrorCode. pcm
        /// must hold frame_size × channels shorts, and decode_fec set to 1 asks for forward error
        /// correction data from the packet.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_decode(OpusDecoder* st, byte* data,
                     int len, short* pcm, int frame_size, int decode_fec);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_decode_float(OpusDecoder* st, byte* data,
                            int len, float* pcm, int frame_size, int decode_fec);

        /// <summary>
        /// On failure null is returned and the reason is written through error.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern OpusDecoder* opus_decoder_create(int Fs, int channels, ErrorCode* error);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_decoder_ctl(OpusDecoder* st, int request);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern void opus_decoder_destroy(OpusDecoder* st);

        /// <summary>
        /// The result is samples per channel at the decoder's rate, for example 960 for one 20 ms
        /// frame at 48000 Hz.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_decoder_get_nb_samples(OpusDecoder* dec,
                     byte* packet, int len);

        /// <summary>
        /// Together with opus_decoder_init this lets the caller own the memory, which must then not
        /// be released with opus_decoder_destroy.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static extern int opus_decoder_get_size(int channels);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_decoder_init(OpusDecoder* st, int Fs, int channels);

        /// <summary>
        /// frame_size is samples per channel and must match a legal Opus duration: 20 ms at 48000
        /// Hz is 48000 × 0.02 = 960. The result is the number of bytes written (at most
        /// max_data_bytes), or a negative ErrorCode.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_encode(OpusEncoder* st, short* pcm, int frame_size,
                     void* data, int max_data_bytes);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_encode_float(OpusEncoder* st, float* pcm, int frame_size,
                            void* data, int max_data_bytes);

        /// <summary>
        /// Unlike the decoder, the error is written as a raw int, so it must be cast to ErrorCode
        /// to be read.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern OpusEncoder* opus_encoder_create(int Fs, int channels, int application, int* error);

        /// <summary>
        /// GET requests write their result through value.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern ErrorCode opus_encoder_ctl(OpusEncoder* st, CTL request, int* value);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern void opus_encoder_destroy(OpusEncoder* st);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static extern int opus_encoder_get_size(int channels);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern ErrorCode opus_encoder_init(OpusEncoder* st, int Fs, int channels, int application);

        /// <summary>
        /// The returned C string is static inside the library and must not be freed.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        public static unsafe extern byte* opus_get_version_string();

        /// <summary>
        /// Padding happens in place, so data must already have room for new_len bytes.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern ErrorCode opus_multistream_packet_pad(byte* data, int len, int new_len, int nb_streams);

        /// <summary>
        /// The result is the new, shorter length, or a negative ErrorCode.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_multistream_packet_unpad(byte* data, int len, int nb_streams);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_get_bandwidth(byte* data);

        /// <summary>
        /// Only the first (TOC) byte is read; at Fs 48000 a 20 ms configuration yields 960.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_get_samples_per_frame(byte* data,
                     int Fs);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_get_nb_channels(byte* data);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_get_nb_frames(byte* packet, int len);

        /// <summary>
        /// This is frames × samples per frame, for example 3 frames of 20 ms at 48000 Hz give 2880.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_get_nb_samples(byte* packet, int len,
                     int Fs);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern ErrorCode opus_packet_pad(byte* data, int len, int new_len);

        /// <summary>
        /// Returns the frame count or a negative ErrorCode; out_toc receives the packet's first
        /// byte, and frames and size one pointer and one 16-bit size per frame (48 at most).
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_parse(byte* data, int len,
                     byte* out_toc, byte** frames, short* size, int* payload_offset);

        /// <summary>
        /// The result is the new length, or a negative ErrorCode.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_packet_unpad(byte* data, int len);

        /// <summary>
        /// softclip_mem holds one float per channel; it starts at zero and must be kept between
        /// calls on the same stream.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern void opus_pcm_soft_clip(float* pcm, int frame_size, int channels,
                            float* softclip_mem);

        /// <summary>
        /// Packets added between inits must share the same TOC configuration; otherwise a negative
        /// ErrorCode is returned.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_repacketizer_cat(OpusRepacketizer* rp, byte* data, int len);

        /// <summary>
        /// Unlike opus_repacketizer_init, this returns IntPtr, which callers convert to
        /// OpusRepacketizer* and later pass to opus_repacketizer_destroy.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static extern IntPtr opus_repacketizer_create();

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern void opus_repacketizer_destroy(OpusRepacketizer* rp);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern IntPtr opus_repacketizer_init(OpusRepacketizer* rp);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_repacketizer_get_nb_frames(OpusRepacketizer* rp);

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static extern int opus_repacketizer_get_size();

        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern ErrorCode opus_repacketizer_out(OpusRepacketizer* rp, byte* data, int maxlen);

        /// <summary>
        /// Frames are taken from the half-open range [begin, end); the result is the bytes written
        /// or a negative ErrorCode.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern int opus_repacketizer_out_range(OpusRepacketizer* rp,
                     int begin, int end, byte* data, int maxlen);

        /// <summary>
        /// The returned message is static inside the library and must not be freed.
        /// </summary>
        [DllImport(LIBOPUS, CallingConvention = CC)]
        internal static unsafe extern byte* opus_strerror(int error);
    }
}

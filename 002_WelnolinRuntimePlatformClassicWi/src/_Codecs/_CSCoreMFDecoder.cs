/*
 * Wraps a CSCore Media Foundation decoder behind the Decoder interface. Create only accepts a
 * codec named AAC, compared case-insensitively. Encoded input is written into a capture spool, and
 * the AAC decoder reads from that spool as its source stream. Each Decode call pushes one encoded
 * segment in, then pulls decoded bytes out.
 */
using System;
using System.IO;

using CSCore;
using CSCore.MediaFoundation;

using Welnolin.Media;
using Welnolin.Media.Codecs;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs
{
    internal sealed class _CSCoreMFDecoder : IDisposable, Decoder
    {
        private readonly PCMCodec m_Codec;
        private readonly MediaFoundationDecoder m_Decoder;
        private readonly _Media._CSCore._CSCoreCaptureSpool m_Spool;

        public _CSCoreMFDecoder(LogWriter log, MediaCodec codec, Func<WaveFormat, Stream, MediaFoundationDecoder> factory)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(codec, nameof(codec));

            // The reported output format takes its sample rate and channel count from the
            // requested codec.
            m_Codec = new PCMCodec(codec.SampleRate, 32, (int)codec.AudioChannels, true, false);

            m_Spool = new _Media._CSCore._CSCoreCaptureSpool(log, null);
            // The factory receives a null WaveFormat, and the AAC lambda in Create ignores it. It
            // reads from the spool instead.
            m_Decoder = factory(null, m_Spool);
        }

        public static bool Create(LogWriter log, MediaCodec codec, out Decoder decoder)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(codec, nameof(codec));

            if (codec.Name.ToUpper() == "AAC")
            {
                decoder = new _CSCoreMFDecoder(
                        log,
                        codec,
                        (wf, s) => new CSCore.Codecs.AAC.AacDecoder(s)
                    );

                return true;
            }

            decoder = null;
            return false;
        }

        PCMCodec Decoder.Codec => m_Codec;

        int Decoder.Decode(MediaMemorySegment encoded, MediaMemorySegment decoded)
        {
            m_Spool.Write(encoded.Memory.UInt8, encoded.UInt8Offset, encoded.UInt8Length);
            // Returns the count reported by Read, which can be less than the output segment's
            // length.
            return m_Decoder.Read(decoded.Memory.UInt8, decoded.UInt8Offset, decoded.UInt8Length);
        }

        void IDisposable.Dispose()
        {
            m_Decoder.Dispose();
        }
    }
}

/*
 * Exercises the media layer. It covers codec round trips, L16 byte order, segment counts, error
 * results, jitter-buffer ordering (including across a timestamp wrap) and silence suppression. Two
 * private helpers serve the later tests. Receiver is a stream that accepts and counts every frame.
 * Clock is a source clock whose time the test sets directly, so the jitter buffer's due times need
 * no real waiting.
 */
using System;
using System.Threading;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Media.Codecs.G726;
using Xunit;
using LanbeNo.Tests.Platform;

namespace LanbeNo.Tests.Welnolin
{
    public class MediaTests
    {
        // A sine goes through the platform's encoder and decoder and comes back close,
        // allowing for the codec's delay (G.722's QMF).
        [Theory]
        [InlineData("PCMA", 8000, 30)]
        [InlineData("PCMU", 8000, 30)]
        [InlineData("G722", 16000, 40)]
        [InlineData("G726-32", 8000, 40)]
        public void CodecRoundTrip(string name, int rate, double minSnrDb)
        {
            // Mono codec at the given rate; for G722 the rate is 16000, which the decoder check
            // below confirms.
            var codec = new AudioCodec(name, rate, 1, null);
            var platform = ProgramPlatform.Start();
            var encoder = platform.GetEncoder(codec);
            var decoder = platform.GetDecoder(codec);
            Assert.Equal(rate, decoder.Codec.SampleRate);

            // 1600 samples last 200 ms at 8000 Hz and 100 ms at 16000 Hz.
            const int n = 1600;
            var pcm = new byte[n * 2];
            var x = new short[n];
            for (int i = 0; i < n; i++)
            {
                // A 400 Hz sine of amplitude 8000, about a quarter of the 16-bit range; at 8000 Hz
                // one cycle spans 20 samples.
                x[i] = (short)(8000 * Math.Sin(2 * Math.PI * 400 * i / rate));
                // Samples are stored little-endian, low byte first, so 8000 (0x1F40) becomes 0x40
                // then 0x1F.
                pcm[2 * i] = (byte)x[i];
                pcm[2 * i + 1] = (byte)(x[i] >> 8);
            }

            var encoded = MediaMemorySegment.Allocate();
            var size = encoder.Encode(MediaMemorySegment.Create(pcm, 0, pcm.Length), encoded);
            // The encoded size must be positive and smaller than the input; for PCMA and PCMU, one
            // byte per sample gives 1600 of the 3200 bytes.
            Assert.True(size > 0 && size < pcm.Length);
            var decoded = MediaMemorySegment.Allocate();
            // Decoding must give back exactly the input's byte count, one 16-bit sample per sample
            // encoded.
            Assert.Equal(pcm.Length, decoder.Decode(encoded.Create(size), decoded));

            double best = double.MaxValue, energy = 0;
            // The decoded signal may be delayed by the codec, so every shift from 0 to 39 samples
            // is tried and the smallest noise kept.
            for (int lag = 0; lag < 40; lag++)
            {
                double noise = 0;
                energy = 0;
                // The first 400 samples are skipped to leave out the codec's start-up, and the
                // last 40 so that i + lag stays below n.
                for (int i = 400; i < n - 40; i++)
                {
                    double d = x[i] - decoded.Memory.Int16[i + lag];
                    noise += d * d;
                    // Energy is recomputed for each lag over the same range, so its final value is
                    // the same for every lag.
                    energy += (double)x[i] * x[i];
                }
                best = Math.Min(best, noise);
            }
            // SNR in dB: energy a thousand times the noise gives 30 dB, the PCMA and PCMU
            // threshold.
            Assert.True(10 * Math.Log10(energy / best) > minSnrDb);
        }

        // L16 travels in network byte order.
        [Fact]
        public void LinearPcmIsBigEndianOnTheWire()
        {
            var encoder = ProgramPlatform.Start().GetEncoder(new AudioCodec("L16", 8000, 1, null));
            var encoded = MediaMemorySegment.Allocate();
            // The input holds the little-endian samples 0x0102 and 0x0304; four bytes go in and
            // four come out.
            Assert.Equal(4, encoder.Encode(MediaMemorySegment.Create(new byte[] { 0x02, 0x01, 0x04, 0x03 }, 0, 4), encoded));
            // The bytes of each sample are swapped, giving the big-endian sequence 01 02 03 04.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new ArraySegment<byte>(encoded.Memory.UInt8, 0, 4));
        }

        // A segment from an offset with the default count runs to the memory's end.
        [Fact]
        public void SegmentFromAnOffsetRunsToTheEnd()
        {
            var memory = MediaMemory.Allocate(8);
            // Eight bytes from byte offset 4 leave 4; as Int32 values the memory holds two, and
            // starting from offset 1 leaves one.
            Assert.Equal(4, memory.ToUInt8Segment(4).Count);
            Assert.Equal(1, memory.ToInt32Segment(1).Count);
        }

        [Fact]
        public void ErrorPaths()
        {
            // An unknown codec name gives the null codec, which produces nothing.
            var platform = ProgramPlatform.Start();
            Assert.Same(NullCodec.Instance, platform.GetDecoder(new AudioCodec("nope", 8000, 1, null)));

            // A G.726 bit rate outside 16/24/32/40 kbit/s cannot encode.
            var pcm = MediaMemorySegment.Create(new byte[4], 0, 4);
            // Create accepts 12000 bit/s; the failure appears only when Encode is called.
            Assert.Throws<NotSupportedException>(() => xG726Encoder.Create(12000).Encode(pcm, MediaMemorySegment.Allocate()));

            // Without a decoder frames are refused; an empty frame is reported, not decoded.
            var stream = new StreamDecoder(NullMediaDevice.Create(MediaDeviceKind.AudioPlayback, new SynchronizationContext()).Playback);
            // No decoder has been set yet, so the frame is refused as NotInitialized.
            Assert.Equal(MediaFrameResult.NotInitialized, stream.Write(new MediaFrame(new byte[4], 0, 4)));
            stream.Decoder = platform.GetDecoder(new AudioCodec("PCMU", 8000, 1, null));
            // With a decoder set, a zero-length frame is reported as Empty.
            Assert.Equal(MediaFrameResult.Empty, stream.Write(new MediaFrame(new byte[4], 0, 0)));
        }

        // The playback jitter buffer holds frames until the clock reaches them, then
        // delivers them in order; duplicates and late frames are refused.
        [Fact]
        public void PlaybackJitterBufferDeliversInOrder()
        {
            var clock = new Clock();
            MediaJitterBuffer jitter = new MediaPlaybackJitterBuffer(8000, 16, 1, clock);
            // Frame s carries timestamp 1000 + 160·s and sequence number s; frame 3, for example,
            // is at 1480. 320 bytes and 160 timestamp steps fit 20 ms at 8000 Hz, 16-bit mono.
            MediaFrame Frame(ushort seqno) => new MediaFrame(new byte[320], 0, 320, 1000 + 160 * seqno, seqno);

            Assert.Equal(MediaFrameResult.Dropped, jitter.Test(Frame(0)));   // slow start
            for (ushort s = 1; s <= 3; s++)
            {
                var f = Frame(s);
                f.Data.Array[0] = (byte)s;
                Assert.Equal(MediaFrameResult.Success, jitter.Write(f));
            }
            // Once frames 1 to 3 are held, frame 0 is still refused as Dropped, while a repeat of
            // frame 2 is reported as Duplicate.
            Assert.Equal(MediaFrameResult.Dropped, jitter.Test(Frame(0)));
            Assert.Equal(MediaFrameResult.Dropped, jitter.Test(Frame(0)));
            Assert.Equal(MediaFrameResult.Duplicate, jitter.Test(Frame(2)));

            var buffer = new byte[320];
            int count = 320;
            // At clock time 0 the first held frame is not yet due.
            Assert.Equal(MediaFrameResult.TooEarly, jitter.Read(buffer, 0, ref count));
            for (byte s = 1; s <= 3; s++)
            {
                // The clock is set to 100, 120 and 140 ms, 20 ms apart like the frames, and each
                // read returns the next frame, identified by its first byte.
                clock.ElapsedMilliseconds = 80 + 20 * s;
                count = 320;
                Assert.Equal(MediaFrameResult.Success, jitter.Read(buffer, 0, ref count));
                Assert.Equal(s, buffer[0]);
            }
            // Frame 2's timestamp under a new sequence number, offered after all three frames were
            // read, comes too late.
            Assert.Equal(MediaFrameResult.TooLate, jitter.Test(new MediaFrame(new byte[320], 0, 320, 1320, 9)));
        }

        // RTP timestamps are 32 bits and wrap; frames across the wrap play on in order.
        [Fact]
        public void PlaybackJitterBufferPlaysOnAcrossTimestampWrap()
        {
            var clock = new Clock();
            MediaJitterBuffer jitter = new MediaPlaybackJitterBuffer(8000, 16, 1, clock);
            for (ushort s = 1; s <= 3; s++)
            {
                // Masking to 32 bits gives 0xFFFFFFA0 for frame 1, while frames 2 and 3 wrap to
                // 0x40 and 0xE0.
                var f = new MediaFrame(new byte[320], 0, 320, (0xFFFFFF00L + 160 * s) & 0xFFFFFFFF, s);
                f.Data.Array[0] = (byte)s;
                Assert.Equal(MediaFrameResult.Success, jitter.Write(f));
            }

            var buffer = new byte[320];
            for (byte s = 1; s <= 3; s++)
            {
                // These are the same read times as in the in-order test, so the wrapped frames 2
                // and 3 must still follow frame 1.
                clock.ElapsedMilliseconds = 80 + 20 * s;
                int count = 320;
                Assert.Equal(MediaFrameResult.Success, jitter.Read(buffer, 0, ref count));
                Assert.Equal(s, buffer[0]);
            }
        }

        // Silence is passed on for the hangover (300 ms), then dropped; the first sound after it
        // carries the marker of a new talk spurt.
        [Fact]
        public void SilenceSuppressionDropsSilenceAndMarksTalkSpurt()
        {
            var receiver = new Receiver();
            MediaStream stream = new global::Welnolin.Media.Dsp.SilenceSuppression(receiver, 8000, 16, 1);
            var quiet = new MediaFrame(new byte[320], 0, 320);    // 20 ms
            // Fifteen quiet 20 ms frames make up the 300 ms hangover, and each is passed on.
            for (int i = 0; i < 15; i++)
                Assert.Equal(MediaFrameResult.Success, stream.Write(quiet));
            // The sixteenth quiet frame falls past the hangover and is dropped.
            Assert.Equal(MediaFrameResult.Dropped, stream.Write(quiet));

            var loud = new byte[320];
            // Byte 1 is the high byte of the first little-endian sample, making that sample 0x1000
            // (4096).
            loud[1] = 0x10;
            Assert.Equal(MediaFrameResult.Success, stream.Write(new MediaFrame(loud, 0, 320)));
            // The count is 15 quiet frames plus the loud one; the dropped frame never reached the
            // receiver.
            Assert.Equal(16, receiver.Count);
            Assert.True(receiver.Last.HasMarker);
        }

        /// <summary>
        /// Accepts every frame, counting the writes and keeping the last one so its marker can be
        /// checked.
        /// </summary>
        private sealed class Receiver : MediaStream
        {
            public int Count;
            public MediaFrame Last;
            public MediaFrameResult Test(MediaFrame frame) => MediaFrameResult.Success;
            public MediaFrameResult Write(MediaFrame frame) { Count++; Last = frame; return MediaFrameResult.Success; }
            public void Dispose() { }
        }

        /// <summary>
        /// ElapsedMilliseconds is settable, so tests move time forward by assignment rather than by
        /// waiting.
        /// </summary>
        private sealed class Clock : MediaSourceClock
        {
            public long ElapsedMilliseconds { get; set; }
            public bool IsRunning { get; private set; }
            public void Reset() { IsRunning = false; }
            public void Start() { IsRunning = true; }
            public void Stop() { IsRunning = false; }
        }
    }
}

/*
 * Every test gets the one platform that ProgramPlatform.Start builds for the whole run, then works
 * on one part of it: the default media devices, the opus encoder and decoder found through the
 * codec lookup, the capture path from a device into a MediaStream, a serialized synchronization
 * context, and the configuration store behind the registry. The tests share devices and
 * configuration, so any test that changes a shared setting puts it back in a finally block.
 * Configuration keys are made unique so that runs don't see each other's values.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Welnolin.IO;
using Welnolin.Media;
using Welnolin.Threading;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop;
using Xunit;

namespace LanbeNo.Tests.Platform
{
    /// <summary>
    /// The program's platform as App.OnStartup starts it, under Mono: the Windows-only calls of
    /// the start fail and are logged, and the audio devices are CSCore's stand-ins.
    /// </summary>
    public class CWDPlatformTests
    {
        [Fact]
        public void StartBuildsTheWasapiAndWaveOutDevices()
        {
            var platform = ProgramPlatform.Start();

            // Start hands back Platform.Current after the first call, so its type shows which
            // platform Initialize installed.
            Assert.IsType<CWDPlatform>(platform);
            Assert.True(global::Welnolin.Platform.HasBeenInitialized);

            var capture = platform.Media.GetDefaultMediaDevice(MediaDeviceKind.AudioCapture, MediaDeviceRole.Communications);
            Assert.Equal(MediaDeviceKind.AudioCapture, capture.Kind);
            Assert.Equal(MediaDeviceState.Active, capture.State);
            // Playback devices of the WaveOut kind are told apart by the "WaveOut:" prefix of
            // their DeviceId.
            Assert.Contains(platform.Media.GetMediaDevices(), d => d.DeviceId.StartsWith("WaveOut:") && d.Kind == MediaDeviceKind.AudioPlayback);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void OpusRoundTripThroughTheCodecLookup(byte channels)
        {
            var platform = ProgramPlatform.Start();
            // The codec has 48 kHz and the given channel count. The last argument is left null.
            var codec = new AudioCodec("opus", 48000, channels, null);
            // One 20 ms frame: 960 samples of each channel, interleaved.
            int samples = 960 * channels;
            // Samples are 4-byte floats, so one frame takes samples * 4 bytes: 3840 bytes for mono
            // (960 samples) and 7680 bytes for stereo (1920 samples).
            var pcm = MediaMemorySegment.Create(new byte[samples * 4], 0, samples * 4);
            // 1500 bytes is the room for one encoded packet, and the same bound that the length
            // assert checks below.
            var packet = MediaMemorySegment.Create(new byte[1500], 0, 1500);
            var output = MediaMemorySegment.Create(new byte[samples * 4], 0, samples * 4);

            using (var encoder = platform.GetEncoder(codec))
            using (var decoder = platform.GetDecoder(codec))
            {
                double inEnergy = 0, outEnergy = 0;
                for (int frame = 0; frame < 10; frame++)
                {
                    for (int i = 0; i < samples; i++)
                        pcm.Memory.Float[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * ((frame * samples + i) / channels) / 48000.0));

                    // Encode returns how many bytes of the packet it filled.
                    var length = encoder.Encode(pcm, packet);
                    Assert.InRange(length, 1, 1500);
                    // Every decode must give back a whole frame of samples * 4 bytes, whatever the
                    // packet length.
                    Assert.Equal(samples * 4, decoder.Decode(packet.Create(length), output));
                }

                // The buffers are overwritten on each pass, so only the tenth frame is measured.
                // Its energy ratio is checked rather than its samples, because lossy coding does
                // not give the input back sample for sample.
                for (int i = 0; i < samples; i++)
                {
                    inEnergy += pcm.Memory.Float[i] * pcm.Memory.Float[i];
                    outEnergy += output.Memory.Float[i] * output.Memory.Float[i];
                }
                Assert.InRange(outEnergy / inEnergy, 0.5, 1.5);
            }
        }

        [Fact]
        public void OpusRefusesARateItsLibraryRejects()
        {
            var platform = ProgramPlatform.Start();
            // A 44.1 kHz opus codec must make both GetEncoder and GetDecoder throw
            // ArgumentException.
            var codec = new AudioCodec("opus", 44100, 1, null);

            Assert.Throws<ArgumentException>(() => platform.GetEncoder(codec));
            Assert.Throws<ArgumentException>(() => platform.GetDecoder(codec));
        }

        [Fact]
        public void OpusCodecsDisposedTwiceFreeOnlyTheirOwnPin()
        {
            var platform = ProgramPlatform.Start();
            var codec = new AudioCodec("opus", 48000, 1, null);
            var encoder = platform.GetEncoder(codec);
            var decoder = platform.GetDecoder(codec);
            encoder.Dispose();
            decoder.Dispose();
            // Both codecs are already disposed when these two pins are taken. A second Dispose
            // that freed a handle again would show up as a freed Target below. The finally block
            // frees these pins itself.
            var other = GCHandle.Alloc(new byte[1], GCHandleType.Pinned);
            var another = GCHandle.Alloc(new byte[1], GCHandleType.Pinned);
            try
            {
                encoder.Dispose();
                decoder.Dispose();

                Assert.NotNull(other.Target);
                Assert.NotNull(another.Target);
            }
            finally
            {
                other.Free();
                another.Free();
            }
        }

        [Fact]
        public void CapturedOpusFramesReachTheReceiver()
        {
            var platform = ProgramPlatform.Start();
            var device = platform.Media.GetDefaultMediaDevice(MediaDeviceKind.AudioCapture, MediaDeviceRole.Communications);
            var receiver = new FrameReceiver();
            // Frames the device captures are encoded to 48 kHz mono opus. SetReceiverStream then
            // sends them to the receiver.
            device.Capture.SetEncoder(platform.GetEncoder(new AudioCodec("opus", 48000, 1, null)));
            device.Capture.SetReceiverStream(receiver);
            // The stand-in device records silence, which suppression would drop.
            device.Capture.SilenceSuppression = false;
            try
            {
                // Activate returns a handle whose disposal ends the capture. The first frame must
                // arrive within 5 seconds.
                using (device.Activate(this))
                    Assert.True(receiver.Received.Wait(5000));
                // One 20 ms frame of 48 kHz mono float samples.
                Assert.Equal(960 * 4, receiver.Length);
            }
            finally
            {
                // The capture device is shared with the other tests, so suppression is switched
                // back on even when an assert fails.
                device.Capture.SilenceSuppression = true;
            }
        }

        [Fact]
        public void SerializedContextRunsQueuedItemsWhenDisposed()
        {
            // Start is cached, so this context comes from the same platform instance as the other
            // tests use.
            var context = ProgramPlatform.Start().CreateSynchronizationContext(SynchronizationContextKind.Serialized, "Tests");
            var release = new ManualResetEventSlim();
            var ran = new ManualResetEventSlim();

            // The first item blocks until release is set, so the second item is still queued when
            // Dispose runs. The test passes only if disposal doesn't drop that queued item.
            context.Post(_ => release.Wait(5000), null);
            context.Post(_ => ran.Set(), null);
            ((IDisposable)context).Dispose();
            release.Set();

            Assert.True(ran.Wait(5000));
        }

        [Fact]
        public void ConfigurationIsWrittenToTheRegistryAndReadBack()
        {
            var configuration = ProgramPlatform.Start().Configuration;
            // A fresh key per run keeps values written by earlier runs out of the check.
            var key = "Test" + Guid.NewGuid().ToString("N");

            configuration.Set(key, 42);
            // The cast reaches WriteAsync, whose Task<bool> is awaited with Result. It must report
            // true before the registry is read.
            Assert.True(((ConfigurationStorage)configuration).WriteAsync().Result);
            try
            {
                using (var registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Welnolin\Tests"))
                    Assert.NotNull(registryKey.GetValue(key));

                // Reload rereads the stored values, so the read that follows checks the written
                // store and not only the in-memory set.
                configuration.Reload();
                Assert.True(configuration.TryGetValue(key, out int value));
                Assert.Equal(42, value);
            }
            finally
            {
                // Removing the key and writing again leaves nothing of this test in the registry.
                configuration.Remove(key);
                ((ConfigurationStorage)configuration).WriteAsync().Wait();
            }
        }

        /// <summary>
        /// The receiver keeps the byte count of the last frame written to it and sets Received.
        /// Test accepts every frame.
        /// </summary>
        private sealed class FrameReceiver : MediaStream
        {
            public readonly ManualResetEventSlim Received = new ManualResetEventSlim();
            public int Length;

            public MediaFrameResult Test(MediaFrame frame) => MediaFrameResult.Success;

            public MediaFrameResult Write(MediaFrame frame)
            {
                Length = frame.Data.Count;
                Received.Set();
                return MediaFrameResult.Success;
            }

            public void Dispose() { }
        }
    }
}

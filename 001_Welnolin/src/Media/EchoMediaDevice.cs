/*
 * Provides a loopback audio device pair in which audio written to the playback side is handed
 * straight to whatever receiver stream is attached to the capture side. The constructor builds one
 * capture stream and one playback stream, the playback stream keeping a reference to the capture
 * stream, and both devices share that same pair. GetMediaDevice returns the device that matches
 * the requested kind. Both streams report the same fixed PCM codec, and their play requests
 * complete at once without doing any media work.
 */
using Welnolin.IO;
using Welnolin.Threading;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Media
{
    /// <summary>
    /// Provies an echo-style <see cref="MediaDevice"/>.
    /// </summary>
    internal sealed class EchoMediaDevice
    {
        /// <summary>
        /// Device identifier representing the echo capture device.
        /// </summary>
        public const string CaptureDeviceId = "echo:capture";

        /// <summary>
        /// Device identifier representing the echo playback device.
        /// </summary>
        public const string RenderDeviceId = "echo:render";

        public EchoMediaDevice()
        {
            m_AudioCaptureStream = new _MediaDeviceCaptureStream();
            // The capture stream must exist first because the playback stream's Write forwards
            // frames to the capture stream's ReceiverStream.
            m_AudioPlaybackStream = new _MediaPlaybackStream(m_AudioCaptureStream);
            m_AudioCaptureDevice = new _MediaDevice(MediaDeviceKind.AudioCapture, m_AudioCaptureStream, m_AudioPlaybackStream);
            // Both devices get the same two streams, so either device exposes the same loopback
            // path; they differ only in Kind, DeviceId and DisplayName.
            m_AudioPlaybackDevice = new _MediaDevice(MediaDeviceKind.AudioPlayback, m_AudioCaptureStream, m_AudioPlaybackStream);           
        }

        public MediaDevice GetMediaDevice(MediaDeviceKind kind)
        {
            switch (kind)
            {
                case MediaDeviceKind.AudioCapture:
                    return m_AudioCaptureDevice;

                case MediaDeviceKind.AudioPlayback:
                    return m_AudioPlaybackDevice;

                default:
                    // Only the two audio kinds are built; any other kind throws instead of
                    // returning null.
                    throw new NotSupportedException("kind: " + kind);
            }
        }

        /// <summary>
        /// Capture side of the loopback. It produces no audio itself; it holds the encoder and the
        /// receiver stream that the playback side writes into, plus mute and silence-suppression
        /// flags that raise PropertyChanged when they change.
        /// </summary>
        private sealed class _MediaDeviceCaptureStream : MediaCaptureStream, MediaDeviceStream, INotifyPropertyChanged
        {
            /// <summary>
            /// Default codec
            /// </summary>
            private static readonly PCMCodec ms_Codec = new PCMCodec(16000, sizeof(short) * 8, 1, true, false);

            public PCMCodec Codec
            {
                get
                {
                    return ms_Codec;
                }
            }

            public bool IsMuted
            {
                get
                {
                    return m_isMuted;
                }
            }

            public bool SilenceSuppression
            {
                get
                {
                    return m_silenceSuppression;
                }
                set
                {
                    // Assigning the current value returns early, so PropertyChanged fires only on
                    // a real change.
                    if (m_silenceSuppression == value)
                        return;
                    m_silenceSuppression = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SilenceSuppression)));
                }
            }

            public void Dispose()
            {
                // Detaches every PropertyChanged subscriber, then disposes the current encoder if
                // one is set.
                PropertyChanged = null;

                Encoder?.Dispose();
            }

            public bool Mute()
            {
                // Idempotent: it notifies only on the unmuted-to-muted transition but returns true
                // either way, and Unmute mirrors this.
                if (!m_isMuted)
                {
                    m_isMuted = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMuted)));
                }
                return true;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void SetEncoder(Codecs.Encoder encoder)
            {
                // The stream owns its encoder: the previous one is disposed before the new one,
                // which may be null, is stored.
                Encoder?.Dispose();
                Encoder = encoder;
            }

            public void SetReceiverStream(MediaStream stream)
            {
                // Same ownership rule as SetEncoder; this field receives every frame written to
                // the playback stream, and while it is null those writes report Dropped.
                ReceiverStream?.Dispose();
                ReceiverStream = stream;
            }

            public bool SetSourceStream(Stream stream, bool loop)
            {
                // The echo capture cannot play from a stream, so it disposes the one it was given
                // and returns false; the caller must not use that stream afterwards.
                stream.Dispose();
                return false;
            }

            public bool Unmute()
            {
                if (m_isMuted)
                {
                    m_isMuted = false;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMuted)));
                }
                return true;
            }

            Task<MediaPlayback> MediaCaptureStream.BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken, IProgress<StreamProgress> progress, long initialPosition, bool useDeviceStream)
            {
                // Completes at once with a NullMediaPlayback carrying the caller's state and loop
                // flag; the URI, callback, token, progress, position and device-stream flag are
                // ignored.
                MediaPlayback result = new NullMediaPlayback(null, state, loop);
                return Task.FromResult(result);
            }

            Task<TimeSpan> MediaCaptureStream.EndPlayAsync(IAsyncResult ar)
            {
                return Task.FromResult(TimeSpan.Zero);
            }

            public Codecs.Encoder Encoder;

            public MediaStream ReceiverStream;

            private bool m_isMuted;

            private bool m_silenceSuppression;

            private float m_volume = 1.0f;
        }

        /// <summary>
        /// Device wrapper used for both kinds; Enabled is derived from a count of outstanding
        /// Activate handles rather than stored as a flag.
        /// </summary>
        private sealed class _MediaDevice : MediaDevice, INotifyPropertyChanged
        { 
            public MediaCaptureStream Capture
            {
                get
                {
                    return m_Capture;
                }
            }

            public string DeviceId
            {
                get
                {
                    // Any kind other than AudioCapture reports the render ID; GetMediaDevice only
                    // builds the two audio kinds.
                    return ((m_kind == MediaDeviceKind.AudioCapture) ? CaptureDeviceId : RenderDeviceId);
                }
            }

            public string DisplayName
            {
                get
                {
                    // Char plus string concatenation yields text such as "Echo:AudioPlayback";
                    // ToString returns the same text.
                    return ('E' + "cho:" + m_kind);
                }
            }

            public bool Enabled
            {
                get
                {
                    return (m_enabled > 0);
                }
            }

            public MediaDeviceKind Kind
            {
                get
                {
                    return m_kind;
                }
            }

            public MediaDevicePlaybackStream Playback
            {
                get
                {
                    return m_Playback;
                }
            }

            public Collections.Specialized.ReadOnlyPropertyStore PropertyStore
            {
                get
                {
                    return Collections.Specialized.NullPropertyStore.Instance;
                }
            }

            public MediaDeviceState State
            {
                get
                {
                    // State is fixed at Active, and StateReason below is never assigned, so it
                    // stays null.
                    return MediaDeviceState.Active;
                }
            }

            public string StateReason
            {
                get;
            }

            public _MediaDevice(MediaDeviceKind kind, MediaCaptureStream capture, MediaDevicePlaybackStream playback)
            {
                m_kind = kind;
                m_Capture = capture;
                m_Playback = playback;
            }

            public IDisposable Activate(object caller, string callerName)
            {
                // Activation is counted: only the first holder (0 to 1) raises the Enabled change,
                // and Interlocked keeps concurrent Activate and release calls from losing updates.
                // Example: two Activate calls give a count of 2; disposing one handle leaves 1
                // with no event, and disposing the other reaches 0 and raises Enabled again.
                if (Interlocked.Increment(ref m_enabled) == 1)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
                }
                // Callers must dispose the returned handle to give back their activation; until
                // every handle is released, Enabled stays true.
                return new Auxiliary.DisposableOnce((_, __) =>
                {
                    if (Interlocked.Decrement(ref m_enabled) == 0)
                    {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
                    }
                });
            }

            public void Dispose()
            {
                PropertyChanged = null;
            }

            public Snapshot SnapshotStatistics()
            {
                return Snapshot.Empty;
            }

            public override string ToString()
            {
                return ('E' + "cho:" + m_kind);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private readonly MediaCaptureStream m_Capture;

            private int m_enabled;

            private readonly MediaDeviceKind m_kind;

            private readonly MediaDevicePlaybackStream m_Playback;
        }

        /// <summary>
        /// Playback result for the echo render stream: it is finished the moment it is created, so
        /// every query reports a completed, empty, non-looping playback and every control call
        /// returns false.
        /// </summary>
        private sealed class _MediaPlayback : MediaPlayback, IAsyncResult
        {
            public object AsyncState
            {
                get
                {
                    // m_state holds the caller's async state object, not a playback state; State
                    // below always returns Completed.
                    return m_state;
                }
            }

            public WaitHandle AsyncWaitHandle
            {
                get
                {
                    return NullWaitHandle.Instance;
                }
            }

            public bool CanSeek
            {
                get
                {
                    return false;
                }
            }

            public bool CompletedSynchronously
            {
                get
                {
                    return true;
                }
            }

            public Exception Exception
            {
                get
                {
                    return null;
                }
            }

            public bool IsCompleted
            {
                get
                {
                    return true;
                }
            }

            public TimeSpan Length
            {
                get
                {
                    return TimeSpan.Zero;
                }
            }

            public bool LoopEnabled
            {
                get
                {
                    return false;
                }
            }

            public StreamProgress Progress
            {
                get
                {
                    return default(StreamProgress);
                }
            }

            public MediaPlaybackState State
            {
                get
                {
                    return MediaPlaybackState.Completed;
                }
            }

            public _MediaPlayback(object state)
            {
                m_state = state;
            }

            public bool Pause()
            {
                return false;
            }

            public bool Resume()
            {
                return false;
            }

            public bool Seek(long position)
            {
                return false;
            }

            public bool Stop()
            {
                return false;
            }

            private readonly object m_state;
        }

        /// <summary>
        /// Render side of the loopback; Write is the only method that moves data, forwarding each
        /// frame to the capture stream's receiver, while play requests complete immediately.
        /// </summary>
        private sealed class _MediaPlaybackStream : MediaDevicePlaybackStream, MediaDeviceStream
        {
            /// <summary>
            /// Default codec
            /// </summary>
            private static readonly PCMCodec ms_Codec = new PCMCodec(16000, sizeof(short) * 8, 1, true, false);

            public PCMCodec Codec
            {
                get
                {
                    return ms_Codec;
                }
            }

            public _MediaPlaybackStream(_MediaDeviceCaptureStream capture)
            {
                m_buffer = MediaMemorySegment.Allocate();
                m_Capture = capture;
            }

            public Task<MediaPlayback> BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken = default(CancellationToken), IProgress<StreamProgress> progress = null, long initialPosition = 0)
            {
                // The URI, loop flag, token, progress and position are ignored; the playback is
                // already complete when created.
                var mediaPlayback = new _MediaPlayback(state);
                // The callback is queued through delegate BeginInvoke with the playback as its
                // IAsyncResult, while the returned task is already completed, so a caller may see
                // the task finish before the callback runs.
                callback?.BeginInvoke(mediaPlayback, null, null);

                return Task.FromResult<MediaPlayback>(mediaPlayback);
            }

            public void Dispose()
            {
                PropertyChanged = null;
                m_Decoder?.Dispose();
            }

            public TimeSpan EndPlay(IAsyncResult ar)
            {
                return TimeSpan.Zero;
            }

            public Task<TimeSpan> EndPlayAsync(IAsyncResult ar)
            {
                return Task.FromResult(TimeSpan.Zero);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void SetDecoder(Codecs.Decoder decoder)
            {
                // Same ownership rule as the capture encoder: the previous decoder is disposed
                // before it is replaced.
                m_Decoder?.Dispose();
                m_Decoder = decoder;
            }

            public MediaFrameResult Test(MediaFrame frame)
            {
                // Every frame is accepted without inspection.
                return MediaFrameResult.Success;
            }

            public MediaFrameResult Write(MediaFrame frame)
            {
                int length = frame.Data.Count;
                // WithData(length) rebuilds the frame over the same array with its full count, so
                // timestamp, sequence number and flags pass through unchanged; with no receiver
                // attached the frame is reported as Dropped.
                return (m_Capture.ReceiverStream?.Write(frame.WithData(length)) ?? MediaFrameResult.Dropped);
            }

            private readonly MediaMemorySegment m_buffer;

            private readonly _MediaDeviceCaptureStream m_Capture;

            private Codecs.Decoder m_Decoder;
        }

        private readonly _MediaDeviceCaptureStream m_AudioCaptureStream;

        private readonly _MediaDevice m_AudioCaptureDevice;

        private readonly _MediaPlaybackStream m_AudioPlaybackStream;

        private readonly _MediaDevice m_AudioPlaybackDevice;
    }
}

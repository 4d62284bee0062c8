/*
 * Acts as the CSCore audio source that an output device pulls bytes from, filling each request
 * from a jitter buffer that Write feeds with incoming media frames. A file or URI playback started
 * through BeginPlayAsync can run beside the jitter data: Read hands both to CodecUtility.Multiplex
 * when the jitter buffer delivers, or plays the file alone when it does not. Gaps are padded with
 * silence so the device never sees end of stream. The current playback lives in m_Play, which the
 * device reader thread, the device state handler and BeginPlayAsync all touch; each clears it with
 * a compare-exchange so only the playback it saw is dropped. Play tracks its own state and, on
 * completion, releases the device activation and source, invokes the callback and signals its wait
 * handle.
 */
using Welnolin.IO;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
    using global::CSCore;
    using global::CSCore.Codecs;
    using global::CSCore.DSP;

    internal sealed class _CSCoreRenderStream : MediaDevicePlaybackStream, INotifyPropertyChanged, IWaveSource, Collections.Specialized.PropertyProviderAggregate
    {
        /// <summary>
        /// The format the device consumes; the jitter buffer starts in it and each playback is
        /// resampled to it.
        /// </summary>
        public WaveFormat OutputFormat => m_OutputFormat;

        private Decoder m_Decoder;
        private readonly MediaDevice m_Device;
        private WaveFormat m_DecodedFormat;
        private bool m_disposed;
        /// <summary>
        /// Built in the constructor for the output format and reconfigured by SetDecoder to the
        /// decoded format.
        /// </summary>
        private readonly MediaJitterBuffer m_Jitter;
        private readonly LogWriter m_Log;
        private readonly WaveFormat m_OutputFormat;
        private Play m_Play;
        private readonly MediaFrameMetrics m_ReadMetrics = MediaFrameMetrics.Create("Read_");
        /// <summary>
        /// Scratch space for playback bytes when they must be combined with jitter data in Read.
        /// </summary>
        private readonly byte[] m_tempBuffer = new byte[8192];
        private readonly MediaFrameMetrics m_WriteMetrics = MediaFrameMetrics.Create("Write_");

        /// <summary>
        /// Subscribes to the device's PropertyChanged so a deactivated device stops the running
        /// playback; Dispose removes the subscription.
        /// </summary>
        public _CSCoreRenderStream(LogWriter log, MediaDevice device, WaveFormat format)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(device, nameof(device));
            Constraints.NotNull(format, nameof(format));

            m_Log = log;
            m_Device = device;
            m_Device.PropertyChanged += Device_PropertyChanged;
            m_OutputFormat = format;
            m_Jitter = MediaUtility.CreatePlaybackJitterBuffer(format.SampleRate, format.BitsPerSample, format.Channels);
        }

        public void DevicePlayEnd()
        {
            m_Log.Verbose(nameof(DevicePlayEnd) + "()");
        }

        /// <summary>
        /// Starts each device run with an empty jitter buffer and fresh metrics.
        /// </summary>
        public void DevicePlayStart()
        {
            Reset();
        }

        public void Reset()
        {
            m_Log.Verbose(nameof(Reset) + "()");
            m_Jitter.Clear();
            m_ReadMetrics.Clear();
            m_WriteMetrics.Clear();
        }

        #region PropertyProvider

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion PropertyProvider

        /// <summary>
        /// Reacts only when the device State changes to anything other than Activated. The
        /// compare-exchange clears m_Play only if it still holds the playback that was stopped, so
        /// a playback installed meanwhile by BeginPlayAsync survives.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MediaDevice.State) && m_Device.State != MediaDeviceState.Activated)
            {
                var play = m_Play;
                if (play != null)
                {
                    if (m_Log.IsVerboseEnabled)
                        m_Log.Verbose($"forcing stop of play with ID {play.Id} due to device not being active anymore");

                    play.Stop();
                    Interlocked.CompareExchange(ref m_Play, null, play);
                }
            }
        }

        /// <summary>
        /// Reports output format values as strings for the four known names and null for any other
        /// name.
        /// </summary>
        private string GetProperty(string name)
        {
            switch (name)
            {
                case "Channels": return m_OutputFormat.Channels.ToString();
                case "SampleRate": return m_OutputFormat.SampleRate.ToString();
                case "BitsPerSample": return m_OutputFormat.BitsPerSample.ToString();
                case "Codec": return m_OutputFormat.WaveFormatTag.ToString();
            }
            return null;
        }

        private void InvokePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IWaveSource

        /// <summary>
        /// The stream is endless and unseekable: Position is fixed at 0, setting it does nothing,
        /// and Length is long.MaxValue.
        /// </summary>
        bool IAudioSource.CanSeek => false;
        WaveFormat IAudioSource.WaveFormat => m_OutputFormat;

        long IAudioSource.Position
        {
            get => 0;
            set { }
        }

        long IAudioSource.Length => long.MaxValue;

        /// <summary>
        /// Returns 0 only when disposed, when count is zero or negative, or when an exception
        /// escapes; in every other case the full count is returned and any shortfall is filled with
        /// silence.
        /// </summary>
        int IReadableAudioSource<byte>.Read(byte[] buffer, int offset, int count)
        {
            if (m_disposed || count <= 0)
                return 0;

            try
            {
                var rx = 0;
                var result = MediaFrameResult.None;

                var jitter = m_Jitter;
                if (jitter != null)
                {
                    // rx goes in as the requested size and comes back from the jitter buffer
                    // updated through ref.
                    rx = count;
                    result = jitter.Read(buffer, offset, ref rx);
                    m_ReadMetrics.Increment(result);
                }

                var play = m_Play;
                if (play != null)
                {
                    try
                    {
                        // If the jitter buffer delivered rx bytes, the playback reads only that
                        // many into the scratch buffer so both parts line up. Otherwise the
                        // playback writes straight into the caller's buffer for the whole count,
                        // and rx becomes its byte count.
                        var jitterFrameRead = (result == MediaFrameResult.Success);
                        if (jitterFrameRead && rx > 0)
                        {
                            var read = play.Read(m_tempBuffer, 0, rx);
                            // A zero read means the playback has already run Completed, so it is
                            // dropped from m_Play.
                            if (read <= 0)
                                Interlocked.CompareExchange(ref m_Play, null, play);
                            else
                                CodecUtility.Multiplex(new ArraySegment<byte>(m_tempBuffer, 0, read), new ArraySegment<byte>(buffer, offset, rx), m_OutputFormat.BitsPerSample, m_OutputFormat.Channels);
                        }
                        else if ((rx = play.Read(buffer, offset, count)) <= 0)
                        {
                            Interlocked.CompareExchange(ref m_Play, null, play);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The playback's source may already be disposed by Completed; the playback
                        // is dropped and stopped, and the read falls through to silence.
                        m_Log.Debug($"IReadableAudioSource<byte>.Read: {nameof(ObjectDisposedException)}: ID={m_Play?.Id}");
                        Interlocked.CompareExchange(ref m_Play, null, play);
                        play.Stop();
                    }
                }

                // Zero bytes fill the whole request with silence; a short read fills only the
                // tail. With count 4096 and rx 1000, bytes 1000 to 4095 (3096 bytes) become
                // silence.
                if (rx <= 0)
                {
                    Buffer.BlockCopy(ms_silence, 0, buffer, offset, count);
                }
                else if (rx < count)
                {
                    Buffer.BlockCopy(ms_silence, 0, buffer, offset + rx, count - rx);
                }

                return count;
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown into the device's reader.
                m_Log.Critical("IReadableAudioSource<byte>.Read", ex);
            }
            return 0;
        }

        #endregion IWaveSource

        #region MediaRenderStream

        /// <summary>
        /// Reports the decoder's format once SetDecoder has run, and the output format before that.
        /// </summary>
        PCMCodec MediaDeviceStream.Codec => m_DecodedFormat != null ? m_DecodedFormat.GetPCMCodec() : m_OutputFormat.GetPCMCodec();

        Task<MediaPlayback> MediaDevicePlaybackStream.BeginPlayAsync
           (Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken,
            IProgress<IO.StreamProgress> progress, long initialPosition)
        {
            Constraints.NotNull(sourceUri, nameof(sourceUri));

            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"BeginPlayAsync({sourceUri}, {loop}, {callback}, {state}, {cancellationToken}, {progress}, {initialPosition})");

            // Task.Run unwraps the returned task, so callers get the playback itself. Both failure
            // paths end with a completed task rather than a faulted one.
            return Task.Run
            (() =>
            {
                IWaveSource output = null;

                try
                {
                    output = CodecFactory.Instance.GetCodec(sourceUri);
                    // The chain decodes the URI, passes it through _CSCoreWaveSourceFixUp,
                    // resamples it to the output format so Read can use its bytes directly, and
                    // then wraps it with progress reporting.
                    output = new _CSCoreWaveSourceFixUp(output);

                    output = new DmoResampler(output, m_OutputFormat);

                    output = new _CSCoreMemoryMediaSource(output, progress);

                    var play = m_Play;
                    if (play != null)
                    {
                        // StopSyncronous only marks the old playback Stopped; its next Read runs
                        // Completed, which sets the wait handle. The wait is capped at 100 ms and
                        // a timeout is only logged.
                        play.StopSyncronous();
                        if (!play.AsyncWaitHandle.WaitOne(100))
                        {
                            m_Log.Verbose($"{nameof(play)}.{nameof(play.AsyncWaitHandle)}.{nameof(WaitHandle.WaitOne)} timed out");
                        }
                    }

                    // The returned handle is passed to Play, which disposes it on completion; a
                    // null handle aborts through the catch below.
                    var devicePlay = m_Device.Activate(this, nameof(MediaDevicePlaybackStream.BeginPlayAsync));
                    if (devicePlay == null)
                    {
                        m_Log.Warn($"failed to activate device for play: {sourceUri}");
                        throw new InvalidOperationException("failed to active media device");
                    }

                    play = new Play(m_Log[sourceUri.ToString()], m_Device, output, loop, callback, state, sourceUri.ToString(), devicePlay, cancellationToken);
                    // The position is handed to Seek, which sets it only on a seekable source; a
                    // failed seek is only logged, and playback starts from the beginning.
                    if (initialPosition > 0)
                    {
                        if (play.Seek(initialPosition))
                        {
                            if (m_Log.IsDebugEnabled)
                                m_Log.Debug($"initial position set to {initialPosition} in stream from {sourceUri}");
                        }
                        else
                        {
                            m_Log.Warn($"failed to seek stream to initial position of {initialPosition} for URI: {sourceUri}");
                        }
                    }

                    // Publishing the playback here makes Read pick it up on the device's next
                    // pull.
                    m_Play = play;

                    return Task.FromResult((MediaPlayback)play);
                }
                catch (Exception ex)
                {
                    // The source chain is disposed here, since no Play took ownership of it.
                    if (output != null)
                        output.Dispose();

                    m_Log.Error($"failed to play from URI: {sourceUri}", ex);

                    // The failure is reported both through the callback, invoked at once, and
                    // through the returned NullMediaPlayback, which carries the exception.
                    var asyncResult = new NullMediaPlayback(ex, state, loop: loop);
                    callback?.Invoke(asyncResult);

                    return Task.FromResult((MediaPlayback)asyncResult);
                }
            });
        }

        /// <summary>
        /// A NullMediaPlayback gives zero time. Any other result must be a Play, or the cast
        /// throws. An unfinished playback is marked Stopped, and the elapsed play time is returned.
        /// </summary>
        TimeSpan MediaDevicePlaybackStream.EndPlay(IAsyncResult ar)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"EndPlay({ar})");

            if (ar is NullMediaPlayback)
            {
                return TimeSpan.Zero;
            }

            var play = (Play)ar;
            if (!play.IsCompleted)
            {
                play.StopSyncronous();
            }

            return play.PlayTime;
        }

        /// <summary>
        /// Does the same work as EndPlay and returns an already completed task.
        /// </summary>
        Task<TimeSpan> MediaDevicePlaybackStream.EndPlayAsync(IAsyncResult ar)
        {
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"{nameof(MediaDevicePlaybackStream.EndPlayAsync)}({ar})");

            if (ar is NullMediaPlayback)
            {
                return Task.FromResult(TimeSpan.Zero);
            }

            var play = (Play)ar;
            if (!play.IsCompleted)
            {
                play.StopSyncronous();
            }

            return Task.FromResult(play.PlayTime);
        }

        void MediaDevicePlaybackStream.SetDecoder(Decoder decoder)
        {
            Constraints.NotNull(decoder, nameof(decoder));

            m_Decoder = decoder;

            // Without a codec on the decoder the output format is kept, and the jitter buffer is
            // reconfigured to whichever format is chosen.
            m_DecodedFormat = decoder.Codec != null ? decoder.Codec.GetWaveFormat() : m_OutputFormat;
            m_Jitter.Update(m_DecodedFormat.SampleRate, m_DecodedFormat.BitsPerSample, m_DecodedFormat.Channels);
        }

        MediaFrameResult MediaStream.Test(MediaFrame frame)
        {
            MediaFrameResult result;

            if (m_disposed)
                result = MediaFrameResult.Disposed;
            else
            {
                var jitter = m_Jitter;
                if (jitter == null)
                    result = MediaFrameResult.None;
                else
                    result = jitter.Test(frame);
            }
            // Only failed tests are counted, whereas Write counts every result.
            if (result != MediaFrameResult.Success)
                m_WriteMetrics.Increment(result);
            return result;
        }

        MediaFrameResult MediaStream.Write(MediaFrame frame)
        {
            MediaFrameResult result;

            if (m_disposed)
                result = MediaFrameResult.Disposed;
            else
            {
                var jitter = m_Jitter;
                if (jitter == null)
                    result = MediaFrameResult.None;
                else
                    result = jitter.Write(frame);
            }

            m_WriteMetrics.Increment(result);

            return result;
        }

        #endregion MediaRenderStream

        #region IDispose

        /// <summary>
        /// The disposed flag is set first so Read, Test and Write return early while teardown runs.
        /// </summary>
        void IDisposable.Dispose()
        {
            m_disposed = true;

            m_Device.PropertyChanged -= Device_PropertyChanged;

            m_Play?.Stop();

            m_Jitter.Dispose();
            m_Decoder?.Dispose();
        }

        #endregion IDispose

        #region PropertyProviderAggregate

        IEnumerable<Collections.Specialized.PropertyProvider> Collections.Specialized.PropertyProviderAggregate.GetProviders()
        {
            // The jitter entry is null if the jitter buffer does not implement PropertyProvider.
            return new Collections.Specialized.PropertyProvider[] { m_Jitter as Collections.Specialized.PropertyProvider, m_ReadMetrics, m_WriteMetrics };
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Shared zero-filled buffer of 65535 bytes used as the source for every silence copy;
        /// nothing writes to it.
        /// </summary>
        private static readonly byte[] ms_silence = new byte[ushort.MaxValue];       

        /// <summary>
        /// Represents one playback as an IAsyncResult. The first Read moves it from Initialized to
        /// Playing, Pause and Resume switch between Playing and Paused, and Stopped or Faulted
        /// count as completed. The stopwatch measures only time spent playing.
        /// </summary>
        private sealed class Play : MediaPlayback, IAsyncResult
        {
            public long Id => m_id;
            public bool LoopEnabled => m_loop;

            public object AsyncState => m_state;
            public WaitHandle AsyncWaitHandle => m_MRE.Value;
            public bool CanSeek => m_Source.CanSeek;

            public bool CompletedSynchronously => false;

            public Exception Exception => m_Exception;

            public bool IsCompleted
            {
                get
                {
                    switch (State)
                    {
                        case MediaPlaybackState.Stopped:
                        case MediaPlaybackState.Faulted:
                            return true;
                        default:
                            return false;
                    }
                }
            }

            private MediaPlaybackState m_playbackState;

            public MediaPlaybackState State
            {
                get => m_playbackState;
                // Repeated sets of the same value are ignored, so only real transitions are
                // logged.
                private set
                {
                    if (m_playbackState == value)
                        return;
                    if (m_Log.IsVerboseEnabled)
                        m_Log.Verbose($"State = {value} (from {m_playbackState})");
                    m_playbackState = value;
                }
            }

            public Play(LogWriter log, MediaDevice device, IWaveSource source, bool loop, AsyncCallback callback, object state,
                string sourceName, IDisposable devicePlay, CancellationToken cancellationToken)
            {
                // The static counter is increased atomically, giving each playback in the process
                // its own ID, which also tags its log.
                m_id = Interlocked.Increment(ref ms_idCounter);
                m_Log = log[string.Concat('#', m_id)];
                m_Device = device;
                m_Source = source;
                m_loop = loop;

                m_Callback = callback;
                m_state = state;
                m_sourceName = sourceName;
                m_cancellationToken = cancellationToken;

                // The wait handle is created only when first requested or when Completed sets it.
                m_MRE = new Lazy<ManualResetEvent>(() => new ManualResetEvent(false), LazyThreadSafetyMode.ExecutionAndPublication);
                m_PlayTime = new Stopwatch();

                // The length is taken once here and used by looping and Progress; the Length
                // property reads the source again.
                m_length = source.Length;

                m_DevicePlay = devicePlay;
           
                if (m_Log.IsVerboseEnabled)
                    m_Log.Verbose($"source.Length={source.Length} source.Position={source.Position} source.CanSeek={source.CanSeek}");
            }

            /// <summary>
            /// Only a Playing playback can pause; the stopwatch stops so PlayTime leaves out paused
            /// time.
            /// </summary>
            public bool Pause()
            {
                m_Log.Verbose($"{nameof(Pause)}()");

                if (IsCompleted)
                    return false;

                lock (m_lock)
                {
                    if (State != MediaPlaybackState.Playing)
                        return false;

                    m_PlayTime.Stop();
                    State = MediaPlaybackState.Paused;
                }
                return true;
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Completion, including a state set by StopSyncronous or SetException, and
                // cancellation both route through Completed, which runs its body once.
                if (IsCompleted || m_cancellationToken.IsCancellationRequested)
                {
                    if (m_Log.IsVerboseEnabled)
                        m_Log.Verbose($"IsCompleted={IsCompleted} IsCancellationRequested={m_cancellationToken.IsCancellationRequested}");
                    Completed();
                    return 0;
                }

                switch (State)
                {
                    case MediaPlaybackState.Stopped: return 0;
                    case MediaPlaybackState.Paused:
                        // While paused, the device keeps pulling and receives silence for the full
                        // count.
                        Buffer.BlockCopy(ms_silence, 0, buffer, offset, count);
                        return count;

                    case MediaPlaybackState.Initialized: State = MediaPlaybackState.Playing; break;
                }

                // Starting the stopwatch here restarts timing on the first Read after Resume.
                if (!m_PlayTime.IsRunning)
                    m_PlayTime.Start();

                var rx = m_Source.Read(buffer, offset, count);
                // A looping read that comes up short rewinds once when at the end and tops up the
                // rest. With count 4096 and 1000 bytes read, up to 3096 more bytes are read from
                // position 0 at offset 1000. A zero read rewinds and reads again from the start.
                // Only one extra read is made, so rx can still fall short of count.
                if (m_loop)
                {
                    if (rx > 0)
                    {
                        var read = count - rx;
                        if (read > 0)
                        {
                            if (m_Source.Position == m_length)
                                m_Source.Position = 0;
                            rx += m_Source.Read(buffer, offset + rx, read);
                        }
                    }
                    else
                    {
                        m_Source.Position = 0;
                        rx = m_Source.Read(buffer, offset, count);
                    }
                }

                // Kept for Progress, and overwritten again in Completed.
                m_position = m_Source.Position;

                // No data, even after a looping rewind, ends the playback.
                if (rx <= 0)
                {
                    m_Log.Verbose("rx <= 0");
                    Completed();
                    return 0;
                }
                return rx;
            }

            /// <summary>
            /// Returns true if already Playing or if Paused becomes Playing; false for any other
            /// state. The stopwatch resumes on the next Read.
            /// </summary>
            public bool Resume()
            {
                m_Log.Verbose($"{nameof(Resume)}()");

                if (IsCompleted)
                    return false;

                lock (m_lock)
                {
                    switch (State)
                    {
                        case MediaPlaybackState.Playing: return true;
                        case MediaPlaybackState.Paused: State = MediaPlaybackState.Playing; break;
                        default: return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Position is in the source's own units, bytes for a CSCore wave source; a completed
            /// or unseekable source rejects the seek.
            /// </summary>
            public bool Seek(long position)
            {
                Constraints.ZeroOrGreater(position, nameof(position));

                if (m_Log.IsVerboseEnabled)
                    m_Log.Verbose($"Seek({position})");

                if (IsCompleted || !m_Source.CanSeek)
                    return false;

                m_Source.Position = position;
                return true;
            }

            /// <summary>
            /// Marks the playback Faulted without releasing anything; the next Read sees it as
            /// completed and runs Completed.
            /// </summary>
            public void SetException(Exception ex)
            {
                if (m_Log.IsVerboseEnabled)
                    m_Log.Verbose($"SetException({ex})");
                m_Exception = ex;
                State = MediaPlaybackState.Faulted;
            }

            /// <summary>
            /// Only Playing or Paused playbacks are stopped, so an Initialized one returns false.
            /// Completed runs outside the lock.
            /// </summary>
            public bool Stop()
            {
                m_Log.Verbose($"{nameof(Stop)}()");

                if (IsCompleted)
                    return false;

                bool result;
                lock (m_lock)
                {
                    result = (State == MediaPlaybackState.Playing) || (State == MediaPlaybackState.Paused);
                    if (result) State = MediaPlaybackState.Stopped;
                }
                if (result)
                    Completed();
                return result;
            }

            /// <summary>
            /// Marks Stopped without releasing resources, whatever the current state; cleanup waits
            /// for the next Read.
            /// </summary>
            public void StopSyncronous()
            {
                m_Log.Verbose($"{nameof(StopSyncronous)}()");

                State = MediaPlaybackState.Stopped;
                m_PlayTime.Stop();
            }

            private readonly AsyncCallback m_Callback;
            private readonly CancellationToken m_cancellationToken;
            private int m_completedCalled;
            private readonly MediaDevice m_Device;
            private readonly IDisposable m_DevicePlay;
            private Exception m_Exception;
            private readonly long m_id;
            private static long ms_idCounter;
            private readonly long m_length;
            private readonly LogWriter m_Log;
            private readonly bool m_loop;
            private readonly Lazy<ManualResetEvent> m_MRE;
            

            private readonly object m_lock = new object();
            private readonly Stopwatch m_PlayTime;            
            private long m_position;
            private readonly object m_state;
            private readonly IWaveSource m_Source;
            private readonly string m_sourceName;

            public TimeSpan PlayTime => m_PlayTime.Elapsed;

            public StreamProgress Progress => new StreamProgress(m_position, m_length);

            /// <summary>
            /// Converts the source length in bytes to time: 1,764,000 bytes at 176,400 bytes per
            /// second (44.1 kHz, 16-bit, stereo) give 10 seconds.
            /// </summary>
            public TimeSpan Length => TimeSpan.FromSeconds((double)m_Source.Length / m_Source.WaveFormat.BytesPerSecond);

            private void Completed()
            {
                if (m_Log.IsVerboseEnabled)
                    m_Log.Verbose($"{nameof(Completed)}() Position={m_Source.Position} Elapsed={m_PlayTime.Elapsed}");

                // The compare-exchange lets only the first caller through, even when callers race
                // from different threads.
                if (Interlocked.CompareExchange(ref m_completedCalled, 1, 0) != 0)
                    return;

                State = MediaPlaybackState.Stopped;
                m_PlayTime.Stop();

                // Releases the device activation taken in BeginPlayAsync.
                m_DevicePlay.Dispose();

                // The source is disposed when this block ends, after the position has been
                // captured and the callback queued.
                using (m_Source)
                {
                    m_position = m_Source.Position;

                    if (m_Callback != null)
                    {
                        // The callback runs asynchronously through the delegate's BeginInvoke, and
                        // any exception it throws is logged in EndInvoke.
                        m_Callback.BeginInvoke(this, ar =>
                        {
                            try { m_Callback.EndInvoke(ar); }
                            catch (Exception ex)
                            {
                                m_Log.Error($"unhandled exception when invoking Completed event for Play of source: {m_sourceName}", ex);
                            }
                        }, null);
                    }

                    // The handle is made here if no one asked for it yet, so a wait that starts
                    // after completion returns at once. It is left undisposed, since a waiter may
                    // still hold it.
                    m_MRE.Value.Set();
                }
            }
        }
        #endregion Private Members
    }
}

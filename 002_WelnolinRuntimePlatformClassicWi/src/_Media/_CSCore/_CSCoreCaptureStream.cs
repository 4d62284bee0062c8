/*
 * Turns captured device audio, or audio read from a file or WAVE stream, into encoder-format
 * frames and sends them to a receiver stream on a 20 ms timer. Write passes each incoming block
 * through a spool into a DmoResampler that converts it to the encoder's codec format, and queues
 * the result in a jitter buffer. OnTimer then pulls one period of audio from that buffer, stamps
 * it with a sample-count timestamp and writes it to the receiver. SetResampler rebuilds the spool
 * and resampler whenever the encoder, capture format or source changes. Write also calls it when
 * any of those parts are missing. Muting replaces the audio with zeros before it reaches the
 * jitter buffer.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.DSP;
using CSCore.SoundIn;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Runtime.Platform.Common;
using System;
using Welnolin.Collections.Specialized;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
  internal sealed class _CSCoreCaptureStream : MediaCaptureStream, MediaDeviceStream, System.ComponentModel.INotifyPropertyChanged, MediaStream, IDisposable, PropertyProvider, PropertyProviderAggregate
  {
    private const int Timing = 20; // Milliseconds

    /// <summary>
    /// Holds file data read in Write, or the silence queued while muted, at the caller's offset, so
    /// the offset plus the converted count must fit within its length.
    /// </summary>
    private readonly byte[] m_sourceBuffer = new byte[32767];
    /// <summary>
    /// Holds the outgoing frame when it fits and is reused on every such tick.
    /// </summary>
    private readonly byte[] m_writeBuffer = new byte[1500];
    private readonly LogWriter m_Log;

    /// <summary>
    /// Counts the result of each jitter-buffer read made by the timer.
    /// </summary>
    private readonly MediaFrameMetrics m_ReadMetrics = MediaFrameMetrics.Create("Read_");

    /// <summary>
    /// Counts the outcome of each attempt to hand a frame to the receiver.
    /// </summary>
    private readonly MediaFrameMetrics m_SendMetrics = MediaFrameMetrics.Create("Send_");
    /// <summary>
    /// Counts the outcome of each Write, including failures to initialize.
    /// </summary>
    private readonly MediaFrameMetrics m_WriteMetrics = MediaFrameMetrics.Create("Write_");

    private Encoder m_Encoder;
    /// <summary>
    /// The device's capture format, set only by SetCaptureFormat and kept while a file plays so
    /// Write can restore it.
    /// </summary>
    private WaveFormat m_OriginalRawFormat;
    private WaveFormat m_RawFormat;
    private MediaJitterBuffer m_JitterBuffer;

    /// <summary>
    /// Sequence number for frames queued in the jitter buffer; the ushort cast wraps it at 65536.
    /// </summary>
    private int m_seqno;
    private IReadableAudioSource<byte> m_Resampler;
    /// <summary>
    /// Holds the same stream as m_ReceiverStream and is the reference Dispose releases.
    /// </summary>
    private MediaStream m_ActualReceiverStream;
    private MediaStream m_ReceiverStream;
    private readonly _CSCoreCaptureDevice m_Device;
    private _CSCoreCaptureSpool m_Spool;
    private IWaveSource m_Source;
    /// <summary>
    /// When set, an exhausted seekable source is rewound to the start instead of being closed.
    /// </summary>
    private bool m_sourceLoop;


    private IDisposable m_Timer;
    /// <summary>
    /// Ticks since the last DeviceCaptureStart; it drives both the frame timestamp and the outgoing
    /// sequence number.
    /// </summary>
    private int m_timerCounter;
    private bool m_isMuted;
    /// <summary>
    /// Timestamp of the last frame the receiver accepted, used to detect skipped periods.
    /// </summary>
    private long m_lastSentTimestamp;
    private readonly SharedPropertyStore m_PropertyStore;

    public bool SilenceSuppression
    {
      get
      {
        return m_Device.SilenceSuppression;
      }
      set
      {
        // The event is raised only on an actual change, so setting the same value is silent.
        if (m_Device.SilenceSuppression == value) return;
          m_Device.SilenceSuppression = value;
          PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("SilenceSuppression"));
      }
    }

    public WaveFormat OriginalRawFormat
    {
      get
      {
        return this.m_OriginalRawFormat;
      }
    }
    /// <summary>
    /// The format written to the spool: a played file's, else the device's.
    /// </summary>
    public WaveFormat RawFormat
    {
      get
      {
        return this.m_RawFormat ?? this.m_OriginalRawFormat;
      }
    }
    public int OutputSampleRate
    {
      get
      {
        // Copied into a local so a concurrent SetEncoder cannot null it between the checks; yields
        // 0 when no encoder or codec is set.
        var encoder = m_Encoder;
        if (encoder == null) return 0;
        var codec = encoder.Codec;
        if (codec == null) return 0;
        return codec.SampleRate;
      }
    }

    public _CSCoreCaptureStream(LogWriter log, _CSCoreCaptureDevice device, SharedPropertyStore sharedPropertyStore)
    {
      Constraints.NotNull(log, "log");
      Constraints.NotNull(device, "device");
      Constraints.NotNull(sharedPropertyStore, "sharedPropertyStore");

      m_Log = log;
      m_Device = device;
      m_PropertyStore = sharedPropertyStore;
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public void DeviceCaptureEnd()
    {
      m_Log.Verbose("DeviceCaptureEnd()");
      // Stopping the timer ends delivery to the receiver; the jitter buffer keeps whatever is
      // still queued.
      if (m_Timer != null)
      {
        m_Timer.Dispose();
        m_Timer = null;
      }

      if (m_Resampler != null)
      {
        m_Resampler.Dispose();
        m_Resampler = null;
      }
      // Clearing the resampler, and the raw format unless a source is playing, makes the next
      // Write rebuild them through SetResampler.
      m_RawFormat = m_Source?.WaveFormat;
    }

    public void DeviceCaptureStart()
    {
      m_Log.Verbose("DeviceCaptureStart()");
      // Resets the tick counter, so timestamps restart from zero with each capture session.
      Clear();
      if (m_Timer == null)
      {
        m_Timer = Welnolin.Platform.Current.StartTimer(OnTimer, null, Timing, TimerKind.Default);
      }
      // After clearing, one read with a requested length of one byte is made and its result is
      // ignored.
      if (m_JitterBuffer != null)
      {
        m_JitterBuffer.Clear();
        int dummy = 1;
        m_JitterBuffer.Read(m_writeBuffer, 0, ref dummy);
      }
    }

    public void Dispose()
    {
      // Releases the receiver, jitter buffer, spool, played source and timer together.
      Utility.SafeDispose(new IDisposable[]
                          {
                            m_ActualReceiverStream, m_JitterBuffer, m_Spool, m_Source, m_Timer,
                          });
    }

    public bool SetCaptureFormat(WaveFormat format)
  {
      Constraints.NotNull(format, "format");
      // A new device format is ignored while a file or stream source is playing, because
      // m_RawFormat then describes the source.
      if (m_Source == null && format != null && m_RawFormat != format)
      {
        m_Log.Info(String.Format("format: {0}", format));

        m_RawFormat = format;
        if (format != null)
        {
          m_OriginalRawFormat = format;
        }

        // The converter must be rebuilt because its input format changed; true is returned only
        // when a change was applied.
        this.SetResampler();
        return true;
      }
      return false;
    }

    public MediaFrameResult Test(MediaFrame frame)
    {
      return MediaFrameResult.Success;
    }

    public MediaFrameResult Write(MediaFrame frame)
    {
      return this.Write(frame.Data.Array, frame.Data.Offset, frame.Data.Count, frame.Timestamp);
    }

    public MediaFrameResult Write(byte[] array, int offset, int count, long ts)
    {
      var spool = m_Spool;
      var resampler = m_Resampler;

      var receiver = m_ReceiverStream;
      var jitterBuffer = m_JitterBuffer;
      // SetResampler can supply the spool, resampler and jitter buffer but not the receiver, so a
      // missing receiver still fails the second check.
      if (spool == null || resampler == null || receiver == null || jitterBuffer == null)
      {
        if (!SetResampler())
        {
          m_WriteMetrics.Increment(MediaFrameResult.NotInitialized);
          return MediaFrameResult.NotInitialized;
        }

        spool = m_Spool;
        resampler = m_Resampler;
        receiver = m_ReceiverStream;
        jitterBuffer = m_JitterBuffer;
        if (spool == null || resampler == null || receiver == null || jitterBuffer == null)
        {
          return MediaFrameResult.NotInitialized;
        }
      }

      var player = m_Source;

      int resultLength;
      if (player != null)
      {
        array = m_sourceBuffer;
        while (true)
        {
          // The device block length is turned into a sample count, scaled by the source-to-device
          // rate ratio, and converted to source bytes. For a 16 kHz mono 16-bit device block of
          // 640 bytes and an 8 kHz mono 16-bit file, this gives 320 samples, a ratio of 0.5, 160
          // samples, and 320 bytes to read.
          int sampleLength = count/m_OriginalRawFormat.BytesPerSample/m_OriginalRawFormat.Channels;
          double ratio = (double)this.m_RawFormat.SampleRate / (double)this.m_OriginalRawFormat.SampleRate;
          count = (int)Math.Ceiling(sampleLength * ratio) * player.WaveFormat.BytesPerSample * player.WaveFormat.Channels;

          // File data goes into m_sourceBuffer at the caller's offset, replacing the device audio
          // entirely.
          int resultCount = player.Read(array, offset, count);
          if (resultCount != 0)
          {
            count = resultCount;
            break;
          }
          if (m_sourceLoop && player.CanSeek)
          {
            player.Position = 0;
            continue;
          }
          // With no loop, or a source that cannot seek, the source is closed and the device format
          // restored. This Write reports NotInitialized, and later writes use device audio again.
          player.Dispose();
          m_Source = player = null;
          m_RawFormat = m_OriginalRawFormat;
          SetResampler();
          m_WriteMetrics.Increment(MediaFrameResult.NotInitialized);
          return MediaFrameResult.NotInitialized;
        }
        // The byte count requested from the resampler scales the input byte count by the ratio of
        // codec bytes per sample to input bytes per sample.
        resultLength = count/m_RawFormat.BytesPerSample*m_Encoder.Codec.BytesPerSample;
      }
      else
      {
        resultLength = count/m_OriginalRawFormat.BytesPerSample * m_Encoder.Codec.BytesPerSample;
      }

      if (m_isMuted)
      {
        var inFormat = player != null ? player.WaveFormat : m_OriginalRawFormat;
        var outCodec = m_Encoder.Codec;
        array = m_sourceBuffer;
        // Zeros are sized as the codec-format output of this block. For 640 bytes of 16 kHz mono
        // 16-bit input and an 8 kHz mono 16-bit codec, 320 samples become 160, giving 320 zero
        // bytes. The spool is not fed while muted.
        count = (int)((long)(count / (inFormat.BytesPerSample * inFormat.Channels)) * outCodec.SampleRate / inFormat.SampleRate) * outCodec.BytesPerSample * outCodec.Channels;
        for (int i = offset, l = offset + count; i < l; ++i)
          array[i] = 0;
      }
      else
      {
        // The input goes into the spool that the resampler reads from. The converted bytes are
        // then read back into the same array at the same offset.
        spool.Write(array, offset, count);
        count = resultLength;
        try
        {
          count = resampler.Read(array, offset, count);
        }
        catch (Exception x)
        {
          m_Log.Warn("resampler failed: " + x.Message);
          m_WriteMetrics.Increment(MediaFrameResult.Failure);
          return MediaFrameResult.Failure;
        }
      }

      var bufferWrite = new MediaFrame(array, offset, count, ts, (ushort)(m_seqno++), MediaFrameFlag.None);
      // The frame is written only if the jitter buffer accepts it in Test; either result is
      // counted.
      var result = jitterBuffer.Test(bufferWrite);
      if (result == MediaFrameResult.Success)
      {
        result = jitterBuffer.Write(bufferWrite);
      }
      m_WriteMetrics.Increment(result);
      return result;
    }

    private void Clear()
    {
      m_timerCounter = 0;
      m_ReadMetrics.Clear();
      m_SendMetrics.Clear();
      m_WriteMetrics.Clear();
    }

    private void OnTimer(object state)
    {
      ++m_timerCounter;

      // If we are capturing grab the captured data and ship it out
      var encoder = m_Encoder;
      // The counter has already advanced, so timestamps keep moving through periods where nothing
      // can be sent.
      if (encoder == null) return;
      var codec = encoder.Codec;

      var receiver = m_ReceiverStream;
      var jitterBuffer = m_JitterBuffer;
      if (encoder == null || receiver == null || jitterBuffer == null || codec == null) return;
      // The frame size is the samples in one period, so 8000 Hz gives 160 samples and 44100 Hz
      // gives 882.
      int sampleCount = codec.SampleRate*Timing/1000;
      int timestamp = this.m_timerCounter * sampleCount;

      // The byte length of one period at the codec's aligned sample width. At 8000 Hz and 16 bits,
      // this is 160 × 2 = 320 bytes, which fits the reused buffer. At 44100 Hz it is 1764 bytes,
      // so a new array is allocated.
      int sendLength = sampleCount * codec.BitsPerSampleAligned / 8;
      byte[] sendBuffer = sendLength <= this.m_writeBuffer.Length ? this.m_writeBuffer : new byte[sendLength];
      int originalSendLength = sendLength;
      // sendLength is passed by reference and comes back as the number of bytes actually read.
      var stateRead = jitterBuffer.Read(sendBuffer, 0, ref sendLength);

      this.m_ReadMetrics.Increment(stateRead);
      switch (stateRead)
      {
        case MediaFrameResult.Success:
        case MediaFrameResult.EndOfFile:
          if (sendLength == 0) return;
          // A short read at end of data is padded with zeros so every sent frame has the full
          // period length.
          if (stateRead == MediaFrameResult.EndOfFile)
          {
            for (int i = sendLength; i < originalSendLength; ++i)
            {
              sendBuffer[i] = 0;
            }
            sendLength = originalSendLength;
          }
          MediaFrameFlag flags = 0;
          // A gap since the last accepted frame sets the marker. With 160 samples per period and
          // the last send at 320, the next tick at 480 is unmarked, but a skipped tick giving 640
          // is marked.
          if (m_lastSentTimestamp + sampleCount < timestamp)
          {
            flags |= MediaFrameFlag.MarkerFlag;
          }
          var sendFrame = new MediaFrame(sendBuffer, 0, sendLength, timestamp, (ushort)(m_timerCounter % 65535), flags);
          try
          {
            if ((stateRead = receiver.Test(sendFrame))== MediaFrameResult.Success)
              stateRead = receiver.Write(sendFrame);

            if (stateRead == MediaFrameResult.Success)
            {
              m_lastSentTimestamp = timestamp;
            }
          }
          catch (Exception x)
          {
            m_Log.Warn("failed to test or write media frame", x);
            m_SendMetrics.Increment(MediaFrameResult.Failure);
            break;
          }
          this.m_SendMetrics.Increment(stateRead);
          break;
        // Other read results send nothing and are counted only in the read metrics.
        default:
          break;
      }
    }

    private bool SetResampler()
    {
      // Make sure there is an encoder which dictates our target audio format
      var encoder = m_Encoder;
      if (encoder == null) return false;

      var codec = encoder.Codec;
      if (codec == null) return false;

      // Make sure we have a source format
      var format = m_RawFormat;
      // A played source's format takes precedence over the device format.
      if (format == null) format = m_OriginalRawFormat;
      if (format == null) return false;

      // The old converter and spool are released before new ones are built, so nothing reads from
      // a disposed spool.
      m_Resampler?.Dispose();
      if (m_Spool != null) m_Spool.Dispose();
     
      // The jitter buffer is created once, from the first codec's rate, bit depth and channel
      // count, and is registered in the shared property store. Later encoder changes keep it.
      if (m_JitterBuffer == null)
      {
        var jitterBuffer = new MediaCaptureJitterBuffer(codec.SampleRate, codec.BitsPerSample, codec.Channels);
        m_PropertyStore.RegisterProvider(jitterBuffer, null);
        m_JitterBuffer = jitterBuffer;
      }

      var spool = new _CSCoreCaptureSpool(m_Log, this);
      var waveFormat = _MediaUtility.GetWaveFormat(codec);
      m_Spool = spool;
      // The resampler pulls from the spool and converts to the codec's wave format; Write feeds
      // the spool and reads the result back.
      DmoResampler resampler = new DmoResampler(spool, waveFormat);
      m_Resampler = resampler;
      return true;
    }

    PCMCodec MediaDeviceStream.Codec
    {
      get
      {
        // Reports the format of what is being captured: a played source's format if any, else the
        // device's; null before any format is known.
        var format = m_RawFormat ?? m_OriginalRawFormat;
        return format == null ? null : _MediaUtility.GetPCMCodec(format);
      }
    }

    bool MediaCaptureStream.IsMuted { get { return m_isMuted; } }

    /// <summary>
    /// Idempotent and always returns true; IsMuted is raised only when the state flips.
    /// </summary>
    bool MediaCaptureStream.Mute()
    {
      if (m_isMuted)
        return true;

      m_isMuted = true;
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsMuted"));
      return true;
    }

    Task<MediaPlayback> MediaCaptureStream.BeginPlayAsync(Uri sourceUri, bool loop, AsyncCallback callback, object state, CancellationToken cancellationToken, IProgress<Welnolin.IO.StreamProgress> progress, long initialPosition, bool useDeviceStream)
    {
      Constraints.NotNull(sourceUri, "sourceUri");
      if (m_Log.IsVerboseEnabled)
      {
        m_Log.Verbose(string.Format("BeginPlayAsync({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})", sourceUri, loop, callback, state, cancellationToken, progress, initialPosition, useDeviceStream));
      }
      try
      {
        // Any previous source is closed first so only one source is played.
        if (m_Source != null) { m_Source.Dispose(); m_Source = null; }
        m_Source = CSCore.Codecs.CodecFactory.Instance.GetCodec(sourceUri);
        m_sourceLoop = loop;
        m_RawFormat = m_Source.WaveFormat;
        SetResampler();
        // The returned playback object does not track the source, so its progress and length stay
        // zero. On failure the task carries null instead of an exception.
        return Task.FromResult<MediaPlayback>(new _Play(callback, state, loop));
      }
      catch (Exception x)
      {
        m_Log.Info("failed to begin play: " + x.Message);
        return Task.FromResult<MediaPlayback>(null);
      }
    }

    Task<TimeSpan> Welnolin.Media.MediaCaptureStream.EndPlayAsync(IAsyncResult ar)
    {
      Constraints.NotNull(ar, "ar");
      ((_CSCoreCaptureStream._Play)ar).Dispose();
      return Task.FromResult(TimeSpan.Zero);
    }

    void MediaCaptureStream.SetEncoder(Encoder encoder)
    {
      Constraints.NotNull(encoder, "encoder");
      var old = m_Encoder;
      if (old != null)
      {
        // The field is cleared before the old encoder is disposed, so a timer tick that reads it
        // meanwhile sees null and returns.
        m_Encoder = null;
        old.Dispose();
      }
      m_Encoder = encoder;
      SetResampler();
    }

    void MediaCaptureStream.SetReceiverStream(MediaStream stream)
    {
      Constraints.NotNull(stream, "stream");

      m_ActualReceiverStream = m_ReceiverStream = stream;
    }

    bool MediaCaptureStream.SetSourceStream(Stream stream, bool loop)
    {
      Constraints.NotNull(stream, "stream");
      try
      {
        if (m_Source != null) { m_Source.Dispose(); m_Source = null; }
        // The stream is parsed as WAVE; any other content makes the constructor throw, and false
        // is returned after logging.
        m_Source = new CSCore.Codecs.WAV.WaveFileReader(stream);
        m_sourceLoop = loop;
        m_RawFormat = m_Source.WaveFormat;
        SetResampler();
        return true;
      }
      catch (Exception x)
      {
        m_Log.Info("failed to set source stream (as WAVE): " + x.Message);
      }
      return false;
    }

    /// <summary>
    /// Idempotent and always returns true; IsMuted is raised only when the state flips.
    /// </summary>
    bool MediaCaptureStream.Unmute()
    {
      if (!m_isMuted)
        return true;

      m_isMuted = false;
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsMuted"));
      return true;
    }

    /// <summary>
    /// Playback handle returned by BeginPlayAsync. Pause, resume, seek and stop are refused, and
    /// its state is changed only through the private setter.
    /// </summary>
    private sealed class _Play : MediaPlayback, IAsyncResult, IDisposable
    {
      private readonly AsyncCallback m_Callback;
      private readonly bool m_loop;
      private readonly object m_state;

      public WaitHandle AsyncWaitHandle
      {
        get
        {
          return m_WaitHandle.Value;
        }
      }

      public object AsyncState
      {
        get
        {
          return m_state;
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
          return false;
        }
      }

      public Exception Exception
      {
        get
        {
          return m_Exception;
        }
      }

      public bool IsCompleted
      {
        get
        {
          // Completion depends only on the playback state, which no shown code changes from its
          // default.
          switch (m_playbackState)
          {
            case MediaPlaybackState.Completed:
            case MediaPlaybackState.Aborted:
              return true;
            default: return false;
          }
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
          return m_loop;
        }
      }

      public Welnolin.IO.StreamProgress Progress
      {
        get
        {
          return new Welnolin.IO.StreamProgress(0L, 0L);
        }
      }

      public MediaPlaybackState State
      {
        get
        {
          return m_playbackState;
        }

        private set
        {
          m_playbackState = value;
        }
      }

      /// <summary>
      /// The event is created only when a caller asks for AsyncWaitHandle, so Dispose frees it only
      /// in that case.
      /// </summary>
      private Lazy<ManualResetEvent> m_WaitHandle = new Lazy<ManualResetEvent>();
      private Exception m_Exception;
      private MediaPlaybackState m_playbackState;

      public _Play(AsyncCallback callback, object state, bool loop)
      {
        m_Callback = callback;
        m_state = state;
        m_loop = loop;
      }

      public void Dispose()
      {
        if (m_WaitHandle.IsValueCreated)
        {
          m_WaitHandle.Value.Dispose();
        }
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
    }

    /// <summary>
    /// The stream exposes no properties of its own; its values come from the metrics returned by
    /// GetProviders.
    /// </summary>
    IReadOnlyList<string> PropertyProvider.Keys { get { return Empty<string>.ReadOnlyList; } }

    string PropertyProvider.GetValue(string key)
    {
      return null;
    }

    bool PropertyProvider.TryGetDouble(string key, out double value)
    {
      value = 0;
      return false;
    }

    bool PropertyProvider.TryGetInt64(string key, out long value)
    {
      value = 0;
      return false;
    }

    IEnumerable<PropertyProvider> PropertyProviderAggregate.GetProviders()
    {
      // Exposes the read, send and write counters so they appear alongside the stream's
      // properties.
      return new PropertyProvider[]
             {
              m_ReadMetrics,
              m_SendMetrics,
              m_WriteMetrics,
             };
    }
  }
}

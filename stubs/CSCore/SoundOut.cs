// Stands in for CSCore.SoundOut (CSCore's WASAPI and waveOut players). The stand-in devices have
// no sound hardware: they read their source at the pace of its format and drop the audio.
using System;
using System.Collections.Generic;
using System.Threading;
using CSCore.CoreAudioAPI;

namespace CSCore.SoundOut
{
    public enum PlaybackState { Stopped, Playing, Paused }

    public class PlaybackStoppedEventArgs : EventArgs
    {
        public PlaybackStoppedEventArgs(Exception exception = null) { Exception = exception; }

        public Exception Exception { get; }
        public bool HasError => Exception != null;
    }

    public interface ISoundOut : IDisposable
    {
        event EventHandler<PlaybackStoppedEventArgs> Stopped;
        PlaybackState PlaybackState { get; }
        void Play();
        void Stop();
    }

    /// <summary>
    /// What WasapiOut and WaveOut share: the source, the state and the device thread.
    /// </summary>
    internal sealed class PacedOutput
    {
        private readonly ISoundOut m_Owner;
        private readonly int m_latency;
        private readonly ThreadPriority m_priority;
        private readonly Pump m_Pump = new Pump();
        private IWaveSource m_Source;
        private byte[] m_buffer;

        public PacedOutput(ISoundOut owner, int latency, ThreadPriority priority)
        {
            if (latency <= 0) throw new ArgumentOutOfRangeException(nameof(latency));
            m_Owner = owner;
            m_latency = latency;
            m_priority = priority;
        }

        public PlaybackState State { get; private set; }

        public event EventHandler<PlaybackStoppedEventArgs> Stopped;

        public void Initialize(IWaveSource source)
        {
            m_Source = source ?? throw new ArgumentNullException(nameof(source));
            m_buffer = new byte[Math.Max(source.WaveFormat.BlockAlign, source.WaveFormat.MillisecondsToBytes(m_latency))];
        }

        public void Play()
        {
            if (m_Source == null)
                throw new InvalidOperationException("not initialized");
            if (State == PlaybackState.Playing)
                return;

            State = PlaybackState.Playing;
            m_Pump.Start(m_Owner.GetType().Name, m_latency, m_priority, () => m_Source.Read(m_buffer, 0, m_buffer.Length) > 0, ex =>
            {
                // The source ended or failed.
                State = PlaybackState.Stopped;
                Stopped?.Invoke(m_Owner, new PlaybackStoppedEventArgs(ex));
            });
        }

        public void Stop()
        {
            if (State == PlaybackState.Stopped)
                return;

            State = PlaybackState.Stopped;
            m_Pump.Stop();
            Stopped?.Invoke(m_Owner, new PlaybackStoppedEventArgs());
        }
    }

    public class WasapiOut : ISoundOut
    {
        private readonly PacedOutput m_Output;

        public WasapiOut(bool eventSync, AudioClientShareMode shareMode, int latency, ThreadPriority playbackThreadPriority, SynchronizationContext eventSyncContext)
        {
            m_Output = new PacedOutput(this, latency, playbackThreadPriority);
        }

        public static bool EnableDwmMmcssScheduling { get; set; }

        public MMDevice Device { get; set; }

        public PlaybackState PlaybackState => m_Output.State;

        public event EventHandler<PlaybackStoppedEventArgs> Stopped
        {
            add => m_Output.Stopped += value;
            remove => m_Output.Stopped -= value;
        }

        public void Initialize(IWaveSource source)
        {
            if (Device == null || Device.IsDisposed || Device.DataFlow != DataFlow.Render)
                throw new CoreAudioAPIException("no render device");
            m_Output.Initialize(source);
        }

        public void Play() => m_Output.Play();
        public void Stop() => m_Output.Stop();
        public void Dispose() => m_Output.Stop();
    }

    [Flags]
    public enum WaveOutSupport
    {
        Pitch = 0x1,
        PlaybackRate = 0x2,
        Volume = 0x4,
        LRVolume = 0x8,
        Sync = 0x10,
        SampleAccurate = 0x20,
    }

    [Flags]
    public enum SupportedWaveFormat
    {
        WAVE_FORMAT_1M16 = 0x4,
        WAVE_FORMAT_1S16 = 0x8,
        WAVE_FORMAT_48M16 = 0x4000,
        WAVE_FORMAT_48S16 = 0x8000,
    }

    public class WaveOutDevice
    {
        private WaveOutDevice(int deviceId, string name)
        {
            DeviceId = deviceId;
            Name = name;
        }

        public int DeviceId { get; }
        public string Name { get; }
        public Version DriverVersion => new Version(1, 0);
        public WaveOutSupport DriverSupported => WaveOutSupport.Volume | WaveOutSupport.LRVolume | WaveOutSupport.SampleAccurate;
        public SupportedWaveFormat SupportedFormatsFlags => SupportedWaveFormat.WAVE_FORMAT_1M16 | SupportedWaveFormat.WAVE_FORMAT_1S16 | SupportedWaveFormat.WAVE_FORMAT_48M16 | SupportedWaveFormat.WAVE_FORMAT_48S16;

        public static IEnumerable<WaveOutDevice> EnumerateDevices()
        {
            yield return new WaveOutDevice(0, "Speakers (stand-in)");
        }
    }

    public class WaveOut : ISoundOut
    {
        private readonly PacedOutput m_Output;
        private float m_volume = 1f;

        public WaveOut(int latency)
        {
            m_Output = new PacedOutput(this, latency, ThreadPriority.AboveNormal);
        }

        public WaveOutDevice Device { get; set; }

        public float Volume
        {
            get => m_volume;
            set => m_volume = (value < 0 || value > 1) ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
        }

        public PlaybackState PlaybackState => m_Output.State;

        public event EventHandler<PlaybackStoppedEventArgs> Stopped
        {
            add => m_Output.Stopped += value;
            remove => m_Output.Stopped -= value;
        }

        public void Initialize(IWaveSource source)
        {
            if (Device == null)
                throw new InvalidOperationException("no waveOut device");
            m_Output.Initialize(source);
        }

        public void Play() => m_Output.Play();
        public void Stop() => m_Output.Stop();
        public void Dispose() => m_Output.Stop();
    }
}

// Stands in for CSCore.SoundIn (CSCore's WASAPI recorder). The stand-in device has no sound
// hardware: it records silence, one buffer per latency period.
using System;
using System.Threading;
using CSCore.CoreAudioAPI;

namespace CSCore.SoundIn
{
    public enum RecordingState { Stopped, Recording }

    public class DataAvailableEventArgs : EventArgs
    {
        public DataAvailableEventArgs(byte[] data, int offset, int bytecount, WaveFormat format)
        {
            Data = data;
            Offset = offset;
            ByteCount = bytecount;
            Format = format;
        }

        public byte[] Data { get; }
        public int Offset { get; }
        public int ByteCount { get; }
        public WaveFormat Format { get; }
    }

    public class RecordingStoppedEventArgs : EventArgs
    {
        public RecordingStoppedEventArgs(Exception exception = null) { Exception = exception; }

        public Exception Exception { get; }
        public bool HasError => Exception != null;
    }

    public interface ISoundIn : IDisposable
    {
        event EventHandler<DataAvailableEventArgs> DataAvailable;
        event EventHandler<RecordingStoppedEventArgs> Stopped;
        RecordingState RecordingState { get; }
        WaveFormat WaveFormat { get; }
        void Initialize();
        void Start();
        void Stop();
    }

    public class WasapiCapture : ISoundIn
    {
        private readonly int m_latency;
        private readonly ThreadPriority m_priority;
        private readonly WaveFormat m_DefaultFormat;
        private readonly Pump m_Pump = new Pump();
        private byte[] m_buffer;

        public WasapiCapture(bool eventSync, AudioClientShareMode shareMode, int latency, WaveFormat defaultFormat, ThreadPriority captureThreadPriority)
        {
            if (latency <= 0) throw new ArgumentOutOfRangeException(nameof(latency));
            m_latency = latency;
            m_DefaultFormat = defaultFormat ?? new WaveFormat(48000, 16, 2);
            m_priority = captureThreadPriority;
        }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;
        public event EventHandler<RecordingStoppedEventArgs> Stopped;

        public MMDevice Device { get; set; }
        public RecordingState RecordingState { get; private set; }
        public WaveFormat WaveFormat { get; private set; }

        public void Initialize()
        {
            if (Device == null || Device.IsDisposed || Device.DataFlow != DataFlow.Capture)
                throw new CoreAudioAPIException("no capture device");

            WaveFormat = m_DefaultFormat;
            m_buffer = new byte[Math.Max(WaveFormat.BlockAlign, WaveFormat.MillisecondsToBytes(m_latency))];
        }

        public void Start()
        {
            if (WaveFormat == null)
                throw new InvalidOperationException("not initialized");
            if (RecordingState == RecordingState.Recording)
                return;

            RecordingState = RecordingState.Recording;
            m_Pump.Start(nameof(WasapiCapture), m_latency, m_priority, () =>
            {
                // Listeners may write into the buffer, so each period starts from silence again.
                Array.Clear(m_buffer, 0, m_buffer.Length);
                DataAvailable?.Invoke(this, new DataAvailableEventArgs(m_buffer, 0, m_buffer.Length, WaveFormat));
                return true;
            }, ex =>
            {
                RecordingState = RecordingState.Stopped;
                Stopped?.Invoke(this, new RecordingStoppedEventArgs(ex));
            });
        }

        public void Stop()
        {
            if (RecordingState == RecordingState.Stopped)
                return;

            RecordingState = RecordingState.Stopped;
            m_Pump.Stop();
            Stopped?.Invoke(this, new RecordingStoppedEventArgs());
        }

        public void Dispose() => Stop();
    }
}

using System;
using System.IO;
using CSCore;
using Welnolin.IO;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
    /// <summary>
    /// Reads a whole source into memory when built, reporting the progress of the load, and then
    /// plays from memory: seeking is always possible and the audio thread never waits on a file or
    /// a decoder. The source is disposed once read.
    /// </summary>
    internal sealed class _CSCoreMemoryMediaSource : IWaveSource
    {
        private readonly byte[] m_data;
        private readonly WaveFormat m_Format;
        private long m_position;

        public _CSCoreMemoryMediaSource(IWaveSource source, IProgress<StreamProgress> progress)
        {
            Constraints.NotNull(source, "source");

            m_Format = source.WaveFormat;
            using (source)
            using (var memory = new MemoryStream())
            {
                var length = source.Length;
                var buffer = new byte[Math.Max(m_Format.BytesPerSecond, m_Format.BlockAlign)];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, read);
                    progress?.Report(new StreamProgress(memory.Length, Math.Max(length, memory.Length)));
                }
                m_data = memory.ToArray();
            }
        }

        public bool CanSeek => true;

        public WaveFormat WaveFormat => m_Format;

        public long Length => m_data.Length;

        public long Position
        {
            get => m_position;
            set => m_position = Math.Max(0, Math.Min(value - value % m_Format.BlockAlign, m_data.Length));
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var n = (int)Math.Min(count, m_data.Length - m_position);
            if (n <= 0)
                return 0;

            Buffer.BlockCopy(m_data, (int)m_position, buffer, offset, n);
            m_position += n;
            return n;
        }

        public void Dispose()
        {
        }
    }
}

// Stands in for CSCore.Codecs (CSCore's codec factory and WAV reader) and for CSCore's Media
// Foundation codecs. Media Foundation is a Windows component: here the AAC codecs can't be made.
using System;
using System.IO;
using System.Text;
using CSCore.MediaFoundation;

namespace CSCore.Codecs
{
    public class CodecFactory
    {
        public static CodecFactory Instance { get; } = new CodecFactory();

        /// <summary>
        /// Opens a local file; of the codecs only WAV is here.
        /// </summary>
        public IWaveSource GetCodec(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (!uri.IsFile) throw new NotSupportedException("only local files: " + uri);

            var path = uri.LocalPath;
            if (!string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("no codec for " + path);

            return new WAV.WaveFileReader(File.OpenRead(path));
        }
    }
}

namespace CSCore.Codecs.WAV
{
    /// <summary>
    /// Reads a RIFF WAVE stream: the fmt chunk gives the format, the data chunk the audio.
    /// </summary>
    public class WaveFileReader : IWaveSource
    {
        private readonly Stream m_Stream;
        private readonly long m_dataStart;
        private readonly long m_dataLength;

        public WaveFileReader(Stream stream)
        {
            m_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            var reader = new BinaryReader(stream, Encoding.ASCII);
            if (Id(reader) != "RIFF") throw new FormatException("not a RIFF stream");
            reader.ReadInt32();
            if (Id(reader) != "WAVE") throw new FormatException("not a WAVE stream");

            while (true)
            {
                string id = Id(reader);
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    var tag = (AudioEncoding)reader.ReadInt16();
                    int channels = reader.ReadInt16(), rate = reader.ReadInt32();
                    reader.ReadInt32();
                    reader.ReadInt16();
                    int bits = reader.ReadInt16();
                    WaveFormat = new WaveFormat(rate, bits, channels, tag);
                    stream.Seek(size - 16 + (size & 1), SeekOrigin.Current);
                }
                else if (id == "data")
                {
                    if (WaveFormat == null) throw new FormatException("data chunk before fmt chunk");
                    m_dataStart = stream.Position;
                    m_dataLength = Math.Min(size & 0xffffffffL, stream.Length - m_dataStart);
                    return;
                }
                else
                    stream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }

        public bool CanSeek => m_Stream.CanSeek;
        public WaveFormat WaveFormat { get; }
        public long Length => m_dataLength;

        public long Position
        {
            get => m_Stream.Position - m_dataStart;
            set
            {
                long p = Math.Max(0, Math.Min(value, m_dataLength));
                m_Stream.Position = m_dataStart + p - p % WaveFormat.BlockAlign;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Min(count, m_dataLength - Position);
            count -= count % WaveFormat.BlockAlign;
            return count <= 0 ? 0 : m_Stream.Read(buffer, offset, count);
        }

        public void Dispose() => m_Stream.Dispose();

        private static string Id(BinaryReader reader)
        {
            var id = reader.ReadBytes(4);
            if (id.Length < 4) throw new EndOfStreamException();
            return Encoding.ASCII.GetString(id);
        }
    }
}

namespace CSCore.MediaFoundation
{
    public class MediaFoundationDecoder : IWaveSource
    {
        protected MediaFoundationDecoder(Stream stream)
        {
            throw new PlatformNotSupportedException("Media Foundation is a Windows component");
        }

        public bool CanSeek => false;
        public WaveFormat WaveFormat => null;
        public long Position { get => 0; set { } }
        public long Length => 0;
        public int Read(byte[] buffer, int offset, int count) => 0;
        public void Dispose() { }
    }

    public class MediaFoundationEncoder : IDisposable
    {
        protected MediaFoundationEncoder(WaveFormat inputFormat, Stream stream)
        {
            throw new PlatformNotSupportedException("Media Foundation is a Windows component");
        }

        public void Write(byte[] buffer, int offset, int count) { }
        public void Dispose() { }
    }
}

namespace CSCore.Codecs.AAC
{
    public class AacDecoder : MediaFoundationDecoder
    {
        public AacDecoder(Stream stream) : base(stream) { }
    }

    public class AacEncoder : MediaFoundationEncoder
    {
        public AacEncoder(WaveFormat inputFormat, Stream targetStream) : base(inputFormat, targetStream) { }
    }
}

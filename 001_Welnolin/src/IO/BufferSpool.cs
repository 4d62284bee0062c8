namespace Welnolin.IO
{
    /// <summary>
    /// A growable byte queue: bytes are appended at the end and read, peeked or skipped from the
    /// front.
    /// </summary>
    public interface BufferSpool
    {
        byte[] Buffer { get; }

        int Capacity { get; }

        int Length { get; }

        void Append(byte b);

        void Append(byte[] buffer, int offset, int count);

        int IndexOf(byte b, int startIndex = 0);

        int IndexOf(byte[] b, int startIndex = 0);

        int Peek(byte[] buffer, int offset, int count);

        int PeekByte();

        int Read(byte[] buffer, int offset, int count);

        int ReadByte();

        void Skip(int count);
    }
}

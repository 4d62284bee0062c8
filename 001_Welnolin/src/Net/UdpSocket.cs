/*
 * UDP socket with Bind, whose port defaults to 0, a settable remote endpoint, and Send taking only
 * a count.
 */
namespace Welnolin.Net
{
    public interface UdpSocket : Socket
    {
        AF AddressFamily { get; }
        int BoundPort { get; }

        bool IsBound { get; }

        byte[] ReceiveBuffer { get; }

        byte[] SendBuffer { get; }

        bool UsePortMapper { get; set; }
        bool UseQoS { get; set; }

        bool Bind(int port = 0);

        int GetUdpSocketOption(UdpSocketOption option);

        bool SetRemoteEndPoint(string host, int port);

        /// <summary>
        /// No array or offset is passed; SendBuffer is the exposed send-side array.
        /// </summary>
        int Send(int count);

        void SetUdpSocketOption(UdpSocketOption option, int value);
    }
}

/*
 * TCP socket with async connect and disconnect returning Result, exposed send and receive arrays,
 * and endpoint, QoS and port-mapper settings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Net
{
    [TODO("QoS/PortMapper")]
    public interface TcpSocket : Socket
    {
        AF AddressFamily { get; }
        bool IsConnected { get; }

        TransportAddress LocalEndPoint { get; }

        /// <summary>
        /// TcpSocketDataHandler.DataReceived gets only a count; this is the receive-side array
        /// exposed alongside it.
        /// </summary>
        byte[] ReceiveBuffer { get; }
        TransportAddress RemoteEndPoint { get; }

        byte[] SendBuffer { get; }

        bool UsePortMapper { get; set; }

        bool UseQoS { get; set; }
        Task<Result> ConnectAsync(string host, int port, CancellationToken cancellationToken = default(CancellationToken));

        Task<Result> DisconnectAsync(CancellationToken cancellationToken = default(CancellationToken));

        int GetTcpSocketOption(TcpSocketOption option);

        /// <summary>
        /// Send and SendAsync take no byte array, only an offset and a count; SendBuffer is the
        /// send-side array the interface exposes.
        /// </summary>
        Result<int> Send(int offset, int count);

        Task<Result<int>> SendAsync(int offset, int count, CancellationToken cancellationToken = default(CancellationToken));

        void SetTcpSocketOption(TcpSocketOption option, int value);
    }
}

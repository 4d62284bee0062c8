/*
 * The handler gets the socket itself, so its ReceiveBuffer is in reach, along with the count and
 * the sender address.
 */
namespace Welnolin.Net
{
    public interface UdpSocketDataHandler
    {
        void DataReceived(UdpSocket socket, int rx, TransportAddress remoteAddress);
    }
}

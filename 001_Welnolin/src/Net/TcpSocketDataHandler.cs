/*
 * Callbacks for each received byte count and for the connection closing with an ErrorCode.
 */
namespace Welnolin.Net
{
    public interface TcpSocketDataHandler
    {
        void ConnectionClosed(ErrorCode code);
        void DataReceived(int count);
    }
}

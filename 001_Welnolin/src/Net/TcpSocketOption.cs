/*
 * Undefined is 0 and NoDelay is 1; both are read and set through TcpSocket.
 */
namespace Welnolin.Net
{
    public enum TcpSocketOption
    {
        Undefined,

        NoDelay
    }
}

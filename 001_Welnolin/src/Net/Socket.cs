/*
 * Base socket: options are set and read as plain ints, and the socket is disposable.
 */
using System;

namespace Welnolin.Net
{
    public interface Socket : IDisposable
    {
        int GetSocketOption(SocketOption option);
        void SetSocketOption(SocketOption option, int value);
    }
}

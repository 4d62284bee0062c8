/*
 * Undefined is 0, ReceiverBuffer is 1 and SendBuffer is 2, each with aliases such as RxBufferSize
 * and TxBufferSize.
 */
namespace Welnolin.Net
{
    public enum SocketOption
    {
        Undefined,

        ReceiverBuffer,
        SendBuffer,
        ReceiveBufferSize = ReceiverBuffer,
        RxBufferSize = ReceiverBuffer,
        SendBufferSize = SendBuffer,
        TxBufferSize = SendBuffer
    }
}

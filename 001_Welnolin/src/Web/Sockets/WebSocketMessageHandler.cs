/*
 * Receives each message with its client, kind and bytes, plus the ErrorCode when the connection
 * closes.
 */
namespace Welnolin.Web.Sockets
{
    public interface WebSocketMessageHandler
    {
        void ConnectionClosed(WebSocketClient client, ErrorCode code);

        void MessageReceived(WebSocketClient client, WebSocketMessageKind kind, System.ArraySegment<byte> data);
    }
}

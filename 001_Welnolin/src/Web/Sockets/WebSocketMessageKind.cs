/*
 * Text is 0 and Binary is 1, so Text is the default.
 */
namespace Welnolin.Web.Sockets
{
    public enum WebSocketMessageKind
    {
        Text,
        Binary
    }
}

using System.IO;

namespace Welnolin.Web
{
    /// <summary>
    /// Outcome of a web read: an ErrorCode, a message, content metadata and a Stream; the result is
    /// disposable.
    /// </summary>
    public interface WebResult : System.IDisposable
    {
        ErrorCode Code { get; }
        string ContentHash { get; }
        long ContentLength { get; }
        string ContentType { get; }
        string FileName { get; }
        string Message { get; }
        Stream Stream { get; }
    }
}

/*
 * Hands out log writers by source name and exposes the log as a Stream; disposable.
 */
namespace Welnolin.Log
{
    public interface LogManager : System.IDisposable
    {
        System.IO.Stream GetLogReader();
        LogWriter GetLogWriter(string sourceName);
        void Initialize(PlatformSettings settings);
        void PostConfigure();
    }
}

/*
 * Offers the same GetLogWriter(sourceName) call as LogManager, with no setup or disposal.
 */
namespace Welnolin.Log
{
    public interface LogProvider
    {
        LogWriter GetLogWriter(string sourceName);
    }
}

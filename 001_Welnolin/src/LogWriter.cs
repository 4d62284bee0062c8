using System;

namespace Welnolin
{
    /// <summary>
    /// A named log sink. The indexer gives a writer that prefixes every line with "&lt;prefix&gt; ";
    /// Write receives only entries that the caller has not already filtered out by level.
    /// </summary>
    public interface LogWriter
    {
        LogWriter this[string prefix] { get; }

        bool IsDebugEnabled { get; }

        bool IsVerboseEnabled { get; }

        Log.LogLevel Level { get; set; }

        void Write(DateTimeOffset utc, Log.LogLevel level, string message, int managedThreadId, Exception ex);
    }
}

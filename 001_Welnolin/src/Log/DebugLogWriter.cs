/*
 * Log writer that forwards its source name and level to LogWriterBase; its Write override has an
 * empty body.
 */
using System;

namespace Welnolin.Log
{
    public sealed class DebugLogWriter : LogWriterBase
    {
        public DebugLogWriter(string sourceName, LogLevel level) : base(sourceName, level) { }

        protected override void Write(DateTimeOffset local, LogLevel level, string message, int managedThreadId, Exception ex)
        {
        }
    }
}

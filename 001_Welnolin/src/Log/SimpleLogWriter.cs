/*
 * A level-filtered writer that formats each accepted entry with LogUtility.FormatDebug and hands
 * the finished line to a delegate supplied at creation.
 */
namespace Welnolin.Log
{
    using System;
    using System.ComponentModel;

    public sealed class SimpleLogWriter : LogWriterBase
    {
        readonly SimpleLogWriterDelegate m_Writer;

        private SimpleLogWriter(string sourceName, LogLevel level, SimpleLogWriterDelegate writer)
            : base(sourceName, level)
        {
            Constraints.NotNull(writer, "writer");
            m_Writer = writer;
        }

        /// <summary>
        /// Instances are built only through Create and CreateDebugWriter. The writer delegate
        /// passed to Create is checked with Constraints.NotNull.
        /// </summary>
        public static LogWriter Create(string sourceName, LogLevel level, SimpleLogWriterDelegate writer)
        {
            return new SimpleLogWriter(sourceName, level, writer);
        }

        public static LogWriter CreateDebugWriter(string sourceName, LogLevel level)
        {
            return new SimpleLogWriter(sourceName, level, DebugWriteLine);
        }

        [Localizable(false)]
        protected sealed override void Write(DateTimeOffset utc, LogLevel level, string message, int managedThreadId, Exception ex)
        {
            // The line is built and delivered on the calling thread, once per accepted entry.
            string s = LogUtility.FormatDebug(this.p_sourceName, utc, level, message, managedThreadId, ex);
            m_Writer(s);
        }

        static void DebugWriteLine(string line)
        {
        }
    }
}

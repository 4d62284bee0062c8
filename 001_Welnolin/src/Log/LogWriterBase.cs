/*
 * Base class for log writers that filter by level. The interface's Write passes an entry on to the
 * derived Write only when p_level.Is(level) accepts it. The level also drives two cached flags,
 * IsDebugEnabled and IsVerboseEnabled, which are kept in step with it by the constructor and the
 * Level setter.
 */
namespace Welnolin.Log
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;

    [DebuggerDisplay("Log:{p_sourceName} ({GetType().Name})")]
    public abstract class LogWriterBase : LogWriter
    {
        /// <summary>
        /// These flags are recomputed only in the constructor and the Level setter. Assigning
        /// p_level directly leaves them at their previous values.
        /// </summary>
        bool m_isDebugEnabled;
        bool m_isVerboseEnabled;
        protected LogLevel p_level;
        protected readonly string p_sourceName;

        /// <summary>
        /// Each access builds a new PrefixedLogWriter over this writer.
        /// </summary>
        LogWriter LogWriter.this[string prefix]
        {
            get
            {
                return new PrefixedLogWriter(this, prefix);
            }
        }

        bool LogWriter.IsDebugEnabled
        {
            get
            {
                return m_isDebugEnabled;
            }
        }

        bool LogWriter.IsVerboseEnabled
        {
            get
            {
                return m_isVerboseEnabled;
            }
        }

        LogLevel LogWriter.Level
        {
            get
            {
                return p_level;
            }
            set
            {
                p_level = value;
                m_isDebugEnabled = value.Is(LogLevel.Debug);
                m_isVerboseEnabled = value.Is(LogLevel.Verbose);
            }
        }

        /// <summary>
        /// sourceName is checked with Constraints.NotNullOrEmpty. It also names the writer in the
        /// debugger display.
        /// </summary>
        protected LogWriterBase(string sourceName, LogLevel level)
        {
            Constraints.NotNullOrEmpty(sourceName, "sourceName");

            p_sourceName = sourceName;
            p_level = level;
            m_isDebugEnabled = level.Is(LogLevel.Debug);
            m_isVerboseEnabled = level.Is(LogLevel.Verbose);
        }

        /// <summary>
        /// Called only for entries that the level filter let through.
        /// </summary>
        protected abstract void Write(DateTimeOffset utc, LogLevel level, string message, int managedThreadId, Exception ex);

        /// <summary>
        /// The level is read on every call, so a change made through Level applies from the next
        /// entry on.
        /// </summary>
        void LogWriter.Write(DateTimeOffset utc, LogLevel level, string message, int managedThreadId, Exception ex)
        {
            if (p_level.Is(level))
            {
                Write(utc, level, message, managedThreadId, ex);
            }
        }
    }
}

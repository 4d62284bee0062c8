/*
 * Writes log entries to the console as one coloured line each, if the entry's level passes this
 * writer's level. Write filters the entry, formats it with the source name, picks a colour for its
 * level and hands the line to WriteLine. Subclasses may override the formatting and the output
 * step.
 */
using System;
using Welnolin;
using Welnolin.Log;

namespace Welnolin.Runtime.Platform.Common._Log
{
    class _ConsoleLogWriter : LogWriterBase
    {
        public
        _ConsoleLogWriter(string sourceName, LogLevel level)
            : base(sourceName, level)
        {
        }

        protected virtual
        string FormatLogString(DateTimeOffset local, LogLevel level, string message, int managedThreadId, Exception? ex)
        {
            return _LogManager.FormatDefaultLogString(local, level, message, managedThreadId, ex, p_sourceName);
        }
        protected override
        void Write( DateTimeOffset utc
                  , LogLevel level, string message
                  , int managedThreadId, Exception? ex
                  )
        {
            // Entries that fail the level check are dropped before any formatting work is done.
            if (p_level.Is(level))
            {
                string line = FormatLogString(utc, level, message, managedThreadId, ex);
                ConsoleColor color = GetColor(level);

                WriteLine(color, line);
            }
        }
        protected
        virtual void WriteLine(ConsoleColor color, string line)
        {
            // Setting the colour and writing the line must happen under one lock, so that another
            // thread cannot change the colour between the two steps.
            lock (ms_lock)
            {
                Console.ForegroundColor = color;
                Console.WriteLine(line);
            }
        }
        private
        static ConsoleColor GetColor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal:    return ConsoleColor.DarkRed;
                case LogLevel.Debug:    return ConsoleColor.Green;
                case LogLevel.Error:    return ConsoleColor.Red;
                // Levels without their own case are written in White. Where the default label sits
                // among the cases does not affect matching.
                default:                return ConsoleColor.White;
                case LogLevel.Verbose:  return ConsoleColor.DarkGray;
                case LogLevel.Warning:  return ConsoleColor.Yellow;
            }
        }
        /// <summary>
        /// The lock is static, so every instance of this class and its subclasses shares it.
        /// </summary>
        static readonly
        object ms_lock = new object();
    }
}

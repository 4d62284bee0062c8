/*
 * Turns log fields into text lines. FormatLogServiceV1 builds the single-line service format in a
 * pooled StringBuilder, with GetChar supplying its one-letter level code. FormatDebug builds a
 * shorter line by plain concatenation; SimpleLogWriter uses it.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Welnolin.Log
{
    using Welnolin.Collections.Specialized;

    static class LogUtility
    {
        /// <summary>
        /// The layout is the round-trip timestamp, the level letter, the thread id, the source name
        /// and the message, separated by single spaces. When ex is not null, " --&gt; " and the
        /// exception text are appended. Example: thread 7, Warning and source Net give "... W 007
        /// Net text"; a thread id of 1234 keeps all four digits.
        /// </summary>
        [TODO("use string builder pool?")]
        public static string FormatLogServiceV1(DateTimeOffset local, LogLevel level, string message, int managedThreadId, Exception ex, string sourceName)
        {
            using (GlobalGenericPool<StringBuilder>.Item all = GlobalGenericPool<StringBuilder>.GetInstance())
            {
                StringBuilder sb = all.Value;
                sb.Append(local.ToString("o")); // use O
                sb.Append(' ');
                sb.Append(GetChar(level));
                sb.Append(' ');
                sb.Append(managedThreadId.ToString("000"));
                sb.Append(' ');
                sb.Append(sourceName);
                sb.Append(' ');
                // Escape with a slash in order to support multiline formatted messages...
                if (Debugger.IsAttached)
                {
                    // Under a debugger the text is appended as is. Otherwise
                    // Utility2.EscapeWithSlash writes it into sb.
                    sb.Append(message);
                }
                else
                {
                    Utility2.EscapeWithSlash(message, sb);
                }
                // The " --> " marker and the exception text follow the same debugger rule as the
                // message.
                if (ex != null)
                {
                    if (Debugger.IsAttached)
                    {
                        sb.Append(" --> " + ex.ToString());
                    }
                    else
                    {
                        Utility2.EscapeWithSlash(" --> " + ex.ToString(), sb);
                    }
                }
                // The text is copied out before sb.Length = 0, so the pooled builder holds nothing
                // when the using block disposes its item.
                message = sb.ToString();
                sb.Length = 0;
                return message;
            }
        }

        /// <summary>
        /// The time keeps only hours, minutes and seconds, and the level is written by name.
        /// Example: "14:03:07 [Warning] [12] Disk low ", with a trailing space when ex is null.
        /// </summary>
        public static string FormatDebug(string sourceName, DateTimeOffset local, LogLevel level, string message, int managedThreadId, Exception ex)
        {
            return local.ToString("HH:mm:ss") + " [" + level.ToString() + "] [" + managedThreadId.ToString() + "] " + message + " " + (ex == null ? null : ex.ToString());
        }

        /// <summary>
        /// Information, and any value not listed, give 'I'.
        /// </summary>
        static char GetChar(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Critical:
                    return 'C';
                case LogLevel.Debug:
                    return 'D';
                case LogLevel.Error:
                    return 'E';
                case LogLevel.Information:
                default:
                    return 'I';
                case LogLevel.Verbose:
                    return 'V';
                case LogLevel.Warning:
                    return 'W';
            }
        }
    }
}

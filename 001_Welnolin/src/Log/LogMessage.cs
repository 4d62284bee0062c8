/*
 * Holds one log entry as a read-only value: timestamp, level, thread id, text and an optional
 * exception. FormatLogServiceV1 passes these fields and a source name from the caller to
 * LogUtility.FormatLogServiceV1 to build the service line.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Welnolin.Log
{
    public struct LogMessage
    {
        /// <summary>
        /// Optional parameter, can be null.
        /// </summary>
        public readonly Exception Exception;

        public readonly LogLevel Level;

        public readonly short ManagedThreadId;

        public readonly string Message;

        public readonly DateTimeOffset Utc;

        public bool HaveException
        {
            get
            {
                return (Exception != null);
            }
        }

        /// <summary>
        /// default(LogMessage) skips this constructor, so its Message is null and HaveException is
        /// false.
        /// </summary>
        [Localizable(false)]
        public LogMessage(DateTimeOffset utc, LogLevel level, string message, short managedThreadId, Exception ex = null)
        {
            Constraints.NotNullOrEmpty(message, "message");

            this.Utc = utc;
            this.Level = level;
            this.Message = message;
            this.ManagedThreadId = managedThreadId;
            this.Exception = ex;
        }

        public string FormatLogServiceV1(string sourceName)
        {
            Constraints.NotNullOrEmpty(sourceName, "sourceName");
            // ManagedThreadId widens from short to int here, and the formatter pads it to at least
            // three digits.
            return LogUtility.FormatLogServiceV1(Utc, this.Level, Message, this.ManagedThreadId, Exception, sourceName);
        }
    }
}

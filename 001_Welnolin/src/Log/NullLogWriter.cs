/*
 * Discards every log line: it reports Critical as its level, ignores level changes, claims neither
 * debug nor verbose output, and returns itself for any prefix so prefixed use also costs nothing.
 */
using System;
namespace Welnolin.Log
{
	using DateTimeOffset=System.DateTimeOffset;
	using Exception=System.Exception;

	public sealed class NullLogWriter : LogWriter
	{
		public static readonly LogWriter Instance = new NullLogWriter();

		private NullLogWriter()
		{
			// Empty
		}

		LogWriter LogWriter.this[String prefix] => this;

		Boolean LogWriter.IsDebugEnabled => false;

		Boolean LogWriter.IsVerboseEnabled => false;

		LogLevel LogWriter.Level { get => LogLevel.Critical; set { } }

		void LogWriter.Write(DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			// Discard
		}
	}
}

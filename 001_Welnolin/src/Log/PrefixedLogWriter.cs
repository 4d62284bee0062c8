/*
 * Prepends a fixed bracketed prefix to each message and forwards it to an inner writer, passing
 * level queries and changes straight through to that writer.
 */
using System;
namespace Welnolin.Log
{
	using System.Diagnostics;
	using DateTimeOffset=System.DateTimeOffset;
	using Exception=System.Exception;

	[DebuggerDisplay("Log={m_Log} {m_prefix}")]
	public sealed class PrefixedLogWriter : LogWriter
	{
		private const Char EndChar = '>';
		private const Char StartChar = '<';

		private readonly LogWriter m_Log;
		private readonly String m_prefix;


		public PrefixedLogWriter(LogWriter log, String prefix)
		{
			Constraints.NotNull(log);
			Constraints.NotNullOrEmpty(prefix);

			m_Log = log;

			// A prefix not starting with '<' is wrapped, and a trailing space is ensured, so "net"
			// and "<net>" both become "<net> ".
			if(prefix[0] != StartChar)
				prefix = StartChar + prefix + EndChar;

			if(prefix[prefix.Length - 1] != ' ')
				prefix = prefix + " ";

			m_prefix = prefix;
		}


		LogWriter LogWriter.this[String prefix]
		{
			get
			{
				Constraints.NotNullOrEmpty(prefix);
				// Combines prefixes on the inner writer instead of nesting wrappers: "<net> "
				// trimmed plus "tcp" gives "<net><tcp>", to which the constructor adds the
				// trailing space.
				return new PrefixedLogWriter(this.m_Log, this.m_prefix.TrimEnd() + StartChar + prefix + EndChar);
			}
		}

		Boolean LogWriter.IsDebugEnabled => this.m_Log.IsDebugEnabled;

		Boolean LogWriter.IsVerboseEnabled => this.m_Log.IsVerboseEnabled;

		LogLevel LogWriter.Level
		{
			get => this.m_Log.Level;
			set => this.m_Log.Level = value;
		}

		void LogWriter.Write(DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			this.m_Log.Write(utc, level, this.m_prefix + message, managedThreadId, ex);
		}
	}
}

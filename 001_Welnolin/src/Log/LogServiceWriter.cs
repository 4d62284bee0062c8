/*
 * Adapts LogService to the LogWriter interface for one source name, forwarding a line only when
 * the static RealTimeLoggingEnabled flag is on and this writer's level admits it.
 */
using System;
namespace Welnolin.Log
{
	using DateTimeOffset=System.DateTimeOffset;
	using Exception=System.Exception;

	internal sealed class LogServiceWriter : LogWriter
	{
		private readonly LogService m_Service;
		private readonly String m_sourceName;
		private LogLevel m_level;


		public LogServiceWriter(LogService service, LogLevel level, String sourceName)
		{
			Constraints.NotNull(service);
			Constraints.NotNullOrEmpty(sourceName);

			m_Service = service;
			m_level = level;
			m_sourceName = sourceName;
		}

		/// <summary>
		/// Each use creates a new PrefixedLogWriter around this writer.
		/// </summary>
		public LogWriter this[String prefix] => new PrefixedLogWriter(this, prefix);

		public Boolean IsDebugEnabled => m_level.IsDebugEnabled();

		public Boolean IsVerboseEnabled => m_level.IsVerboseEnabled();

		/// <summary>
		/// Level can change after creation and affects later Write calls.
		/// </summary>
		public LogLevel Level { get => m_level; set => m_level = value; }

		public void Write(DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			if(LogService.RealTimeLoggingEnabled && m_level.Is(level))
				m_Service.Write(m_sourceName, utc, level, message, managedThreadId, ex);
		}
	}
}

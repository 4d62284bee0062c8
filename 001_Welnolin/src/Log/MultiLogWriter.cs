/*
 * Fans each log call out to a fixed set of writers, filtering once by its own level and keeping
 * every inner writer's level in step with it. Null entries are dropped at construction, and
 * disposing this writer disposes the inner writers that are IDisposable.
 */
using System;
namespace Welnolin.Log
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using DateTimeOffset=System.DateTimeOffset;
	using Exception=System.Exception;
	using IDisposable=System.IDisposable;

	[DebuggerDisplay("Log:{m_sourceName}")]
	public sealed class MultiLogWriter : LogWriter, IDisposable
	{
		private readonly Int32 m_count;
		private LogLevel m_level;
		private readonly String m_sourceName;
		private readonly IReadOnlyList<LogWriter> m_Writers;


		public MultiLogWriter(String sourceName, LogLevel level, params LogWriter?[] writers)
			: this(sourceName, level, (IReadOnlyList<LogWriter?>) writers)
		{
		}

		public MultiLogWriter(String sourceName, LogLevel level, IReadOnlyList<LogWriter?> writers)
		{
			Constraints.NotNullOrEmpty(sourceName);
			Constraints.NotNull(writers);

			m_sourceName = sourceName;
			m_level = level;
			// Works on a copy, so the caller's list is left unchanged.
			var list = new List<LogWriter?>(writers);
			Int32 i = 0, n = m_count = list.Count;
			while(i < n)
			{
				LogWriter? writer = list![i];
				if(writer == null)
				{
					list.RemoveAt(i);
					// Stepping i back after RemoveAt keeps the next element from being skipped:
					// for [a, null, b], removing at 1 sets i to 0, the increment brings it to 1,
					// which now holds b, and m_count ends at 2.
					i--;
					n--;
					m_count--;
				}
				else
					writer.Level = level;

				i++;
			}

			m_Writers = list!;
		}

		public override String ToString()
		{
			return m_sourceName;
		}

		void IDisposable.Dispose()
		{
			for(Int32 i = 0, n = m_Writers.Count; i < n; i++)
				(m_Writers[i] as IDisposable)?.Dispose();
		}

		LogWriter LogWriter.this[String prefix] => new PrefixedLogWriter(this, prefix);

		Boolean LogWriter.IsDebugEnabled => m_level.IsDebugEnabled();

		Boolean LogWriter.IsVerboseEnabled => m_level.IsVerboseEnabled();

		LogLevel LogWriter.Level
		{
			get => m_level;
			set
			{
				m_level = value;

				for(Int32 i = 0, n = m_count; i < n; i++)
					m_Writers[i].Level = value;
			}
		}

		void LogWriter.Write(DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			// Inner writers share this level, so they only see lines that already pass this check.
			if(!m_level.Is(level))
				return;

			for(Int32 i = 0, n = m_count; i < n; i++)
				m_Writers[i].Write(utc, level, message, managedThreadId, ex);
		}
	}
}

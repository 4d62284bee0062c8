/*
 * Funnels log lines from many writers into one StreamWriter through a serialized async queue. Each
 * writer returned by GetLogWriter filters entries by its own level, formats them with the log
 * manager's default format and enqueues the text. The queue's Dequeue handler writes each line to
 * the stream. Dispose stops further writes, flushes the queue, then flushes and closes the stream;
 * later calls do nothing.
 */
using System;
using System.IO;
using Welnolin.Log;
using Welnolin.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Log
{
	[TODO("this should use the serialized async queue")]
	internal sealed class _SingleStreamWriterLogWriter : IDisposable
	{
		private bool m_disposed;
		/// <summary>
		/// Shared with every child writer; the Dequeue handler is attached once, in the
		/// constructor.
		/// </summary>
		private readonly SerializedAsyncQueue<string> m_Queue;
		private readonly StreamWriter m_StreamWriter;

		public _SingleStreamWriterLogWriter(StreamWriter streamWriter)
		{
			Constraints.NotNull(streamWriter, nameof(streamWriter));

			m_StreamWriter = streamWriter;
			m_Queue = Welnolin.Platform.Current.CreateSerializedAsyncQueue<string>();
			m_Queue.Dequeue += Queue_Dequeue;
		}

		public void Dispose()
		{
			if (m_disposed)
				return;

			// Set before flushing, so child writers stop enqueuing while the remaining lines
			// drain.
			m_disposed = true;

			// The queue is flushed and disposed before the writer is flushed and closed, so that
			// queued lines reach the stream first.
			using (m_StreamWriter)
			{
				m_Queue.Flush();
				m_Queue.Dispose();
				m_StreamWriter.Flush();
				m_StreamWriter.Close();
			}
		}

		/// <summary>
		/// Each call creates a new writer that holds the parent only to check its disposed flag.
		/// </summary>
		public LogWriter GetLogWriter(LogLevel level, string sourceName)
		{
			return new _LogWriter(this, level, sourceName, m_Queue);
		}

		private void Queue_Dequeue(string line)
		{
			try
			{
				m_StreamWriter.WriteLine(line);
			}
			catch (Exception)
			{
				// this is bad, we can't log it since this is a log writer...
			}
		}

		private sealed class _LogWriter : LogWriter
		{
			private readonly LogLevel m_level;
			private readonly _SingleStreamWriterLogWriter m_Parent;
			private readonly SerializedAsyncQueue<string> m_Queue;
			private readonly string m_sourceName;

			public _LogWriter(_SingleStreamWriterLogWriter parent, LogLevel level, string sourceName, SerializedAsyncQueue<string> queue)
			{
				m_Parent = parent;
				m_level = level;
				m_sourceName = sourceName;
				m_Queue = queue;
			}

			/// <summary>
			/// Each access creates a new prefixed wrapper around this writer.
			/// </summary>
			LogWriter LogWriter.this[string prefix] { get { return new PrefixedLogWriter(this, prefix); } }

			bool LogWriter.IsDebugEnabled { get { return m_level.IsDebugEnabled(); } }

			bool LogWriter.IsVerboseEnabled { get { return m_level.IsVerboseEnabled(); } }

			LogLevel LogWriter.Level
			{
				get { return m_level; }
				set { }
			}

			void LogWriter.Write(DateTimeOffset utc, LogLevel level, string message, int managedThreadId, Exception ex)
			{
				// Entries written after the parent is disposed are dropped before formatting.
				if (m_Parent.m_disposed)
					return;

				// Entries that the configured level does not admit are dropped without formatting.
				if (!m_level.Is(level))
					return;

				var logString = _LogManager.FormatDefaultLogString(utc, level, message, managedThreadId, ex, m_sourceName);

				m_Queue.Enqueue(logString);
			}
		}
	}
}

/*
 * Wraps another LogWriter so that each Write is packed into a LogMessage and posted to a
 * SynchronizationContext, then written to the inner writer there and not on the caller's thread.
 * The level and enabled checks pass straight through to the inner writer. Prefixed writers made by
 * the indexer share the same context.
 */
using System;
using System.Threading;
using Welnolin;
using Welnolin.Runtime;
using Welnolin.Log;
using Welnolin.Runtime.Platform.Common._Threading;

namespace Welnolin.Runtime.Platform.Common._Log
{
	internal sealed class _SyncronizedLogWriter : LogWriter
	{
		public _SyncronizedLogWriter( LogWriter logWriter, SynchronizationContext syncCtx = null )
		{
			m_LogWriter = logWriter;
			// When no context is given, each wrapper gets its own new serialized context.
			m_SynchronizationContext = syncCtx ?? new _SerializedSyncronizationContext( Welnolin.Platform.NullLogWriter );
			// The delegate is created once, so every Post reuses it.
			m_SendOrPostCallback = WriteInternal;
		}

		private readonly LogWriter m_LogWriter;
		private readonly SynchronizationContext m_SynchronizationContext;
		private readonly SendOrPostCallback m_SendOrPostCallback;

		void WriteInternal( object state )
		{
			LogMessage log = (LogMessage)state;
			m_LogWriter.Write(
				log.Utc
			,	log.Level
			,	log.Message
			,	log.ManagedThreadId
			,	log.Exception
			);
		}

		#region LogWriter Implementation

		LogWriter LogWriter.this[ string prefix ]
		{
			get
			{
				// Sharing the context sends messages from the parent and its prefixed writers
				// through one queue.
				return new _SyncronizedLogWriter( m_LogWriter[ prefix ], m_SynchronizationContext );
			}
		}

		bool LogWriter.IsDebugEnabled
		{
			get
			{
				return m_LogWriter.IsDebugEnabled;
			}
		}

		bool LogWriter.IsVerboseEnabled
		{
			get
			{
				return m_LogWriter.IsVerboseEnabled;
			}
		}

		LogLevel LogWriter.Level
		{
			get
			{
				return m_LogWriter.Level;
			}
			set
			{
				m_LogWriter.Level = value;
			}
		}

		void LogWriter.Write( DateTimeOffset local, LogLevel level, string message, int managedThreadId, System.Exception ex )
		{
			// Post returns without waiting for the write. The thread id is narrowed to short when
			// it is stored in the message.
			m_SynchronizationContext.Post( m_SendOrPostCallback, new LogMessage( local, level, message, (short)managedThreadId, ex ) );
		}

		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Threading;

namespace Welnolin.Runtime.Platform.Common._Threading
{
	/// <summary>
	/// Runs posted and sent callbacks one at a time, in order, on thread-pool threads; at most one
	/// worker drains the queue at any time.
	/// </summary>
	internal sealed class _SerializedSyncronizationContext : SynchronizationContext
	{
		private readonly LogWriter m_Log;
		private readonly Queue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
		private bool m_workerRunning;

		public _SerializedSyncronizationContext(LogWriter log)
		{
			m_Log = log;
		}

		public override SynchronizationContext CreateCopy()
		{
			// Copies share nothing, so their callbacks are not ordered with this context's.
			return new _SerializedSyncronizationContext(m_Log);
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			lock (m_Queue)
			{
				m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));

				if (m_workerRunning)
					return;

				m_workerRunning = true;
			}

			ThreadPool.QueueUserWorkItem(Worker);
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			// Queued behind earlier posts; the caller waits until its own callback has run.
			using (var done = new ManualResetEventSlim(false))
			{
				Exception error = null;

				Post((o) =>
				{
					try { d(o); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				}, state);

				done.Wait();

				if (error != null)
					throw error;
			}
		}

		private void Worker(object state)
		{
			SetSynchronizationContext(this);

			while (true)
			{
				KeyValuePair<SendOrPostCallback, object> item;

				lock (m_Queue)
				{
					if (m_Queue.Count == 0)
					{
						m_workerRunning = false;
						break;
					}

					item = m_Queue.Dequeue();
				}

				try
				{
					item.Key(item.Value);
				}
				catch (Exception ex)
				{
					// One failing callback is logged and does not stop the ones queued after it.
					m_Log.Error("unhandled exception in serialized synchronization context callback", ex);
				}
			}

			SetSynchronizationContext(null);
		}
	}
}

/*
 * Runs posted and sent callbacks one at a time, in arrival order, on a single dedicated background
 * thread that the first enqueue starts. Post returns at once, while Send blocks until the worker
 * has run the item or 30 seconds pass, signalled through a per-item monitor. Callback exceptions
 * are logged and do not stop the worker. Dispose stops new work, but items already queued still
 * run before the thread exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading
{
	internal sealed class _SingleThreadedSyncronizationContext : SynchronizationContext, IDisposable
	{
		private struct QueueItem
		{
			public readonly SendOrPostCallback Callback;
			/// <summary>
			/// Non-null only for Send; the worker pulses it after the callback to release the
			/// waiting caller.
			/// </summary>
			public readonly object PulseObject;
			public readonly object State;

			public QueueItem(SendOrPostCallback callback, object state, object pulseObject)
			{
				Callback = callback;
				State = state;
				PulseObject = pulseObject;
			}
		}

		readonly Queue<QueueItem> m_Queue = new Queue<QueueItem>();
		readonly Thread m_Thread;
		readonly bool m_threadAffinity;
		/// <summary>
		/// Cleared by Dispose, after which Add drops new items and the worker exits once the queue
		/// is empty.
		/// </summary>
		bool m_running = true;

		public _SingleThreadedSyncronizationContext(bool threadAffinity = false, string threadName = null, ThreadPriority priority = ThreadPriority.Normal, ApartmentState? apartmentState = default(ApartmentState?))
		{
			m_threadAffinity = threadAffinity;

			m_Thread = new Thread(Worker) { IsBackground = true, Name = threadName ?? "SingleThreadedSyncronizationContext", Priority = priority, };

			if (apartmentState != null)
				m_Thread.SetApartmentState(apartmentState.GetValueOrDefault());
		}

		public override SynchronizationContext CreateCopy()
		{
			return new _SingleThreadedSyncronizationContext(m_threadAffinity,
				priority: m_Thread.Priority);
		}

		public void Dispose()
		{
			m_running = false;

			lock (m_Queue)
				Monitor.Pulse(m_Queue);
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			Add(d, state, false);
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			Add(d, state, true);
		}

		private void Add(SendOrPostCallback d, object state, bool isSend)
		{
			var pulseObject = default(object);

			if (isSend)
			{
				pulseObject = new object();
				// The sender holds this monitor before enqueuing, so the worker cannot pulse it
				// until Monitor.Wait below releases it, and the signal cannot be missed.
				Monitor.Enter(pulseObject);
			}

			lock (m_Queue)
			{
				if (!m_running)
					return;

				m_Queue.Enqueue(new QueueItem(d, state, pulseObject));

				// The thread is started on the first enqueue; otherwise the worker is either
				// waiting on m_Queue or busy, and the pulse wakes it if it is waiting.
				if ((m_Thread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0)
				{
					m_Thread.Start();
				}
				else
				{
					// has to be sleeping in queue wait
					Monitor.Pulse(m_Queue);
				}
			}

			// A Send that times out after 30000 ms returns as if the item were done, while the
			// callback may still run later.
			if (isSend)
			{
				// wait until processed

				Monitor.Wait(pulseObject, 30000);
				Monitor.Exit(pulseObject);
			}
		}

		private void Worker(object state)
		{
			try
			{
				// Affinity is begun here because BeginThreadAffinity applies to the calling
				// thread, which is the worker.
				if (m_threadAffinity)
					Thread.BeginThreadAffinity();

				while (true)
				{
					QueueItem item;

					lock (m_Queue)
					{
						// Waits for work and rechecks after each wake; the loop ends only when the
						// queue is empty and Dispose has run, so queued items are drained first.
						if (m_Queue.Count == 0)
						{
							if (!m_running)
								break;

							do { Monitor.Wait(m_Queue); }
							while (m_running && m_Queue.Count == 0);

							if (m_Queue.Count == 0)
								break;
						}

						item = m_Queue.Dequeue();
					}

					try
					{
						try
						{
							item.Callback(item.State);
						}
						catch (Exception x)
						{
							Welnolin.Platform.Current.PlatformLogWriter.Error(string.Format("unhandled exception SingleThreadedSyncronizationContext worker; invoked callback: {0}.{1}", item.Callback.Target?.GetType().FullName, item.Callback.Method), x);
						}
					}
					finally
					{
						// Pulses even when the callback threw, so a blocked Send is released
						// either way.
						if (item.PulseObject != null) lock (item.PulseObject)
							Monitor.Pulse(item.PulseObject);
					}
				};

				if (m_threadAffinity)
					Thread.EndThreadAffinity();
			}
			catch (Exception x)
			{
				try
				{
					Welnolin.Platform.Current.PlatformLogWriter.Critical("unhandled exception SingleThreadedSyncronizationContext worker", x);
				}
				catch
				{
				}
			}
		}
	}
}

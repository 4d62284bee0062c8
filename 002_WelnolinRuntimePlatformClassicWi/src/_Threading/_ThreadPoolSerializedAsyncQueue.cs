/*
 * Buffers items in a locked queue and sets a running flag on the first Enqueue. Flush does
 * nothing. Dispose discards the buffered items once, and later calls return early.
 */
using System;
using System.Collections.Generic;
using Welnolin.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading
{
	[TODO]
	internal sealed class _ThreadPoolSerializedAsyncQueue<T> : SerializedAsyncQueue<T>, IDisposable
	{
		private bool m_disposed;
		private bool m_workerRunning;
		private readonly Queue<T> m_Queue = new Queue<T>();

		public event Action<T> Dequeue;

		public _ThreadPoolSerializedAsyncQueue()
		{

		}

		public void Dispose()
		{
			if (m_disposed)
				return;

			m_disposed = true;

			lock (m_Queue)
				m_Queue.Clear();
		}

		public void Enqueue(T item)
		{
			lock (m_Queue)
			{
				m_Queue.Enqueue(item);

				if (!m_workerRunning)
				{
					m_workerRunning = true;
				}
			}
		}

		public void Flush()
		{
		}
	}
}

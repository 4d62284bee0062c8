/*
 * Gives async mutual exclusion over a semaphore whose maximum count is one: EnterAsync waits for
 * the single slot and Exit returns it, and passing false starts the lock held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Threading
{
	public sealed class AsyncLock2 : IDisposable
	{
		private bool m_disposed;
		
		private readonly SemaphoreSlim m_Semaphore;
		
		public AsyncLock2(bool signalled = true)
		{
			m_Semaphore = new SemaphoreSlim(signalled ? 1 : 0, 1);
		}
		
		public void Dispose()
		{
			if (m_disposed)
			{
				return;
			}
		
			m_disposed = true;
			m_Semaphore.Dispose();
		}
		
		public Task EnterAsync(CancellationToken cancellationToken = default)
		{
			return m_Semaphore.WaitAsync(cancellationToken);
		}
		
		public void Exit()
		{
			if (m_disposed)
			{
				return;
			}
		
			// Releasing only at count zero turns extra Exit calls into no-ops instead of
			// SemaphoreFullException.
			if (m_Semaphore.CurrentCount == 0)
			{
				m_Semaphore.Release();
			}
		}
	}
}

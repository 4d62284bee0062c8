/*
 * Hands out MemorySpool instances of one fixed buffer size, reusing released ones in the order
 * they came back and creating a new one when none is queued. Released spools are queued as they
 * are, positions included.
 */
using System;
namespace Welnolin.IO
{
	using System.Collections.Generic;

	public sealed class MemorySpoolPool
	{
		private readonly Int32 m_bufferSize;
		private readonly Queue<MemorySpool> m_Queue = new Queue<MemorySpool>();

		public MemorySpoolPool(Int32 bufferSize)
		{
			Constraints.PositiveInteger(bufferSize);

			m_bufferSize = bufferSize;
		}

		public MemorySpool Aquire()
		{
			lock(m_Queue)
			{
				if(m_Queue.Count == 0)
					return new MemorySpool(m_bufferSize);

				return m_Queue.Dequeue();
			}
		}

		public void Release(MemorySpool spool)
		{
			Constraints.NotNull(spool);

			lock(m_Queue)
			{
				m_Queue.Enqueue(spool);
			}
		}
	}
}

/*
 * Delivers enqueued items to the Dequeue handlers one at a time, in FIFO order, on a background
 * task. Enqueue starts a worker only when none is running, and the worker drains the queue until
 * it finds it empty. Both steps happen under the queue lock, so at most one worker runs at a time.
 * Dispose stops the loop at its next check and drops pending items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welnolin.Threading
{
    internal sealed class DefaultSerializedAsyncQueue<T> : SerializedAsyncQueue<T>
    {
        private readonly Queue<T> m_Queue = new Queue<T>();

        private bool m_disposed;
        private readonly LogWriter m_Log;
        /// <summary>
        /// Read and written only under the queue lock. The worker clears it in the same locked step
        /// that finds the queue empty, so an Enqueue that follows will start a new worker.
        /// </summary>
        private bool m_workerRunning;

        public event Action<T> Dequeue;

        public DefaultSerializedAsyncQueue(LogWriter log)
        {
            m_Log = log;
        }

        public void Dispose()
        {
            if (m_disposed)
                return;

            m_disposed = true;
            m_Queue.Clear();
            m_Queue.TrimExcess();
            Dequeue = null;
        }

        public void Enqueue(T item)
        {
            bool startWorker;

            lock (m_Queue)
            {
                // A non-empty queue implies that a worker is already running, so only an empty,
                // idle queue needs a new worker.
                if (startWorker = ((m_Queue.Count == 0) && !m_workerRunning))
                    m_workerRunning = true;

                m_Queue.Enqueue(item);
            }

            if (startWorker)
                WorkerAsync().SuppressContextFlow().Forget();
        }

        public void Flush() { }

        private void Worker()
        {
            var item = default(T);

            while (!m_disposed)
            {
                lock (m_Queue)
                {
                    if (m_Queue.Count == 0)
                    {
                        m_workerRunning = false;
                        break;
                    }

                    item = m_Queue.Dequeue();
                }

                // The handler list is read once into a local, so a concurrent unsubscribe or
                // Dispose cannot make it null between the check and the call.
                var dequeue = Dequeue;

                if (dequeue != null)
                {
                    try
                    {
                        dequeue(item);
                    }
                    catch (Exception e)
                    {
                        // A handler exception is logged, and the loop continues with the next
                        // item.
                        m_Log.Critical("SerializedAsyncQueue: unhandled exception", e);
                    }
                }
            }
        }

        private async Task WorkerAsync()
        {
            // Yielding first makes Enqueue return before any handler runs, even for the item that
            // started the worker.
            await Task.Yield();
            Worker();
        }
    }
}

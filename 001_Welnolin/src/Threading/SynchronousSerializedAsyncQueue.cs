/*
 * A queue that calls its Dequeue handlers on the caller's thread during Enqueue. An item enqueued
 * with no handlers attached is dropped, and Flush and Dispose do nothing.
 */
using System;

namespace Welnolin.Threading
{
    public sealed class SynchronousSerializedAsyncQueue<T> : SerializedAsyncQueue<T>
    {
        public event Action<T> Dequeue;
        public void Dispose() { }

        public void Enqueue(T item)
        {
            var dequeue = Dequeue;
            dequeue?.Invoke(item);
        }

        public void Flush() { }
    }
}

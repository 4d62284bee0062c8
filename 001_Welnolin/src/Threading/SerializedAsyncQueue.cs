/*
 * Items go in through Enqueue and come out through the Dequeue event.
 */
using System;

namespace Welnolin.Threading
{
    public interface SerializedAsyncQueue<T> : IDisposable
    {
        event Action<T> Dequeue;

        void Enqueue(T item);

        void Flush();
    }
}

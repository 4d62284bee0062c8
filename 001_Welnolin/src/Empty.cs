using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Welnolin
{
    /// <summary>
    /// Shared immutable "nothing" instances, so callers need not allocate empty objects.
    /// </summary>
    public static class Empty
    {
        private sealed class _Disposable : IDisposable
        {
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Disposing it does nothing.
        /// </summary>
        public static readonly IDisposable Disposable = new _Disposable();

        /// <summary>
        /// An already completed task.
        /// </summary>
        public static readonly Task Task = System.Threading.Tasks.Task.FromResult(true);
    }

    public static class Empty<T>
    {
        public static readonly T[] Array = new T[0];

        public static readonly IReadOnlyList<T> ReadOnlyList = Array;

        public static readonly IEnumerable<T> Enumerable = Array;
    }

    public static class Empty<TKey, TValue>
    {
        public static readonly IReadOnlyDictionary<TKey, TValue> ReadOnlyDictionary
            = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
    }
}

using System;
using System.Collections.Generic;

namespace Welnolin.Collections.Specialized
{
    /// <summary>
    /// A process-wide pool of reusable T instances. GetInstance takes one (or makes a new one);
    /// disposing the Item returns it. The user leaves the instance clean before disposing.
    /// </summary>
    public static class GlobalGenericPool<T> where T : class, new()
    {
        private const int MaxPooled = 16;

        private static readonly Stack<T> ms_Items = new Stack<T>();

        public struct Item : IDisposable
        {
            public readonly T Value;

            internal Item(T value)
            {
                Value = value;
            }

            public void Dispose()
            {
                lock (ms_Items)
                {
                    if (Value != null && ms_Items.Count < MaxPooled)
                        ms_Items.Push(Value);
                }
            }
        }

        public static Item GetInstance()
        {
            lock (ms_Items)
            {
                if (ms_Items.Count > 0)
                    return new Item(ms_Items.Pop());
            }
            return new Item(new T());
        }
    }
}

using System;
using System.Threading.Tasks;

namespace Welnolin
{
    /// <summary>
    /// Runs asynchronous work to completion from synchronous code. The work starts on the thread
    /// pool, so continuations never wait for the blocked caller's synchronization context;
    /// exceptions are rethrown unwrapped.
    /// </summary>
    public static class AsyncHelper
    {
        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}

using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Welnolin
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Formats with the invariant culture, e.g. "id={0}".f(7) gives "id=7".
        /// </summary>
        public static string f(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string Frmt(this string format, params object[] args)
        {
            return f(format, args);
        }

        public static ErrorCode ConvertHttpCode(this int http)
        {
            return Utility2.ConvertHttpCode(http);
        }

        internal static string EscapeWithSlash(this string value)
        {
            return Utility2.EscapeWithSlash(value);
        }

        /// <summary>
        /// Awaiting the result does not resume on the captured synchronization context.
        /// </summary>
        public static ConfiguredTaskAwaitable SuppressContextFlow(this Task task)
        {
            return task.ConfigureAwait(false);
        }

        public static ConfiguredTaskAwaitable<T> SuppressContextFlow<T>(this Task<T> task)
        {
            return task.ConfigureAwait(false);
        }

        /// <summary>
        /// Lets a task run on without being awaited. Its exception is observed, so it never
        /// surfaces as an unobserved task exception.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        public static void Forget(this ConfiguredTaskAwaitable awaitable)
        {
            var awaiter = awaitable.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try { awaiter.GetResult(); }
                catch (Exception) { }
            });
        }

        public static void Forget<T>(this ConfiguredTaskAwaitable<T> awaitable)
        {
            var awaiter = awaitable.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try { awaiter.GetResult(); }
                catch (Exception) { }
            });
        }
    }
}

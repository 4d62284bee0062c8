using System;
using System.Text;

namespace Welnolin
{
    public static class Utility
    {
        /// <summary>
        /// Disposes every non-null item in order. A failing Dispose is logged to the platform log
        /// (when there is one) and does not stop the remaining items.
        /// </summary>
        public static void SafeDispose(params IDisposable[] items)
        {
            if (items == null)
                return;

            foreach (var item in items)
            {
                try
                {
                    item?.Dispose();
                }
                catch (Exception ex)
                {
                    if (Platform.HasBeenInitialized)
                        Platform.Current.PlatformLogWriter.Warn("SafeDispose: " + item.GetType().FullName + ": " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, joined with
        /// " --> ".
        /// </summary>
        public static string GetExceptionMessage(Exception ex)
        {
            var sb = new StringBuilder();
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" --> ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }
    }
}

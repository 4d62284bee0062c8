using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    public static class Extensions
    {
        public static string OrEmpty(this string value) => value ?? string.Empty;

        /// <summary>
        /// The time of day on today's date.
        /// </summary>
        public static DateTime ToDateTime(this TimeSpan timeOfDay) => DateTime.Today + timeOfDay;

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}

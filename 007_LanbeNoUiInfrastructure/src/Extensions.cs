using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    public static class Extensions
    {
        public static string OrEmpty(this string value) => value ?? string.Empty;

        /// <summary>
        /// The text cut to at most maxLength characters; null gives an empty string.
        /// </summary>
        public static string AtmostOrEmpty(this string value, int maxLength)
            => value == null ? string.Empty : value.Length <= maxLength ? value : value.Substring(0, maxLength);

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

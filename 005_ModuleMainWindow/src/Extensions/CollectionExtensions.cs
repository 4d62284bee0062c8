using System;
using System.Collections.Generic;

namespace Welnolin.Collections.Generic
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Index of the first item that matches, or -1.
        /// </summary>
        public static int FindIndex<T>(this IList<T> list, Predicate<T> match)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (match(list[i]))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Whether any item matches.
        /// </summary>
        public static bool Contains<T>(this IList<T> list, Predicate<T> match) => list.FindIndex(match) >= 0;
    }
}

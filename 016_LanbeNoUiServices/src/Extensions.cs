using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Services.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Sorts the list in place by its items' own order; equal items keep their order.
        /// </summary>
        public static void BubbleSort<T>(this IList<T> list) where T : IComparable
        {
            for (var end = list.Count - 1; end > 0; end--)
            {
                var swapped = false;
                for (var i = 0; i < end; i++)
                {
                    if (list[i].CompareTo(list[i + 1]) <= 0)
                        continue;
                    (list[i], list[i + 1]) = (list[i + 1], list[i]);
                    swapped = true;
                }
                if (!swapped)
                    return;
            }
        }
    }
}

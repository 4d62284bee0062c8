using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Welnolin.Collections.Generic
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>
        /// Sorts the collection in place, keeping the order of equal items, by moving items so
        /// bound views follow the moves instead of a reset.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sorted = collection.OrderBy(x => x, Comparer<T>.Create(comparison)).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var index = collection.IndexOf(sorted[i]);
                if (index != i)
                    collection.Move(index, i);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace LFSRecord2.Misc
{
    /// <summary>
    /// An ObservableCollection that can sort itself in place (by moving its items, so that bound views follow).
    /// </summary>
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Initializes a new instance holding the given items.
        /// </summary>
        public SortableObservableCollection(IEnumerable<T> collection)
            : base(collection)
        {
        }

        /// <summary>
        /// Sorts the items by a key (a stable sort).
        /// </summary>
        public void Sort<TKey>(Func<T, TKey> keySelector, ListSortDirection direction)
        {
            List<T> sorted = (direction == ListSortDirection.Ascending ? this.OrderBy(keySelector) : this.OrderByDescending(keySelector)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int oldIndex = IndexOf(sorted[i]);
                if (oldIndex != i)
                {
                    Move(oldIndex, i);
                }
            }
        }
    }
}

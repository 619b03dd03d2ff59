// Stand-in for DigitalRune's CollectionHelper, written from the project's calls.
using System;
using System.Collections.Generic;

namespace DigitalRune.Collections
{
    public static class CollectionHelper
    {
        /// <summary>Adds the items, in order, to the end of the collection.</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            if (items == null) throw new ArgumentNullException(nameof(items));
            foreach (var item in items)
                collection.Add(item);
        }
    }
}

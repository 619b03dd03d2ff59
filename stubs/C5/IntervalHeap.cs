// Stand-in for C5's IntervalHeap<T>, written from the project's calls: a binary min-heap behind the called members.
using System;
using System.Collections;
using System.Collections.Generic;

namespace C5
{
    /// <summary>A priority queue ordered by the comparer; equal items are all kept.</summary>
    public class IntervalHeap<T> : IEnumerable<T>
    {
        private readonly IComparer<T> _comparer;
        private readonly List<T> _items = new List<T>();

        public IntervalHeap(IComparer<T> comparer)
        {
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        public int Count => _items.Count;

        /// <summary>Adds the item; always true (duplicates are kept).</summary>
        public bool Add(T item)
        {
            _items.Add(item);
            int i = _items.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (_comparer.Compare(_items[i], _items[parent]) >= 0) break;
                Swap(i, parent);
                i = parent;
            }
            return true;
        }

        /// <summary>The smallest item, left in the heap.</summary>
        public T FindMin()
        {
            if (_items.Count == 0) throw new InvalidOperationException("The heap is empty.");
            return _items[0];
        }

        /// <summary>Removes and returns the smallest item.</summary>
        public T DeleteMin()
        {
            T min = FindMin();
            int last = _items.Count - 1;
            _items[0] = _items[last];
            _items.RemoveAt(last);

            int i = 0;
            while (true)
            {
                int left = 2 * i + 1, right = left + 1, smallest = i;
                if (left < _items.Count && _comparer.Compare(_items[left], _items[smallest]) < 0) smallest = left;
                if (right < _items.Count && _comparer.Compare(_items[right], _items[smallest]) < 0) smallest = right;
                if (smallest == i) break;
                Swap(i, smallest);
                i = smallest;
            }
            return min;
        }

        /// <summary>The items in no set order.</summary>
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Swap(int a, int b)
        {
            T tmp = _items[a];
            _items[a] = _items[b];
            _items[b] = tmp;
        }
    }
}

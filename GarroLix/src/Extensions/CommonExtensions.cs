/*
 * Walks an AlignersLinkedList from First along Next and returns the zero-based position of the
 * first node whose Value equals item, or -1 when none does.
 */
using System;

namespace GarroLix.Extensions
{
    public static class CommonExtensions
    {
        public static int IndexOf<T>(this Modeling.AlignersLinkedList list, T item)
        {
            int index = 0;
            var current = list.First;
            while (current != null)
            {
                // Equals is called on item, so a null item throws once the list has a node.
                if (item.Equals(current.Value))
                    return index;

                current = current.Next;
                ++index;
            }
            return -1;
        }
    }
}

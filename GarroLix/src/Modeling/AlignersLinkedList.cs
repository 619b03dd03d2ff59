/*
 * A linked list of aligners with key-based lookup, where each key is read from the aligner's own
 * Key, that is, its position in its tooth's list.
 */
using System.Collections.Generic;
using System.Linq;
using GarroLix.Common;


namespace GarroLix.Modeling
{
    public class AlignersLinkedList : LinkedList<Aligner>
    {
        public IEnumerable<int> Keys => this.Select(p => p.Key);

        public AlignersLinkedList(Tooth myTooth)
        {
            
        }

        public Aligner this[int key]
        {
            get
            {
                // Linear scan; Enumerable.First throws InvalidOperationException when no aligner
                // has this key, so check ContainsKey first.
                return this.First(p => p.Key == key);
            }
        }

        public LinkedListNode<Aligner> this[Aligner aligner] => Find(aligner);

        public bool ContainsKey(int section)
        {
            return this.Any(p => p.Key == section);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using DalreMex.Modeling;

namespace DalreMex.Aligners
{
    /// <summary>
    /// A tooth's aligners in stage order, also reachable by stage key.
    /// </summary>
    public class AlignersLinkedList : LinkedList<Aligner>
    {
        public IEnumerable<int> Keys => this.Select(p => p.Key);

        public AlignersLinkedList(ToothGalronexVisual3D myTooth)
        {
        }

        /// <summary>
        /// Throws when no aligner has that key; check with ContainsKey first.
        /// </summary>
        public Aligner this[int key] => this.First(p => p.Key == key);

        public LinkedListNode<Aligner> this[Aligner aligner] => Find(aligner);

        public bool ContainsKey(int section)
        {
            return this.Any(p => p.Key == section);
        }

        /// <summary>A copy with each aligner's light clone (matrix and speed), as ToothGalronexVisual3D.SimpleClone keeps them.</summary>
        public AlignersLinkedList Clone()
        {
            var copy = new AlignersLinkedList(null);
            foreach (var aligner in this)
                copy.AddLast((Aligner)aligner.SimpleClone(aligner.Key));
            return copy;
        }
    }
}

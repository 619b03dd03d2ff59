/*
 * Treats revisions as equal when they refer to the same Visual3D and hashes that visual, so
 * hash-based collections key revisions by visual.
 */
using System.Collections.Generic;

namespace DalreMex.Modifications
{
    public class RevisionsComparer : IEqualityComparer<IRevision>
    {
        public bool Equals(IRevision x, IRevision y)
        {
            return Equals(x.Visual3D, y.Visual3D);
        }

        public int GetHashCode(IRevision obj)
        {
            return obj.Visual3D.GetHashCode();
        }
    }
}

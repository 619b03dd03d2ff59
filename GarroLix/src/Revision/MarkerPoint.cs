/*
 * Groups an index, a geometry position and a BracketHit, with no behavior of its own.
 */
using g3;
using System;
using System.Windows.Media.Media3D;

namespace GarroLix.Revision
{
    public class MarkerPoint
    {
        public int Index { get; set; }
        public int GeometryPosition { get; set; }
        public BracketHit BracketHit { get; set; }
    }

}

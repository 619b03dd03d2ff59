/*
 * Holds a 3D point with an optional vector and a section number; the one-argument constructor
 * leaves Vector3D null and Section zero.
 */
using g3;

namespace GarroLix.Modeling
{
    public class StrPointVectorInt
    {
        public StrPointVectorInt(Vector3d point3D)
        {
            Point3D = point3D;
        }

        public StrPointVectorInt(Vector3d point3D, Vector3d? vector, int Section)
        {
            Point3D = point3D;
            Vector3D = vector;
            this.Section = Section;
        }

        public Vector3d Point3D { get; set; }

        public Vector3d? Vector3D { get; set; }

        public int Section { get; set; }
        
    }
}

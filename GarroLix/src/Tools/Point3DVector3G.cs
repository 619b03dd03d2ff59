/*
 * Pairs a 3D point with an optional direction vector and a section number; the one-argument
 * constructor leaves Vector3D null and Section at zero.
 */
using g3;

namespace GarroLix.Tools
{
    public class Point3DVector3G
    {
        public Point3DVector3G(Vector3d point3D)
        {
            Point3D = point3D;
        }
        public Point3DVector3G(Vector3d point3D, Vector3d? vector, int Section)
        {
            Point3D = point3D;
            Vector3D = vector;
            this.Section=Section;
        }

        public Vector3d Point3D { get; set; }
        public Vector3d? Vector3D { get; set; }
        public int Section { get; set; }
    }
}

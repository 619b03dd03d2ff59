/*
 * Holds one wire's saved state: the plane matrix and the left and right control points, which are
 * matched by index when loaded.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling

{
    public class CloudWireRevision
    {
        public Matrix3D PlaneTransform3D { get; set; }
        public IEnumerable<Point3D> LeftManipulators { get; set; }
        public IEnumerable<Point3D> RightManipulators { get; set; }
    }
}

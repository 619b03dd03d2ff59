/*
 * Holds one penetration record: the Mesial side flag, two matrices, the depth, a SelfCalculated
 * flag, an optional MiddlePoint and the section number, all as plain settable properties.
 */
namespace DalreMex.Modeling
{
    using System.Windows.Media.Media3D;

    public class ToothPenetrationData
    {
        public bool Mesial { get; set; }

        public Matrix3D Transformation { get; set; }
        public Matrix3D SideTransformation { get; set; }

        public double Penetration { get; set; }
        public bool SelfCalculated { get; set; }

        public Point3D? MiddlePoint { get; set; }
        public int Section { get; set; }

        public ToothPenetrationData()
        {
        }
    }


}

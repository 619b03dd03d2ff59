/*
 * Converts a string-based penetration record into ToothPenetrationData. Both transforms are parsed
 * with ToMatrix4f and the middle point with ToVector3f; the other fields are copied as they are.
 */
using GarroLix.Modeling;
using g3;
using System.Windows.Media.Media3D;
using GarroLix.Extensions;

namespace GarroLix.Revision
{
    public class ToothPenetrationDataString
    {
        public bool Mesial { get; set; }
        public string Transformation { get; set; }
        public string SideTransformation { get; set; }
        public double Penetration { get; set; }
        public bool SelfCalculated { get; set; }
        public string MiddlePoint { get; set; }
        public ToothPenetrationData ToRevision()
        {
            return new ToothPenetrationData
            {
                Mesial = Mesial,
                MiddlePoint = MiddlePoint?.ToVector3f(),
                Penetration = Penetration,
                SelfCalculated = SelfCalculated,
                SideTransformation = SideTransformation.ToMatrix4f(),
                Transformation = Transformation.ToMatrix4f()
            };
        }
    }
    public class ToothPenetrationData
    {
        public bool Mesial { get; set; }
        public Matrix4f Transformation { get; set; }
        public Matrix4f SideTransformation { get; set; }
        public double Penetration { get; set; }
        public bool SelfCalculated { get; set; }
        public Vector3d? MiddlePoint { get; set; }
    }



}

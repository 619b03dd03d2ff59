using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    /// <summary>
    /// The stages of a three-point fit: a translation, two rotations and their combination.
    /// </summary>
    public class TriTransformation
    {
        public Vector3D Translation { get; set; }
        public Vector3D FirstRotationAxis { get; set; }
        public double AngleBetweenPoint1AndPoint2SourceDest { get; set; }
        public Vector3D SecondRotationAxis { get; set; }
        public double SecondAngle { get; set; }
        public Transform3D FinalTransformation { get; set; }
    }
}

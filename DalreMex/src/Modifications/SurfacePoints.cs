using System.Windows.Media.Media3D;

namespace DalreMex.Modifications
{
    /// <summary>A probe point on a bracket pad and the axis the tooth turns about to bring its surface onto it (MoveToBracket).</summary>
    public class SurfacePoints
    {
        public Point3D Point3D { get; set; }
        public Vector3D RotationAxis { get; set; }
        /// <summary>Turn by half the measured angle (the second probe on the same axis).</summary>
        public bool Half { get; set; }
    }
}

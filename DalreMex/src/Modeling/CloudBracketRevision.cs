using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    /// <summary>
    /// Saved state of a bracket: its pose, tooth, wire point, side, torque and catalogue points.
    /// </summary>
    public class CloudBracketRevision
    {
        public Matrix3D PostTreatmentTransform3D { get; set; }
        public string MyTooth { get; set; }
        public int NearestWirePoint { get; set; }
        public Quadrant? Quadrant { get; set; }
        public bool Removed { get; set; }
        public double Torque { get; set; }
        public Bracket BracketPointsFromCloud { get; set; }
    }
}

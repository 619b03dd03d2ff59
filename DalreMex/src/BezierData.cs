using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// The two control points of a curve segment through a point, and the lengths of the segments
    /// either side of it.
    /// </summary>
    public class BezierData
    {
        public Point C1 { get; set; }
        public Point C2 { get; set; }
        public double L1 { get; set; }
        public double L2 { get; set; }
    }
}

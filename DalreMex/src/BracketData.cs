/*
 * Holds one bracket's optional quadrant, center point, removed flag and torque value as plain
 * settable properties.
 */
using DalreMex.Modeling;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class BracketData
    {
        public Quadrant? Quadrant { get; set; }
        public Point3D BracketCenter { get; set; }
        public bool Removed { get; set; }
        public double Torque { get; set; }
    }
}

/*
 * Stores a distance together with the closest point on each of two contacts; the parameterless
 * constructor leaves Distance at 0 and both points at the origin.
 */
using GarroLix.Modeling;
using System.Windows.Media.Effects;
using DigitalRune.Geometry;
using System.Windows.Media.Media3D;
using DigitalRune.Mathematics.Algebra;

namespace DalreMex.Modeling
{
    public class _distanceInformation
    {

        public _distanceInformation() { }
        public _distanceInformation(double d, Point3D p0, Point3D p1) 
        {
            Distance = d;
            Contact0Closest = p0; 
            Contact1Closest = p1; 
        }

        public double Distance { get; set; }
        public Point3D Contact0Closest { get; set; }
        public Point3D Contact1Closest { get; set; }
    }
}

/*
 * Plain holder for four 3D points: upper and lower incisal points, and upper and lower edge
 * points.
 */
using GarroLix.Modeling;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class OBOJMeasurementData      
    {
        public Point3D UpperIncisal { get; set; }
        public Point3D LowerIncisal { get; set; }
        public Point3D UpperEdge { get; set; }
        public Point3D LowerEdge { get; set; }
      
    }
}

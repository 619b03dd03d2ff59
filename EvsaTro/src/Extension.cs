/*
 * Small helpers on WPF 3D types that round a point, measure the distance between two points and
 * find the middle of a bounding box.
 */
using System;
using System.Windows.Media.Media3D;
using g3;
using HelixToolkit.Wpf;

namespace EvsaTro

{
    public static class Extension
    {
        // round a point double value to 4 decimal places
        public static Point3D Round(this Point3D point)
        {
            // Math.Round without a mode rounds exact midpoints to the even digit.
            double roundedX = Math.Round(point.X, 4);
            double roundedY = Math.Round(point.Y, 4);
            double roundedZ = Math.Round(point.Z, 4);
            return new Point3D(roundedX, roundedY, roundedZ);
        }

        public static double MyDistanceTo(this Point3D p1, Point3D p2)
        {
            return (p2 - p1).Length;
        }
        
        public static Point3D GetCenter(this Rect3D bounds)
        {
            // Minimum corner plus half of each size: X 2 with SizeX 4 gives a centre X of 4.
            return new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        }

        public static Point3D Shorten(this Point3D longPoint3D) 
        { 
            return longPoint3D;
        }
    }
}

/*
 * Plain settable holder that pairs a 3-D point with an integer index.
 */
using System;
using System.Windows;

using System.Windows.Media.Animation;

using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace DalreMex.Tools
{
    public class OrientationPoint
    {
        public int Index { get; set; }
        public Point3D Point { get; set; }
    }
}

/*
 * A rectangular tube visual for an arch wire that keeps a reference to its wire visual.
 */
using HelixToolkit.Wpf;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class ArchWireVisual3D : RectangularTubeVisual3D
    {
        public ArchWireVisual3D(double x, double y) : base(x, y)
        {
        }
        public WireGalronexVisual3D Wire { get; set; }
    }
}

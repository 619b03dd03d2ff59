/*
 * A tube visual type that adds no behavior to the HelixToolkit tube.
 */
using HelixToolkit.Wpf;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class MarkerTube : TubeVisual3D
    {
        public MarkerTube()
        {
        }
    }
}

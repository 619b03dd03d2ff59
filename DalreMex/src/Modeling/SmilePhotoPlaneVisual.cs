/*
 * An empty model visual type that adds nothing to ModelVisual3D beyond a default constructor.
 */
using GarroTor;
using GarroLix;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class SmilePhotoPlaneVisual : ModelVisual3D
    {
        public SmilePhotoPlaneVisual() : base()
        {
        }
    }
}

/*
 * Represents a plane in the 3D viewport that is shown only while wire-plane edit mode is on. Its
 * orientation comes straight from its own Transform, and its inclination is the angle between the
 * transformed Z axis and the world Z axis.
 */
using HelixToolkit.Wpf;
using MathEngine;
using System.Windows;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public sealed class WirePlaneGalronexVisual3D : GalronexVisual3D
    {
        /// <summary>
        /// Both conditions must hold, so turning edit mode off hides the plane even when the base
        /// class would show it.
        /// </summary>
        public override bool ShouldBeOnScreen { get { return base.ShouldBeOnScreen && GalronexViewPort.WirePlaneEditMode.IsChecked; } }

        public Transform3D OriginalTransform { get; set; }

        public WirePlaneGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content) : base(index, parentTheModel, galronexViewPort, content)
        {
            Paint();
        }

        protected override void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
           
        }

        public override void Show()
        {
            base.Show();
        }

        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            base.GalronexViewPort_VisualSelected(sender, e);
            if (IsSelected)
            {
                if (e.Point != null)
                {
                    MeshBuilder mb = new MeshBuilder();
                    mb.AddEllipsoid(e.Point.Value, .7, .7, .7, 20, 10);
                }
            }
        }

        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            // The argument is ignored, so the result depends only on this visual's own Transform.
            return Transform;
        }

        public Point3D Location { get; set; }
        public Size3D Size { get; set; }

        public Model3D BackupContent { get; set; }

        public Vector3D GetPlaneVector3D()
        {
            // The local Z axis serves as the plane's normal; transforming a vector applies
            // rotation and scale but not translation.
            return GetFinalTransform3D().Transform(new Vector3D(0, 0, 1));
        }

        public double GetInclination()
        {
            Vector3D currentVector = GetPlaneVector3D();
            // The result is in degrees, from 0 to 180: an untilted plane gives 0, and one rotated
            // 30 degrees about X gives 30.
            return Vector3D.AngleBetween(new Vector3D(0, 0, 1), currentVector);
        }
    }
}

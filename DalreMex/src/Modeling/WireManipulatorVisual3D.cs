/*
 * Draggable sphere handle for a wire, drawn in the wire's container and paired with a partner
 * handle. The constructor builds a unit-radius blue ellipsoid at the given center, hooks the
 * viewport's selection and mouse-move events, and adds the handle to the container through Paint.
 * While the viewport reports this handle as the pressed visual, each mouse move snaps to the
 * nearest point on a WirePlaneArcadVisual3D. It then sets this handle's offset and a mirrored
 * offset on the partner, composes both with the plane transform, and raises Transformed on both
 * handles.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modifications;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public class WireManipulatorVisual3D : ModelVisual3D, IClickable
    {
        private readonly Point3D _centerPoint3D;
        private readonly ManipulatorType _manipulatorType;

        private readonly WireArcadVisual3D _wireArcadVisual3D;

        public event EventHandler<EventArgs> Transformed;
        protected virtual void OnTransformed()
        {
            var handler = Transformed;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public WireManipulatorVisual3D(Point3D centerPoint3D,
       ManipulatorType manipulatorType, WireArcadVisual3D wireArcadVisual3D)
        {
            // Starts as an identity matrix, so OriginalTransformCenter equals the raw center
            // before the first drag.
            OriginalTransform3D = new MatrixTransform3D();
            _centerPoint3D = centerPoint3D;
            _manipulatorType = manipulatorType;
            _wireArcadVisual3D = wireArcadVisual3D;
            MainWindow = _wireArcadVisual3D.MainWindow;
            ArcadViewPort = _wireArcadVisual3D.GalronexViewPort;
            ArcadViewPort.VisualSelected += ArcadViewPort_VisualSelected;
            ArcadViewPort.MouseMove += ArcadViewPort_MouseMove;


            var meshBuilder = new MeshBuilder();

            // Radius 1 on each axis, centered on the handle's point before the plane transform is
            // applied.
            meshBuilder.AddEllipsoid(centerPoint3D, 1, 1, 1);
            Model3D point = meshBuilder.ToModelVisual3D(Materials.Blue).Content;
            Content = point;

            // Paint puts the handle into the wire's container if it is not already there.
            Paint();
        }

        public MainWindow MainWindow { get; set; }

        /// <summary>
        /// Counterpart of Paint; removes the handle only when the container holds it.
        /// </summary>
        public void Hide()
        {
            if (_wireArcadVisual3D.MyContainer.Children.Contains(this))
            {
                _wireArcadVisual3D.MyContainer.Children.Remove(this);
            }
        }


        /// <summary>
        /// Center applies the full transform, CenterNoTransform none, and OriginalTransformCenter
        /// only the drag offset.
        /// </summary>
        public Point3D Center => Transform.Transform(Content.Bounds.GetCenter());
        public Point3D CenterNoTransform => Content.Bounds.GetCenter();

        public Point3D OriginalTransformCenter => OriginalTransform3D.Transform(Content.Bounds.GetCenter());


        private void ArcadViewPort_MouseMove(object sender, MouseEventArgs e)
        {
            // Only the handle the viewport recorded as pressed reacts, so moving the mouse
            // elsewhere changes nothing.
            if (Equals(ArcadViewPort.DownVisual, this))
            {
                var pos = ArcadViewPort.FindNearestPoint<WirePlaneArcadVisual3D>(e.GetPosition(ArcadViewPort));
                if (pos != null)
                {
                    var nearestPoint = pos.Value;

                    // The offset is the nearest point minus the plane-transformed center. The
                    // partner gets X and Y negated but the same Z. For example, a transformed
                    // center of (0,0,0) and a nearest point of (2,3,1) give this handle (2,3,1)
                    // and the partner (-2,-3,1).
                    OriginalTransform3D = new TranslateTransform3D(nearestPoint.X - _wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).X, nearestPoint.Y - _wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).Y, nearestPoint.Z - _wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).Z);//NOT WORKING WITH ROTATION
                    // The displayed transform is the plane transform combined with the drag
                    // offset.
                    Transform = Transform3DHelper.CombineTransform(_wireArcadVisual3D.Plane.Transform.Clone(), OriginalTransform3D);

                    PartnerManipulator.OriginalTransform3D = new TranslateTransform3D(_wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).X - nearestPoint.X, _wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).Y - nearestPoint.Y, nearestPoint.Z - _wireArcadVisual3D.Plane.Transform.Transform(_centerPoint3D).Z);//NOT WORKING WITH ROTATION
                    PartnerManipulator.Transform = Transform3DHelper.CombineTransform(_wireArcadVisual3D.Plane.Transform, PartnerManipulator.OriginalTransform3D);
                    // Both handles raise Transformed, so listeners on either handle see the drag.
                    OnTransformed();
                    PartnerManipulator.OnTransformed();
                }
            }
        }

        public Transform3D OriginalTransform3D { get; set; }

        private void ArcadViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (Equals(e.SelectedVisual, this))
            {
                // Selecting this handle gives it an opaque light pink material; nothing in this
                // class restores the blue one.
                Content.ToGeometryModel3D().Material = MaterialHelper.CreateMaterial(Colors.LightPink, 1);
            }
        }


        public ArcadViewPort ArcadViewPort { get; set; }
        /// <summary>
        /// Must be set before a drag, since the mouse-move handler writes to it without a null
        /// check.
        /// </summary>
        public WireManipulatorVisual3D PartnerManipulator { get; set; }

        public void Paint()
        {
            if (!_wireArcadVisual3D.MyContainer.Children.Contains(this))
            {
                _wireArcadVisual3D.MyContainer.Children.Add(this);
            }
        }

        public GalronexContextMenu ArcadContextMenu { get; private set; }
    }
}

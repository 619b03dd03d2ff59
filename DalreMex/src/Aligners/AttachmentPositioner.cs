/*
 * Lets the user place an attachment shape on a tooth with the mouse, then hands it over to
 * manipulators. The constructor loads the shape's mesh (reading each file path only once and
 * caching it in the view model), builds the attachment visual and hooks mouse and key events. Each
 * mouse move over the viewport hit-tests the nearest tooth and moves the visual there. A click, or
 * Dispose, ends placement through FinishInitialPosition: it keeps and selects the visual if it
 * ever landed on a tooth and disposes it otherwise. The AllDeselected handler stays attached after
 * that and removes the manipulators from the viewport.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroTor;
using HelixToolkit.Wpf;

namespace DalreMex.Aligners
{
    public class AttachmentPositioner : IDisposable
    {
        private readonly string _path;
        private readonly GalronexViewPort _viewport;
        public bool Shifted { get; set; }
        public AttachmentVsiVisual TheVisual { get; set; }
        /// <summary>
        /// Set only by a mouse move whose hit the visual accepts, and never reset, so a later move
        /// that misses every tooth keeps it true.
        /// </summary>
        public bool Positioned { get; private set; }

        private Point3D _point;
        private Vector3D _normal;
        private DependencyObject _visual;
        private int _positionIndex;

        public AttachmentPositioner(string path, GalronexViewPort viewport, ToothGalronexVisual3D myTooth, bool invertAxis = false, bool precisionCut = false)
        {
            _path = path;
            _viewport = viewport;
            _viewport.MouseMove += _viewport_MouseMove;
            _viewport.AllDeselected += _viewport_AllDeselected;
            ((MainWindow)Application.Current.MainWindow).KeyDown += AttachmentPositioner_KeyDown;
            // The finishing click uses the button not taken by rotation: right if rotation is on
            // left click, left otherwise. FinishInitialPosition repeats this test so it detaches
            // the same handler.
            if (_viewport.RotateGesture.MouseAction == MouseAction.LeftClick)
            {
                ((MainWindow)Application.Current.MainWindow).MouseRightButtonDown += AttachmentPositioner_MouseRightButtonDown;
            }
            else
            {
                ((MainWindow)Application.Current.MainWindow).MouseLeftButtonDown += AttachmentPositioner_MouseRightButtonDown;
            }
            Model3DGroup stLmodel3DGroup = null;
            // The cache is keyed by the full path string, so the STL file is parsed once and later
            // positioners for the same path share one Model3DGroup.
            if (viewport.MainViewModel.AttachmentGeometry.ContainsKey(path))
            {
                stLmodel3DGroup = viewport.MainViewModel.AttachmentGeometry[path];
            }
            else
            {
                stLmodel3DGroup = new StLReader(null).Read(path);
                viewport.MainViewModel.AttachmentGeometry.Add(path, stLmodel3DGroup);
            }
            var modelGroup = new Model3DGroup();
            // Children with empty bounds are dropped, and each other child is rebuilt as a new
            // GeometryModel3D that keeps only its geometry.
            foreach (var childs in stLmodel3DGroup.Children)
            {
                if (childs.Bounds != Rect3D.Empty)
                    modelGroup.Children.Add(new GeometryModel3D { Geometry = childs.ToGeometryModel3D().Geometry });
            }

            TheVisual = new AttachmentVsiVisual(System.IO.Path.GetFileName(path), myTooth, viewport, myTooth.MyContainer, modelGroup);
            TheVisual.Lingual = invertAxis;
            TheVisual.PrecisionCut = precisionCut;
            TheVisual.DownloadMarkerPoints();
            TheVisual.RemoveManipulatorFromScreen();
        }

        private void _viewport_AllDeselected(object sender, MouseEventArgs e)
        {
            // Before the visual has landed on a tooth it has no manipulators to remove.
            if (!Positioned) return;
            if (TheVisual.RotateManipulator != null)
            {
                // Each manipulator is removed only if present, so a deselect with nothing shown
                // does nothing.
                if (_viewport.CuttingPlaneChildrens.Contains(TheVisual.RotateManipulator))
                {
                    _viewport.CuttingPlaneChildrens.Remove(TheVisual.RotateManipulator);
                }
                if (_viewport.CuttingPlaneChildrens.Contains(TheVisual.ScaleXManipulator))
                {
                    _viewport.CuttingPlaneChildrens.Remove(TheVisual.ScaleXManipulator);
                }
                if (_viewport.CuttingPlaneChildrens.Contains(TheVisual.ScaleYManipulator))
                {
                    _viewport.CuttingPlaneChildrens.Remove(TheVisual.ScaleYManipulator);
                }
                if (_viewport.CuttingPlaneChildrens.Contains(TheVisual.ScaleZManipulator))
                {
                    _viewport.CuttingPlaneChildrens.Remove(TheVisual.ScaleZManipulator);
                }
            }
        }

        private void AttachmentPositioner_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Manipulators are added only for a visual that landed on a tooth;
            // FinishInitialPosition then ends placement either way.
            if (Positioned)
                AddManipulator();
            FinishInitialPosition();
        }

        private void FinishInitialPosition()
        {
            _viewport.MouseMove -= _viewport_MouseMove;
            ((MainWindow)Application.Current.MainWindow).KeyDown -= AttachmentPositioner_KeyDown;
            ((MainWindow)Application.Current.MainWindow).KeyUp -= AttachmentPositioner_KeyDown;
            if (_viewport.RotateGesture.MouseAction == MouseAction.LeftClick)
            {
                ((MainWindow)Application.Current.MainWindow).MouseRightButtonDown -= AttachmentPositioner_MouseRightButtonDown;
            }
            else
            {
                ((MainWindow)Application.Current.MainWindow).MouseLeftButtonDown -= AttachmentPositioner_MouseRightButtonDown;
            }


            // Clearing every selectable first leaves the new attachment as the only selected
            // visual. A click before any accepted hover discards the visual instead.
            if (Positioned)
            {
                foreach (var selectable in _viewport.ScreenVisuals().OfType<ISelectable>())
                {
                    selectable.IsSelected = false;
                }
                TheVisual.IsSelected = true;
            }
            else
            {
                TheVisual.Dispose();
            }
            // These panels are re-enabled whether the placement was kept or discarded.
            _viewport.MainWindow.ReviseSetupControl.AttachmentGalleryGrid.IsEnabled = true;
            _viewport.MainWindow.AttachmentGalleryGrid.IsEnabled = true;
            _viewport.MainWindow.PrecisionCutsGalleryGrid.IsEnabled = true;
            _viewport.MainWindow.BiteTurboGalleryGrid.IsEnabled = true;
            _viewport.MainWindow.PowerRidgesGalleryGrid.IsEnabled = true;
            _viewport.MainWindow.OtherAttachmentsSp.IsEnabled = true;


        }

        private void AddManipulator()
        {
            TheVisual.AddManipulatorToScreen();
        }

        void AttachmentPositioner_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Fires for any key, not only Shift, while placement is active.
            TheVisual.ShiftPressed();
        }

        void _viewport_MouseMove(object sender, MouseEventArgs e)
        {
            RayMeshGeometry3DHitTestResult hitRes = null;
            // Only ToothGalronexVisual3D hits count; the nearest hit fills _point, _normal,
            // _visual and _positionIndex, and only _visual and _point are used below.
            Viewport3DHelper.FindNearest<ToothGalronexVisual3D>(_viewport.Viewport, e.GetPosition(_viewport), out _point, out _normal, out _visual, out _positionIndex, out hitRes);
            // The surface is applied only when the visual accepts the new tooth and point.
            if (TheVisual.ApplyTransformToVisual(_visual, _point))
            {
                TheVisual.ApplySurface();
                Positioned = true;
            }
        }

        public void Dispose()
        {
            // Disposing mid-placement ends it by the same rule as a click: keep the visual if
            // Positioned, dispose it otherwise.
            FinishInitialPosition();
        }
    }
}

// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Plain stand-in for the 3-D viewport control: it hosts a real Viewport3D (children, camera, lights, head light,
// hit tests, zoom to extents) with the plainest mouse camera: a drag with RotateGesture's button turns the camera
// about its target, a middle-button drag pans, the wheel zooms (while IsZoomEnabled). It has no touch control,
// inertia, view cube, coordinate system or camera target display; the properties for those are settings only.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public enum CameraRotationMode
    {
        Turntable,
        Turnball,
        Trackball
    }

    /// <summary>What touch gestures would control (a setting only in this stand-in).</summary>
    public enum TouchMode
    {
        Camera,
        CameraOrbit,
        Rotating
    }

    [ContentProperty(nameof(Children))]
    public class HelixViewport3D : ItemsControl
    {
        public static readonly DependencyProperty CameraProperty = DependencyProperty.Register(
            nameof(Camera), typeof(ProjectionCamera), typeof(HelixViewport3D), new FrameworkPropertyMetadata(null, (d, e) => ((HelixViewport3D)d).OnCameraPropertyChanged(e)));

        public static readonly DependencyProperty OrthographicProperty = DependencyProperty.Register(
            nameof(Orthographic), typeof(bool), typeof(HelixViewport3D), new FrameworkPropertyMetadata(false, (d, e) => ((HelixViewport3D)d).OnOrthographicChanged()));

        public static readonly DependencyProperty IsHeadLightEnabledProperty = DependencyProperty.Register(
            nameof(IsHeadLightEnabled), typeof(bool), typeof(HelixViewport3D), new FrameworkPropertyMetadata(false, (d, e) => ((HelixViewport3D)d).UpdateHeadLight()));

        public static readonly RoutedEvent CameraChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(CameraChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(HelixViewport3D));

        private readonly Border border = new Border();
        private readonly ModelVisual3D lightsVisual = new ModelVisual3D();
        private readonly DirectionalLight headLight = new DirectionalLight(Colors.White, new Vector3D(0, 0, -1));
        private InputGesture zoomExtentsGesture;
        private KeyBinding zoomExtentsKeyBinding;
        private MouseBinding zoomExtentsMouseBinding;
        private MouseButton? dragButton;
        private Point dragLast;

        public HelixViewport3D()
        {
            Template = null;
            Focusable = true;
            Background = Brushes.Transparent;
            Viewport = new Viewport3D();
            border.Child = Viewport;
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Background)) { Source = this });
            border.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding(nameof(BorderBrush)) { Source = this });
            border.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding(nameof(BorderThickness)) { Source = this });
            AddVisualChild(border);

            Lights = new Model3DGroup();
            lightsVisual.Content = Lights;
            Viewport.Children.Add(lightsVisual);
            Camera = new PerspectiveCamera(new Point3D(0, 0, 100), new Vector3D(0, 0, -100), new Vector3D(0, 1, 0), 45);
            Loaded += (s, e) =>
            {
                if (ZoomExtentsWhenLoaded) ZoomExtents();
            };
        }

        /// <summary>The hosted viewport.</summary>
        public Viewport3D Viewport { get; }

        /// <summary>The visuals shown (the viewport's children; the lights visual is one of them).</summary>
        public Visual3DCollection Children => Viewport.Children;

        /// <summary>Lights added here are shown in the scene.</summary>
        public Model3DGroup Lights { get; }

        public ProjectionCamera Camera { get => (ProjectionCamera)GetValue(CameraProperty); set => SetValue(CameraProperty, value); }

        /// <summary>Switches the camera between an orthographic and a perspective camera with the same pose.</summary>
        public bool Orthographic { get => (bool)GetValue(OrthographicProperty); set => SetValue(OrthographicProperty, value); }

        /// <summary>A white directional light that follows the camera direction.</summary>
        public bool IsHeadLightEnabled { get => (bool)GetValue(IsHeadLightEnabledProperty); set => SetValue(IsHeadLightEnabledProperty, value); }

        /// <summary>Raised when the camera or one of its properties changes.</summary>
        public event RoutedEventHandler CameraChanged
        {
            add => AddHandler(CameraChangedEvent, value);
            remove => RemoveHandler(CameraChangedEvent, value);
        }

        /// <summary>The button whose drag turns the camera (left or right click; null: none).</summary>
        public MouseGesture RotateGesture { get; set; } = new MouseGesture(MouseAction.RightClick);
        public bool IsZoomEnabled { get; set; } = true;
        // Settings of the camera control that this stand-in does not have, kept for the callers.
        public double CameraInertiaFactor { get; set; } = 0.93;
        public CameraRotationMode CameraRotationMode { get; set; } = CameraRotationMode.Turntable;
        public bool ShowViewCube { get; set; } = true;
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowCameraTarget { get; set; } = true;
        public TouchMode TouchMode { get; set; }

        /// <summary>Zooms to the extents once the control is loaded.</summary>
        public bool ZoomExtentsWhenLoaded { get; set; }

        /// <summary>The gesture that zooms to the extents (a key or mouse gesture on this control).</summary>
        public InputGesture ZoomExtentsGesture
        {
            get => zoomExtentsGesture;
            set
            {
                if (zoomExtentsKeyBinding != null) InputBindings.Remove(zoomExtentsKeyBinding);
                if (zoomExtentsMouseBinding != null) InputBindings.Remove(zoomExtentsMouseBinding);
                zoomExtentsKeyBinding = null;
                zoomExtentsMouseBinding = null;
                zoomExtentsGesture = value;
                var command = new ZoomExtentsCommand(this);
                if (value is KeyGesture kg) InputBindings.Add(zoomExtentsKeyBinding = new KeyBinding(command, kg));
                else if (value is MouseGesture mg) InputBindings.Add(zoomExtentsMouseBinding = new MouseBinding(command, mg));
            }
        }

        /// <summary>Fits all visuals into the view.</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            Camera?.ZoomExtents(Viewport, animationTime);
        }

        /// <summary>Zooms by a relative amount about the camera target: 0.1 moves 10 % farther away (or widens an orthographic view by 10 %), -0.1 closer.</summary>
        public void Zoom(double delta)
        {
            var c = Camera;
            if (c == null || c.IsFrozen) return;
            if (c is OrthographicCamera oc)
            {
                oc.Width *= 1 + delta;
                return;
            }
            var target = c.Position + c.LookDirection;
            var look = c.LookDirection * (1 + delta);
            c.LookDirection = look;
            c.Position = target - look;
        }

        public Visual3D FindNearestVisual(Point pt) => Viewport.FindNearestVisual(pt);

        public Point3D? FindNearestPoint(Point pt)
        {
            var hits = Viewport3DHelper.FindHits(Viewport, pt);
            return hits.Count > 0 ? hits[0].Position : (Point3D?)null;
        }

        public Point3D? FindNearestPoint<T>(Point pt) where T : Visual3D =>
            Viewport.FindNearest<T>(pt, out var point, out _, out _, out int _, out RayMeshGeometry3DHitTestResult _) ? point : (Point3D?)null;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            dragButton = e.ChangedButton;
            dragLast = e.GetPosition(this);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            dragButton = null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var c = Camera;
            if (dragButton == null || c == null || c.IsFrozen) return;
            var b = dragButton.Value;
            if ((b == MouseButton.Left ? e.LeftButton : b == MouseButton.Right ? e.RightButton : e.MiddleButton) != MouseButtonState.Pressed)
            {
                dragButton = null;
                return;
            }
            var p = e.GetPosition(this);
            var move = p - dragLast;
            dragLast = p;
            var right = Vector3D.CrossProduct(c.LookDirection, c.UpDirection);
            if (right.LengthSquared == 0) return;
            right.Normalize();
            var action = RotateGesture?.MouseAction;
            if (b == MouseButton.Left && action == MouseAction.LeftClick || b == MouseButton.Right && action == MouseAction.RightClick)
            {
                // Half a degree a pixel: across about the camera's up direction, up and down about its right.
                var turn = Matrix3D.Identity;
                turn.Rotate(new Quaternion(c.UpDirection, -move.X / 2));
                turn.Rotate(new Quaternion(right, -move.Y / 2));
                var target = c.Position + c.LookDirection;
                c.UpDirection = turn.Transform(c.UpDirection);
                c.LookDirection = turn.Transform(c.LookDirection);
                c.Position = target - c.LookDirection;
            }
            else if (b == MouseButton.Middle)
            {
                // The scene follows the mouse in the plane of the camera target.
                var width = c is OrthographicCamera oc ? oc.Width : 2 * c.LookDirection.Length * Math.Tan(((c as PerspectiveCamera)?.FieldOfView ?? 45) * Math.PI / 360);
                var up = Vector3D.CrossProduct(right, c.LookDirection);
                up.Normalize();
                c.Position += (move.Y * up - move.X * right) * width / Math.Max(1, ActualWidth);
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (IsZoomEnabled) Zoom(-e.Delta / 2400.0);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return border;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            border.Measure(constraint);
            return border.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            border.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private void OnCameraPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is ProjectionCamera old && !old.IsFrozen) old.Changed -= OnCameraChanged;
            var camera = e.NewValue as ProjectionCamera;
            if (camera != null && !camera.IsFrozen) camera.Changed += OnCameraChanged;
            Viewport.Camera = camera;
            if (camera != null && (camera is OrthographicCamera) != Orthographic) SetCurrentValue(OrthographicProperty, camera is OrthographicCamera);
            OnCameraChanged(this, EventArgs.Empty);
        }

        private void OnCameraChanged(object sender, EventArgs e)
        {
            UpdateHeadLight();
            RaiseEvent(new RoutedEventArgs(CameraChangedEvent, this));
        }

        private void OnOrthographicChanged()
        {
            var c = Camera;
            if (c == null || (c is OrthographicCamera) == Orthographic) return;
            if (Orthographic)
            {
                var fov = (c as PerspectiveCamera)?.FieldOfView ?? 45;
                var width = 2 * c.LookDirection.Length * Math.Tan(fov * Math.PI / 360);
                Camera = new OrthographicCamera(c.Position, c.LookDirection, c.UpDirection, width);
            }
            else
            {
                var width = (c as OrthographicCamera)?.Width ?? 10;
                var distance = width / 2 / Math.Tan(45 * Math.PI / 360);
                var dir = c.LookDirection;
                dir.Normalize();
                var target = c.Position + c.LookDirection;
                Camera = new PerspectiveCamera(target - dir * distance, dir * distance, c.UpDirection, 45);
            }
        }

        private void UpdateHeadLight()
        {
            if (IsHeadLightEnabled)
            {
                if (Camera != null) headLight.Direction = Camera.LookDirection;
                if (!Lights.Children.Contains(headLight)) Lights.Children.Add(headLight);
            }
            else if (Lights.Children.Contains(headLight))
            {
                Lights.Children.Remove(headLight);
            }
        }

        private sealed class ZoomExtentsCommand : ICommand
        {
            private readonly HelixViewport3D owner;
            public ZoomExtentsCommand(HelixViewport3D owner) { this.owner = owner; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => owner.ZoomExtents();
        }
    }
}

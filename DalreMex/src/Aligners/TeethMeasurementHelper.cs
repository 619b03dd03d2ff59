/*
 * Three 3D scene visuals share one show/hide pattern: a two-headed measuring arrow with a distance
 * label, the draggable markers at its ends, and a trimline locator key that the user moves with a
 * combined translate/rotate manipulator. Markers follow the mouse while pressed by hit-testing
 * tooth meshes in the viewport. Each marker stores its offset relative to the tooth it sits on and
 * asks its arrow to rebuild. Show() is the common entry point on each visual. It checks
 * visibility, adds or removes the visual and its manipulator, reapplies the stored transform and
 * repaints. The arrow needs PointA and PointB assigned before it is shown.
 */
using System;

namespace DalreMex.Aligners {
    using System.Linq;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using System.Collections.Generic;
    using HelixToolkit.Wpf;
    using GarroLix;
    using DalreMex;
    using DalreMex.Modeling;
    using System.Windows.Input;
    using System.Windows;
    using GarroLix.Tools;
    using DalreMex.Extensions;
    using DalreMex.Modifications;

    /// <summary>
    /// Distance arrow between two markers, drawn with a billboard label that shows the rounded
    /// length.
    /// </summary>
    public sealed class ToothMeasurementArrowVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable
    {
        // Identity Matrix
        public Transform3D FinalTransform3D { get; set; }

        /// <summary>
        /// Both transforms start as identity and nothing in this class changes FinalTransform3D.
        /// The arrow mesh is therefore placed directly at the marker centers with no extra offset.
        /// </summary>
        public ToothMeasurementArrowVsiVisual(BaseGalronexVisual3D baseGalronex, GalronexViewPort galronexViewPort, ModelVisual3D parentVisual3D, Model3D content) : base(galronexViewPort, parentVisual3D, content)
        {
            Transform = Transform3D.Identity;
            FinalTransform3D = Transform3D.Identity;
            BaseGalronex = baseGalronex;
        }

        //--------------------------------------------------------------------------------FIELDS--------------------------------------------------
        // Interface Fields
        public CombinedManipulator Manipulator { get; set; }
        public bool IsSelected { get; set; }
        public GalronexContextMenu GalronexContextMenu { get; set; }
        //--------------------------------------------------------------------------------PROPERTIES--------------------------------------------------

        // Interface Properties
        public Color Color { get; set; }

        public double Opacity => 1;

        /// <summary>
        /// Each read builds a new material from the current Color with a specular power of 0.
        /// Assigned values are ignored, so colour changes must go through Color.
        /// </summary>
        public Material Material { get => MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); set { } }

        public bool IsHover { get; set; } = false;

        /// <summary>
        /// The arrow is visible only while it is not hidden, the teeth measurement toggle is on,
        /// and its own arch is not fully transparent. For example, a lower-arch arrow with
        /// LowerOpacity 0 is removed even when UpperOpacity is 1.
        /// </summary>
        public bool ShouldBeOnScreen
        {
            get
            {
                if (IsHidden || !GalronexViewPort.MainWindow.TeethMeasurementBn.IsChecked) return false;
                var upperShouldBeOnViewer = true;
                // Despite its name, this flag holds the result for either arch. Only the opacity
                // of the arch this visual belongs to is tested.
                if (Arch == Arches.Lower && GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0) upperShouldBeOnViewer = false;
                if (Arch == Arches.Upper && GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0) upperShouldBeOnViewer = false;
                return upperShouldBeOnViewer;
            }
        }

        public bool IsHidden { get; set; } = false;

        //--------------------------------------------------------------------------------EVENTS--------------------------------------------------
        // Interface Events

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            // Clearing the flag before Show makes ManipulatorShouldBeOnScreen false, so the
            // manipulator is taken off screen.
            IsSelected = false;
            Show();
        }

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            Show();
        }

        public void HideOptions() { }
        //-------------------------------------------------------------------------------------METHODS-------------------------------------------------

        private bool ManipulatorShouldBeOnScreen => IsSelected && GalronexViewPort.MainWindow.CanMakeMovements;

        public BaseGalronexVisual3D BaseGalronex { get; }
        public override Arches Arch => BaseGalronex.ParentTheModel.Arch;

        public ToothMeasurementMarkerVsiVisual PointA { get; set; }
        public ToothMeasurementMarkerVsiVisual PointB { get; set; }

        /// <summary>
        /// Order matters here. The visual is added first, then the manipulator is synced, then
        /// UpdateArrow replaces Content and the label. UpdateTransform and Paint run only after the
        /// new Content is assigned. When hidden, both the visual and the manipulator are removed.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulatos();
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }
                UpdateArrow();
                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        /// <summary>
        /// Returns a copy, so callers that modify the result cannot change the stored
        /// FinalTransform3D.
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            return FinalTransform3D.Clone();
        }

        public void UpdateTransform()
        {
            // Applies another copy, so the visual's Transform and FinalTransform3D never share one
            // instance.
            Transform = GetFinalTransform().Clone();
        }

        private void RemoveManipulatorFromScreen()
        {
            // Both membership checks matter because WPF rejects adding a visual that already has a
            // parent. They also make repeated Show calls harmless.
            if (Manipulator != null && ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Remove(Manipulator);
        }

        private void AddManipulatorToScreen()
        {
            if (Manipulator != null && !ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Add(Manipulator);
        }

        private void UpdateTranslateManipulatos()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e) { }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Rebuilds the whole arrow and label from the current marker centers. It is called on
        /// every Show and also by a marker while it is dragged.
        /// </summary>
        internal void UpdateArrow()
        {
            // Rounds to the nearest 0.05 by scaling by 20, rounding and scaling back. For example,
            // 3.437 becomes 68.74, which rounds to 69 and gives 3.45. Math.Round sends exact
            // midpoints to the even neighbour.
            var distance = Math.Abs(Math.Round(HelixToolkit.Wpf.Point3DExtensions.DistanceTo(PointA.Center, PointB.Center) * 20) / 20);
            // The "F" format uses the current culture's decimal digit count and separator, so 3.45
            // normally shows as "3.45mm".
            var distanceString = distance.ToString("F") + "mm";
            // Places the label at the midpoint of the two centers, halfway along the arrow.
            var textPosition = new Point3D((PointA.Center.X + PointB.Center.X) / 2d, (PointA.Center.Y + PointB.Center.Y) / 2d, (PointA.Center.Z + PointB.Center.Z) / 2d);
            // A new label is created on every update. It is rendered in front of the arrow
            // geometry through the small DepthOffset.
            GalronexBillboardTextVisual3D galronexBillboardTextVisual3D = new GalronexBillboardTextVisual3D(this)
            {
                Material = Materials.White,
                FontSize = 14,
                FontFamily = new FontFamily("Arial"),
                Text = distanceString,
                Foreground = new SolidColorBrush(MainWindow.PenetrationTextHoverColor),
                Background = new SolidColorBrush(MainWindow.SpaceTextBackgroundColor),
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                DepthOffset = 0.001,
                Position = textPosition,
                Padding = new Thickness(5)
            };
            // Add arrow
            MeshBuilder mesh = new MeshBuilder();
            // The mesh is rebuilt from scratch between the two marker centers each time, so no old
            // geometry needs to be patched.
            mesh.AddArrow2Heads(PointA.Center, PointB.Center, 0.2, 3d, 18, 3d);
            var arrowVisual = mesh.ToModelVisual3D(Materials.Blue);
            // The arrow geometry becomes this visual's own Content. The temporary ModelVisual3D
            // only serves to produce the model.
            Content = arrowVisual.GetGeometryModel3D();
            // Clearing the children first keeps exactly one label attached, instead of stacking a
            // new one on every update.
            Children.Clear();
            Children.Add(galronexBillboardTextVisual3D);
        }
    }

    /// <summary>
    /// Endpoint marker for a measurement. It can be dragged across tooth surfaces and keeps its
    /// position relative to the tooth it was last dropped on.
    /// </summary>
    public sealed class ToothMeasurementMarkerVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable, IHoverAction, ITransformable, IHaveTooth
    {
        public Transform3D FinalTransform3D { get; set; }

        /// <summary>
        /// Colour defaults to blue when none is given. OriginalCenter records Center at
        /// construction and is the reference point for every later drag offset. The viewport
        /// mouse-move subscription is what drives dragging.
        /// </summary>
        public ToothMeasurementMarkerVsiVisual
            (BaseGalronexVisual3D baseGalronex, GalronexViewPort galronexViewPort, ModelVisual3D parentVisual3D, Model3D content, Color? color = null) : base(galronexViewPort, parentVisual3D, content)
        {
            Transform = Transform3D.Identity;
            FinalTransform3D = Transform3D.Identity;
            NormalColor = color ?? Colors.Blue;
            BaseGalronex = baseGalronex;
            OriginalCenter = Center;
            galronexViewPort.MouseMove += GalronexViewPort_MouseMove;
        }

        /// <summary>
        /// Acts only while this marker is the viewport's pressed visual. Any other mouse movement
        /// is ignored.
        /// </summary>
        private void GalronexViewPort_MouseMove(object sender, MouseEventArgs e)
        {
            if (GalronexViewPort.DownVisual == this)
            {
                Point3D point;
                DependencyObject dependencyObject;
                // Finds the nearest ToothGalronexVisual3D under the cursor and returns the hit
                // point, normal and owning visual.
                Viewport3DHelper.FindNearest<ToothGalronexVisual3D>(GalronexViewPort.Viewport, e.GetPosition(GalronexViewPort), out point, out var normal, out dependencyObject, out var faceHit, out var index);
                // An all-zero point is treated as "no hit", so a hit lying exactly at the origin
                // is also ignored.
                if (point == new Point3D()) return;
                // Moves over anything that is not a tooth leave the marker where it is.
                if (!(dependencyObject is ToothGalronexVisual3D)) return;
                // Converts the hit from world space into the tooth container's local space by
                // applying the inverse of the container transform.
                point = (dependencyObject as GalronexVisual3D).MyContainer.Transform.Inverse.Transform(point);
                // Dragging onto a different tooth re-homes the marker, and from then on it follows
                // that tooth.
                if (dependencyObject != MyTooth)
                {
                    MyTooth = dependencyObject as ToothGalronexVisual3D;
                }
                // The offset moves the marker's original center onto the hit point. For example,
                // OriginalCenter (1,2,3) and a hit at (4,2,0) give the translation (3,0,-3).
                var myTranslate = new TranslateTransform3D(point.X - OriginalCenter.X, point.Y - OriginalCenter.Y, point.Z - OriginalCenter.Z);
                // Stores the offset followed by the inverse of the tooth's transform at this
                // moment. GetFinalTransform appends the tooth's current transform, so both cancel
                // right after the drag. Later tooth movements then carry the marker along.
                FinalTransform3D = Transform3DHelper.CombineTransform(myTranslate, MyTooth.Transform.Inverse);
                // Rebuilds the linked arrow so its length and label track the drag. A marker
                // without an arrow is only moved.
                if (ArrowVisual != null) ArrowVisual.UpdateArrow();
                Show();
            }
        }

        //--------------------------------------------------------------------------------FIELDS--------------------------------------------------
        // Interface Fields
        public CombinedManipulator Manipulator { get; set; }
        //--------------------------------------------------------------------------------FIELDS--------------------------------------------------

        public bool IsSelected { get; set; }
        public GalronexContextMenu GalronexContextMenu { get; set; }
        //--------------------------------------------------------------------------------PROPERTIES--------------------------------------------------

        // Interface Properties
        public Color Color { get; set; }

        public double Opacity => 1;

        public Material Material { get => MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); set { } }

        public bool IsHover { get; set; } = false;

        public bool ShouldBeOnScreen
        {
            get
            {
                // Unlike the arrow, the marker also stays visible while EditReferenceBackPoints is
                // checked, even if the measurement toggle is off.
                if (IsHidden || (!GalronexViewPort.MainWindow.TeethMeasurementBn.IsChecked && !GalronexViewPort.MainWindow.EditReferenceBackPoints.IsChecked)) return false;
                var upperShouldBeOnViewer = true;
                if (Arch == Arches.Lower && GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0) upperShouldBeOnViewer = false;
                if (Arch == Arches.Upper && GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0) upperShouldBeOnViewer = false;
                return upperShouldBeOnViewer;
            }
        }

        public bool IsHidden { get; set; } = false;

        //--------------------------------------------------------------------------------EVENTS--------------------------------------------------
        // Interface Events

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            Show();
        }

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            Show();
        }

        public void HideOptions() { }
        //-------------------------------------------------------------------------------------METHODS-------------------------------------------------

        private bool ManipulatorShouldBeOnScreen => IsSelected && GalronexViewPort.MainWindow.CanMakeMovements;

        public BaseGalronexVisual3D BaseGalronex { get; }
        public Point3D OriginalCenter { get; }
        public override Arches Arch => BaseGalronex.ParentTheModel.Arch;

        /// <summary>
        /// Same sequence as the arrow's Show, except there is no geometry rebuild; only the
        /// transform and paint are refreshed.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulatos();
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }
                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        public Transform3D GetFinalTransform()
        {
            // Stored offset followed by the tooth's current transform. MyTooth is dereferenced
            // here, so it must be assigned before a visible Show or UpdateTransform call.
            return Transform3DHelper.CombineTransform(FinalTransform3D.Clone(), MyTooth.Transform.Clone());
        }

        public void UpdateTransform()
        {
            Transform = GetFinalTransform().Clone();
        }

        private void RemoveManipulatorFromScreen()
        {
            if (Manipulator != null && ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Remove(Manipulator);
        }

        private void AddManipulatorToScreen()
        {
            if (Manipulator != null && !ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Add(Manipulator);
        }

        private void UpdateTranslateManipulatos()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e) { }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e) { }

        public Color NormalColor { get; set; }

        /// <summary>
        /// Hovering turns the marker red, and leaving it restores NormalColor. The new colour
        /// reaches the material through the Material getter.
        /// </summary>
        public void ChangeHover(bool hover)
        {
            if (hover)
            {
                Color = Colors.Red;
            }
            else
            {
                Color = NormalColor;
            }
        }

        public Transform3D PreTreatmentTransform3D { get; set; }
        /// <summary>
        /// Optional back-link used during drags to refresh the arrow. It is null when the marker is
        /// not part of a measurement.
        /// </summary>
        public ToothMeasurementArrowVsiVisual ArrowVisual { get; set; }
        /// <summary>
        /// Tooth the marker is attached to. It is replaced whenever a drag lands on another tooth.
        /// </summary>
        public ToothGalronexVisual3D MyTooth { get; set; }
    }

    /// <summary>
    /// Silver locator key that the user can freely translate and rotate. It registers itself on its
    /// owning model visual.
    /// </summary>
    public sealed class TrimlineLocatorKeyVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IPaintable, IShowable
    {
        public Transform3D FinalTransform3D { get; set; }

        /// <summary>
        /// The manipulator is built before BaseGalronex is set. After that, the owning visual gets
        /// a reference back to this key.
        /// </summary>
        public TrimlineLocatorKeyVsiVisual
            (BaseGalronexVisual3D baseGalronex, GalronexViewPort galronexViewPort, ModelVisual3D parentVisual3D, Model3D content) : base(galronexViewPort, parentVisual3D, content)
        {
            BuildManipulator();
            BaseGalronex = baseGalronex;
            BaseGalronex.TrimlineLocatorKey = this;
        }

        //--------------------------------------------------------------------------------FIELDS--------------------------------------------------
        // Interface Fields
        public CombinedManipulator Manipulator { get; set; }

        /// <summary>
        /// Creates a manipulator with all three translate axes and all three rotate axes enabled.
        /// The rotation rings have diameters of 8 and 6, and the translation arms are 16 long and
        /// 0.5 thick.
        /// </summary>
        private void BuildManipulator()
        {
            Manipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1)
            {
                TargetTransform = FinalTransform3D,
                CanTranslateX = true,
                CanTranslateY = true,
                CanTranslateZ = true,
                CanRotateX = true,
                CanRotateY = true,
                CanRotateZ = true,
                Diameter = 8,
                InnerDiameter = 6,
            };
            Manipulator.translateXManipulator.Length = 16;
            Manipulator.translateYManipulator.Length = 16;
            Manipulator.translateZManipulator.Length = 16;

            Manipulator.translateXManipulator.Diameter = 0.5;
            Manipulator.translateYManipulator.Diameter = 0.5;
            Manipulator.translateZManipulator.Diameter = 0.5;

            // Position and pivot are both placed at the center of the content bounds, so the
            // handles appear there and rotations turn the key about its own middle.
            Manipulator.Position = Content.Bounds.GetCenter();
            Manipulator.Pivot = Content.Bounds.GetCenter();
            Manipulator.TargetTransform = FinalTransform3D;
            Manipulator.Bind(this);
            // After each manipulation the visual's resulting Transform is copied into
            // FinalTransform3D. The next Show and UpdateTransform then keep the new pose instead
            // of resetting it.
            Manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            // The manipulator is shown right away. The first Show removes it again unless the key
            // is selected and movements are allowed.
            AddManipulatorToScreen();
        }

        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            // Copies the visual's Transform as it stands after the manipulation, so
            // GetFinalTransform returns the manipulated pose.
            FinalTransform3D = Transform;
        }

        public bool IsSelected { get; set; }
        public GalronexContextMenu GalronexContextMenu { get; set; }
        //--------------------------------------------------------------------------------FIELDS--------------------------------------------------

        //--------------------------------------------------------------------------------PROPERTIES--------------------------------------------------

        // Interface Properties
        public Color Color => Colors.Silver;

        public double Opacity => 1;

        public Material Material { get => MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); set { } }

        public bool IsHover { get; set; } = false;

        /// <summary>
        /// The key ignores IsHidden and the measurement toggles. Only the opacity of its own arch
        /// decides whether it is visible.
        /// </summary>
        public bool ShouldBeOnScreen
        {
            get
            {
                var upperShouldBeOnViewer = true;
                if (Arch == Arches.Lower && GalronexViewPort.MainWindow.MainViewModel.LowerOpacity <= 0) upperShouldBeOnViewer = false;
                if (Arch == Arches.Upper && GalronexViewPort.MainWindow.MainViewModel.UpperOpacity <= 0) upperShouldBeOnViewer = false;
                return upperShouldBeOnViewer;
            }
        }

        public bool IsHidden { get; set; } = false;

        //--------------------------------------------------------------------------------EVENTS--------------------------------------------------
        // Interface Events

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            Show();
        }

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            Show();
        }

        public void HideOptions() { }
        //-------------------------------------------------------------------------------------METHODS-------------------------------------------------

        private bool ManipulatorShouldBeOnScreen => IsSelected && GalronexViewPort.MainWindow.CanMakeMovements;

        public BaseGalronexVisual3D BaseGalronex { get; }
        public override Arches Arch => BaseGalronex.ParentTheModel.Arch;

        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateTranslateManipulatos();
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }
                UpdateTransform();
                Paint();
            }
            else
            {
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        public Transform3D GetFinalTransform()
        {
            // Returns a copy of the last manipulated pose, so changing the result cannot alter the
            // stored transform.
            return FinalTransform3D.Clone();
        }

        public void UpdateTransform()
        {
            Transform = GetFinalTransform().Clone();
        }

        private void RemoveManipulatorFromScreen()
        {
            if (Manipulator != null && ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Remove(Manipulator);
        }

        private void AddManipulatorToScreen()
        {
            if (Manipulator != null && !ParentVisual.Children.Contains(Manipulator))
                ParentVisual.Children.Add(Manipulator);
        }

        private void UpdateTranslateManipulatos()
        {
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e) { }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e) { }
    }
}

// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Plain stand-in for the manipulators: they build their handle geometry, keep Position/Transform/TargetTransform,
// and when their Value is set they move or turn the target and raise their events. A left-button drag on a handle
// sets Value: along an arrow by the mouse's move along the arrow as drawn on the screen, about a ring by the angle
// the mouse turns round the ring's centre on the screen. The other WPF mouse events of the handles (MouseEnter,
// MouseLeave, MouseUp, ...) work as for any UIElement3D.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Data of a change a manipulator made to its target transform.</summary>
    public class Transform3DTransformedEventArgs : EventArgs
    {
        public Transform3DTransformedEventArgs(Transform3D delta) { Delta = delta; }

        /// <summary>The change, applied in the target's own space before its previous transform.</summary>
        public Transform3D Delta { get; }
    }

    /// <summary>Base of the handles: a mesh drawn at Position (+ Offset) that changes TargetTransform.</summary>
    public abstract class Manipulator : UIElement3D
    {
        public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register(
            nameof(Material), typeof(Material), typeof(Manipulator), new UIPropertyMetadata(null, MaterialChanged, CoerceMaterial));

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Color), typeof(Manipulator), new UIPropertyMetadata(Colors.Gray, (d, e) => ((Manipulator)d).Material = MaterialHelper.CreateMaterial((Color)e.NewValue)));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Point3D), typeof(Manipulator), new UIPropertyMetadata(new Point3D(), PlacementChanged));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            nameof(Offset), typeof(Vector3D), typeof(Manipulator), new UIPropertyMetadata(new Vector3D(), GeometryChanged));

        public static readonly DependencyProperty TargetTransformProperty = DependencyProperty.Register(
            nameof(TargetTransform), typeof(Transform3D), typeof(Manipulator), new FrameworkPropertyMetadata(Transform3D.Identity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(Manipulator), new UIPropertyMetadata(0.0, (d, e) => ((Manipulator)d).OnValueChanged((double)e.OldValue, (double)e.NewValue)));

        protected readonly GeometryModel3D Model = new GeometryModel3D();
        private Viewport3D viewport;
        private Point dragStart;
        private double dragStartValue;
        private Func<Point, Point, double> drag;

        protected Manipulator()
        {
            Visual3DModel = Model;
            Material = MaterialHelper.CreateMaterial(Color);
        }

        /// <summary>Material of the handle; a frozen material is stored as an unfrozen copy, so its opacity can be changed.</summary>
        public Material Material { get => (Material)GetValue(MaterialProperty); set => SetValue(MaterialProperty, value); }
        /// <summary>Setting a colour sets Material.</summary>
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
        /// <summary>Where the handle is drawn (in the target's space).</summary>
        public Point3D Position { get => (Point3D)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        /// <summary>Shift of the handle geometry from Position.</summary>
        public Vector3D Offset { get => (Vector3D)GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
        /// <summary>The transform the handle changes (two-way bindable).</summary>
        public Transform3D TargetTransform { get => (Transform3D)GetValue(TargetTransformProperty); set => SetValue(TargetTransformProperty, value); }
        /// <summary>The handle's value (distance for a translation, degrees for a rotation); setting it changes TargetTransform by the difference.</summary>
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        /// <summary>Raised after the handle changed TargetTransform.</summary>
        internal event EventHandler<Transform3DTransformedEventArgs> TargetTransformed;

        /// <summary>Rebuilds the handle mesh.</summary>
        protected abstract void UpdateGeometry();

        /// <summary>The change of TargetTransform for a change of Value.</summary>
        protected abstract Transform3D GetDelta(double change);

        /// <summary>
        /// The change of Value for a mouse move from a drag's start to a point (viewport coordinates), the handle
        /// seen through <paramref name="toScreen"/>; null when the handle cannot be dragged in this view.
        /// </summary>
        protected abstract Func<Point, Point, double> BeginDrag(GeneralTransform3DTo2D toScreen);

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DependencyObject parent = this;
            while (parent != null && !(parent is Viewport3D)) parent = VisualTreeHelper.GetParent(parent);
            viewport = parent as Viewport3D;
            var toScreen = viewport == null ? null : TransformToAncestor(viewport);
            drag = toScreen == null ? null : BeginDrag(toScreen);
            if (drag == null) return;
            dragStart = e.GetPosition(viewport);
            dragStartValue = Value;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (drag != null && IsMouseCaptured)
                Value = dragStartValue + drag(dragStart, e.GetPosition(viewport));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            drag = null;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        protected virtual void OnTargetTransformed(Transform3DTransformedEventArgs e) => TargetTransformed?.Invoke(this, e);

        private void OnValueChanged(double oldValue, double newValue)
        {
            var delta = GetDelta(newValue - oldValue);
            if (delta == null) return;
            TargetTransform = Transform3DHelper.CombineTransform(delta, TargetTransform ?? Transform3D.Identity);
            OnTargetTransformed(new Transform3DTransformedEventArgs(delta));
        }

        protected static void GeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Manipulator)d).UpdateGeometry();

        private static void PlacementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var m = (Manipulator)d;
            var p = m.Position;
            m.Transform = new TranslateTransform3D(p.X, p.Y, p.Z);
        }

        private static void MaterialChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var m = (Manipulator)d;
            m.Model.Material = (Material)e.NewValue;
            m.Model.BackMaterial = (Material)e.NewValue;
        }

        private static object CoerceMaterial(DependencyObject d, object value) => value is Material m && m.IsFrozen ? m.Clone() : value;
    }

    /// <summary>An arrow handle along Direction; Value is the distance moved along it.</summary>
    public class TranslateManipulator : Manipulator
    {
        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(
            nameof(Direction), typeof(Vector3D), typeof(TranslateManipulator), new UIPropertyMetadata(new Vector3D(0, 0, 1), GeometryChanged));

        public static readonly DependencyProperty LengthProperty = DependencyProperty.Register(
            nameof(Length), typeof(double), typeof(TranslateManipulator), new UIPropertyMetadata(2.0, GeometryChanged));

        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
            nameof(Diameter), typeof(double), typeof(TranslateManipulator), new UIPropertyMetadata(0.2, GeometryChanged));

        public TranslateManipulator() { UpdateGeometry(); }

        public Vector3D Direction { get => (Vector3D)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public double Length { get => (double)GetValue(LengthProperty); set => SetValue(LengthProperty, value); }
        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }

        /// <summary>A world point the caller keeps with the handle (for instance where the mouse picked the model).</summary>
        public Point3D? MousePosition { get; set; }

        /// <summary>Raised after a change of Value moved the target; Delta is a TranslateTransform3D.</summary>
        public event EventHandler<Transform3DTransformedEventArgs> TranslateTransform3DTransformed;

        protected override void UpdateGeometry()
        {
            var d = Direction;
            if (d.LengthSquared == 0) { Model.Geometry = null; return; }
            d.Normalize();
            var b = new MeshBuilder(false, false);
            var start = new Point3D() + Offset;
            b.AddArrow(start, start + d * Length, Diameter, 2, 24);
            Model.Geometry = b.ToMesh();
        }

        protected override Transform3D GetDelta(double change)
        {
            var d = Direction;
            if (d.LengthSquared == 0) return null;
            d.Normalize();
            d *= change;
            return new TranslateTransform3D(d);
        }

        protected override Func<Point, Point, double> BeginDrag(GeneralTransform3DTo2D toScreen)
        {
            var d = Direction;
            if (d.LengthSquared == 0) return null;
            d.Normalize();
            var start = new Point3D() + Offset;
            if (!toScreen.TryTransform(start, out var s0) || !toScreen.TryTransform(start + d, out var s1)) return null;
            // One unit along Direction moves this far on the screen.
            var unit = s1 - s0;
            if (unit.LengthSquared < 1e-6) return null;
            return (from, to) => (to - from) * unit / unit.LengthSquared;
        }

        protected override void OnTargetTransformed(Transform3DTransformedEventArgs e)
        {
            base.OnTargetTransformed(e);
            TranslateTransform3DTransformed?.Invoke(this, e);
        }
    }

    /// <summary>A ring handle around Axis; Value is the angle turned (degrees) about Pivot.</summary>
    public class RotateManipulator : Manipulator
    {
        public static readonly DependencyProperty AxisProperty = DependencyProperty.Register(
            nameof(Axis), typeof(Vector3D), typeof(RotateManipulator), new UIPropertyMetadata(new Vector3D(0, 0, 1), GeometryChanged));

        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
            nameof(Diameter), typeof(double), typeof(RotateManipulator), new UIPropertyMetadata(3.0, GeometryChanged));

        public static readonly DependencyProperty InnerDiameterProperty = DependencyProperty.Register(
            nameof(InnerDiameter), typeof(double), typeof(RotateManipulator), new UIPropertyMetadata(2.5, GeometryChanged));

        public static readonly DependencyProperty PivotProperty = DependencyProperty.Register(
            nameof(Pivot), typeof(Point3D), typeof(RotateManipulator), new UIPropertyMetadata(new Point3D()));

        public RotateManipulator() { UpdateGeometry(); }

        public Vector3D Axis { get => (Vector3D)GetValue(AxisProperty); set => SetValue(AxisProperty, value); }
        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
        public double InnerDiameter { get => (double)GetValue(InnerDiameterProperty); set => SetValue(InnerDiameterProperty, value); }
        /// <summary>The centre of the rotation (in the target's space).</summary>
        public Point3D Pivot { get => (Point3D)GetValue(PivotProperty); set => SetValue(PivotProperty, value); }

        protected override void UpdateGeometry()
        {
            var a = Axis;
            if (a.LengthSquared == 0) { Model.Geometry = null; return; }
            a.Normalize();
            var thickness = Math.Max(Math.Abs(Diameter - InnerDiameter) / 2, Diameter * 0.01);
            var c = new Point3D() + Offset;
            var b = new MeshBuilder(false, false);
            b.AddPipe(c - a * thickness / 2, c + a * thickness / 2, Math.Min(InnerDiameter, Diameter), Math.Max(InnerDiameter, Diameter), 60);
            Model.Geometry = b.ToMesh();
        }

        protected override Transform3D GetDelta(double change)
        {
            if (Axis.LengthSquared == 0) return null;
            return new RotateTransform3D(new AxisAngleRotation3D(Axis, change), Pivot);
        }

        protected override Func<Point, Point, double> BeginDrag(GeneralTransform3DTo2D toScreen)
        {
            var a = Axis;
            if (a.LengthSquared == 0) return null;
            a.Normalize();
            var c = new Point3D() + Offset;
            var r = Vector3D.CrossProduct(a, Math.Abs(a.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
            r *= Diameter / 2 / r.Length;
            var turned = new RotateTransform3D(new AxisAngleRotation3D(a, 10)).Transform(r);
            if (!toScreen.TryTransform(c, out var sc) || !toScreen.TryTransform(c + r, out var sr) || !toScreen.TryTransform(c + turned, out var st))
                return null;
            // A positive turn about Axis goes this way round on the screen.
            var sign = Vector.CrossProduct(sr - sc, st - sc) >= 0 ? 1 : -1;
            var last = (Vector?)null;
            var total = 0.0;
            return (from, to) =>
            {
                total += Vector.AngleBetween(last ?? from - sc, to - sc);
                last = to - sc;
                return sign * total;
            };
        }
    }

    /// <summary>
    /// Three arrow handles (X red, Y green, Z blue) and three rings about the same axes, all acting on one
    /// TargetTransform. The handles are drawn in the target's space (this visual's Transform follows the target).
    /// </summary>
    public class CombinedManipulator : ModelVisual3D
    {
        public static readonly DependencyProperty TargetTransformProperty = DependencyProperty.Register(
            nameof(TargetTransform), typeof(Transform3D), typeof(CombinedManipulator), new FrameworkPropertyMetadata(Transform3D.Identity, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty CanTranslateXProperty = RegisterFlag(nameof(CanTranslateX));
        public static readonly DependencyProperty CanTranslateYProperty = RegisterFlag(nameof(CanTranslateY));
        public static readonly DependencyProperty CanTranslateZProperty = RegisterFlag(nameof(CanTranslateZ));
        public static readonly DependencyProperty CanRotateXProperty = RegisterFlag(nameof(CanRotateX));
        public static readonly DependencyProperty CanRotateYProperty = RegisterFlag(nameof(CanRotateY));
        public static readonly DependencyProperty CanRotateZProperty = RegisterFlag(nameof(CanRotateZ));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Point3D), typeof(CombinedManipulator), new UIPropertyMetadata(new Point3D(), (d, e) => ((CombinedManipulator)d).ForEach(m => m.Position = (Point3D)e.NewValue)));

        public static readonly DependencyProperty PivotProperty = DependencyProperty.Register(
            nameof(Pivot), typeof(Point3D), typeof(CombinedManipulator), new UIPropertyMetadata(new Point3D(), (d, e) => ((CombinedManipulator)d).ForEachRotate(m => m.Pivot = (Point3D)e.NewValue)));

        public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
            nameof(Diameter), typeof(double), typeof(CombinedManipulator), new UIPropertyMetadata(2.0, (d, e) => ((CombinedManipulator)d).OnDiameterChanged()));

        public static readonly DependencyProperty InnerDiameterProperty = DependencyProperty.Register(
            nameof(InnerDiameter), typeof(double), typeof(CombinedManipulator), new UIPropertyMetadata(1.6, (d, e) => ((CombinedManipulator)d).ForEachRotate(m => m.InnerDiameter = (double)e.NewValue)));

        public readonly TranslateManipulator translateXManipulator;
        public readonly TranslateManipulator translateYManipulator;
        public readonly TranslateManipulator translateZManipulator;
        public readonly RotateManipulator rotateXManipulator;
        public readonly RotateManipulator rotateYManipulator;
        public readonly RotateManipulator rotateZManipulator;

        private double lineThicknessFactor = 1;

        public CombinedManipulator()
        {
            translateXManipulator = new TranslateManipulator { Direction = new Vector3D(1, 0, 0), Color = Colors.Red };
            translateYManipulator = new TranslateManipulator { Direction = new Vector3D(0, 1, 0), Color = Colors.Green };
            translateZManipulator = new TranslateManipulator { Direction = new Vector3D(0, 0, 1), Color = Colors.Blue };
            rotateXManipulator = new RotateManipulator { Axis = new Vector3D(1, 0, 0), Color = Colors.Red };
            rotateYManipulator = new RotateManipulator { Axis = new Vector3D(0, 1, 0), Color = Colors.Green };
            rotateZManipulator = new RotateManipulator { Axis = new Vector3D(0, 0, 1), Color = Colors.Blue };

            int axis = 1;
            foreach (var m in All)
            {
                int movement = axis++;
                BindingOperations.SetBinding(m, Manipulator.TargetTransformProperty, new Binding(nameof(TargetTransform)) { Source = this });
                m.TargetTransformed += (s, e) =>
                {
                    AxisMovement = movement;
                    Transform3DTransformed?.Invoke(this, e);
                };
            }
            BindingOperations.SetBinding(this, TransformProperty, new Binding(nameof(TargetTransform)) { Source = this });
            OnDiameterChanged();
            ForEachRotate(m => m.InnerDiameter = InnerDiameter);
            UpdateChildren();
        }

        /// <summary>
        /// Handles sized for <paramref name="model"/>; the six flags switch the handles on in this order: translate X, Y, Z,
        /// rotate X, Y, Z. <paramref name="lineThicknessFactor"/> scales the thickness of the arrows.
        /// </summary>
        public CombinedManipulator(Model3D model, bool enablePan, bool enableRotate, bool enableScale, bool enableTranslate,
            bool enableTranslateZandRotate, bool enableSingleAxisRotate, double lineThicknessFactor) : this()
        {
            this.lineThicknessFactor = lineThicknessFactor;
            CanTranslateX = enablePan;
            CanTranslateY = enableRotate;
            CanTranslateZ = enableScale;
            CanRotateX = enableTranslate;
            CanRotateY = enableTranslateZandRotate;
            CanRotateZ = enableSingleAxisRotate;
            var bounds = model?.Bounds ?? Rect3D.Empty;
            if (!bounds.IsEmpty)
            {
                var size = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ));
                if (size > 0)
                {
                    Diameter = size * 1.2;
                    InnerDiameter = size;
                }
                var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
                Position = center;
                Pivot = center;
            }
            OnDiameterChanged();
        }

        /// <summary>Handles of the given size (X, Y, Z extents) with the X arrow along <paramref name="direction"/>, (the viewport is not needed by this stand-in).</summary>
        public CombinedManipulator(Point3D size, System.Windows.Controls.Viewport3D viewport, Vector3D direction) : this()
        {
            var extent = Math.Max(size.X, Math.Max(size.Y, size.Z));
            if (extent > 0)
            {
                Diameter = extent * 1.2;
                InnerDiameter = extent;
            }
            translateXManipulator.Direction = direction;
        }

        /// <summary>The visual given to <see cref="Bind"/>.</summary>
        public ModelVisual3D Visual { get; private set; }

        /// <summary>Which handle changed the target last: 1-3 translate X/Y/Z, 4-6 rotate X/Y/Z (0 none yet).</summary>
        public int AxisMovement { get; private set; }

        /// <summary>Raised after any handle changed TargetTransform.</summary>
        public event EventHandler<Transform3DTransformedEventArgs> Transform3DTransformed;

        public Transform3D TargetTransform { get => (Transform3D)GetValue(TargetTransformProperty); set => SetValue(TargetTransformProperty, value); }
        public bool CanTranslateX { get => (bool)GetValue(CanTranslateXProperty); set => SetValue(CanTranslateXProperty, value); }
        public bool CanTranslateY { get => (bool)GetValue(CanTranslateYProperty); set => SetValue(CanTranslateYProperty, value); }
        public bool CanTranslateZ { get => (bool)GetValue(CanTranslateZProperty); set => SetValue(CanTranslateZProperty, value); }
        public bool CanRotateX { get => (bool)GetValue(CanRotateXProperty); set => SetValue(CanRotateXProperty, value); }
        public bool CanRotateY { get => (bool)GetValue(CanRotateYProperty); set => SetValue(CanRotateYProperty, value); }
        public bool CanRotateZ { get => (bool)GetValue(CanRotateZProperty); set => SetValue(CanRotateZProperty, value); }
        /// <summary>Where the handles are drawn (target space); sets every handle's Position.</summary>
        public Point3D Position { get => (Point3D)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        /// <summary>Centre of the rotations (target space); sets every ring's Pivot.</summary>
        public Point3D Pivot { get => (Point3D)GetValue(PivotProperty); set => SetValue(PivotProperty, value); }
        /// <summary>Outer diameter of the rings; the arrows are half as long.</summary>
        public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
        public double InnerDiameter { get => (double)GetValue(InnerDiameterProperty); set => SetValue(InnerDiameterProperty, value); }

        /// <summary>Binds TargetTransform (two-way) and this visual's Transform to the source's Transform.</summary>
        public void Bind(ModelVisual3D source)
        {
            BindingOperations.SetBinding(this, TargetTransformProperty, new Binding(nameof(Transform)) { Source = source });
            BindingOperations.SetBinding(this, TransformProperty, new Binding(nameof(Transform)) { Source = source });
            Visual = source;
        }

        private Manipulator[] All => new Manipulator[] { translateXManipulator, translateYManipulator, translateZManipulator, rotateXManipulator, rotateYManipulator, rotateZManipulator };

        private void ForEach(Action<Manipulator> action)
        {
            foreach (var m in All) action(m);
        }

        private void ForEachRotate(Action<RotateManipulator> action)
        {
            if (rotateXManipulator == null) return;
            action(rotateXManipulator);
            action(rotateYManipulator);
            action(rotateZManipulator);
        }

        private void OnDiameterChanged()
        {
            if (translateXManipulator == null) return;
            ForEachRotate(m => m.Diameter = Diameter);
            foreach (var t in new[] { translateXManipulator, translateYManipulator, translateZManipulator })
            {
                t.Length = Diameter / 2 * 1.2;
                t.Diameter = Diameter * 0.05 * lineThicknessFactor;
            }
        }

        private void UpdateChildren()
        {
            Children.Clear();
            if (CanTranslateX) Children.Add(translateXManipulator);
            if (CanTranslateY) Children.Add(translateYManipulator);
            if (CanTranslateZ) Children.Add(translateZManipulator);
            if (CanRotateX) Children.Add(rotateXManipulator);
            if (CanRotateY) Children.Add(rotateYManipulator);
            if (CanRotateZ) Children.Add(rotateZManipulator);
        }

        private static DependencyProperty RegisterFlag(string name)
        {
            return DependencyProperty.Register(name, typeof(bool), typeof(CombinedManipulator), new UIPropertyMetadata(true, (d, e) => ((CombinedManipulator)d).UpdateChildren()));
        }
    }
}

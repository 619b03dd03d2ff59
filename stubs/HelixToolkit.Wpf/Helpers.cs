// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Small helpers on WPF 3-D types: transforms, materials, points, matrices, names, model groups, planes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Transform3DHelper
    {
        /// <summary>A transform that applies <paramref name="t1"/> first and then <paramref name="t2"/>.</summary>
        public static Transform3D CombineTransform(this GeneralTransform3D t1, GeneralTransform3D t2)
        {
            var g = new Transform3DGroup();
            g.Children.Add(ToTransform3D(t1));
            g.Children.Add(ToTransform3D(t2));
            return g;
        }

        /// <summary>A Transform3D for any affine general transform (a Transform3D is returned as it is).</summary>
        internal static Transform3D ToTransform3D(GeneralTransform3D t)
        {
            if (t == null) return Transform3D.Identity;
            if (t is Transform3D t3) return t3;
            if (t is GeneralTransform3DGroup group)
            {
                var m = Matrix3D.Identity;
                foreach (var child in group.Children) m = m * ToTransform3D(child).Value;
                return new MatrixTransform3D(m);
            }
            // Read the affine matrix off the images of the origin and the unit points.
            var o = t.Transform(new Point3D(0, 0, 0));
            var x = t.Transform(new Point3D(1, 0, 0)) - o;
            var y = t.Transform(new Point3D(0, 1, 0)) - o;
            var z = t.Transform(new Point3D(0, 0, 1)) - o;
            return new MatrixTransform3D(new Matrix3D(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, o.X, o.Y, o.Z, 1));
        }
    }

    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color)
        {
            return CreateMaterial(new SolidColorBrush(color));
        }

        public static Material CreateMaterial(Color color, double opacity)
        {
            return CreateMaterial(new SolidColorBrush(color) { Opacity = opacity });
        }

        /// <summary>A diffuse material with a white specular part (none when <paramref name="specularPower"/> is 0).</summary>
        public static Material CreateMaterial(Brush brush, double specularPower = 100, byte ambient = 255, bool freeze = true)
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(brush) { AmbientColor = Color.FromRgb(ambient, ambient, ambient) });
            if (specularPower > 0)
                group.Children.Add(new SpecularMaterial(Brushes.White, specularPower));
            if (freeze) group.Freeze();
            return group;
        }

        /// <summary>Sets the opacity of the brushes of the diffuse parts of a material (a frozen material is left as it is).</summary>
        public static void ChangeOpacity(this Material material, double opacity)
        {
            if (material == null || material.IsFrozen) return;
            switch (material)
            {
                case MaterialGroup group:
                    foreach (var child in group.Children) ChangeOpacity(child, opacity);
                    break;
                case DiffuseMaterial diffuse when diffuse.Brush != null:
                    diffuse.Brush = WithOpacity(diffuse.Brush, opacity);
                    break;
                case EmissiveMaterial emissive when emissive.Brush != null:
                    emissive.Brush = WithOpacity(emissive.Brush, opacity);
                    break;
            }
        }

        private static Brush WithOpacity(Brush brush, double opacity)
        {
            if (brush.IsFrozen) brush = brush.Clone();
            brush.Opacity = opacity;
            return brush;
        }
    }

    /// <summary>Ready-made (frozen) materials.</summary>
    public static class Materials
    {
        public static readonly Material Black = MaterialHelper.CreateMaterial(Colors.Black);
        public static readonly Material Blue = MaterialHelper.CreateMaterial(Colors.Blue);
        public static readonly Material Gold = MaterialHelper.CreateMaterial(Colors.Gold);
        public static readonly Material Green = MaterialHelper.CreateMaterial(Colors.Green);
        public static readonly Material LightGray = MaterialHelper.CreateMaterial(Colors.LightGray);
        public static readonly Material Red = MaterialHelper.CreateMaterial(Colors.Red);
        public static readonly Material White = MaterialHelper.CreateMaterial(Colors.White);
        public static readonly Material Yellow = MaterialHelper.CreateMaterial(Colors.Yellow);

        // The project's own tooth colours (the same values its visuals use for these states).
        public static readonly Material ToothNormal = MaterialHelper.CreateMaterial(Colors.White);
        public static readonly Material ToothSelectedHover = MaterialHelper.CreateMaterial(Color.FromRgb(179, 255, 183));
        public static readonly Material ToothWithNote = MaterialHelper.CreateMaterial(Color.FromArgb(255, 255, 184, 207));
    }

    public static class Point3DExtensions
    {
        public static double DistanceTo(this Point3D p1, Point3D p2) => (p2 - p1).Length;

        public static Vector3D ToVector3D(this Point3D n) => new Vector3D(n.X, n.Y, n.Z);
    }

    public static class Matrix3DExtensions
    {
        /// <summary>The inverse of the matrix (the matrix itself is not changed).</summary>
        public static Matrix3D Inverse(this Matrix3D m)
        {
            var r = m;
            if (r.HasInverse) r.Invert();
            return r;
        }
    }

    public static class StringExtensions
    {
        /// <summary>Joins the items' text, each with the prefix, separated by the separator.</summary>
        public static string EnumerateToString(this IEnumerable items, string prefix = null, string separator = " ")
        {
            var parts = new List<string>();
            if (items != null)
                foreach (var item in items) parts.Add(prefix + item);
            return string.Join(separator, parts);
        }
    }

    /// <summary>The attached Name property the project uses to find visuals again.</summary>
    public static class AttachedProperties
    {
        public static readonly DependencyProperty NameProperty =
            DependencyProperty.RegisterAttached("Name", typeof(string), typeof(AttachedProperties), new PropertyMetadata(null));

        public static string GetName(this DependencyObject obj) => (string)obj.GetValue(NameProperty);

        public static void SetName(this DependencyObject obj, string value) => obj.SetValue(NameProperty, value);
    }

    public static class Model3DHelper
    {
        /// <summary>All models of a visual and its child visuals, each with its visual transforms, in one group.</summary>
        public static Model3DGroup VisualToModel3DGroup(this ModelVisual3D visual)
        {
            var group = new Model3DGroup();
            Visual3DHelper.Traverse<Model3D>(visual, (m, t) =>
            {
                if (m is Model3DGroup) return;
                var copy = m is GeometryModel3D g
                    ? new GeometryModel3D(g.Geometry, g.Material) { BackMaterial = g.BackMaterial }
                    : m.Clone();
                copy.Transform = t;
                group.Children.Add(copy);
            });
            return group;
        }

        /// <summary>A visual holding the group as its content.</summary>
        public static ModelVisual3D VisualToModel3DGroup(this Model3DGroup group)
        {
            return new ModelVisual3D { Content = group };
        }
    }

    /// <summary>A plane through a point with a normal.</summary>
    public class Plane3D
    {
        public Plane3D(Point3D position, Vector3D normal)
        {
            Position = position;
            Normal = normal;
        }

        public Point3D Position { get; set; }
        public Vector3D Normal { get; set; }
    }
}

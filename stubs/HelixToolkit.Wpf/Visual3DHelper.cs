// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Walks visual trees and models with their accumulated transforms; bounds of visuals and point lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Visual3DHelper
    {
        /// <summary>
        /// Bounds of the meshes of a visual and its child visuals, where <paramref name="transform"/> is applied to the
        /// visual's content in place of the visual's own Transform (child visuals keep their transforms).
        /// </summary>
        public static Rect3D FindBounds(this Visual3D visual, GeneralTransform3D transform)
        {
            var bounds = Rect3D.Empty;
            if (visual == null) return bounds;
            var extra = Transform3DHelper.ToTransform3D(transform).Value;
            Traverse<GeometryModel3D>(visual, extra, (model, t) =>
            {
                if (model.Geometry is MeshGeometry3D mesh) bounds.Union(PointsBounds(mesh.Positions, t.Value));
                else if (model.Geometry != null) bounds.Union(t.TransformBounds(model.Geometry.Bounds));
            });
            return bounds;
        }

        /// <summary>Bounds of a set of visuals, each with its own transform.</summary>
        public static Rect3D FindBounds(this Visual3DCollection children)
        {
            var bounds = Rect3D.Empty;
            foreach (var child in children) bounds.Union(FindBounds(child, child.Transform));
            return bounds;
        }

        /// <summary>Bounds of the given points (for instance the visual's mesh positions) under a transform.</summary>
        public static Rect3D FindBounds2(this Visual3D visual, GeneralTransform3D transform, IEnumerable<Point3D> points)
        {
            return PointsBounds(points, Transform3DHelper.ToTransform3D(transform).Value);
        }

        /// <summary>A model whose mesh holds the transformed points (no triangles); its Bounds are those of the points.</summary>
        public static GeometryModel3D TransformGeometry(this IEnumerable<Point3D> points, GeneralTransform3D transform)
        {
            var m = Transform3DHelper.ToTransform3D(transform).Value;
            var positions = new Point3DCollection(points.Select(p => m.Transform(p)));
            return new GeometryModel3D { Geometry = new MeshGeometry3D { Positions = positions } };
        }

        /// <summary>Calls <paramref name="action"/> for every model of type T under the visual, with the model's total transform (the visual's own Transform included).</summary>
        public static void Traverse<T>(this Visual3D visual, Action<T, Transform3D> action) where T : Model3D
        {
            if (visual == null) return;
            Traverse(visual, visual.Transform?.Value ?? Matrix3D.Identity, action);
        }

        private static void Traverse<T>(Visual3D visual, Matrix3D contentMatrix, Action<T, Transform3D> action) where T : Model3D
        {
            Model3D content = null;
            if (visual is ModelVisual3D mv) content = mv.Content;
            else if (visual is ModelUIElement3D mu) content = mu.Model;
            if (content != null) TraverseModel(content, contentMatrix, action);
            int n = VisualTreeHelper.GetChildrenCount(visual);
            for (int i = 0; i < n; i++)
            {
                if (VisualTreeHelper.GetChild(visual, i) is Visual3D child)
                {
                    var childMatrix = (child.Transform?.Value ?? Matrix3D.Identity) * contentMatrix;
                    Traverse(child, childMatrix, action);
                }
            }
        }

        private static void TraverseModel<T>(Model3D model, Matrix3D parent, Action<T, Transform3D> action) where T : Model3D
        {
            var m = (model.Transform?.Value ?? Matrix3D.Identity) * parent;
            if (model is T t) action(t, new MatrixTransform3D(m));
            if (model is Model3DGroup group)
                foreach (var child in group.Children) TraverseModel(child, m, action);
        }

        internal static Rect3D PointsBounds(IEnumerable<Point3D> points, Matrix3D m)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            bool any = false;
            foreach (var q in points)
            {
                var p = m.Transform(q);
                any = true;
                if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X;
                if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y;
                if (p.Z < z0) z0 = p.Z; if (p.Z > z1) z1 = p.Z;
            }
            return any ? new Rect3D(x0, y0, z0, x1 - x0, y1 - y0, z1 - z0) : Rect3D.Empty;
        }
    }
}

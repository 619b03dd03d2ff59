// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Projection between screen and world points, and hit tests on a Viewport3D (WPF's own ray hit testing).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Viewport3DHelper
    {
        /// <summary>One hit of a ray on a mesh.</summary>
        public class HitResult
        {
            public Point3D Position { get; set; }
            public Vector3D Normal { get; set; }
            public double Distance { get; set; }
            public RayMeshGeometry3DHitTestResult RayHit { get; set; }
            public Visual3D Visual => RayHit?.VisualHit;
            /// <summary>The point the ray was cast from (set by the caller).</summary>
            public Point3D InitialPoint { get; set; }
            /// <summary>True when the hit was found casting in the opposite direction (set by the caller).</summary>
            public bool Inverse { get; set; }
        }

        /// <summary>The screen position (in viewport pixels) of a world point.</summary>
        public static Point Point3DtoPoint2D(this Viewport3D viewport, Point3D point)
        {
            var m = GetTotalTransform(viewport);
            var p = m.Transform(new Point4D(point.X, point.Y, point.Z, 1));
            if (p.W == 0) return new Point(double.NaN, double.NaN);
            return new Point(p.X / p.W, p.Y / p.W);
        }

        /// <summary>The world points on the near and far planes under a screen position.</summary>
        public static bool Point2DtoPoint3D(this Viewport3D viewport, Point pointIn, out Point3D pointNear, out Point3D pointFar)
        {
            pointNear = new Point3D();
            pointFar = new Point3D();
            if (viewport?.Camera is not ProjectionCamera camera || viewport.ActualWidth <= 0 || viewport.ActualHeight <= 0) return false;
            double w = viewport.ActualWidth, h = viewport.ActualHeight, aspect = w / h;
            double nx = 2 * pointIn.X / w - 1, ny = 1 - 2 * pointIn.Y / h;
            double zn = camera.NearPlaneDistance;
            double zf = double.IsPositiveInfinity(camera.FarPlaneDistance) ? zn + 1000 * Math.Max(1, camera.LookDirection.Length) : camera.FarPlaneDistance;
            Point3D near, far;
            if (camera is PerspectiveCamera pc)
            {
                double t = Math.Tan(pc.FieldOfView * Math.PI / 360);
                var d = new Vector3D(nx * t, ny * t / aspect, -1);
                near = (Point3D)(d * zn);
                far = (Point3D)(d * zf);
            }
            else if (camera is OrthographicCamera oc)
            {
                double hw = oc.Width / 2, hh = oc.Width / aspect / 2;
                near = new Point3D(nx * hw, ny * hh, -zn);
                far = new Point3D(nx * hw, ny * hh, -zf);
            }
            else return false;
            var view = camera.GetViewMatrix();
            if (!view.HasInverse) return false;
            view.Invert();
            pointNear = view.Transform(near);
            pointFar = view.Transform(far);
            return true;
        }

        /// <summary>World-to-screen matrix of the viewport (row vectors, as WPF uses them).</summary>
        internal static Matrix3D GetTotalTransform(Viewport3D viewport)
        {
            double w = viewport.ActualWidth, h = viewport.ActualHeight;
            if (w <= 0 || h <= 0 || viewport.Camera == null) return Matrix3D.Identity;
            var m = viewport.Camera.GetViewMatrix() * viewport.Camera.GetProjectionMatrix(w / h);
            var screen = new Matrix3D(w / 2, 0, 0, 0, 0, -h / 2, 0, 0, 0, 0, 1, 0, w / 2, h / 2, 0, 1);
            return m * screen;
        }

        /// <summary>The visual nearest to the viewer under a screen position.</summary>
        public static Visual3D FindNearestVisual(this Viewport3D viewport, Point position)
        {
            return FindHits(viewport, position).Select(h => h.Visual).FirstOrDefault();
        }

        /// <summary>
        /// Hit test under a screen position (nearest hit first). Gives the world point and normal, the hit visual, the index
        /// of the nearest vertex of the hit triangle and the raw hit.
        /// </summary>
        /// <param name="exceptType">False: the nearest hit on a visual of type T. True: the nearest hit on any visual that is
        /// not a T nor inside one (the ray passes through a T, such as the smile photo plane), as hit: a tooth, a bracket,
        /// a named sphere, or a manipulator's handle (a Manipulator; dragging it tells the viewport its CombinedManipulator).</param>
        public static bool FindNearest<T>(this Viewport3D viewport, Point position, out Point3D point, out Vector3D normal, out DependencyObject visual,
            out int index, out RayMeshGeometry3DHitTestResult hit, bool exceptType = false) where T : class
        {
            return FindNearest(viewport, position, out point, out normal, out visual, out index, out hit,
                v => !exceptType ? v as T as DependencyObject : FindSelfOrAncestor<T>(v) != null ? null : v);
        }

        private static bool FindNearest(Viewport3D viewport, Point position, out Point3D point, out Vector3D normal, out DependencyObject visual,
            out int index, out RayMeshGeometry3DHitTestResult hit, Func<Visual3D, DependencyObject> match)
        {
            point = new Point3D();
            normal = new Vector3D();
            visual = null;
            index = -1;
            hit = null;
            foreach (var h in FindHits(viewport, position))
            {
                var owner = match(h.Visual);
                if (owner == null) continue;
                point = h.Position;
                normal = h.Normal;
                visual = owner;
                hit = h.RayHit;
                index = NearestVertex(h.RayHit);
                return true;
            }
            return false;
        }

        /// <summary>The same hit test with the last two results in the other order.</summary>
        public static bool FindNearest<T>(this Viewport3D viewport, Point position, out Point3D point, out Vector3D normal, out DependencyObject visual,
            out RayMeshGeometry3DHitTestResult hit, out int index) where T : class
        {
            return FindNearest<T>(viewport, position, out point, out normal, out visual, out index, out hit, false);
        }

        /// <summary>The index of the mesh vertex nearest to the hit on a visual of type T, or null when nothing is hit.</summary>
        public static int? FindNearestIndex<T>(this Viewport3D viewport, Point position, out Point3D point, out RayMeshGeometry3DHitTestResult hit) where T : class
        {
            if (FindNearest(viewport, position, out point, out _, out _, out int index, out hit, v => FindSelfOrAncestor<T>(v) as DependencyObject) && index >= 0) return index;
            return null;
        }

        private static T FindSelfOrAncestor<T>(DependencyObject d) where T : class
        {
            while (d != null)
            {
                if (d is T t) return t;
                d = d is Visual3D ? VisualTreeHelper.GetParent(d) : null;
            }
            return null;
        }

        private static int NearestVertex(RayMeshGeometry3DHitTestResult hit)
        {
            if (hit == null) return -1;
            if (hit.VertexWeight1 >= hit.VertexWeight2 && hit.VertexWeight1 >= hit.VertexWeight3) return hit.VertexIndex1;
            return hit.VertexWeight2 >= hit.VertexWeight3 ? hit.VertexIndex2 : hit.VertexIndex3;
        }

        /// <summary>All mesh hits under a screen position, nearest to the camera first, with world points and normals.</summary>
        internal static IList<HitResult> FindHits(Viewport3D viewport, Point position)
        {
            var result = new List<HitResult>();
            if (viewport == null) return result;
            var camera = viewport.Camera as ProjectionCamera;
            HitTestResultBehavior Callback(HitTestResult r)
            {
                if (r is RayMeshGeometry3DHitTestResult rh && rh.MeshHit != null)
                {
                    var toWorld = GetWorldMatrix(rh.VisualHit);
                    var p = toWorld.Transform(rh.PointHit);
                    var pos = rh.MeshHit.Positions;
                    var n = Vector3D.CrossProduct(pos[rh.VertexIndex2] - pos[rh.VertexIndex1], pos[rh.VertexIndex3] - pos[rh.VertexIndex1]);
                    if (rh.ModelHit?.Transform != null) n = rh.ModelHit.Transform.Value.Transform(n);
                    n = toWorld.Transform(n);
                    if (n.LengthSquared > 0) n.Normalize();
                    result.Add(new HitResult
                    {
                        Position = p,
                        Normal = n,
                        RayHit = rh,
                        Distance = camera != null ? (p - camera.Position).Length : rh.DistanceToRayOrigin
                    });
                }
                return HitTestResultBehavior.Continue;
            }
            VisualTreeHelper.HitTest(viewport, null, Callback, new PointHitTestParameters(position));
            return result.OrderBy(h => h.Distance).ToList();
        }

        /// <summary>The matrix from a visual's content space to the viewport's world space.</summary>
        internal static Matrix3D GetWorldMatrix(DependencyObject visual)
        {
            var m = Matrix3D.Identity;
            while (visual is Visual3D v)
            {
                if (v.Transform != null) m = m * v.Transform.Value;
                visual = VisualTreeHelper.GetParent(v);
            }
            return m;
        }
    }
}

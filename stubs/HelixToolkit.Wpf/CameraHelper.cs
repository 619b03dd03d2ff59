// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Camera math (view/projection matrices, zoom to extents) and camera moves, animated with WPF animations.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class CameraHelper
    {
        /// <summary>Turns the camera to a new look and up direction about its target (Position + LookDirection).</summary>
        /// <param name="width">New width of an orthographic camera; 0 keeps it.</param>
        /// <param name="viewport">The viewport showing the camera (accepted for the call shape; the move needs no viewport).</param>
        /// <param name="target">Point to look at; null keeps the current target.</param>
        /// <param name="distance">Distance from the target; 0 keeps the current one.</param>
        public static void ChangeDirection(this ProjectionCamera camera, Vector3D newLookDirection, Vector3D newUpDirection, double animationTime,
            double width = 0, Viewport3D viewport = null, Point3D? target = null, double distance = 0)
        {
            if (camera == null) return;
            var center = target ?? camera.Position + camera.LookDirection;
            var length = distance > 0 ? distance : camera.LookDirection.Length;
            var look = newLookDirection;
            if (look.LengthSquared == 0) return;
            look.Normalize();
            look *= length;
            AnimateTo(camera, center - look, look, newUpDirection, animationTime, width, viewport);
        }

        /// <summary>Moves the camera to a new position and direction over <paramref name="animationTime"/> milliseconds.</summary>
        /// <param name="width">New width of an orthographic camera; 0 keeps it.</param>
        /// <param name="viewport">The viewport showing the camera (accepted for the call shape).</param>
        /// <param name="completed">Called when the move is done.</param>
        public static void AnimateTo(this ProjectionCamera camera, Point3D newPosition, Vector3D newDirection, Vector3D newUpDirection, double animationTime,
            double width = 0, Viewport3D viewport = null, Action completed = null)
        {
            if (camera == null || camera.IsFrozen) return;
            var fromPosition = camera.Position;
            var fromDirection = camera.LookDirection;
            var fromUp = camera.UpDirection;
            camera.Position = newPosition;
            camera.LookDirection = newDirection;
            camera.UpDirection = newUpDirection;
            var ortho = camera as OrthographicCamera;
            var fromWidth = ortho?.Width ?? 0;
            if (ortho != null && width > 0) ortho.Width = width;

            if (animationTime > 0)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(animationTime));
                var a1 = new Point3DAnimation(fromPosition, newPosition, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop };
                if (completed != null) a1.Completed += (s, e) => completed();
                camera.BeginAnimation(ProjectionCamera.PositionProperty, a1);
                camera.BeginAnimation(ProjectionCamera.LookDirectionProperty, new Vector3DAnimation(fromDirection, newDirection, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
                camera.BeginAnimation(ProjectionCamera.UpDirectionProperty, new Vector3DAnimation(fromUp, newUpDirection, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
                if (ortho != null && width > 0)
                    ortho.BeginAnimation(OrthographicCamera.WidthProperty, new DoubleAnimation(fromWidth, width, duration) { AccelerationRatio = 0.3, DecelerationRatio = 0.5, FillBehavior = FillBehavior.Stop });
            }
            else
            {
                completed?.Invoke();
            }
        }

        /// <summary>Fits everything in the viewport into the view, keeping the look direction.</summary>
        public static void ZoomExtents(this ProjectionCamera camera, Viewport3D viewport, double animationTime = 0)
        {
            if (camera == null || viewport == null) return;
            var bounds = Visual3DHelper.FindBounds(viewport.Children);
            if (bounds.IsEmpty) return;
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            var radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
            ZoomExtents(camera, viewport, center, radius, animationTime);
        }

        /// <summary>Fits a sphere into the view, keeping the look direction.</summary>
        public static void ZoomExtents(ProjectionCamera camera, Viewport3D viewport, Point3D center, double radius, double animationTime = 0)
        {
            if (camera == null) return;
            if (radius <= 0) radius = 1;
            double aspect = viewport != null && viewport.ActualWidth > 0 && viewport.ActualHeight > 0 ? viewport.ActualWidth / viewport.ActualHeight : 1;
            var dir = camera.LookDirection;
            if (dir.LengthSquared == 0) dir = new Vector3D(0, 0, -1);
            dir.Normalize();
            if (camera is PerspectiveCamera pc)
            {
                double hfov = pc.FieldOfView * Math.PI / 180;
                double vfov = 2 * Math.Atan(Math.Tan(hfov / 2) / aspect);
                double distance = radius / Math.Sin(Math.Min(hfov, vfov) / 2);
                AnimateTo(camera, center - dir * distance, dir * distance, camera.UpDirection, animationTime);
            }
            else
            {
                var distance = Math.Max(camera.LookDirection.Length, radius * 2);
                AnimateTo(camera, center - dir * distance, dir * distance, camera.UpDirection, animationTime, 2 * radius * Math.Max(1, aspect));
            }
        }

        /// <summary>The world-to-camera matrix.</summary>
        public static Matrix3D GetViewMatrix(this Camera camera)
        {
            if (camera is MatrixCamera mc) return mc.ViewMatrix;
            var m = Matrix3D.Identity;
            if (camera is ProjectionCamera pc)
            {
                var z = -pc.LookDirection;
                z.Normalize();
                var x = Vector3D.CrossProduct(pc.UpDirection, z);
                x.Normalize();
                var y = Vector3D.CrossProduct(z, x);
                var p = new Vector3D(pc.Position.X, pc.Position.Y, pc.Position.Z);
                m = new Matrix3D(x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
                    -Vector3D.DotProduct(x, p), -Vector3D.DotProduct(y, p), -Vector3D.DotProduct(z, p), 1);
            }
            if (camera?.Transform != null && camera.Transform.Value.HasInverse)
            {
                var inv = camera.Transform.Value;
                inv.Invert();
                m = inv * m;
            }
            return m;
        }

        /// <summary>The camera-to-clip-space matrix for a viewport of the given aspect ratio (width / height).</summary>
        internal static Matrix3D GetProjectionMatrix(this Camera camera, double aspect)
        {
            switch (camera)
            {
                case MatrixCamera mc:
                    return mc.ProjectionMatrix;
                case PerspectiveCamera pc:
                {
                    double xs = 1 / Math.Tan(pc.FieldOfView * Math.PI / 360);
                    double ys = aspect * xs;
                    double zn = pc.NearPlaneDistance, zf = pc.FarPlaneDistance;
                    double m33 = double.IsPositiveInfinity(zf) ? -1 : zf / (zn - zf);
                    double m43 = double.IsPositiveInfinity(zf) ? -zn : zn * zf / (zn - zf);
                    return new Matrix3D(xs, 0, 0, 0, 0, ys, 0, 0, 0, 0, m33, -1, 0, 0, m43, 0);
                }
                case OrthographicCamera oc:
                {
                    double w = oc.Width, h = oc.Width / aspect;
                    double zn = oc.NearPlaneDistance, zf = oc.FarPlaneDistance;
                    double m33 = double.IsPositiveInfinity(zf) ? 0 : 1 / (zn - zf);
                    double m43 = double.IsPositiveInfinity(zf) ? 0 : zn / (zn - zf);
                    return new Matrix3D(2 / w, 0, 0, 0, 0, 2 / h, 0, 0, 0, 0, m33, 0, 0, 0, m43, 1);
                }
            }
            return Matrix3D.Identity;
        }
    }
}

/*
 * Drives how teeth are shown and edited in a HelixToolkit viewport for revision notes: it
 * recolours tooth visuals for normal, hover, selected and noted states, places a red arrow and
 * positions a ToothRevision window at the arrow's tip, adds a point light, and attaches a
 * rotate/translate manipulator to a visual. Shared static state links the calls: Arrow stores the
 * arrow end in _point2, which SetWindowPos later reads, so Arrow must run first. selectedVisual is
 * written by the SelectVisual overloads and read by UnselecVisuals and HoverVisual, so a selected
 * tooth keeps its selected colour through resets and hovers. Notes are found by matching a visual
 * against Revisions.Instance entries.
 */
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Modifications;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex.Helpers
{
    public static class RevisionHelper
    {
        /// <summary>
        /// Distance added on each axis when SetArrowEnd moves the arrow tip away from the clicked
        /// point.
        /// </summary>
        private static double Delta = 5.0;
        /// <summary>
        /// Arrow tip in world coordinates; written by Arrow and read by SetWindowPos.
        /// </summary>
        private static Point3D _point2;
        /// <summary>
        /// Tooth that keeps the selected colour through UnselecVisuals and HoverVisual.
        /// </summary>
        private static Visual3D selectedVisual;

        public static Color ToothSelected = Color.FromRgb(217, 255, 219);
        public static Color ToothSelectedHover = Color.FromRgb(179, 255, 183);
        public static Color ToothHover = Color.FromRgb(202, 255, 248);
        public static Color ToothWithNote = Color.FromArgb(255, 255, 184, 207);
        public static Color ToothWithNoteHover = Color.FromArgb(255, 255, 148, 183);
        public static Color ToothNormal = Colors.WhiteSmoke;


        public static string GetVisualName(Visual3D selectedObject)
        {
            // Any visual that is not a GalronexVisual3D fails the cast and yields an empty name.
            try
            {
                return ((GalronexVisual3D)selectedObject).GetModelName();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Projects the stored arrow tip to screen coordinates and puts a window corner on it. When
        /// the tip's Y is negative, the window's top edge sits at the point; otherwise its bottom
        /// edge does. When the tip's X is negative, its right edge sits at the point; otherwise its
        /// left edge does. The window therefore opens on the side of the tip that lies away from
        /// the origin.
        /// </summary>
        public static void SetWindowPos(ToothRevision w, HelixViewport3D v)
        {
            var p = v.Viewport.Point3DtoPoint2D(_point2);
            p = v.PointToScreen(p);
            w.Top = _point2.Y < 0 ? p.Y : p.Y - w.Height;
            w.Left = _point2.X < 0 ? p.X - w.Width : p.X;
        }
        /// <summary>
        /// Draws one red arrow from p to a tip computed by SetArrowEnd. A child named "arrow1" is
        /// reused by moving its endpoints; a new one is created only if none is found. Visuals with
        /// no name are filtered out before the name comparison.
        /// </summary>
        public static void Arrow(HelixViewport3D v, Point3D p)
        {
            _point2 = SetArrowEnd(p);
            var arrow1 = v.Viewport.Children.Where(a => a.GetName() != null).FirstOrDefault(a => a.GetName().Equals("arrow1"));
            if (arrow1 != null)
            {
                var ar = arrow1 as ArrowVisual3D;
                if (ar != null)
                {
                    ar.Point1 = p;
                    ar.Point2 = _point2;
                    ar.Visible = true;
                    return;
                }
            }

            // Otherwise create the ArrowVisual3D
            var arrow = new ArrowVisual3D { Point1 = p, Point2 = _point2, Diameter = .3 };
            arrow.Fill = new SolidColorBrush(Colors.Red);
            arrow.Visible = true;
            AttachedProperties.SetName(arrow, "arrow1");
            v.Viewport.Children.Add(arrow);
        }

        /// <summary>
        /// Hides the arrow instead of removing it, so the visual stays in the collection. Any child
        /// whose name contains "arrow1" matches.
        /// </summary>
        public static void HideArrow(HelixViewport3D v)
        {
            if (v == null) return;
            var arrow1 = v.Children.Where(pa => pa.GetName() != null).FirstOrDefault(a => a.GetName().Contains("arrow1"));
            if (arrow1 == null) return;
            var ar = arrow1 as ArrowVisual3D;
            if (ar != null) ar.Visible = false;
        }

        public static void HoverArrow()
        {
        }

        public static void ShowHoverArrow(Point3D p)
        {
        }

        public static void HideHoverArrow()
        {
        }

        /// <summary>
        /// Moves the point away from the origin by Delta in X and Y, and always upward in Z.
        /// Example: (2, -3, 1) becomes (7, -8, 6).
        /// </summary>
        private static Point3D SetArrowEnd(Point3D startPoint)
        {
            return new Point3D
            {
                X = startPoint.X < 0 ? startPoint.X - Delta : startPoint.X + Delta,
                Y = startPoint.Y < 0 ? startPoint.Y - Delta : startPoint.Y + Delta,
                Z = startPoint.Z + Delta
            };
        }

        /// <summary>
        /// Records the visual as selected before touching its geometry, so it counts as selected
        /// even if the lookup throws. Exceptions are swallowed.
        /// </summary>
        public static void SelectVisual(Visual3D visual, double opacity)
        {
            try
            {
                selectedVisual = visual;
                var visualGeometries = visual.GetGeometryModel3D();
                if (visualGeometries != null)
                {
                    visualGeometries.Material = MaterialHelper.CreateMaterial(ToothSelected, opacity);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the selected tooth from the current revision note and overwrites selectedVisual
        /// with it. With no note selected it returns early and leaves both the field and the
        /// colours unchanged.
        /// </summary>
        private static void SelectVisual(double opacity)
        {
            if(Revisions.Instance.SelectedRevisionNote == null)
            return;

            selectedVisual = Revisions.Instance.SelectedRevisionNote.Visual3D;
            try
            {
                var visualGeometries = selectedVisual.GetGeometryModel3D();
                if (visualGeometries != null)
                {
                    visualGeometries.Material = MaterialHelper.CreateMaterial(ToothSelected, opacity);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets every visual to ToothWithNote if any revision refers to it, and to ToothNormal
        /// otherwise. It then puts the selected colour back unless reSelect is false.
        /// </summary>
        public static void UnselecVisuals(MainWindow m, bool reSelect = true)
        {
            if (m == null)
                return;

            double opacity = 1.0;
            foreach (var visual in m.MainViewModel.AllVisuals)
            {
                var visualGeometries = visual.GetGeometryModel3D();
                if (visualGeometries != null)
                {
                    Color newColor = Revisions.Instance.Any(p => p.Visual3D == visual) ? ToothWithNote : ToothNormal;

                    var galronexVisual = visual as GalronexVisual3D;
                    if (galronexVisual != null)
                    {
                        // Only GalronexVisual3D instances are recoloured. Other visuals keep
                        // whatever material they had, including a hover or selection colour.
                        opacity = galronexVisual.ParentTheModel.Opacity;
                        visualGeometries.Material = MaterialHelper.CreateMaterial(newColor, opacity);
                    }
                }
            }

            // Re-applies the selected colour after the reset pass, using the opacity of the last
            // visual that yielded a GalronexVisual3D, or 1.0 if none did.
            if (selectedVisual != null && reSelect)
                SelectVisual(opacity);
        }

        /// <summary>
        /// Opacity comes from the parent model, so the hover colour keeps the model's transparency.
        /// A null visual still passes through HideHoverArrow before the early return.
        /// </summary>
        public static void HoverVisual(Visual3D v, Point3D pointer)
        {
            var opacity = 1.0;
            var fVisual = v as GalronexVisual3D;
            if (fVisual != null)
                opacity = fVisual.ParentTheModel.Opacity;

            HideHoverArrow();
            if (v == null) return;

            Revision hoveredRevisionNote = null;
            if (Revisions.Instance.Any(p => p.Visual3D == v))
            {
                // The first revision that refers to this visual is taken as the hovered note.
                hoveredRevisionNote = (Revision)Revisions.Instance.First(p => p.Visual3D == v);
            }

            // The selected tooth is repainted in its selected colour rather than a hover colour.
            if (selectedVisual != null && v == selectedVisual) // Select
            {
                if (hoveredRevisionNote != null)
                    ShowHoverArrow(pointer);
                SelectVisual(opacity);
                return;
            }

            try
            {
                var visualGeometries = v.GetGeometryModel3D();
                if (visualGeometries != null)
                {

                    // A tooth with a note gets the stronger pink; any other tooth gets ToothHover.
                    // This method never restores the earlier colour; UnselecVisuals does that.
                    if (Revisions.Instance.Any(p => p.Visual3D == v))
                    {
                        if (hoveredRevisionNote != null)
                            ShowHoverArrow(pointer);
                        visualGeometries.Material = MaterialHelper.CreateMaterial(ToothWithNoteHover, opacity);
                    }

                    else
                        visualGeometries.Material = MaterialHelper.CreateMaterial(ToothHover, opacity);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one white point light. (0, 300, 0) is turned 120° about Z and then 5° about the
        /// cross product (-1, 0, 0), giving roughly (-260, -149, 13). Subtracting that from (0, 0,
        /// -191) puts the light near (260, 149, -204).
        /// </summary>
        public static void AddLight(HelixViewport3D v)
        {
            var VectorA = new Vector3D(0, 0, 1);
            var VectorB = new Vector3D(0, 1, 0);
            var vecA = VectorA;
            var vecB = VectorB;
            // Both axes are already unit length, so normalizing leaves them unchanged, and the
            // cross product built from the originals matches one built from the copies.
            vecA.Normalize();
            vecB.Normalize();
            var cross = Vector3D.CrossProduct(VectorA, VectorB);

            var LocationPoint = new Point3D(0, 0, -191);
            var rot1 = new RotateTransform3D(new AxisAngleRotation3D(vecA, 120));
            var rot2 = new RotateTransform3D(new AxisAngleRotation3D(cross, 5));
            var newPoint = vecB * 300;
            newPoint = rot1.Transform(newPoint);
            newPoint = rot2.Transform(newPoint);
            byte b = 255;
            var pl3 = new PointLight(Color.FromRgb(b, b, b), LocationPoint - newPoint);
            v.Lights.Children.Add(pl3);



            LocationPoint = new Point3D(-70, 0, 0);
            var rot1_ = new RotateTransform3D(new AxisAngleRotation3D(vecA, -70));
            var rot2_ = new RotateTransform3D(new AxisAngleRotation3D(cross, 45));
            var newPoint_ = vecB * 300;
            newPoint_ = rot1_.Transform(newPoint_);
            newPoint_ = rot2_.Transform(newPoint_);

            var res = Math.Round(b / 2.0);
        }

        #region irrelevant stuff
        /// <summary>
        /// Example: X=0, SizeX=10 gives a centre X of 5; the same is done on each axis.
        /// </summary>
        public static Point3D GetCenterfromBounds(Rect3D bounds)
        {
            return new Point3D(bounds.X + (bounds.SizeX / 2), bounds.Y + (bounds.SizeY / 2), bounds.Z + (bounds.SizeZ / 2));
        }

        /// <summary>
        /// Returns a manipulator bound to the visual, creating one only if no CombinedManipulator
        /// in the viewport is already bound to it. Its pivot sits 6 units from the bounds centre,
        /// back along the camera look direction. Its translate direction points from a reference
        /// point toward the mouse position.
        /// </summary>
        public static CombinedManipulator AddRotateManipulatortoVisual(Viewport3D viewport3D,
            ModelVisual3D visual,
            Point3D? mousePosition,
            bool Alt)
        {
            // The reference point for the translate direction sits 6.3 units back without Alt and
            // 6 units back with Alt.
            double val = -0.3;
            if (Alt)
                val = 0;

            // Folds the visual's transform into its content and gives the visual an empty
            // transform group, so the manipulator starts from a plain visual transform.
            visual.Content.Transform = visual.Content.Transform.CombineTransform(visual.Transform);
            visual.Transform = new Transform3DGroup();

            var direction = new Vector3D();
            if (viewport3D.Camera != null)
                direction = ((OrthographicCamera)viewport3D.Camera).LookDirection;
            direction.Normalize();

            var newDirection = new Vector3D(0, 1, 0);

            // Pivot point: 6 units from the bounds centre, back along the look direction.
            Point3D pointer = ((-6) * direction) + GetCenterfromBounds(visual.Content.Bounds);


            if (mousePosition != null && Alt == false)
            {
                var prevMoDirection = ((-6.0 + val) * direction) + GetCenterfromBounds(visual.Content.Bounds);
                var newDir = mousePosition.Value - prevMoDirection;
                newDir.Normalize();
                newDirection = newDir;
            }

            CombinedManipulator current = null;
            var Chrew = viewport3D.Children.Where(p => p.GetType() == typeof(CombinedManipulator));
            foreach (CombinedManipulator c in Chrew)
            {
                if (c.Visual == visual)
                {
                    current = c;
                }
            }
            if (current == null)
            {
                // A new manipulator allows only X rotation and X translation.
                current = new CombinedManipulator(new Point3D(visual.Content.Bounds.SizeX, visual.Content.Bounds.SizeY, visual.Content.Bounds.SizeZ),
                    viewport3D, new Vector3D(newDirection.X, newDirection.Y, newDirection.Z));

                current.CanRotateY = false;
                current.CanRotateZ = false;
                current.CanTranslateY = false;
                current.CanTranslateZ = false;

                viewport3D.Children.Add(current);
            }

            // The mouse position is stored only when Alt is not held. An Alt call therefore reuses
            // the position stored by an earlier call to rebuild the direction.
            if (mousePosition != null && Alt == false)
                current.translateXManipulator.MousePosition = mousePosition;

            current.rotateXManipulator.Axis = direction;

            // The direction is recomputed from the stored mouse position. It falls back to (0, 1,
            // 0) only if no position was ever stored.
            if (current.translateXManipulator.MousePosition != null && Alt == true)
            {
                var prevMoDirection = ((-6.0 + val) * direction) + GetCenterfromBounds(visual.Content.Bounds);
                var newDir = current.translateXManipulator.MousePosition.Value - prevMoDirection;
                newDir.Normalize();
                newDirection = newDir;
            }
            else if (current.translateXManipulator.MousePosition != null && Alt == false)
            {
                var prevMoDirection = ((-6.0 + val) * direction) + GetCenterfromBounds(visual.Content.Bounds);
                var newDir = current.translateXManipulator.MousePosition.Value - prevMoDirection;
                newDir.Normalize();
                newDirection = newDir;
            }
            current.translateXManipulator.Direction = newDirection;
            current.rotateXManipulator.TargetTransform = current.rotateXManipulator.TargetTransform;
            current.Position = pointer;

            // Bound before Pivot is set; Position and Pivot both use the same pointer.
            current.Bind(visual);

            current.Pivot = pointer;

            return current;
        }
        #endregion
    }
}

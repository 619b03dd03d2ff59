/*
 * Draws an editable curve for one jaw in a Helix 3D viewport: control points are loaded from an
 * XML file, moved to a fixed height and centred on the scene, and joined by an interpolated Bezier
 * path shown as a red tube. Each 2D point maps its X to 3D X and its Y to 3D Z, with _coordinateY
 * as the constant height. Show builds the visuals once and later calls only unhide them.
 * MovePoint, StopPointMove and HighLightPoint handle mouse dragging of the blue control spheres,
 * and each move rebuilds the tube and recomputes Length. SavePoints writes the current points back
 * to XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Xml;
using System.Xml.Serialization;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Tools;
using HelixToolkit.Wpf;

namespace DalreMex
{
    internal class DrawSpacesCurve
    {
        /// <summary>
        /// Set after the first Show so later calls only unhide the existing visuals.
        /// </summary>
        private bool _drawn;
        /// <summary>
        /// Height shared by every sphere and tube vertex, fixed in the constructor.
        /// </summary>
        private readonly double _coordinateY;

        /// <summary>
        /// Control points in the horizontal plane; the index of each matches the number in its
        /// sphere name, minus one.
        /// </summary>
        private List<Point> _capturedPoints;

        /// <summary>
        /// True between the call to MovePoint that picks a sphere and the next StopPointMove.
        /// </summary>
        private bool _pointPressed = false;
        private SphereVisual3D _pointToMove = null;

        /// <summary>
        /// File the points are loaded from: the per-case saved copy if it exists, else the default
        /// next to the assembly.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Per-case folder under the temp directory, used both to look up and to save point files.
        /// </summary>
        private readonly string _pathToSave;

        /// <summary>
        /// Holds a bare file name until SavePoints replaces it with the full save path.
        /// </summary>
        private string _pointsFileName = "";

        /// <summary>
        /// Bounds of all viewport children when the object was built, used to centre and clamp the
        /// points.
        /// </summary>
        private Rect3D _bounds;

        private readonly MainWindow _window;

        /// <summary>
        /// A deferred LINQ query, so it is re-evaluated against AllVisuals on each enumeration.
        /// </summary>
        private readonly IEnumerable<ToothGalronexVisual3D> _teeth;

        public HelixViewport3D ViewPort { get; set; }

        /// <summary>
        /// Sum of the tube path's segment lengths, updated on each draw or refresh.
        /// </summary>
        public double Length { get; private set; }

        public DrawSpacesCurve(MainWindow mainWindow, Jaws j, int caseId)
        {
            _window = mainWindow;

            ViewPort = _window.ViewPort1;
            _bounds = Visual3DHelper.FindBounds(ViewPort.Viewport.Children);

            _teeth = _window.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.OnScreen == true);

            // Enumerable.Min throws if no tooth is on screen.
            var minY = _teeth.Min(p => p.Geometry.Bounds.Y);

            switch (j)
            {
                case Jaws.UpperJaw:
                    _coordinateY = minY;
                    _pointsFileName = "pointsUpper.xml";
                    break;
                case Jaws.LowerJaw:
                    _coordinateY = minY;
                    _pointsFileName = "pointsLower.xml";
                    break;
                default:
                    break;
            }
            _pathToSave = Path.GetTempPath() + "\\AViewer\\" + caseId + "\\";
            if (File.Exists(_pathToSave + _pointsFileName))
            {
                _path = _pathToSave + _pointsFileName;
            }
            else
            {
                _path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + _pointsFileName;
            }
        }

        /// <summary>
        /// Builds the curve from the viewport bounds alone; with no window, Show skips
        /// CalculatePoints.
        /// </summary>
        public DrawSpacesCurve(HelixViewport3D _viewPort, Jaws j, int CaseId)
        {
            ViewPort = _viewPort;

            _bounds = Visual3DHelper.FindBounds(ViewPort.Viewport.Children);

            switch (j)
            {
                case Jaws.UpperJaw:
                    // Upper jaw curve sits 5 units below the lowest point of the scene.
                    _coordinateY = _bounds.Y - 5;
                    _pointsFileName = "pointsUpper.xml";
                    break;
                case Jaws.LowerJaw:
                    // Lower jaw curve sits 3 units above the top of the scene.
                    var TopY = _bounds.Location.Y + _bounds.SizeY;
                    _coordinateY = TopY + 3;
                    _pointsFileName = "pointsLower.xml";
                    break;
                default:
                    break;
            }

            _pathToSave = Path.GetTempPath() + "\\AViewer\\" + CaseId + "\\";
            if (File.Exists(_pathToSave + _pointsFileName))
            {
                _path = _pathToSave + _pointsFileName;
            }
            else
            {
                _path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + _pointsFileName;
            }
        }

        private void CalculatePoints()
        {
        }

        public void Show()
        {
            if (!_drawn)
            {
                if (_window == null)
                {
                    LoadPoints();
                }
                else
                {
                    LoadPoints();
                    CalculatePoints();
                }

                // The ellipsoid mesh is never displayed; it is built only to get the bounding
                // centre of the loaded points.
                var boundsMesh = new MeshBuilder();

                foreach (
                    Point p in _capturedPoints)
                {
                    boundsMesh.AddEllipsoid(
                        new Point3D(p.X, _coordinateY, p.Y),
                        0.1, 0.1, 0.1, 20, 10);
                }

                Point3D meshCenter = boundsMesh.ToMesh().Bounds.GetCenter();
                Point3D curvesCenter = _bounds.GetCenter();

                // Offsets that move the points' centre onto the scene centre in X and Z; e.g.
                // scene centre X 10 and points centre X 4 give deltaX 6, added to every point.
                double deltaX = curvesCenter.X - meshCenter.X;
                double deltaZ = curvesCenter.Z - meshCenter.Z;

                for (int i = 0; i < _capturedPoints.Count; i++)
                {
                    _capturedPoints[i] = new Point(_capturedPoints[i].X + deltaX, _capturedPoints[i].Y + deltaZ);
                }

                var bezierMath = new BezierMath(_capturedPoints);
                bezierMath.calculateBezierQuadCurve(_capturedPoints);
                // Distinct drops repeated vertices so the tube path has no zero-length segments.
                var pp = bezierMath.interpolated.Distinct();

                Draw(pp.ToList());

                _drawn = true;
            }
            else
            {
                UnHide();
            }
        }

        public void SavePoints(string fileName)
        {
            // Builds the full path from the per-case folder, for example folder plus "custom" plus
            // ".xml".
            _pointsFileName = _pathToSave + fileName + ".xml";
            savePoints(this._capturedPoints);
        }

        private void savePoints(List<Point> pp)
        {
            // FileMode.Create overwrites any existing file of the same name.
            using (var writer = new FileStream(_pointsFileName, FileMode.Create))
            {
                var serializer = new XmlSerializer(typeof(List<Point>));
                serializer.Serialize(writer, pp);
            }
        }

        private void LoadPoints()
        {
            // Starts empty, so a missing file yields no points.
            _capturedPoints = new List<Point>();

            if (File.Exists(_path))
            {
                using (var reader = new StreamReader(_path))
                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    var serializer = new XmlSerializer(typeof(List<Point>));
                    _capturedPoints.AddRange((List<Point>)serializer.Deserialize(xmlReader));
                }
            }

            CheckCapturePointsPosition();
        }

        /// <summary>
        /// If the fourth point lies beyond the scene's far Z edge, shifts every point back so it
        /// ends 10 units inside; e.g. max Z 40 and point Y 45 give diff 15, moving it to 30.
        /// Expects at least four points.
        /// </summary>
        private void CheckCapturePointsPosition()
        {
            var boundsMaxZ = _bounds.Z + _bounds.SizeZ;

            if (_capturedPoints[3].Y > boundsMaxZ)
            {
                double diff = _capturedPoints[3].Y - boundsMaxZ + 10;
                var _count = _capturedPoints.Count;
                if (_count > 0)
                {
                    for (int i = 0; i < _count; i++)
                    {
                        var p = _capturedPoints.ElementAt(i);
                        p.Y -= diff;
                        _capturedPoints[i] = p;
                    }
                }
            }
        }

        private void Draw(List<Point> plotPoints)
        {
            int count = 0;

            // Spheres are named MainPoint1, MainPoint2 and so on, which RefreshCurve later turns
            // back into list indexes.
            foreach (var p in _capturedPoints)
            {
                count++;
                Material whiteMaterial = MaterialHelper.CreateMaterial(Colors.Blue);

                SphereVisual3D visual3D = new SphereVisual3D { Center = new Point3D(p.X, _coordinateY, p.Y), Radius = 0.5, Material = whiteMaterial };
                var visual = visual3D;

                AttachedProperties.SetName(visual, "MainPoint" + count);

                ViewPort.Children.Add(visual);
            }

            count = 0;
            Material modelMaterial = MaterialHelper.CreateMaterial(Colors.Red);
            TubeVisual3D tube = new TubeVisual3D();
            AttachedProperties.SetName(tube, "Tube");
            Point3DCollection plot = new Point3DCollection();

            foreach (var pp in plotPoints)
            {
                count++;

                var ppp = new Point3D(pp.X, _coordinateY, pp.Y);
                plot.Add(ppp);
            }

            // The eighth control point is appended as the final vertex, so at least eight points
            // are expected.
            plot.Add(new Point3D(_capturedPoints[7].X, _coordinateY, _capturedPoints[7].Y));

            tube.Path = plot;
            tube.Material = modelMaterial;
            tube.Diameter = 0.4;
            ViewPort.Children.Add(tube);

            CurveLength(plot.ToList());
        }

        public void Hide()
        {
            // Visuals are found by their attached name, skipping unnamed ones before calling
            // Contains.
            var tube = (TubeVisual3D)ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains("Tube"));
            if (tube != null)
            {
                tube.Visible = false;
            }

            foreach (var tb in ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("MainPoint")))
            {
                ((SphereVisual3D)tb).Visible = false;
            }
        }

        private void UnHide()
        {
            var tube = (TubeVisual3D)ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains("Tube"));
            if (tube != null)
            {
                tube.Visible = true;
            }

            foreach (var tb in ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("MainPoint")))
            {
                ((SphereVisual3D)tb).Visible = true;
            }
        }

        /// <summary>
        /// Works in two phases: the first call picks the sphere under the cursor and enlarges it;
        /// later calls move it to the nearest hit point in X and Z, keeping its height.
        /// </summary>
        public void MovePoint(Point newPosition)
        {
            if (!_pointPressed)
            {
                _pointToMove = FindNearestMainPoint(newPosition);

                if (_pointToMove != null)
                {
                    _pointToMove.Radius = 0.7;

                    _pointPressed = true;
                }
            }
            else
            {
                try
                {
                    // Value throws when nothing is hit; the catch swallows that and the finally
                    // still refreshes the curve.
                    var p = ViewPort.FindNearestPoint(newPosition).Value;

                    var _center = _pointToMove.Center;
                    _pointToMove.Center = new Point3D(p.X, _center.Y, p.Z);
                }
                catch (Exception)
                {
                }
                finally
                {
                    RefreshCurve();
                }
            }
        }

        public void StopPointMove()
        {
            if (_pointToMove != null)
            {
                // The picked sphere is kept in _pointToMove, so RefreshCurve still works after the
                // drag ends.
                _pointToMove.Radius = 0.6;
                _pointPressed = false;

                RefreshCurve();
            }
        }

        private void RefreshCurve()
        {
            var name = AttachedProperties.GetName(_pointToMove);

            // Only the last character of the name is parsed, so MainPoint1 to MainPoint9 map to
            // indexes 0 to 8.
            var index = (int.Parse(name.Substring(name.Length - 1)) - 1);
            this._capturedPoints[index] = new Point(_pointToMove.Center.X, _pointToMove.Center.Z);

            var bezierMath = new BezierMath(_capturedPoints);
            bezierMath.calculateBezierQuadCurve(_capturedPoints);

            var tube = (TubeVisual3D)ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains("Tube"));
            if (tube != null)
            {
                // As in the first drawing, the closing point is appended so Length stays
                // consistent after a move.
                var pp = bezierMath.interpolated.Distinct().ToList();
                Point3DCollection plot = new Point3DCollection();
                foreach (var ppp in pp)
                {
                    plot.Add(new Point3D(ppp.X, _coordinateY, ppp.Y));
                }

                plot.Add(new Point3D(_capturedPoints[7].X, _coordinateY, _capturedPoints[7].Y));

                tube.Path = plot;
                CurveLength(tube.Path.ToList());
            }
        }

        /// <summary>
        /// Enlarges the sphere under the cursor to 0.6 and returns true; when nothing is hit and no
        /// drag is active, resets every sphere to radius 0.5.
        /// </summary>
        public bool HighLightPoint(Point p)
        {
            var point = FindNearestMainPoint(p);
            if (point != null)
            {
                point.Radius = 0.6;
            }
            else if (!_pointPressed)
            {
                foreach (var sp in ViewPort.Children.Where(sp => AttachedProperties.GetName(sp) != null).Where(sp => AttachedProperties.GetName(sp).Contains("MainPoint")))
                {
                    ((SphereVisual3D)sp).Radius = 0.5;
                }
            }
            return point != null;
        }

        /// <summary>
        /// Hit-tests the viewport and returns the visual only if its name contains MainPoint,
        /// otherwise null.
        /// </summary>
        private SphereVisual3D FindNearestMainPoint(Point p)
        {
            var visual = ViewPort.FindNearestVisual(p);
            if (visual != null)
            {
                if (AttachedProperties.GetName(visual) != null)
                {
                    if (AttachedProperties.GetName(visual).Contains("MainPoint"))
                    {
                        return (SphereVisual3D)visual;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the tube is removed; the control spheres stay in the viewport.
        /// </summary>
        public void Remove()
        {
            var tube = (TubeVisual3D)ViewPort.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains("Tube"));
            if (tube != null)
            {
                ViewPort.Children.Remove(tube);
            }
        }

        /// <summary>
        /// Polyline length: e.g. points (0,0,0) and (3,0,4) give 5; fewer than two points give 0.
        /// </summary>
        private void CurveLength(IList<Point3D> points)
        {
            this.Length = 0;
            for (int i = 1; i < points.Count; i++)
            {
                this.Length += distance3D(points[i - 1], points[i]);
            }
        }

        double distance3D(Point3D point1, Point3D point2)
        {
            var x = point1.X - point2.X;
            var y = point1.Y - point2.Y;
            var z = point1.Z - point2.Z;
            return Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2) + Math.Pow(z, 2));
        }

        /// <summary>
        /// Selects which default or saved point file is used and, in the viewport constructor,
        /// where the curve sits in height.
        /// </summary>
        public enum Jaws
        {
            UpperJaw, LowerJaw
        }
    }
}

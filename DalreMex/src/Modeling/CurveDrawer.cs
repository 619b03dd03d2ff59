/*
 * Turns 2D control points into a 3D arch wire tube and adds it to the upper model. Draw fits a
 * quadratic Bezier through the points, drops duplicate samples and lifts each sample into 3D at a
 * fixed height taken from the wire plane. The tube then takes the plane's final transform, so it
 * follows the plane's placement in the scene. Each call builds a new tube and stores it in Tube.
 */
using DalreMex.GumScrew;
using DalreMex.Stages;
using DalreMex.Tools;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class CurveDrawer
    {
        public CurveDrawer(GalronexViewPort viewPort, WirePlaneGalronexVisual3D plane,MainWindow mainWindow)
        {
            // The height is read once, here; later moves of the plane's center do not change the Y
            // that Draw uses.
            CoordinateY = plane.OriginalCenter.Y;
            ViewPort = viewPort;
            WirePlane = plane;
            MainWindow = mainWindow;
        }

        public WirePlaneGalronexVisual3D WirePlane { get; set; }
        public MainWindow MainWindow { get; set; }
        public GalronexViewPort ViewPort { get; set; }
        public double CoordinateY { get; set; }
        List<Point> CapturedPoints { get; set; }
        public ArchWireVisual3D Draw(IEnumerable<Point> points)
        {
            var bz = new BezierMath();
            bz.numPoint = points.Count();
            bz.calculateBezierQuadCurve(points.ToList());
            // Distinct removes exact duplicate samples from the interpolated curve before they
            // become path points.
            IEnumerable<Point> interpolatedPoints = bz.interpolated.Distinct();
            int number = 0;
            MaterialGroup materialGroup = new MaterialGroup();
            materialGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(255, 230, 230, 230))));
            materialGroup.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)), 5));
            materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(5, 200, 200, 200))));
            Tube = new ArchWireVisual3D(0.4826, 0.635);
            Point3DCollection points3DCollection = new Point3DCollection();
            Tube.SetName("Tube");
            foreach (Point point in interpolatedPoints)
            {
                number++;
                // 2D X maps to 3D X and 2D Y maps to 3D Z; for example (3, 5) becomes (3,
                // CoordinateY, 5).
                points3DCollection.Add(new Point3D(point.X, CoordinateY, point.Y));
            }
            Tube.Path = points3DCollection;
            Tube.Material = materialGroup;
            Tube.BackMaterial = materialGroup;
            Tube.Diameter = 0.65;
            // Cloned so that later changes to the plane's transform object do not alter this tube.
            Tube.Transform = WirePlane.GetFinalTransform3D().Clone();
            MainWindow.MainViewModel.UpperModel.Children.Add(Tube);
            return Tube;
        }
        public ArchWireVisual3D Tube { get; set; }
    }
}

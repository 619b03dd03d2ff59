/*
 * Measures how far a tooth moves between two poses by tracking six extreme points of its mesh.
 * Initialize takes the geometry into the tooth's axis frame and keeps the points with the smallest
 * and largest X, Y and Z. CalculateSpeed maps those points back through the axis transform, then
 * through a pre and a post transform, and returns the largest displacement times the configured
 * overcompensation, rounded to two decimals. The parameterless overload uses the simulated
 * pre-treatment of the latest aligner section before the current one and the tooth's final
 * transform. CalculateSpeed2 does the same for a given point set without overcompensation.
 */
using DalreMex.Extensions;
using HelixToolkit.Wpf;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    public class MovementsCalculator
    {
        public ToothGalronexVisual3D MyTooth { get; set; }
        /// <summary>
        /// A, B and C hold the points with minimum X, Y and Z in the tooth's axis frame; A1, B1 and
        /// C1 hold the maxima.
        /// </summary>
        public Point3D A;
        public Point3D B;
        public Point3D C;
        public Point3D A1;
        public Point3D B1;
        public Point3D C1;
        public MovementsCalculator(ToothGalronexVisual3D myTooth)
        {
            MyTooth = myTooth;
            Initialize();
        }
        public double CalculateSpeed2(Point3DCollection transformedPositions)
        {
            var readTransform = MyTooth.GetAxisTransform3D();
            // Picks the largest aligner section key below the current section; when there is none,
            // FirstOrDefault yields the default value.
            var section = MyTooth.Aligners.Keys
                                          .OrderByDescending(p => p)
                                          .FirstOrDefault(p => p < MyTooth.MainWindow.MainViewModel.ModelStatus.Section);
            var preTransform = MyTooth.SimulatedPreTreatmenTransform3D(section);
            // Extremes are chosen in the input's own coordinates, then mapped through the axis
            // transform and the pre-treatment transform.
            var none1 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.X).First()));
            var none2 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.Y).First()));
            var none3 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.Z).First()));
            var none4 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.X).First()));
            var none5 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.Y).First()));
            var none6 = preTransform.Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.Z).First()));
            // The same six input points are mapped through the tooth's final transform to get
            // their post positions.
            var i = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.X).First()));
            var j = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.Y).First()));
            var k = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderBy(p => p.Z).First()));
            var l = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.X).First()));
            var m = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.Y).First()));
            var n = MyTooth.GetFinalTransform3D().Transform(readTransform.Transform(transformedPositions.OrderByDescending(p => p.Z).First()));
            // Example: displacements 0.1, 0.354 and 0.2 give 0.35; no overcompensation is applied
            // here.
            return System.Math.Round(
                new List<double>()
                {
                none1.DistanceTo(i),
                none2.DistanceTo(j),
                none3.DistanceTo(k),
                none4.DistanceTo(l),
                none5.DistanceTo(m),
                none6.DistanceTo(n)
                }.Max()
            , 2);
        }

        public double CalculateSpeed()
        {
            // A default point (0,0,0) means the points were not set yet, for example because the
            // axis transform was null.
            if (A == default(Point3D))
            {
                Initialize();
            }
            // Still default after retrying, so the movement is reported as 0.
            if (A == default(Point3D)) { return 0; }
            var section = MyTooth.Aligners.Keys
                                          .OrderByDescending(p => p)
                                          .FirstOrDefault(p => p < MyTooth.MainWindow.MainViewModel.ModelStatus.Section);
            var preTransform = MyTooth.SimulatedPreTreatmenTransform3D(section);
            var postTransform = MyTooth.GetFinalTransform3D();

            return CalculateSpeed(preTransform, postTransform);
        }

        public double CalculateSpeed(Transform3D preTransform, Transform3D postTransform)
        {
            // A null pre-transform is treated as identity, so the points start from the axis-frame
            // mapping alone.
            if (preTransform == null) { preTransform = Transform3D.Identity; }
            if (A == default(Point3D))
            {
                Initialize();
            }
            if (A == default(Point3D)) { return 0; }

            // Points are stored in the axis frame, so this transform takes them back to mesh
            // coordinates before each pose is applied.
            var readTransform = MyTooth.GetAxisTransform3D() ?? Transform3D.Identity;

            var a = preTransform.Transform(readTransform.Transform(A));
            var b = preTransform.Transform(readTransform.Transform(B));
            var c = preTransform.Transform(readTransform.Transform(C));
            var a1 = preTransform.Transform(readTransform.Transform(A1));
            var b1 = preTransform.Transform(readTransform.Transform(B1));
            var c1 = preTransform.Transform(readTransform.Transform(C1));
            var d = postTransform.Transform(readTransform.Transform(A));
            var e = postTransform.Transform(readTransform.Transform(B));
            var f = postTransform.Transform(readTransform.Transform(C));
            var d1 = postTransform.Transform(readTransform.Transform(A1));
            var e1 = postTransform.Transform(readTransform.Transform(B1));
            var f1 = postTransform.Transform(readTransform.Transform(C1));

            // Example: a largest displacement of 0.5 with overcompensation 1.2 gives 0.6.
            return System.Math.Round(
                new List<double>()
                {
                    a.DistanceTo(d),
                    b.DistanceTo(e),
                    c.DistanceTo(f),
                    a1.DistanceTo(d1),
                    b1.DistanceTo(e1),
                    c1.DistanceTo(f1)
                }.Max() * MyTooth.MainWindow._portalConfig.Overcompensation
            , 2);
        }

        public void Initialize()
        {
            var readTransform = MyTooth.GetAxisTransform3D();
            // With no axis transform the six points stay default, and CalculateSpeed then returns
            // 0.
            if (readTransform != null)
            {
                // The inverse axis transform puts the tooth in its own axis frame, so extremes
                // follow the tooth's axes rather than the scene's.
                var meshGeom = MyTooth.Geometry.Positions
                                                            .ToList()
                                                            .TransformGeometry(readTransform.Inverse)
                                                            .Geometry
                                                            .ToMeshGeometry3D();
                var subjectPoints = meshGeom.Positions;
                // OrderBy is stable, so on ties the first such position in the mesh is kept.
                A = subjectPoints.OrderBy(p => p.X).First();
                B = subjectPoints.OrderBy(p => p.Y).First();
                C = subjectPoints.OrderBy(p => p.Z).First();
                A1 = subjectPoints.OrderByDescending(p => p.X).First();
                B1 = subjectPoints.OrderByDescending(p => p.Y).First();
                C1 = subjectPoints.OrderByDescending(p => p.Z).First();
            }
        }
    }
}

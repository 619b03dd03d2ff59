/*
 *  http://www.gamedev.net/forums/topic/598500-how-to-equally-divide-a-bezier-curve-up-into-n-points/
 */


using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.Windows.Media.Animation;

using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using HelixToolkit;
using TorviLio;
using GarroLix;

namespace DalreMex.Tools
{
    /// <summary>
    /// Builds a chain of cubic Bezier segments through capturedPoints and samples 2-D points along
    /// it. computeControlPoints solves the control points for one axis at a time. The Path getter
    /// builds the segments from capturedPoints and numPoint the first time it is read. The
    /// calculate methods clear Path so that the next read rebuilds it from the new points.
    /// </summary>
    class BezierMath
    {
        /// <summary>
        /// Holds the list the caller passed in, so later changes by either side are seen by both.
        /// </summary>
        public List<Point> capturedPoints;
        public List<Point> interpolated;
        /// <summary>
        /// Only the first numPoint entries of capturedPoints are read by updateSplines; it is set
        /// before the calculate methods append the repeated last point.
        /// </summary>
        public int numPoint;

        List<BezierPath> _path = new List<BezierPath>();
        public List<BezierPath> Path
        {
            get
            {
                // An empty list means the segments have not been built for the current points;
                // updateSplines appends without clearing, so it must only run on an empty list.
                if (_path.Count == 0)
                {
                    updateSplines();
                }
                return _path;
            }
        }

        /// <summary>
        /// Stores the points and their count only; the segments are built on the first read of
        /// Path.
        /// </summary>
        public BezierMath(List<Point> puntos)
        {
            this.capturedPoints = puntos;
            this.numPoint = capturedPoints.Count;
        }

        /// <summary>
        /// Bezier3DMath uses this form only to call computeControlPoints, which reads no fields.
        /// </summary>
        public BezierMath()
        {

        }

        /// <summary>
        /// Here t is the number of samples per segment, so 4 points give 3 segments of about t
        /// points each.
        /// </summary>
        public void calculateBezierQuadCurve(List<Point> puntos, int t)
        {            
            // capturedPoints is the caller's list, so the Add below appends to that list too.
            this.capturedPoints = puntos;
            this.numPoint = capturedPoints.Count;
            // Clearing makes the Path read inside GetPlotPoint run updateSplines on the new
            // points.
            _path.Clear();
            // Smoother to use the same point twice as the control point
            capturedPoints.Add(capturedPoints[capturedPoints.Count - 1]);
            this.interpolated = GetPlotPoint(t);    
        }

        /// <summary>
        /// Here t is a distance, not a count: each segment gets a number of samples that grows with
        /// its chord length.
        /// </summary>
        public void calculateBezierQuadCurveByIncrement(List<Point> puntos, double t)
        {
            this.capturedPoints = puntos;
            this.numPoint = capturedPoints.Count;
            _path.Clear();
            // Smoother to use the same point twice as the control point
            capturedPoints.Add(capturedPoints[capturedPoints.Count - 1]);
            this.interpolated = GetPlotPointByIncrement(t);
        }

        public void calculateBezierQuadCurve(List<Point> puntos)
        {
            int t = 50; // times per each control (Change it to increase or decrease the precision of resulting points)
            this.capturedPoints = puntos;
            this.numPoint = capturedPoints.Count;
            _path.Clear();
            // Distinct keeps the first of any points with exactly equal coordinates, in their
            // original order.
            this.interpolated =  GetPlotPoint(t).Distinct().ToList();
        }

        /// <summary>
        /// Splits the points into X and Y lists, solves each axis separately, then joins the
        /// results into one segment per pair of neighbouring points. For example, 3 points give 2
        /// segments.
        /// </summary>
        public void updateSplines()
        {
            List<double> PointsX = new List<double>();
            List<double> PointsY = new List<double>();
            Data DataX;
            Data DataY;

            for (int i=0;i < numPoint; i++)
            {
                PointsX.Add(capturedPoints[i].X);
                PointsY.Add(capturedPoints[i].Y);
            }
            
            DataX = computeControlPoints(PointsX);
            DataY = computeControlPoints(PointsY);

            for (int i = 0; i < numPoint - 1; i++)
            {
                _path.Add(new BezierPath() { StartPoint = new Point( PointsX[i], PointsY[i]),
                                                       ControlPoint1 = new Point( DataX.P1[i], DataY.P1[i]),
                                                       ControlPoint2 = new Point( DataX.P2[i], DataY.P2[i]),
                                                       EndPoint = new Point(PointsX[i + 1],  PointsY[i+1]) });
            }
        }

        /// <summary>
        /// Solves a tridiagonal system by forward elimination and back substitution for the first
        /// control points of the n = K.Count - 1 segments, then derives the second control points
        /// from them. Worked example: K = 0, 3, 6 gives P1 = 1, 4 and P2 = 2, 5, so the two
        /// segments are 0,1,2,3 and 3,4,5,6, evenly spaced on a line.
        /// </summary>
        public Data computeControlPoints(List<double> K)
        {
            List<double> p2 = new List<double>();
            int n = K.Count() - 1;

            /*rhs vector*/
            double[] rhs = new double[n];

            List<double> a2 = new List<double>();
            List<double> b2 = new List<double>();
            List<double> c2 = new List<double>();
            List<double> r2 = new List<double>();

            /*left most segment*/
            a2.Add(0);
            b2.Add(2);
            c2.Add(1);
            r2.Add(K[0] + 2 * K[1]);

            /*internal segments*/
            for (int i = 1; i < n - 1; i++)
            {
                a2.Add(1);
                b2.Add(4);
                c2.Add(1);
                r2.Add(4 * K[i] + 2 * K[i + 1]);
            }

            /*right segment*/
            a2.Add(2);
            b2.Add(7);
            c2.Add(0);
            r2.Add(8 * K[n - 1] + K[n]);

            // Removes the sub-diagonal, changing b2 and r2 in place. For K = 0, 3, 6: m = 2/2 = 1,
            // b2[1] = 7 − 1 = 6 and r2[1] = 30 − 6 = 24.
            for (int i = 1; i < n; i++)
            {
                double m = a2[i] / b2[i - 1];
                b2[i] = b2[i] - m * c2[i - 1];
                r2[i] = r2[i] - m * r2[i - 1];
            }

            // Back substitution leaves P1 in rhs. In the example, rhs[1] = 24/6 = 4 and rhs[0] =
            // (6 − 1·4)/2 = 1.
            rhs[n - 1] = r2[n - 1] / b2[n - 1];
            for (int i = n - 2; i >= 0; i--)
            {
                rhs[i] = (r2[i] - c2[i] * rhs[i + 1]) / b2[i];
            }

            // We have the first control point ready
            // Computing the second control point
            for (int i = 0; i < n - 1; i++)
            {
                p2.Add(2 * K[i + 1] - rhs[i + 1]);
            
            }
            p2.Add(0.5 * (K[n] + rhs[n - 1]));
            return new Data() {P1 = rhs.ToList(), P2 = p2};
        }

        /// <summary>
        /// Power form C·t³ + B·t² + A·t + p0 of the cubic Bezier. At t = 1 it gives p0 + A + B + C,
        /// which equals p3.
        /// </summary>
        public Point CurrentPoint(double t, Point p0, Point p1, Point p2, Point p3)
        {
            double t3 = t * t * t,
            t2 = t * t;

            Point A = new Point(3 * (p1.X - p0.X), 3 * (p1.Y - p0.Y));
            Point B = new Point(3 * (p2.X - 2 * p1.X + p0.X), 3 * (p2.Y - 2 * p1.Y + p0.Y));
            Point C = new Point(p3.X - p0.X - A.X - B.X,
                                p3.Y - p0.Y - A.Y - B.Y);

            return new Point(C.X * t3 + B.X * t2 + A.X * t + p0.X,
                             C.Y * t3 + B.Y * t2 + A.Y * t + p0.Y);
        }

        /// <summary>
        /// Bernstein form. At t = 0.5 the four weights are 1/8, 3/8, 3/8 and 1/8.
        /// </summary>
        public Vector CalculateBezierPoint(double t, Vector p0, Vector p1, Vector p2, Vector p3)
        {
            double num1 = 1.0 - t;
            double num2 = t * t;
            double num3 = num1 * num1;
            double num4 = num3 * num1;
            double num5 = num2 * t;

            return num4 * p0 + 3.0 * num3 * t * p1 + 3.0 * num1 * num2 * p2 + num5 * p3;
        }


        /// <summary>
        /// Calculate points taking a constant maximum increment
        /// </summary>
        /// <param name="max_increment">Specify the max increment over the x,y axis</param>
        /// <returns></returns>
        public List<Point> GetPlotPointByIncrement(double max_increment)
        {
            List<Point> pointList = new List<Point>();
            
            foreach (BezierPath path in Path)
            {
                // n is the chord length divided by max_increment and truncated. For a chord of 10
                // and an increment of 3, n = 3 and b steps by 1/3. Spacing follows the curve
                // parameter, not arc length, so gaps between points are only near max_increment.
                int n = (int)(Math.Sqrt(Math.Pow(path.StartPoint.X - path.EndPoint.X, 2) +
                    Math.Pow(path.StartPoint.Y - path.EndPoint.Y, 2)) / max_increment);

                double divider = 1.0 / n;
                double b = 0.0;

                while (b < 1.0)
                {
                    Vector Bezier = CalculateBezierPoint(b, new Vector(path.StartPoint.X, path.StartPoint.Y),
                        new Vector(path.ControlPoint1.X, path.ControlPoint1.Y),
                        new Vector(path.ControlPoint2.X, path.ControlPoint2.Y),
                        new Vector(path.EndPoint.X, path.EndPoint.Y));
                    Point point = new Point(Bezier.X, Bezier.Y);
                    pointList.Add(point);
                    b += divider;
                }
            }
            return pointList;
        }

        public List<Point> GetPlotPoint(double t)
        {
            // The same divider is used for every segment, so each segment gets about t points
            // whatever its length.
            double divider = 1.0 / t;

            List<Point> pointList = new List<Point>();

            foreach (BezierPath path in Path)
            {
                double b = 0.0;

                while (b < 1.0)
                {
                    Vector Bezier = CalculateBezierPoint(b, new Vector(path.StartPoint.X, path.StartPoint.Y), 
                        new Vector(path.ControlPoint1.X, path.ControlPoint1.Y),
                        new Vector(path.ControlPoint2.X, path.ControlPoint2.Y), 
                        new Vector(path.EndPoint.X, path.EndPoint.Y));
                    Point point = new Point(Bezier.X, Bezier.Y);
                    pointList.Add(point);
                    b += divider;
                }
            }
            return pointList;
        }

        /// <summary>
        /// Calculate all points incrementing from the actual code concatenated with t list (related with all paths) with a factor.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public List<Point> GetPlotPoint(List<double> t, double factor)
        {
            List<Point> pointList = new List<Point>();
            int i = 0;
            foreach (BezierPath path in Path)
            {
                double divider = 1.0 / (factor * t[i++]);
                double b = 0.0;

                while (b < 1.0)
                {
                    Vector Bezier = CalculateBezierPoint(b, new Vector(path.StartPoint.X, path.StartPoint.Y),
                        new Vector(path.ControlPoint1.X, path.ControlPoint1.Y),
                        new Vector(path.ControlPoint2.X, path.ControlPoint2.Y),
                        new Vector(path.EndPoint.X, path.EndPoint.Y));
                    Point point = new Point(Bezier.X, Bezier.Y);

                    pointList.Add(point);
                    b += divider;
                }
            }
            return pointList;
        }
    }

    /// <summary>
    /// Per-axis solver output: P1[i] and P2[i] are the first and second control coordinates of
    /// segment i.
    /// </summary>
    class Data
    {
        public List<double> P1 = new List<double>();
        public List<double> P2 = new List<double>();
    }


    /// <summary>
    /// One cubic segment: the curve runs from StartPoint to EndPoint and is shaped by the two
    /// control points.
    /// </summary>
    class BezierPath
    {
        public Point StartPoint;
        public Point EndPoint;
        public Point ControlPoint1;
        public Point ControlPoint2;
    }
}

namespace DalreMex.Tools
{
    /// <summary>
    /// The 3-D form of BezierMath: a chain of cubic Bezier segments through the points (control points solved per axis
    /// by BezierMath.computeControlPoints), sampled about every max_increment along each segment (the trimline).
    /// </summary>
    public class Bezier3DMath
    {
        private readonly List<Point3D> _points;

        public Bezier3DMath(List<Point3D> points)
        {
            // Keeps the caller's list, not a copy.
            _points = points;
        }

        /// <summary>
        /// Replaced by a new list on each calculateBezier3DCurve call.
        /// </summary>
        public List<Point3D> InterpolatedPoints { get; private set; } = new List<Point3D>();

        public void calculateBezier3DCurve(double max_increment)
        {
            InterpolatedPoints = new List<Point3D>();
            // A single point or an empty list is copied through unchanged, because the solver
            // needs at least one segment.
            if (_points.Count < 2)
            {
                InterpolatedPoints.AddRange(_points);
                return;
            }
            var solver = new BezierMath();
            var x = solver.computeControlPoints(_points.Select(p => p.X).ToList());
            var y = solver.computeControlPoints(_points.Select(p => p.Y).ToList());
            var z = solver.computeControlPoints(_points.Select(p => p.Z).ToList());
            for (var i = 0; i < _points.Count - 1; i++)
            {
                Point3D p0 = _points[i], p3 = _points[i + 1];
                var p1 = new Point3D(x.P1[i], y.P1[i], z.P1[i]);
                var p2 = new Point3D(x.P2[i], y.P2[i], z.P2[i]);
                // As BezierMath: the end of each segment is the start of the next, so b = 1 is not sampled.
                var n = Math.Max(1, (int)((p3 - p0).Length / max_increment));
                for (var k = 0; k < n; k++)
                {
                    // t comes from the integer k, so the steps are exact. For a segment of length
                    // 10 with max_increment 3, n = 3 and t = 0, 1/3, 2/3. A segment shorter than
                    // max_increment still adds its start point.
                    double t = (double)k / n, u = 1 - t;
                    InterpolatedPoints.Add(new Point3D(
                        u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                        u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y,
                        u * u * u * p0.Z + 3 * u * u * t * p1.Z + 3 * u * t * t * p2.Z + t * t * t * p3.Z));
                }
            }
        }
    }
}

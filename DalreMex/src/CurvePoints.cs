/*
 * Turns a list of 2D points into a smooth sampled path. Each span between neighbouring points
 * becomes a cubic Bezier whose inner control points come from findControlPoints on the point
 * triples around its ends, and calculateBezierQuad samples that curve. calculateBezierQuadCurve
 * walks the spans in order, gathers the samples in interpolated and replaces that list on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalreMex
{
    class CurvePoints
    {
        /// <summary>
        /// Holds 8 samples per span, so n points (at least 3) give 8 × (n − 1) points, and none of
        /// them is an input point.
        /// </summary>
        public List<Point> interpolated;
        /// <summary>
        /// Places two control points around s2 on a line parallel to s1→s3. It shifts the midpoints
        /// of both sides together so that the point splitting them in the ratio of the side lengths
        /// lands on s2. Example: s1 (0,0), s2 (2,0), s3 (2,2) give lengths 2 and 2, midpoints (1,0)
        /// and (2,1), ratio 0.5 and pivot (1.5,0.5). The shift is then (0.5,−0.5), so C1 is
        /// (1.5,−0.5) and C2 is (2.5,0.5).
        /// </summary>
        public BezierData findControlPoints(Point s1, Point s2, Point s3)
        {
            double dx1 = s1.X - s2.X;
            double dy1 = s1.Y - s2.Y;
            double dx2 = s2.X - s3.X;
            double dy2 = s2.Y - s3.Y;
            double prevLength = Math.Sqrt((dx1 * dx1) + (dy1 * dy1));
            double nextLength = Math.Sqrt((dx2 * dx2) + (dy2 * dy2));
            Point mid1 = new Point((s1.X + s2.X) / 2, (s1.Y + s2.Y) / 2);
            Point mid2 = new Point((s2.X + s3.X) / 2, (s2.Y + s3.Y) / 2);
            double mdx = mid1.X - mid2.X;
            double mdy = mid1.Y - mid2.Y;

            double ratio = nextLength / (prevLength + nextLength);
            Point pivotTarget = new Point(mid2.X + mdx * ratio, mid2.Y + mdy * ratio);
            double translationX = s2.X - pivotTarget.X;
            double translationY = s2.Y - pivotTarget.Y;
            Point controlPoint1 = new Point(mid1.X + translationX, mid1.Y + translationY);
            Point controlPoint2 = new Point(mid2.X + translationX, mid2.Y + translationY);

            return new BezierData
            {
                C1 = controlPoint1,
                C2 = controlPoint2,
                L1 = Math.Floor(prevLength),
                L2 = Math.Floor(nextLength)
            };
        }

        public void calculateBezierQuadCurve(List<Point> puntos)
        {
            double step = 0.5;
            interpolated = new List<Point>();
            // The first span, from point 0 to point 1, reuses point 0 as its missing predecessor;
            // reading index 2 means at least three points are needed.
            interpolated.AddRange(calculateBezierQuad(puntos.ElementAt(0), puntos.ElementAt(0), puntos.ElementAt(1), puntos.ElementAt(2), step));
            // Iteration x draws from point x+1 to point x+2; with exactly three points the loop
            // doesn't run.
            for (int x = 0; x < puntos.Count - 3; x++) {
                interpolated.AddRange(calculateBezierQuad(puntos.ElementAt(x), puntos.ElementAt(x + 1), puntos.ElementAt(x + 2), puntos.ElementAt(x + 3), step));
            }
            // The closing segment, from the second-to-last point to the last, repeats the last
            // point as its own successor.
            interpolated.AddRange(calculateBezierQuad(puntos.ElementAt(puntos.Count - 3), puntos.ElementAt(puntos.Count - 2), puntos.ElementAt(puntos.Count - 1), puntos.ElementAt(puntos.Count - 1), step));
        }

		/// <summary>
		/// Draws only the span from s2 to s3. s1 and s4 just shape its ends, through C2 of
		/// (s1,s2,s3) and C1 of (s2,s3,s4).
		/// </summary>
		public List<Point> calculateBezierQuad(Point s1, Point s2, Point s3, Point s4, double step)
        {
            if (step == 0) step = 5;
            BezierData controlPoints;
            controlPoints = new BezierData();
            controlPoints = findControlPoints(s1, s2, s3);
            BezierData controlPoints2 = new BezierData();
            controlPoints2 = findControlPoints(s2, s3, s4);
            double resolution = 8;
            Point start = s2;
            Point control1 = controlPoints.C2;
            Point control2 = controlPoints2.C1;
            Point end = s3;
            // Basics for calculations
            double t = 1.0 / (resolution + 1);
            double r1 = t * t;
            double r2 = r1 * t;
            double r3 = 3.0 * t;
            double r4 = 3.0 * r1;
            double r5 = 6.0 * r1;
            double r6 = 6.0 * r2;

            // temp
            double tx = start.X - control1.X * 2.0 + control2.X;
            double ty = start.Y - control1.Y * 2.0 + control2.Y;
            double temp1 = (control1.X - control2.X) * 3.0 - start.X + end.X;
            double temp2 = (control1.Y - control2.Y) * 3.0 - start.Y + end.Y;

            // Start
            Point result = start;
            // Forward differencing: s is the first difference B(t)−B(0), q the second and r the
            // constant third, so each sample needs only additions.
            double sx = (control1.X - start.X) * r3 + tx * r4 + temp1 * r2;
            double sy = (control1.Y - start.Y) * r3 + ty * r4 + temp2 * r2;

            double qx = tx * r5 + temp1 * r6;
            double qy = ty * r5 + temp2 * r6;
            double rx = temp1 * r6;
            double ry = temp2 * r6;

            List<Point> result2 = new List<Point>();
            while (resolution-- > 0)
            {
                // Each sample is rounded to two decimals, halves away from zero, and the next step
                // is added onto that rounded value.
                result = new Point(Math.Round(result.X + sx, 2, MidpointRounding.AwayFromZero), Math.Round(result.Y + sy, 2, MidpointRounding.AwayFromZero));

                sx += qx;
                sy += qy;

                qx += rx;
                qy += ry;
                result2.Add(result);
            }

            return result2;
        }

        


    }
}

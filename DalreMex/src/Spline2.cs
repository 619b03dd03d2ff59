/*
 * Cubic spline interpolation through points sorted by X. The constructor sorts them and construct
 * solves for the second derivative at each point, with a forward sweep and then back substitution.
 * GetValue finds the interval by binary search and evaluates the cubic there. A NaN end slope
 * gives a natural end (second derivative zero); any other value clamps the first derivative.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DalreMex
{
    class Spline2
    {
        private Point[] points;

        /// <summary>
        /// Second derivative at each sorted point, filled by construct and used by GetValue.
        /// </summary>
        private double[] m_y2;

        #region constructors
        public Spline2(IEnumerable<Point> points)
            : this(points, double.NaN, double.NaN)
        { }

        /// <summary>
        /// Sorting is required because the interval widths and the search rely on ascending X.
        /// Equal X values give zero widths, and at least two points are needed or indexing goes out
        /// of range.
        /// </summary>
        public Spline2(IEnumerable<Point> points, double yp1, double ypn)
        {
            this.points = points.OrderBy(pt => pt.X).ToArray();

            construct(yp1, ypn);
        }
        #endregion

        private void construct(double yp1, double ypn)
        {
            int indexesCount = points.Length;

            // временный массив
            m_y2 = new double[indexesCount];
            // Right-hand side of the elimination, carried forward point by point.
            double[] u = new double[indexesCount];

            if (double.IsNaN(yp1))
            {
                // natural spline
                m_y2[0] = u[0] = 0.0;
            }
            else
            {
                // clamped spline
                m_y2[0] = -0.5;
                u[0] = (3.0 / (points[1].X - points[0].X)) * ((points[1].Y - points[0].Y) / (points[1].X - points[0].X) - yp1);
            }

            for (int i = 1; i < indexesCount - 1; i++)
            {
                // Fraction of the span from the previous to the next point covered by the left
                // interval. Example: X = 0, 1, 3 gives 1/3.
                double invariant = (points[i].X - points[i - 1].X) / (points[i + 1].X - points[i - 1].X);
                double p = invariant * m_y2[i - 1] + 2.0;
                m_y2[i] = (invariant - 1.0) / p;

                u[i] = (points[i + 1].Y - points[i].Y) / (points[i + 1].X - points[i].X) -
                       (points[i].Y - points[i - 1].Y) / (points[i].X - points[i - 1].X);

                u[i] = (6.0 * u[i] / (points[i + 1].X - points[i - 1].X) - invariant * u[i - 1]) / p;
            }

            double qn, un;
            if (double.IsNaN(ypn))
            // natural spline
            {
                qn = un = 0.0;
            }
            else
            //clamped spline
            {
                qn = 0.5;
                un = (3.0 / (points[indexesCount - 1].X - points[indexesCount - 2].X)) * (ypn - (points[indexesCount - 1].Y - points[indexesCount - 2].Y) /
                                                                                                (points[indexesCount - 1].X - points[indexesCount - 2].X));
            }

            m_y2[indexesCount - 1] = (un - qn * u[indexesCount - 2]) / (qn * m_y2[indexesCount - 2] + 1.0);

            // Back substitution turns the eliminated coefficients into the final second
            // derivatives.
            for (int i = indexesCount - 2; i >= 0; i--)
                m_y2[i] = m_y2[i] * m_y2[i + 1] + u[i];
        }

        internal Point[] Points
        {
            get
            {
                return points;
            }
        }

        internal double[] SecondDerivative
        {
            get
            {
                return m_y2;
            }
        }

        public double GetValue(double x)
        {
            int indexesCount = Points.Length;
            // Outside the range of the points there is no extrapolation; the result is NaN.
            if (x < Points[0].X || x > Points[indexesCount - 1].X) return double.NaN;

            #region search segment
            int j = 0;
            int j_high = indexesCount - 1;

            while ((j_high - j) > 1)
            {
                // Equals floor((j + j_high) / 2). The loop ends with adjacent indexes j and j_high
                // bracketing x. Example: X = 0..4, x = 2.5: mid 2 gives j = 2, then mid 3 gives
                // j_high = 3.
                int middle = ((j_high + j + 2) >> 1) - 1; // get average
                if (Points[middle].X > x)
                    j_high = middle;
                else j = middle;
            }
            #endregion

            double dStep = Points[j_high].X - Points[j].X;
            // a and b sum to 1. For x = 2.5 between 2 and 3: a = b = 0.5, and each cubic weight is
            // 0.125 − 0.5 = −0.375.
            double a = (Points[j_high].X - x) / dStep;
            double b = (x - Points[j].X) / dStep;

            // Linear interpolation plus a curvature term; at a point a or b equals 1, the term
            // vanishes, and the curve passes through that point.
            return a * Points[j].Y + b * Points[j_high].Y + ((a * a * a - a) * m_y2[j] + (b * b * b - b) * m_y2[j_high]) * (dStep * dStep) / 6.0;
        }
    }
}

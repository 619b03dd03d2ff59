/*
 * Approximates a polynomial over [x1, x2] with a polyline by comparing it to the straight chord
 * between the two endpoints. DeviationPolynomial subtracts that chord, and Approximate finds the
 * interior extremes of what is left from the real roots of its derivative. If any extreme exceeds
 * the tolerance, it splits the interval at those extremes and recurses on each piece. The pieces
 * are joined so that shared endpoints appear once, giving points ordered from x1 to x2.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace DalreMex
{
    /// <summary>
    /// Creates a poly-line approximation from a cubic polynomial based using recursive deviation 
    /// analysis for the sampling algorithm.
    /// </summary>
    public static class CubicPolynomialPolylineApproximation
    {
        /// <summary>
        /// Arraportximates the specified polynomial.
        /// </summary>
        /// <param name="polynomial">The polynomial.</param>
        /// <param name="x1">The first x value.</param>
        /// <param name="x2">The second x value.</param>
        /// <param name="tolerance">The tolerance value.</param>
        /// <returns>A collection of points</returns>
        public static Collection<Point> Approximate(Polynomial polynomial, double x1, double x2, double tolerance)
        {
            Collection<Point> collection = new Collection<Point>();
            Polynomial polynomial2 = DeviationPolynomial(polynomial, x1, x2);

            // An all-zero deviation means the polynomial coincides with its chord, so the two
            // endpoints describe it exactly.
            if (polynomial2[0] == 0d && polynomial2[1] == 0d && polynomial2[2] == 0d && polynomial2[3] == 0d)
            {
                collection.Add(new Point(x1, polynomial.GetValue(x1)));
                collection.Add(new Point(x2, polynomial.GetValue(x2)));
            }
            else
            {
                // Coefficients are indexed by power, so the derivative of d0 + d1 x + d2 x² + d3
                // x³ is d1 + 2 d2 x + 3 d3 x²; its real roots are where the deviation from the
                // chord peaks.
                Polynomial derivative = new Polynomial(new double[] { polynomial2[1], 2d * polynomial2[2], 3d * polynomial2[3] });
                Complex[] complexArray = derivative.Solve();
                System.Collections.Generic.List<double> intervals = new System.Collections.Generic.List<double>();
                foreach (Complex complex in complexArray)
                {
                    if (complex.Imaginary == 0d)
                    {
                        double z = complex.Real;

                        // Only extremes strictly inside the interval are kept; if none are, isFlat
                        // stays true and the chord is used.
                        if (z > x1 && z < x2)
                        {
                            intervals.Add(z);
                        }
                    }
                }

                var isFlat = true;

                foreach (double z in intervals)
                {
                    // Example: x³ on [-1, 1] has chord y = x and deviation x³ − x; the extremes at
                    // ±0.577 deviate by about 0.385, so a tolerance of 0.1 splits it into [-1,
                    // -0.577], [-0.577, 0.577] and [0.577, 1].
                    if (System.Math.Abs(polynomial2.GetValue(z)) > tolerance)
                    {
                        isFlat = false;
                        break;
                    }
                }

                if (isFlat)
                {
                    collection.Add(new Point(x1, polynomial.GetValue(x1)));
                    collection.Add(new Point(x2, polynomial.GetValue(x2)));
                }
                else
                {
                    // Split points must be ascending and distinct so the sub-intervals cover [x1,
                    // x2] in order, and a double root is kept once; appending x2 then closes the
                    // last sub-interval.
                    if (intervals.Count == 2)
                    {
                        if (intervals[0] == intervals[1])
                        {
                            intervals.RemoveAt(1);
                        }
                        else if (intervals[0] > intervals[1])
                        {
                            double aux = intervals[0];
                            intervals[0] = intervals[1];
                            intervals[1] = aux;
                        }
                    }

                    intervals.Add(x2);
                    Collection<Point> collection2 = Approximate(polynomial, x1, intervals[0], tolerance);
                    foreach (Point point in collection2)
                    {
                        collection.Add(point);
                    }
                    for (int i = 0; i < intervals.Count - 1; i++)
                    {
                        collection2 = Approximate(polynomial, intervals[i], intervals[i + 1], tolerance);
                        // Starting at index 1 skips each piece's first point, which equals the
                        // previous piece's last point.
                        for (int j = 1; j < collection2.Count; j++)
                        {
                            collection.Add(collection2[j]);
                        }
                    }
                }
            }

            return collection;
        }

        /// <summary>
        /// Returns the polynomial minus the line through (x1, p(x1)) and (x2, p(x2)), with slope b
        /// and intercept a; zero parts of the line are not subtracted, and a zero line returns the
        /// input itself.
        /// </summary>
        private static Polynomial DeviationPolynomial(Polynomial polynomial, double x1, double x2)
        {
            double value = polynomial.GetValue(x1);
            double b = (polynomial.GetValue(x2) - value) / (x2 - x1);
            double a = value - (b * x1);
            if (b != 0d)
            {
                return polynomial.Subtract(new Polynomial(new[] { a, b }));
            }

            if (a != 0d)
            {
                return polynomial.Subtract(new Polynomial(new[] { a }));
            }

            return polynomial;
        }


    }
}

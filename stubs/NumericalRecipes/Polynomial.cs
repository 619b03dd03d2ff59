// Stand-in for a NumericalRecipes-style Polynomial/Complex pair, written from the project's calls (global namespace,
// as the caller imports none).
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A complex number; the roots returned by <see cref="Polynomial.Solve"/>.</summary>
public struct Complex
{
    public Complex(double real, double imaginary)
    {
        Real = real;
        Imaginary = imaginary;
    }

    public double Real { get; }
    public double Imaginary { get; }
}

/// <summary>A real polynomial c0 + c1·x + c2·x² + …, coefficients in ascending order.</summary>
public class Polynomial
{
    private readonly double[] _c;

    public Polynomial(double[] coefficients)
    {
        if (coefficients == null) throw new ArgumentNullException(nameof(coefficients));
        _c = (double[])coefficients.Clone();
    }

    /// <summary>The coefficient of x^index; 0 beyond the stored coefficients.</summary>
    public double this[int index] => index >= 0 && index < _c.Length ? _c[index] : 0d;

    public double GetValue(double x)
    {
        double value = 0;
        for (int i = _c.Length - 1; i >= 0; i--) value = value * x + _c[i];
        return value;
    }

    public Polynomial Subtract(Polynomial other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        var result = new double[Math.Max(_c.Length, other._c.Length)];
        for (int i = 0; i < result.Length; i++) result[i] = this[i] - other[i];
        return new Polynomial(result);
    }

    /// <summary>
    /// The roots. Degrees 1 and 2 are solved in closed form, so a real root has an Imaginary part of exactly 0;
    /// higher degrees are solved numerically (Durand-Kerner) and imaginary parts at rounding level are set to 0.
    /// A constant polynomial has no roots.
    /// </summary>
    public Complex[] Solve()
    {
        int degree = _c.Length - 1;
        while (degree > 0 && _c[degree] == 0d) degree--;
        if (degree <= 0) return new Complex[0];

        if (degree == 1) return new[] { new Complex(-_c[0] / _c[1], 0) };

        if (degree == 2)
        {
            double a = _c[2], b = _c[1], c = _c[0];
            double disc = b * b - 4 * a * c;
            if (disc >= 0)
            {
                // The stable form avoids cancellation between -b and the square root.
                double q = -0.5 * (b + Math.Sign(b == 0 ? 1 : b) * Math.Sqrt(disc));
                double r1 = q / a;
                double r2 = q != 0 ? c / q : 0;
                return new[] { new Complex(r1, 0), new Complex(r2, 0) };
            }
            double re = -b / (2 * a), im = Math.Sqrt(-disc) / (2 * a);
            return new[] { new Complex(re, im), new Complex(re, -im) };
        }

        return DurandKerner(degree);
    }

    private Complex[] DurandKerner(int degree)
    {
        var monic = new System.Numerics.Complex[degree + 1];
        for (int i = 0; i <= degree; i++) monic[i] = _c[i] / _c[degree];

        var roots = new System.Numerics.Complex[degree];
        var seed = new System.Numerics.Complex(0.4, 0.9);
        for (int i = 0; i < degree; i++) roots[i] = System.Numerics.Complex.Pow(seed, i);

        for (int iteration = 0; iteration < 500; iteration++)
        {
            double change = 0;
            for (int i = 0; i < degree; i++)
            {
                var value = System.Numerics.Complex.Zero;
                for (int k = degree; k >= 0; k--) value = value * roots[i] + monic[k];
                var denominator = System.Numerics.Complex.One;
                for (int j = 0; j < degree; j++)
                    if (j != i) denominator *= roots[i] - roots[j];
                var step = value / denominator;
                roots[i] -= step;
                change = Math.Max(change, step.Magnitude);
            }
            if (change < 1e-14) break;
        }

        double scale = roots.Max(r => r.Magnitude) + 1;
        return roots.Select(r => new Complex(r.Real, Math.Abs(r.Imaginary) < 1e-10 * scale ? 0d : r.Imaginary)).ToArray();
    }
}

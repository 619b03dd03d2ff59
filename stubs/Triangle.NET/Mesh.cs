// Stand-in for Triangle.NET, written from the project's calls. Plain stand-in: it triangulates the one polygon that the
// segments outline by ear clipping (no Delaunay refinement, no holes, no added vertices).
using System;
using System.Collections.Generic;
using TriangleNet.Data;
using TriangleNet.Geometry;

namespace TriangleNet.Geometry
{
    /// <summary>Input points and the boundary segments between them.</summary>
    public class InputGeometry
    {
        internal readonly List<double> X;
        internal readonly List<double> Y;
        internal readonly List<(int P0, int P1)> Segments = new List<(int, int)>();

        public InputGeometry(int capacity)
        {
            X = new List<double>(capacity);
            Y = new List<double>(capacity);
        }

        public void AddPoint(double x, double y)
        {
            X.Add(x);
            Y.Add(y);
        }

        public void AddSegment(int p0, int p1)
        {
            Segments.Add((p0, p1));
        }
    }
}

namespace TriangleNet.Data
{
    /// <summary>A triangle given by the indices of its input points, counter-clockwise.</summary>
    public class Triangle
    {
        internal Triangle(int p0, int p1, int p2)
        {
            P0 = p0;
            P1 = p1;
            P2 = p2;
        }

        public int P0 { get; }
        public int P1 { get; }
        public int P2 { get; }
    }
}

namespace TriangleNet
{
    public class Mesh
    {
        private readonly List<Triangle> _triangles = new List<Triangle>();

        public ICollection<Triangle> Triangles => _triangles;

        /// <summary>
        /// Triangulates the polygon outlined by the input: the ring is followed along the segments (a segment that
        /// names a point that does not exist is ignored and the ring closes on its own); with no usable segments the
        /// points are taken in the order they were added. Throws when the outline is not a simple polygon.
        /// </summary>
        public void Triangulate(InputGeometry input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            _triangles.Clear();

            var ring = Ring(input);
            var xs = input.X;
            var ys = input.Y;

            // Drop repeated points (a closed contour often repeats its first point at the end).
            var poly = new List<int>();
            foreach (int i in ring)
            {
                if (poly.Count > 0 && Same(poly[poly.Count - 1], i, xs, ys)) continue;
                poly.Add(i);
            }
            while (poly.Count > 1 && Same(poly[0], poly[poly.Count - 1], xs, ys)) poly.RemoveAt(poly.Count - 1);
            if (poly.Count < 3) return;

            // Counter-clockwise order.
            double area = 0;
            for (int i = 0; i < poly.Count; i++)
            {
                int a = poly[i], b = poly[(i + 1) % poly.Count];
                area += xs[a] * ys[b] - xs[b] * ys[a];
            }
            if (area < 0) poly.Reverse();

            int guard = 0;
            int k = 0;
            while (poly.Count > 3)
            {
                int n = poly.Count;
                int ia = poly[(k + n - 1) % n], ib = poly[k % n], ic = poly[(k + 1) % n];
                double cross = Cross(ia, ib, ic, xs, ys);
                if (cross == 0)
                {
                    // Collinear (or a spike back along the same line): the vertex adds no area.
                    poly.RemoveAt(k % n);
                    guard = 0;
                    continue;
                }
                if (cross > 0 && IsEar(poly, ia, ib, ic, xs, ys))
                {
                    _triangles.Add(new Triangle(ia, ib, ic));
                    poly.RemoveAt(k % n);
                    guard = 0;
                    continue;
                }
                k = (k + 1) % n;
                if (++guard > n)
                    throw new InvalidOperationException("The outline is not a simple polygon.");
            }
            if (Cross(poly[0], poly[1], poly[2], xs, ys) > 0)
                _triangles.Add(new Triangle(poly[0], poly[1], poly[2]));
        }

        private static List<int> Ring(InputGeometry input)
        {
            int count = input.X.Count;
            var next = new Dictionary<int, int>();
            foreach (var (p0, p1) in input.Segments)
            {
                if (p0 < 0 || p0 >= count || p1 < 0 || p1 >= count || p0 == p1 || next.ContainsKey(p0)) continue;
                next.Add(p0, p1);
            }

            var ring = new List<int>();
            if (next.Count > 0)
            {
                // Start where a chain begins (a point nothing leads to), or anywhere on a closed loop.
                var targets = new HashSet<int>(next.Values);
                int start = -1;
                foreach (var p in next.Keys)
                    if (start < 0 || !targets.Contains(p) && targets.Contains(start)) start = p;

                var seen = new HashSet<int>();
                for (int p = start; seen.Add(p); )
                {
                    ring.Add(p);
                    if (!next.TryGetValue(p, out p)) break;
                }
            }
            if (ring.Count < 3)
            {
                ring.Clear();
                for (int i = 0; i < count; i++) ring.Add(i);
            }
            return ring;
        }

        private static bool IsEar(List<int> poly, int ia, int ib, int ic, List<double> xs, List<double> ys)
        {
            foreach (int p in poly)
            {
                if (p == ia || p == ib || p == ic) continue;
                if (Same(p, ia, xs, ys) || Same(p, ib, xs, ys) || Same(p, ic, xs, ys)) continue;
                if (Cross(ia, ib, p, xs, ys) >= 0 && Cross(ib, ic, p, xs, ys) >= 0 && Cross(ic, ia, p, xs, ys) >= 0)
                    return false;
            }
            return true;
        }

        private static double Cross(int a, int b, int c, List<double> xs, List<double> ys) =>
            (xs[b] - xs[a]) * (ys[c] - ys[b]) - (ys[b] - ys[a]) * (xs[c] - xs[b]);

        private static bool Same(int a, int b, List<double> xs, List<double> ys) => xs[a] == xs[b] && ys[a] == ys[b];
    }
}

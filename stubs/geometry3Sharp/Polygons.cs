// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace g3
{
    public class Polygon2d
    {
        protected List<Vector2d> vertices = new List<Vector2d>();

        public Polygon2d() { }
        public Polygon2d(IEnumerable<Vector2d> v) { vertices.AddRange(v); }

        public Vector2d this[int key] => vertices[key];
        public int VertexCount => vertices.Count;
        public IReadOnlyList<Vector2d> Vertices => vertices;
        public void AppendVertex(Vector2d v) => vertices.Add(v);
        public void RemoveVertex(int idx) => vertices.RemoveAt(idx);
        public void Reverse() => vertices.Reverse();
        public double SignedArea => PolygonMath.SignedArea(vertices);
        public bool IsClockwise => SignedArea < 0;
        public double Area => Math.Abs(SignedArea);
        public void Transform(Func<Vector2d, Vector2d> transformF)
        {
            for (int i = 0; i < vertices.Count; i++) vertices[i] = transformF(vertices[i]);
        }
        public Polygon2d Duplicate() => new Polygon2d(vertices);
    }

    // An outer loop (counter-clockwise) with holes (clockwise).
    public class GeneralPolygon2d
    {
        Polygon2d outer;
        readonly List<Polygon2d> holes = new List<Polygon2d>();

        public GeneralPolygon2d(Polygon2d outer) { Outer = outer; }

        public Polygon2d Outer
        {
            get { return outer; }
            // This stub reverses a clockwise outer loop to counter-clockwise, whereas
            // geometry3Sharp keeps the loop as given and only notes its orientation.
            set { outer = value; if (outer != null && outer.IsClockwise) outer.Reverse(); }
        }

        public ReadOnlyCollection<Polygon2d> Holes => holes.AsReadOnly();

        public void AddHole(Polygon2d hole)
        {
            // This stub turns a counter-clockwise hole around to clockwise, whereas geometry3Sharp
            // does not reorient holes and throws when a hole has the same orientation as the outer
            // loop.
            if (!hole.IsClockwise) hole.Reverse();
            holes.Add(hole);
        }

        // Maps every vertex; a mirroring map would turn the loops around, so their directions are restored.
        public void Transform(Func<Vector2d, Vector2d> transformF)
        {
            outer.Transform(transformF);
            if (outer.IsClockwise) outer.Reverse();
            foreach (var h in holes)
            {
                h.Transform(transformF);
                if (!h.IsClockwise) h.Reverse();
            }
        }
    }

    public class PlanarComplex
    {
        public abstract class Element
        {
            public int ID;
        }

        public class SmoothLoopElement : Element
        {
            public Polygon2d Polygon;
        }

        public class SolidRegionInfo
        {
            public List<GeneralPolygon2d> Polygons = new List<GeneralPolygon2d>();
        }

        readonly List<SmoothLoopElement> loops = new List<SmoothLoopElement>();

        public Element Add(Polygon2d poly)
        {
            var e = new SmoothLoopElement { ID = loops.Count, Polygon = poly };
            loops.Add(e);
            return e;
        }

        // Nests the closed loops by containment: loops at even depth become solids, those at odd depth holes of the
        // loop around them. The loops are kept as they are (no simplification).
        public SolidRegionInfo FindSolidRegions(double fSimplifyDeviationTol = 0.1, bool bWantCurveSolids = true)
        {
            var polys = loops.Select(l => l.Polygon.Duplicate()).Where(p => p.VertexCount >= 3 && p.Area > 0).ToList();
            var tree = PolygonMath.Nest(polys.Select(p => (IList<Vector2d>)p.Vertices.ToList()).ToList());
            var info = new SolidRegionInfo();
            foreach (var region in tree)
            {
                var gp = new GeneralPolygon2d(polys[region.Key]);
                foreach (int h in region.Value) gp.AddHole(polys[h]);
                info.Polygons.Add(gp);
            }
            return info;
        }
    }

    // A loop of 3-D points seen in the plane across one coordinate axis (0 = x, 1 = y, 2 = z).
    public class Polygon2dHalf
    {
        readonly List<Vector3d> vertices = new List<Vector3d>();
        public int Axis = 2;
        public bool IsClosed = true;

        public Polygon2dHalf() { }

        public Polygon2dHalf(List<Vector3d> points, int axis, bool closed)
        {
            vertices.AddRange(points);
            Axis = axis < 0 || axis > 2 ? 2 : axis;
            IsClosed = closed;
        }

        public Vector3d this[int i] => vertices[i];
        public int VertexCount => vertices.Count;
        public List<Vector3d> Vertices => vertices;
        public void AddVertex(Vector3d v) => vertices.Add(v);
        public void RemoveVertex(int i) => vertices.RemoveAt(i);

        internal Vector2d Project(Vector3d v) => PolygonMath.Project(v, Axis);
        internal List<Vector2d> Projected() => vertices.Select(Project).ToList();

        // Index of the vertex nearest to p, and the vertices after and before index i (wrapping around).
        public int NearVertex(Vector3d p)
        {
            int best = -1;
            double bd = double.MaxValue;
            for (int i = 0; i < vertices.Count; i++) { double d = vertices[i].DistanceSquared(p); if (d < bd) { bd = d; best = i; } }
            return best;
        }
        public Vector3d Next(int i) => vertices[(i + 1) % vertices.Count];
        public Vector3d Previous(int i) => vertices[(i + vertices.Count - 1) % vertices.Count];

        public double SignedArea => PolygonMath.SignedArea(Projected());
        public double Area => Math.Abs(SignedArea);

        public Vector3d GeometricCenter()
        {
            var c = Vector3d.Zero;
            foreach (var v in vertices) c += v;
            return vertices.Count > 0 ? c / vertices.Count : c;
        }

        // Points where the segment a-b crosses the loop's edges (in the loop's plane), taken on the loop.
        public List<Vector3d> Intersects(Vector3d a, Vector3d b)
        {
            var r = new List<Vector3d>();
            Vector2d pa = Project(a), pb = Project(b);
            int n = vertices.Count, m = IsClosed ? n : n - 1;
            for (int i = 0; i < m; i++)
            {
                Vector3d q0 = vertices[i], q1 = vertices[(i + 1) % n];
                if (PolygonMath.SegmentIntersection(pa, pb, Project(q0), Project(q1), out double s, out double t))
                    r.Add(Vector3d.Lerp(q0, q1, t));
            }
            return r;
        }

        public void Translate(Vector3d d)
        {
            for (int i = 0; i < vertices.Count; i++) vertices[i] += d;
        }
    }

    public class PolygonCollection
    {
        public List<Polygon2dHalf> Polygons = new List<Polygon2dHalf>();
        public int Axis = 2;

        public PolygonCollection(int axis) { Axis = axis < 0 || axis > 2 ? 2 : axis; }
        public PolygonCollection(List<Polygon2dHalf> polygons)
        {
            Polygons.AddRange(polygons);
            if (polygons.Count > 0) Axis = polygons[0].Axis;
        }

        public void Add(Polygon2dHalf polygon) => Polygons.Add(polygon);
        public void Add(List<Vector3d> points, int axis, bool closed) => Polygons.Add(new Polygon2dHalf(points, axis, closed));

        public IEnumerable<Vector3d> Points() => Polygons.SelectMany(p => p.Vertices);

        // Moves every loop by d along the collection's axis.
        public void MoveInEdge(double d)
        {
            var v = Vector3d.Zero;
            v[Axis] = d;
            foreach (var p in Polygons) p.Translate(v);
        }

        // Nests the loops (even depth = solid, odd depth = hole) and triangulates each solid with its holes. One list
        // per solid, three points per triangle, wound counter-clockwise about the axis (clockwise when bReverse).
        public List<List<Vector3d>> Triangulate(bool bReverse = false)
        {
            var polys = Polygons.Where(p => p.VertexCount >= 3 && p.Area > 0).ToList();
            var proj = polys.Select(p => (IList<Vector2d>)p.Vertices.Select(v => PolygonMath.Project(v, Axis)).ToList()).ToList();
            var result = new List<List<Vector3d>>();
            foreach (var region in PolygonMath.Nest(proj))
            {
                var pts3 = new List<Vector3d>();
                var pts2 = new List<Vector2d>();
                var outer = new List<int>();
                var holes = new List<List<int>>();
                foreach (int k in new[] { region.Key }.Concat(region.Value))
                {
                    var idx = new List<int>();
                    for (int i = 0; i < polys[k].VertexCount; i++) { idx.Add(pts3.Count); pts3.Add(polys[k][i]); pts2.Add(proj[k][i]); }
                    if (k == region.Key) outer = idx; else holes.Add(idx);
                }
                var tris = new List<Vector3d>();
                foreach (var t in EarClipper.Triangulate(pts2, outer, holes))
                {
                    tris.Add(pts3[t.a]);
                    if (bReverse) { tris.Add(pts3[t.c]); tris.Add(pts3[t.b]); }
                    else { tris.Add(pts3[t.b]); tris.Add(pts3[t.c]); }
                }
                result.Add(tris);
            }
            return result;
        }
    }

    internal static class PolygonMath
    {
        // Plane coordinates across axis, ordered so that counter-clockwise means facing +axis.
        public static Vector2d Project(Vector3d v, int axis) =>
            axis == 0 ? new Vector2d(v.y, v.z) : axis == 1 ? new Vector2d(v.z, v.x) : new Vector2d(v.x, v.y);

        public static double SignedArea(IList<Vector2d> p)
        {
            double a = 0;
            for (int i = 0, n = p.Count; i < n; i++) { var u = p[i]; var w = p[(i + 1) % n]; a += u.x * w.y - w.x * u.y; }
            return a * 0.5;
        }

        public static bool Contains(IList<Vector2d> p, Vector2d q)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            {
                if ((p[i].y > q.y) != (p[j].y > q.y) && q.x < (p[j].x - p[i].x) * (q.y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                    inside = !inside;
            }
            return inside;
        }

        public static bool SegmentIntersection(Vector2d a0, Vector2d a1, Vector2d b0, Vector2d b1, out double s, out double t)
        {
            Vector2d da = a1 - a0, db = b1 - b0, d = b0 - a0;
            double den = da.x * db.y - da.y * db.x;
            s = t = 0;
            if (Math.Abs(den) < 1e-15) return false;
            s = (d.x * db.y - d.y * db.x) / den;
            t = (d.x * da.y - d.y * da.x) / den;
            return s >= 0 && s <= 1 && t >= 0 && t <= 1;
        }

        // Loops nested by containment: each solid (even depth) with the holes directly inside it.
        public static List<KeyValuePair<int, List<int>>> Nest(List<IList<Vector2d>> loops)
        {
            var area = loops.Select(l => Math.Abs(SignedArea(l))).ToList();
            var order = Enumerable.Range(0, loops.Count).OrderByDescending(i => area[i]).ToList();
            var depth = new int[loops.Count];
            var parent = new int[loops.Count];
            for (int oi = 0; oi < order.Count; oi++)
            {
                int i = order[oi];
                parent[i] = -1;
                for (int oj = oi - 1; oj >= 0; oj--)
                {
                    int j = order[oj];
                    if (InsideLoop(loops[i], loops[j])) { parent[i] = j; break; }
                }
                depth[i] = parent[i] < 0 ? 0 : depth[parent[i]] + 1;
            }
            var regions = new List<KeyValuePair<int, List<int>>>();
            var byOuter = new Dictionary<int, List<int>>();
            foreach (int i in order)
                if (depth[i] % 2 == 0) { byOuter[i] = new List<int>(); regions.Add(new KeyValuePair<int, List<int>>(i, byOuter[i])); }
            foreach (int i in order)
                if (depth[i] % 2 == 1) byOuter[parent[i]].Add(i);
            return regions;
        }

        // Whether loop a lies inside loop b, judged by the majority of a's vertices.
        static bool InsideLoop(IList<Vector2d> a, IList<Vector2d> b)
        {
            int step = Math.Max(1, a.Count / 7), inside = 0, total = 0;
            for (int k = 0; k < a.Count; k += step) { total++; if (Contains(b, a[k])) inside++; }
            return inside * 2 > total;
        }
    }

    // Ear clipping of a polygon with holes; holes are joined to the outer loop by bridge edges first.
    internal static class EarClipper
    {
        public static List<Index3i> Triangulate(List<Vector2d> P, List<int> outer, List<List<int>> holes)
        {
            var poly = new List<int>(outer);
            if (SignedArea(P, poly) < 0) poly.Reverse();
            var hs = holes.Select(h => { var l = new List<int>(h); if (SignedArea(P, l) > 0) l.Reverse(); return l; })
                          .OrderByDescending(h => h.Max(i => P[i].x)).ToList();
            foreach (var h in hs) Bridge(P, poly, h);
            return Clip(P, poly);
        }

        static double SignedArea(List<Vector2d> P, List<int> l) => PolygonMath.SignedArea(l.Select(i => P[i]).ToList());

        static double Cross(Vector2d a, Vector2d b, Vector2d c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        static void Bridge(List<Vector2d> P, List<int> poly, List<int> hole)
        {
            int mi = 0;
            for (int i = 1; i < hole.Count; i++)
                if (P[hole[i]].x > P[hole[mi]].x || (P[hole[i]].x == P[hole[mi]].x && P[hole[i]].y < P[hole[mi]].y)) mi = i;
            Vector2d M = P[hole[mi]];
            // Nearest crossing of the ray from M towards +x with the polygon's edges.
            int best = -1;
            double bestX = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2d a = P[poly[i]], b = P[poly[(i + 1) % poly.Count]];
                if ((a.y > M.y) == (b.y > M.y)) continue;
                double x = a.x + (M.y - a.y) * (b.x - a.x) / (b.y - a.y);
                if (x >= M.x && x < bestX) { bestX = x; best = i; }
            }
            if (best < 0) return;
            int pi = P[poly[best]].x > P[poly[(best + 1) % poly.Count]].x ? best : (best + 1) % poly.Count;
            var I = new Vector2d(bestX, M.y);
            Vector2d Pv = P[poly[pi]];
            // A polygon vertex inside triangle (M, I, P) would hide P: take the one at the smallest angle from the ray.
            double bestAngle = double.MaxValue, bestDist = double.MaxValue;
            bool ccw = Cross(M, I, Pv) > 0;
            for (int i = 0; i < poly.Count; i++)
            {
                Vector2d q = P[poly[i]];
                if (i == pi || q == M) continue;
                bool inside = ccw ? Cross(M, I, q) >= 0 && Cross(I, Pv, q) >= 0 && Cross(Pv, M, q) >= 0
                                  : Cross(M, I, q) <= 0 && Cross(I, Pv, q) <= 0 && Cross(Pv, M, q) <= 0;
                if (!inside || q.x < M.x) continue;
                double ang = Math.Abs(Math.Atan2(q.y - M.y, q.x - M.x)), dist = q.Distance(M);
                if (ang < bestAngle || (ang == bestAngle && dist < bestDist)) { bestAngle = ang; bestDist = dist; pi = i; }
            }
            var splice = new List<int>();
            for (int k = 0; k <= hole.Count; k++) splice.Add(hole[(mi + k) % hole.Count]);
            splice.Add(poly[pi]);
            poly.InsertRange(pi + 1, splice);
        }

        static List<Index3i> Clip(List<Vector2d> P, List<int> poly)
        {
            var tris = new List<Index3i>();
            int n = poly.Count;
            if (n < 3) return tris;
            var prev = new int[n];
            var next = new int[n];
            for (int i = 0; i < n; i++) { prev[i] = (i + n - 1) % n; next[i] = (i + 1) % n; }
            var alive = Enumerable.Repeat(true, n).ToArray();
            var ear = new bool[n];
            for (int i = 0; i < n; i++) ear[i] = IsEar(P, poly, prev, next, alive, i);
            int remaining = n, cur = 0;
            bool refreshed = false;
            while (remaining > 3)
            {
                int found = -1;
                for (int k = 0, i = cur; k < remaining; k++, i = next[i]) if (ear[i]) { found = i; break; }
                if (found < 0 && !refreshed)
                {
                    for (int i = 0; i < n; i++) if (alive[i]) ear[i] = IsEar(P, poly, prev, next, alive, i);
                    refreshed = true;
                    continue;
                }
                if (found < 0)
                {
                    // No clean ear (degenerate input): take the most convex corner.
                    double bestC = double.MinValue;
                    for (int k = 0, i = cur; k < remaining; k++, i = next[i])
                    {
                        double c = Cross(P[poly[prev[i]]], P[poly[i]], P[poly[next[i]]]);
                        if (c > bestC) { bestC = c; found = i; }
                    }
                }
                int a = prev[found], b = next[found];
                tris.Add(new Index3i(poly[a], poly[found], poly[b]));
                alive[found] = false;
                next[a] = b; prev[b] = a;
                remaining--;
                ear[a] = IsEar(P, poly, prev, next, alive, a);
                ear[b] = IsEar(P, poly, prev, next, alive, b);
                cur = b;
                refreshed = false;
            }
            int s = cur;
            tris.Add(new Index3i(poly[prev[s]], poly[s], poly[next[s]]));
            return tris;
        }

        static bool IsEar(List<Vector2d> P, List<int> poly, int[] prev, int[] next, bool[] alive, int i)
        {
            Vector2d a = P[poly[prev[i]]], b = P[poly[i]], c = P[poly[next[i]]];
            if (Cross(a, b, c) <= 0) return false;
            for (int j = 0; j < poly.Count; j++)
            {
                if (!alive[j] || j == i || j == prev[i] || j == next[i]) continue;
                Vector2d q = P[poly[j]];
                if (q == a || q == b || q == c) continue;
                if (Cross(a, b, q) >= 0 && Cross(b, c, q) >= 0 && Cross(c, a, q) >= 0) return false;
            }
            return true;
        }
    }
}

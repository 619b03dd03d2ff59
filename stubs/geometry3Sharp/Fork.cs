// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
// Members the product's own modified copy of the library added: the splittable mesh, MeshUtil and MathUtil helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    // A mesh that can be cut by a plane into side 1 (below the plane along the cut axis) and side 2 (above).
    public class DMesh3Splitteable : DMesh3
    {
        public bool IsSplitable;
        List<int> sides;
        List<Index3i> cap1 = new List<Index3i>(), cap2 = new List<Index3i>();
        List<List<Vector3d>> loops = new List<List<Vector3d>>();
        bool fillHoles;

        public DMesh3Splitteable() : base(true) { }

        DMesh3Splitteable(MeshComponents flags) : base(flags) { }

        public DMesh3Splitteable(DMesh3 mesh, bool isSplitable = false) : base(mesh)
        {
            IsSplitable = isSplitable;
            if (mesh is DMesh3Splitteable s && s.sides != null)
            {
                sides = new List<int>(s.sides);
                cap1.AddRange(s.cap1); cap2.AddRange(s.cap2);
                loops = s.loops.Select(l => new List<Vector3d>(l)).ToList();
                fillHoles = s.fillHoles;
            }
        }

        // The cut outlines, longest first.
        public List<List<Vector3d>> Loops => loops;

        public int HowManyLoopsWithOrMore(int count) => loops.Count(l => l.Count >= count);

        public void ResetInternalData()
        {
            sides = null;
            cap1.Clear(); cap2.Clear();
            loops.Clear();
            fillHoles = false;
        }

        // Splits the triangles that cross the plane. axis (0, 1, 2 = x, y, z) says which way "above" is; without it,
        // above is the side the plane normal points to. closeCut keeps caps for the cut outlines, added to the pieces
        // that ExtractMesh returns; fillHoles also fills the pieces' other holes there.
        public void CutByPlane(Plane3d plane, int axis = -1, bool closeCut = false, bool fillHoles = false)
        {
            ResetInternalData();
            this.fillHoles = fillHoles;
            var n = plane.Normal;
            double c = plane.Constant;
            if (axis >= 0 && axis <= 2 && n[axis] < 0) { n = -n; c = -c; }
            var section = new PlaneSection(this, n, c);

            sides = Enumerable.Repeat(0, MaxTriangleID).ToList();
            var keyVertex = new Dictionary<long, int>();
            foreach (int tid in TriangleIndices().ToList())
            {
                var t = GetTriangle(tid);
                int side = section.TriangleSide(t);
                if (side != 0) { sides[tid] = side; continue; }
                var above = new List<int>();
                var below = new List<int>();
                for (int j = 0; j < 3; j++)
                {
                    int a = t[j], b = t[(j + 1) % 3];
                    int sa = section.Sign[a], sb = section.Sign[b];
                    if (sa >= 0) above.Add(a);
                    if (sa <= 0) below.Add(a);
                    if (sa * sb < 0)
                    {
                        long key = section.EdgeKey(a, b);
                        if (!keyVertex.TryGetValue(key, out int x)) { x = AppendVertex(section.EdgePoint(a, b)); keyVertex[key] = x; }
                        above.Add(x); below.Add(x);
                    }
                }
                int g = GetTriangleGroup(tid);
                RemoveTriangle(tid, false);
                AddPiece(above, 2, g);
                AddPiece(below, 1, g);
            }

            foreach (var chain in section.Chains())
            {
                var ids = chain.Item1.Select(k => k < 0 ? (int)(-k - 1) : keyVertex[k]).ToList();
                loops.Add(ids.Select(GetVertex).ToList());
                if (closeCut && chain.Item2 && ids.Count >= 3) capLoops.Add(ids);
            }
            loops = loops.OrderByDescending(l => l.Count).ToList();
            if (closeCut) BuildCaps(n);
            capLoops.Clear();
        }

        readonly List<List<int>> capLoops = new List<List<int>>();

        void AddPiece(List<int> poly, int side, int gid)
        {
            for (int i = 1; i + 1 < poly.Count; i++)
            {
                int t = MeshEditor.AppendTriangleSafe(this, new Index3i(poly[0], poly[i], poly[i + 1]), gid);
                if (t < 0) continue;
                while (sides.Count <= t) sides.Add(0);
                sides[t] = side;
            }
        }

        // Triangulates the closed cut outlines (nested into solids and holes) in the plane; side 1 gets caps facing
        // along n, side 2 the reversed ones.
        void BuildCaps(Vector3d n)
        {
            var u = (Math.Abs(n.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisY).Cross(n).Normalized;
            var w = n.Cross(u);
            var proj = capLoops.Select(l => (IList<Vector2d>)l.Select(v => { var p = GetVertex(v); return new Vector2d(p.Dot(u), p.Dot(w)); }).ToList()).ToList();
            foreach (var region in PolygonMath.Nest(proj))
            {
                var pts = new List<Vector2d>();
                var vids = new List<int>();
                var outer = new List<int>();
                var holes = new List<List<int>>();
                foreach (int k in new[] { region.Key }.Concat(region.Value))
                {
                    var idx = new List<int>();
                    for (int i = 0; i < capLoops[k].Count; i++) { idx.Add(pts.Count); pts.Add(proj[k][i]); vids.Add(capLoops[k][i]); }
                    if (k == region.Key) outer = idx; else holes.Add(idx);
                }
                foreach (var t in EarClipper.Triangulate(pts, outer, holes))
                {
                    cap1.Add(new Index3i(vids[t.a], vids[t.b], vids[t.c]));
                    cap2.Add(new Index3i(vids[t.a], vids[t.c], vids[t.b]));
                }
            }
        }

        bool OnSide(int tid, int side) => sides == null || side < 1 || side > 2 || (tid < sides.Count && sides[tid] == side);

        IEnumerable<Index3i> SideTriangles(int side)
        {
            foreach (int tid in TriangleIndices()) if (OnSide(tid, side)) yield return GetTriangle(tid);
            if (sides != null && side == 1) foreach (var t in cap1) yield return t;
            if (sides != null && side == 2) foreach (var t in cap2) yield return t;
        }

        // The triangles of one side (1 or 2) as a new, compact mesh; any other value gives the whole mesh.
        public DMesh3Splitteable ExtractMesh(int side)
        {
            var m = new DMesh3Splitteable(Components);
            var map = new Dictionary<int, int>();
            foreach (var t in SideTriangles(side))
            {
                var nt = new Index3i();
                for (int j = 0; j < 3; j++)
                {
                    if (!map.TryGetValue(t[j], out int v)) { v = m.AppendVertex(GetVertexInfo(t[j])); map[t[j]] = v; }
                    nt[j] = v;
                }
                MeshEditor.AppendTriangleSafe(m, nt);
            }
            if (fillHoles && sides != null) FillAllHoles(m);
            return m;
        }

        // Like ExtractMesh, but every vertex keeps its id (vertices of the other side are left out).
        public DMesh3Splitteable ExtractMeshKeepingIndexs(int side)
        {
            var m = new DMesh3Splitteable(Components);
            for (int v = 0; v < MaxVertexID; v++) m.AppendVertex(GetVertexInfo(v));
            var used = new HashSet<int>();
            foreach (var t in SideTriangles(side))
            {
                MeshEditor.AppendTriangleSafe(m, t);
                used.Add(t.a); used.Add(t.b); used.Add(t.c);
            }
            for (int v = 0; v < MaxVertexID; v++) if (!used.Contains(v)) m.RemoveVertex(v);
            if (fillHoles && sides != null) FillAllHoles(m);
            return m;
        }

        static void FillAllHoles(DMesh3 m)
        {
            foreach (var loop in new MeshBoundaryLoops(m).Loops)
                if (!new gs.MinimalHoleFill(m, loop).Apply()) new SimpleHoleFiller(m, loop).Fill();
        }

        public int FindAllIntersections(Vector3d p0, Vector3d p1, ref List<Vector3d> intersections) =>
            MeshUtil.FindAllIntersections(this, p0, p1, ref intersections);

        // Position of the mesh vertex nearest to p.
        public Vector3d GetVtxNeighbourVtx(Vector3d p)
        {
            int best = -1;
            double bd = double.MaxValue;
            foreach (int v in VertexIndices()) { double d = GetVertex(v).DistanceSquared(p); if (d < bd) { bd = d; best = v; } }
            return best >= 0 ? GetVertex(best) : p;
        }

        // The edges that have a triangle on one side only.
        public List<Edge> GetOpenMeshEdges() => BoundaryEdgeIndices().Select(e =>
        {
            var ev = GetEdgeV(e);
            return new Edge(ev.a, ev.b) { Point0 = GetVertex(ev.a), Point1 = GetVertex(ev.b) };
        }).ToList();
    }

    // Where a plane n.p = c crosses a mesh: per-vertex side (+1 above, -1 below, 0 on the plane) and the section's
    // chains of points, keyed by vertex (-(id + 1)) or by crossed edge.
    internal class PlaneSection
    {
        readonly DMesh3 mesh;
        readonly int nv;
        readonly double[] dist;
        public readonly int[] Sign;
        readonly List<Tuple<long, long>> segments = new List<Tuple<long, long>>();

        public PlaneSection(DMesh3 mesh, Vector3d n, double c)
        {
            this.mesh = mesh;
            nv = mesh.MaxVertexID;
            dist = new double[nv];
            Sign = new int[mesh.MaxVertexID];
            double eps = 1e-9 * Math.Max(1, mesh.CachedBounds.MaxDim);
            foreach (int v in mesh.VertexIndices())
            {
                dist[v] = n.Dot(mesh.GetVertex(v)) - c;
                Sign[v] = dist[v] > eps ? 1 : dist[v] < -eps ? -1 : 0;
            }
            foreach (int tid in mesh.TriangleIndices())
            {
                var t = mesh.GetTriangle(tid);
                var keys = new List<long>();
                for (int j = 0; j < 3; j++)
                {
                    int a = t[j], b = t[(j + 1) % 3];
                    if (Sign[a] == 0) keys.Add(-(long)a - 1);
                    if (Sign[a] * Sign[b] < 0) keys.Add(EdgeKey(a, b));
                }
                int pos = 0, neg = 0;
                for (int j = 0; j < 3; j++) { if (Sign[t[j]] > 0) pos++; if (Sign[t[j]] < 0) neg++; }
                bool crossing = pos > 0 && neg > 0;
                bool flatEdge = neg == 0 && pos == 1 && keys.Count == 2;
                if ((crossing || flatEdge) && keys.Count == 2 && keys[0] != keys[1]) segments.Add(Tuple.Create(keys[0], keys[1]));
            }
        }

        public long EdgeKey(int a, int b) => (long)Math.Min(a, b) * nv + Math.Max(a, b);

        public Vector3d EdgePoint(int a, int b)
        {
            double t = dist[a] / (dist[a] - dist[b]);
            return Vector3d.Lerp(mesh.GetVertex(a), mesh.GetVertex(b), t);
        }

        public Vector3d KeyPoint(long key)
        {
            if (key < 0) return mesh.GetVertex((int)(-key - 1));
            return EdgePoint((int)(key / nv), (int)(key % nv));
        }

        // 2 when no corner is below, 1 when none is above, 0 when the triangle crosses.
        public int TriangleSide(Index3i t)
        {
            bool pos = Sign[t.a] > 0 || Sign[t.b] > 0 || Sign[t.c] > 0;
            bool neg = Sign[t.a] < 0 || Sign[t.b] < 0 || Sign[t.c] < 0;
            return pos && neg ? 0 : neg ? 1 : 2;
        }

        // Chains of keys joined by the section segments, and whether each chain closes.
        public List<Tuple<List<long>, bool>> Chains()
        {
            var adj = new Dictionary<long, List<int>>();
            for (int i = 0; i < segments.Count; i++)
            {
                foreach (var k in new[] { segments[i].Item1, segments[i].Item2 })
                {
                    if (!adj.TryGetValue(k, out var l)) adj[k] = l = new List<int>();
                    l.Add(i);
                }
            }
            var used = new bool[segments.Count];
            var chains = new List<Tuple<List<long>, bool>>();
            // Open chains are started from their ends so each comes out whole.
            var starts = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Value[0]).Concat(Enumerable.Range(0, segments.Count));
            foreach (int s in starts)
            {
                if (used[s]) continue;
                var seg = segments[s];
                long first = adj[seg.Item1].Count == 1 ? seg.Item1 : adj[seg.Item2].Count == 1 ? seg.Item2 : seg.Item1;
                var chain = new List<long> { first };
                long cur = first;
                int si = s;
                bool closed = false;
                while (true)
                {
                    used[si] = true;
                    long nxt = segments[si].Item1 == cur ? segments[si].Item2 : segments[si].Item1;
                    if (nxt == first) { closed = true; break; }
                    chain.Add(nxt);
                    cur = nxt;
                    si = -1;
                    foreach (int cand in adj[cur]) if (!used[cand]) { si = cand; break; }
                    if (si < 0) break;
                }
                chains.Add(Tuple.Create(chain, closed));
            }
            return chains;
        }
    }

    public static class MeshUtil
    {
        // Points where the segment p0-p1 crosses the mesh, ordered from p0; returns their number.
        public static int FindAllIntersections(DMesh3 mesh, Vector3d p0, Vector3d p1, ref List<Vector3d> intersections)
        {
            intersections = MeshQueries.SegmentHits(mesh, p0, p1).Select(h => h.Item3).ToList();
            return intersections.Count;
        }

        // The vertex nearest to the first crossing of the segment p0-p1 with the mesh, or -1 without one.
        public static int NearVertexRayIntersections(DMesh3 mesh, Vector3d p0, Vector3d p1)
        {
            var hits = MeshQueries.SegmentHits(mesh, p0, p1);
            if (hits.Count == 0) return -1;
            var t = mesh.GetTriangle(hits[0].Item2);
            var p = hits[0].Item3;
            int best = t.a;
            for (int j = 1; j < 3; j++) if (mesh.GetVertex(t[j]).Distance(p) < mesh.GetVertex(best).Distance(p)) best = t[j];
            return best;
        }

        // Nearest point to p on the mesh surface.
        public static Vector3d FindNearPosition(DMeshAABBTree3 spatial, DMesh3 mesh, Vector3d p)
        {
            int tid = spatial.FindNearestTriangle(p);
            if (tid < 0) return p;
            Vector3d a = new Vector3d(), b = new Vector3d(), c = new Vector3d();
            mesh.GetTriVertices(tid, ref a, ref b, ref c);
            return MeshQueries.ClosestPointOnTriangle(p, a, b, c);
        }

        // The mesh's cross-section with the plane, as loops seen across the given axis.
        public static PolygonCollection MeshPlaneIntersection(DMesh3 mesh, Plane3d plane, int axis)
        {
            var section = new PlaneSection(mesh, plane.Normal, plane.Constant);
            var pc = new PolygonCollection(axis);
            foreach (var chain in section.Chains())
                pc.Add(chain.Item1.Select(section.KeyPoint).ToList(), pc.Axis, chain.Item2);
            return pc;
        }

        // Rotates the vertices about center (column vectors: v' = center + R (v - center)).
        public static void Rotate(DMesh3 mesh, Matrix3f rotation, Vector3d center)
        {
            foreach (int v in mesh.VertexIndices().ToList())
            {
                mesh.SetVertex(v, center + rotation.Multiply(mesh.GetVertex(v) - center));
                if (mesh.HasVertexNormals) mesh.SetVertexNormal(v, (Vector3f)rotation.Multiply(mesh.GetVertexNormal(v)));
            }
        }

        // A mesh from triangle lists (three points per triangle); equal points become one vertex.
        public static DMesh3 FromTriangulation(List<List<Vector3d>> triangulation)
        {
            var mesh = new DMesh3(true);
            var ids = new Dictionary<Vector3d, int>();
            foreach (var list in triangulation)
                for (int i = 0; i + 2 < list.Count; i += 3)
                {
                    var t = new Index3i();
                    for (int j = 0; j < 3; j++)
                    {
                        if (!ids.TryGetValue(list[i + j], out int v)) { v = mesh.AppendVertex(list[i + j]); ids[list[i + j]] = v; }
                        t[j] = v;
                    }
                    MeshEditor.AppendTriangleSafe(mesh, t);
                }
            MeshNormals.QuickCompute(mesh);
            return mesh;
        }

        // Smallest distance between the two surfaces, negative (the deepest penetration) when a vertex of one lies
        // inside the other; pos gets the two points. exact adds the surface points nearest to each vertex (otherwise
        // vertex to vertex); save is not used.
        public static double GetSignedDistance(DMesh3 mesh1, DMesh3 mesh2, ref Tuple<Vector3d, Vector3d> pos, bool exact, bool save)
        {
            double best = double.MaxValue;
            var bestPos = pos;
            Probe(mesh1, mesh2, exact, false, ref best, ref bestPos);
            Probe(mesh2, mesh1, exact, true, ref best, ref bestPos);
            pos = bestPos;
            return best;
        }

        static void Probe(DMesh3 from, DMesh3 to, bool exact, bool swap, ref double best, ref Tuple<Vector3d, Vector3d> pos)
        {
            var tree = new DMeshAABBTree3(to, true);
            bool closed = to.IsClosed();
            var box = to.CachedBounds;
            foreach (int v in from.VertexIndices())
            {
                var p = from.GetVertex(v);
                Vector3d q;
                if (exact) q = FindNearPosition(tree, to, p);
                else { int nv = tree.FindNearestVertex(p); if (nv < 0) continue; q = to.GetVertex(nv); }
                double d = p.Distance(q);
                if (closed && box.Contains(p) && MeshQueries.IsInside(to, p)) d = -d;
                if (d < best) { best = d; pos = swap ? Tuple.Create(q, p) : Tuple.Create(p, q); }
            }
        }

        // Distance from mesh1 to mesh2 along direction: the shortest way a vertex of one travels to meet the other
        // (negative when the meshes already overlap along it); pos gets the two points.
        public static double GetSignedDistance(DMesh3 mesh1, DMesh3 mesh2, Vector3d direction, ref Tuple<Vector3d, Vector3d> pos, bool exact, bool save)
        {
            var dir = direction.Normalized;
            double best = double.MaxValue;
            var bestPos = pos;
            RayProbe(mesh1, mesh2, dir, false, ref best, ref bestPos);
            RayProbe(mesh2, mesh1, -dir, true, ref best, ref bestPos);
            pos = bestPos;
            return best;
        }

        static void RayProbe(DMesh3 from, DMesh3 to, Vector3d dir, bool swap, ref double best, ref Tuple<Vector3d, Vector3d> pos)
        {
            double reach = from.CachedBounds.DiagonalLength + to.CachedBounds.DiagonalLength + 1;
            Vector3d a = new Vector3d(), b = new Vector3d(), c = new Vector3d();
            foreach (int v in from.VertexIndices())
            {
                var p = from.GetVertex(v);
                double bt = double.MaxValue;
                foreach (int tid in to.TriangleIndices())
                {
                    to.GetTriVertices(tid, ref a, ref b, ref c);
                    if (MeshQueries.RayTriangle(p - reach * dir, dir, a, b, c, out double t))
                    {
                        double s = t - reach;
                        if (Math.Abs(s) < Math.Abs(bt) || (s >= 0 && bt < 0 && Math.Abs(s) == Math.Abs(bt))) bt = s;
                    }
                }
                if (bt == double.MaxValue) continue;
                if (bt < best) { best = bt; var q = p + bt * dir; pos = swap ? Tuple.Create(q, p) : Tuple.Create(p, q); }
            }
        }

        // The vertex moved by t towards the mean of its neighbours.
        public static Vector3d UniformSmooth(DMesh3 mesh, int vID, double t)
        {
            var v = mesh.GetVertex(vID);
            var c = Vector3d.Zero;
            int n = 0;
            foreach (int o in mesh.VtxVerticesItr(vID)) { c += mesh.GetVertex(o); n++; }
            return n == 0 ? v : Vector3d.Lerp(v, c / n, t);
        }
    }

    public static class MathUtil
    {
        public const double Epsilon = 2.2204460492503131e-016;
        public const double Deg2Rad = Math.PI / 180.0;

        // Unit normal of the triangle v1, v2, v3 (counter-clockwise front).
        public static Vector3d Normal(Vector3d v1, Vector3d v2, Vector3d v3) => (v2 - v1).Cross(v3 - v1).Normalized;

        public static Vector3d HalfPoint(Vector3d a, Vector3d b) => 0.5 * (a + b);

        // Angle in radians between the vectors (0..pi), from the cosine.
        public static double AngleBetween2Vectors(Vector3d a, Vector3d b)
        {
            double d = a.Normalized.Dot(b.Normalized);
            return Math.Acos(Math.Max(-1, Math.Min(1, d)));
        }

        // Angle in radians between the vectors (0..pi), from sine and cosine.
        public static double AngleBetween2Vectors_1(Vector3d a, Vector3d b) => Math.Atan2(a.Cross(b).Length, a.Dot(b));

        // Angle in radians of v about the x axis (in the y-z plane, from +y), about y (z-x plane, from +z) and about z
        // (x-y plane, from +x).
        public static double xAngle(Vector3d v) => Math.Atan2(v.z, v.y);
        public static double yAngle(Vector3d v) => Math.Atan2(v.x, v.z);
        public static double zAngle(Vector3d v) => Math.Atan2(v.y, v.x);

        // The polyline whose vertex centroid is nearest to p.
        public static PolyLine3d NearestPolygon(List<PolyLine3d> polygons, Vector3d p)
        {
            PolyLine3d best = null;
            double bd = double.MaxValue;
            foreach (var pl in polygons)
            {
                if (pl.VertexCount == 0) continue;
                var c = Vector3d.Zero;
                foreach (var v in pl) c += v;
                double d = (c / pl.VertexCount).Distance(p);
                if (d < bd) { bd = d; best = pl; }
            }
            return best;
        }

        // Joins edges that share vertex ids into polylines; wellFormed is false when a polyline stays open or a
        // vertex has more than two edges.
        public static List<PolyLine3d> SetPolygons(List<Edge> edges, out bool wellFormed)
        {
            wellFormed = true;
            var adj = new Dictionary<int, List<int>>();
            var pos = new Dictionary<int, Vector3d>();
            for (int i = 0; i < edges.Count; i++)
            {
                var e = edges[i];
                pos[e.PointID0] = e.Point0; pos[e.PointID1] = e.Point1;
                foreach (int v in new[] { e.PointID0, e.PointID1 })
                {
                    if (!adj.TryGetValue(v, out var l)) adj[v] = l = new List<int>();
                    l.Add(i);
                }
            }
            if (adj.Values.Any(l => l.Count != 2)) wellFormed = false;
            var used = new bool[edges.Count];
            var result = new List<PolyLine3d>();
            var starts = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Value[0]).Concat(Enumerable.Range(0, edges.Count));
            foreach (int s in starts)
            {
                if (used[s]) continue;
                var e0 = edges[s];
                int first = adj[e0.PointID0].Count == 1 ? e0.PointID0 : adj[e0.PointID1].Count == 1 ? e0.PointID1 : e0.PointID0;
                var line = new PolyLine3d();
                line.AppendVertex(pos[first]);
                int cur = first, ei = s;
                bool closed = false;
                while (true)
                {
                    used[ei] = true;
                    int nxt = edges[ei].PointID0 == cur ? edges[ei].PointID1 : edges[ei].PointID0;
                    if (nxt == first) { closed = true; break; }
                    line.AppendVertex(pos[nxt]);
                    cur = nxt;
                    ei = -1;
                    foreach (int cand in adj[cur]) if (!used[cand]) { ei = cand; break; }
                    if (ei < 0) break;
                }
                line.IsClosed = closed;
                if (!closed) wellFormed = false;
                result.Add(line);
            }
            return result;
        }
    }
}

// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    public static class Util
    {
        public static bool EnableDebugBreak = true;
    }

    public interface IMeshBuilder
    {
        int AppendNewMesh(DMesh3 mesh);
    }

    public class DMesh3Builder : IMeshBuilder
    {
        public List<DMesh3> Meshes = new List<DMesh3>();

        public int AppendNewMesh(DMesh3 mesh) { Meshes.Add(mesh); return Meshes.Count - 1; }

        // Vertices as Vector3d/Vector3f or flat double/float triples; triangles as Index3i or flat int triples;
        // normals (one per vertex) as Vector3f/Vector3d or flat float/double triples.
        public static DMesh3 Build<VType, TType, NType>(IEnumerable<VType> Vertices, IEnumerable<TType> Triangles,
            IEnumerable<NType> Normals = null, IEnumerable<int> TriGroups = null)
        {
            var verts = ToVectors(Vertices);
            var norms = Normals != null ? ToVectors(Normals) : null;
            if (norms != null && norms.Count != verts.Count) norms = null;
            var mesh = new DMesh3(norms != null, false, false, TriGroups != null);
            for (int i = 0; i < verts.Count; i++)
                mesh.AppendVertex(norms != null ? new NewVertexInfo(verts[i], (Vector3f)norms[i]) : new NewVertexInfo(verts[i]));
            var groups = TriGroups?.ToList();
            int k = 0;
            foreach (var t in ToTriangles(Triangles))
            {
                int g = groups != null && k < groups.Count ? groups[k] : -1;
                MeshEditor.AppendTriangleSafe(mesh, t, g);
                k++;
            }
            return mesh;
        }

        static List<Vector3d> ToVectors<T>(IEnumerable<T> items)
        {
            var r = new List<Vector3d>();
            var flat = new List<double>();
            foreach (object o in items)
            {
                if (o is Vector3d d) r.Add(d);
                else if (o is Vector3f f) r.Add(f);
                else flat.Add(Convert.ToDouble(o));
            }
            for (int i = 0; i + 2 < flat.Count; i += 3) r.Add(new Vector3d(flat[i], flat[i + 1], flat[i + 2]));
            return r;
        }

        static List<Index3i> ToTriangles<T>(IEnumerable<T> items)
        {
            var r = new List<Index3i>();
            var flat = new List<int>();
            foreach (object o in items)
            {
                if (o is Index3i t) r.Add(t);
                else flat.Add(Convert.ToInt32(o));
            }
            for (int i = 0; i + 2 < flat.Count; i += 3) r.Add(new Index3i(flat[i], flat[i + 1], flat[i + 2]));
            return r;
        }
    }

    public class MeshEditor
    {
        public DMesh3 Mesh;

        public MeshEditor(DMesh3 mesh) { Mesh = mesh; }

        public bool AppendMesh(IMesh appendMesh, int appendGID = -1)
        {
            var src = appendMesh as DMesh3;
            var map = new Dictionary<int, int>();
            foreach (int vid in appendMesh.VertexIndices())
            {
                var info = src != null ? src.GetVertexInfo(vid) : new NewVertexInfo(appendMesh.GetVertex(vid));
                map[vid] = Mesh.AppendVertex(info);
            }
            bool ok = true;
            foreach (int tid in appendMesh.TriangleIndices())
            {
                var t = appendMesh.GetTriangle(tid);
                int g = appendGID >= 0 ? appendGID : (src != null ? src.GetTriangleGroup(tid) : -1);
                if (AppendTriangleSafe(Mesh, new Index3i(map[t.a], map[t.b], map[t.c]), g) < 0) ok = false;
            }
            return ok;
        }

        // Appends a triangle; where an edge already has two triangles, the triangle gets its own copies of the vertices.
        internal static int AppendTriangleSafe(DMesh3 mesh, Index3i t, int gid = -1)
        {
            int tid = mesh.AppendTriangle(t, gid);
            if (tid >= 0 || !mesh.IsVertex(t.a) || !mesh.IsVertex(t.b) || !mesh.IsVertex(t.c) || t.a == t.b || t.b == t.c || t.a == t.c) return tid;
            return mesh.AppendTriangle(new Index3i(mesh.AppendVertex(mesh.GetVertexInfo(t.a)), mesh.AppendVertex(mesh.GetVertexInfo(t.b)),
                                                   mesh.AppendVertex(mesh.GetVertexInfo(t.c))), gid);
        }

        // Groups of triangles around vID that are connected through edges at vID.
        internal static List<List<int>> TriangleFans(DMesh3 mesh, int vID)
        {
            var tris = mesh.VtxTrianglesItr(vID).ToList();
            var fans = new List<List<int>>();
            var done = new HashSet<int>();
            foreach (int t0 in tris)
            {
                if (done.Contains(t0)) continue;
                var fan = new List<int>();
                var stack = new Stack<int>();
                stack.Push(t0); done.Add(t0);
                while (stack.Count > 0)
                {
                    int t = stack.Pop();
                    fan.Add(t);
                    var te = mesh.GetTriEdges(t);
                    for (int j = 0; j < 3; j++)
                    {
                        if (!mesh.edge_has_v(te[j], vID)) continue;
                        var et = mesh.GetEdgeT(te[j]);
                        int o = et.a == t ? et.b : et.a;
                        if (o >= 0 && !done.Contains(o)) { done.Add(o); stack.Push(o); }
                    }
                }
                fans.Add(fan);
            }
            return fans;
        }

        // Gives every extra triangle fan at a vertex its own copy of the vertex; returns the number of copies made.
        public int DisconnectAllBowties(int nMaxIters = 10)
        {
            int count = 0;
            for (int iter = 0; iter < nMaxIters; iter++)
            {
                int made = 0;
                foreach (int vid in Mesh.VertexIndices().ToList())
                {
                    var fans = TriangleFans(Mesh, vid);
                    for (int f = 1; f < fans.Count; f++)
                    {
                        int nv = Mesh.AppendVertex(Mesh.GetVertexInfo(vid));
                        foreach (int tid in fans[f])
                        {
                            var t = Mesh.GetTriangle(tid);
                            int g = Mesh.GetTriangleGroup(tid);
                            Mesh.RemoveTriangle(tid, false);
                            for (int j = 0; j < 3; j++) if (t[j] == vid) t[j] = nv;
                            AppendTriangleSafe(Mesh, t, g);
                        }
                        made++;
                    }
                }
                count += made;
                if (made == 0) break;
            }
            return count;
        }
    }

    public static class MeshTransforms
    {
        public static void Translate(IDeformableMesh mesh, Vector3d v)
        {
            foreach (int vid in mesh.VertexIndices().ToList()) mesh.SetVertex(vid, mesh.GetVertex(vid) + v);
        }

        public static void Rotate(IDeformableMesh mesh, Vector3d origin, Quaterniond rotation)
        {
            Matrix3d m = rotation.ToRotationMatrix();
            var dm = mesh as DMesh3;
            foreach (int vid in mesh.VertexIndices().ToList())
            {
                mesh.SetVertex(vid, origin + m * (mesh.GetVertex(vid) - origin));
                if (dm != null && dm.HasVertexNormals) dm.SetVertexNormal(vid, (Vector3f)(m * (Vector3d)dm.GetVertexNormal(vid)));
            }
        }

        public static void Scale(IDeformableMesh mesh, Vector3d scale, Vector3d origin)
        {
            foreach (int vid in mesh.VertexIndices().ToList())
            {
                var v = mesh.GetVertex(vid) - origin;
                mesh.SetVertex(vid, origin + new Vector3d(v.x * scale.x, v.y * scale.y, v.z * scale.z));
            }
        }

        public static void Scale(IDeformableMesh mesh, double s) => Scale(mesh, new Vector3d(s), Vector3d.Zero);
        public static void Scale(IDeformableMesh mesh, double sx, double sy, double sz) => Scale(mesh, new Vector3d(sx, sy, sz), Vector3d.Zero);
    }

    public static class MeshNormals
    {
        // Area-weighted vertex normals; turns vertex normals on when the mesh has none.
        public static void QuickCompute(DMesh3 mesh)
        {
            if (!mesh.HasVertexNormals) mesh.EnableVertexNormals(Vector3f.AxisY);
            var acc = new Vector3d[mesh.MaxVertexID];
            foreach (int tid in mesh.TriangleIndices())
            {
                var t = mesh.GetTriangle(tid);
                Vector3d a = mesh.GetVertex(t.a), b = mesh.GetVertex(t.b), c = mesh.GetVertex(t.c);
                var n = (b - a).Cross(c - a);
                acc[t.a] += n; acc[t.b] += n; acc[t.c] += n;
            }
            foreach (int vid in mesh.VertexIndices()) mesh.SetVertexNormal(vid, (Vector3f)acc[vid].Normalized);
        }
    }

    public static class BoundsUtil
    {
        public static AxisAlignedBox3d Bounds(IPointSet source)
        {
            var b = AxisAlignedBox3d.Empty;
            bool any = false;
            foreach (int vid in source.VertexIndices()) { b.Contain(source.GetVertex(vid)); any = true; }
            // Given a source with no vertices, this stub returns a zero-size box at the origin,
            // whereas geometry3Sharp's BoundsUtil.Bounds returns AxisAlignedBox3d.Empty.
            return any ? b : new AxisAlignedBox3d(Vector3d.Zero, Vector3d.Zero);
        }

        public static AxisAlignedBox3d Bounds(IEnumerable<DMesh3> meshes)
        {
            var b = AxisAlignedBox3d.Empty;
            bool any = false;
            foreach (var m in meshes) foreach (var v in m.Vertices()) { b.Contain(v); any = true; }
            // With no vertices in any mesh, this stub again gives the zero-size box at the origin
            // instead of AxisAlignedBox3d.Empty.
            return any ? b : new AxisAlignedBox3d(Vector3d.Zero, Vector3d.Zero);
        }

        public static AxisAlignedBox3d Bounds(IEnumerable<Vector3d> points)
        {
            var b = AxisAlignedBox3d.Empty;
            bool any = false;
            foreach (var v in points) { b.Contain(v); any = true; }
            // An empty point sequence gives the zero-size box at the origin here, not
            // AxisAlignedBox3d.Empty as in geometry3Sharp.
            return any ? b : new AxisAlignedBox3d(Vector3d.Zero, Vector3d.Zero);
        }
    }

    public class MeshVertexSelection : IEnumerable<int>
    {
        readonly DMesh3 mesh;
        readonly HashSet<int> selected = new HashSet<int>();

        public MeshVertexSelection(DMesh3 mesh) { this.mesh = mesh; }

        public void Clear() => selected.Clear();

        // Selects the vertices connected to vID through edges that stay within distance of it.
        public void Select(int vID, double distance)
        {
            if (!mesh.IsVertex(vID)) return;
            var seed = mesh.GetVertex(vID);
            var queue = new Queue<int>();
            var seen = new HashSet<int> { vID };
            queue.Enqueue(vID);
            while (queue.Count > 0)
            {
                int v = queue.Dequeue();
                selected.Add(v);
                foreach (int n in mesh.VtxVerticesItr(v))
                    if (!seen.Contains(n) && mesh.GetVertex(n).Distance(seed) <= distance) { seen.Add(n); queue.Enqueue(n); }
            }
        }

        // The selected vertex ids with their positions.
        public List<Tuple<int, Vector3d>> ExtractSelected() => selected.Select(v => Tuple.Create(v, mesh.GetVertex(v))).ToList();

        public IEnumerator<int> GetEnumerator() => selected.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeLoop
    {
        public DMesh3 Mesh;
        public int[] Vertices;
        public int[] Edges;
        public int[] BowtieVertices;

        public EdgeLoop(DMesh3 mesh) { Mesh = mesh; Vertices = new int[0]; Edges = new int[0]; }

        public EdgeLoop(DMesh3 mesh, int[] vertices, int[] edges, bool bCopyArrays)
        {
            Mesh = mesh;
            Vertices = bCopyArrays ? (int[])vertices.Clone() : vertices;
            Edges = bCopyArrays ? (int[])edges.Clone() : edges;
        }

        public int VertexCount => Vertices.Length;
        public int EdgeCount => Edges.Length;

        // Mean position of the loop's vertices.
        public Vector3d Center
        {
            get
            {
                var c = Vector3d.Zero;
                foreach (int v in Vertices) c += Mesh.GetVertex(v);
                return Vertices.Length > 0 ? c / Vertices.Length : c;
            }
        }

        public static EdgeLoop FromVertices(DMesh3 mesh, IList<int> vertices)
        {
            var verts = vertices.ToArray();
            var edges = new int[verts.Length];
            for (int i = 0; i < verts.Length; i++) edges[i] = mesh.FindEdge(verts[i], verts[(i + 1) % verts.Length]);
            return new EdgeLoop(mesh, verts, edges, false);
        }
    }

    public class MeshBoundaryLoops : IEnumerable<EdgeLoop>
    {
        public DMesh3 Mesh;
        public List<EdgeLoop> Loops = new List<EdgeLoop>();
        public bool SawOpenSpans;

        public MeshBoundaryLoops(DMesh3 mesh, bool bAutoCompute = true)
        {
            Mesh = mesh;
            if (bAutoCompute) Compute();
        }

        public int Count => Loops.Count;

        // Each loop runs against the direction of its triangles' edges, so a fill triangle (v[i], v[i+1], x) matches
        // the mesh orientation.
        public bool Compute()
        {
            Loops.Clear();
            SawOpenSpans = false;
            var outgoing = new Dictionary<int, List<int>>();
            var from = new Dictionary<int, int>();
            var to = new Dictionary<int, int>();
            foreach (int eid in Mesh.BoundaryEdgeIndices())
            {
                var t = Mesh.GetTriangle(Mesh.GetEdgeT(eid).a);
                var ev = Mesh.GetEdgeV(eid);
                int a = ev.a, b = ev.b;
                for (int j = 0; j < 3; j++)
                    if (t[j] == ev.a && t[(j + 1) % 3] == ev.b) { a = ev.b; b = ev.a; break; }
                from[eid] = a; to[eid] = b;
                if (!outgoing.TryGetValue(a, out var l)) outgoing[a] = l = new List<int>();
                l.Add(eid);
            }
            var used = new HashSet<int>();
            foreach (int start in from.Keys.ToList())
            {
                if (used.Contains(start)) continue;
                var verts = new List<int>();
                var edgs = new List<int>();
                int e = start;
                bool closed = false;
                while (true)
                {
                    used.Add(e);
                    verts.Add(from[e]);
                    edgs.Add(e);
                    int v = to[e];
                    if (v == from[start]) { closed = true; break; }
                    int next = -1;
                    if (outgoing.TryGetValue(v, out var cands))
                        foreach (int c in cands) if (!used.Contains(c)) { next = c; break; }
                    if (next < 0) break;
                    e = next;
                }
                if (!closed) { SawOpenSpans = true; continue; }
                var loop = new EdgeLoop(Mesh, verts.ToArray(), edgs.ToArray(), false);
                loop.BowtieVertices = verts.Where(v => outgoing[v].Count > 1).Distinct().ToArray();
                Loops.Add(loop);
            }
            return true;
        }

        public IEnumerator<EdgeLoop> GetEnumerator() => Loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class MeshGenerator
    {
        protected List<Vector3d> vertices = new List<Vector3d>();
        protected List<Index3i> triangles = new List<Index3i>();

        public abstract MeshGenerator Generate();

        public DMesh3 MakeDMesh()
        {
            var m = new DMesh3(true);
            foreach (var v in vertices) m.AppendVertex(v);
            foreach (var t in triangles) MeshEditor.AppendTriangleSafe(m, t);
            MeshNormals.QuickCompute(m);
            return m;
        }
    }

    // Surface of Box split into an (EdgeVertices - 1)^2 grid of quads per face, outward facing.
    public class GridBox3Generator : MeshGenerator
    {
        public Box3d Box = new Box3d(Vector3d.Zero, new Vector3d(0.5));
        public int EdgeVertices = 8;

        public override MeshGenerator Generate()
        {
            vertices.Clear(); triangles.Clear();
            int n = Math.Max(2, EdgeVertices);
            var ids = new Dictionary<Vector3d, int>();
            // Each face: fixed axis, its sign, and the two in-face axes (u x v points along the outward normal).
            int[,] faces = { { 0, 1, 1, 2 }, { 0, -1, 2, 1 }, { 1, 1, 2, 0 }, { 1, -1, 0, 2 }, { 2, 1, 0, 1 }, { 2, -1, 1, 0 } };
            for (int f = 0; f < 6; f++)
            {
                int ax = faces[f, 0], sign = faces[f, 1], ua = faces[f, 2], va = faces[f, 3];
                var grid = new int[n, n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                    {
                        var c = new Vector3d();
                        c[ax] = sign;
                        c[ua] = -1 + 2.0 * i / (n - 1);
                        c[va] = -1 + 2.0 * j / (n - 1);
                        var p = Box.Center + c.x * Box.Extent.x * Box.AxisX + c.y * Box.Extent.y * Box.AxisY + c.z * Box.Extent.z * Box.AxisZ;
                        if (!ids.TryGetValue(c, out int id)) { id = vertices.Count; vertices.Add(MapPoint(c, p)); ids[c] = id; }
                        grid[i, j] = id;
                    }
                for (int i = 0; i + 1 < n; i++)
                    for (int j = 0; j + 1 < n; j++)
                    {
                        triangles.Add(new Index3i(grid[i, j], grid[i + 1, j], grid[i + 1, j + 1]));
                        triangles.Add(new Index3i(grid[i, j], grid[i + 1, j + 1], grid[i, j + 1]));
                    }
            }
            return this;
        }

        // Position of the grid point with unit-cube coordinates c; p is its place on the box.
        protected virtual Vector3d MapPoint(Vector3d c, Vector3d p) => p;
    }

    public class Sphere3Generator_NormalizedCube : GridBox3Generator
    {
        public double Radius = 1;

        protected override Vector3d MapPoint(Vector3d c, Vector3d p) => Box.Center + Radius * c.Normalized;
    }

    public class MeshConstraints
    {
        public HashSet<int> FixedEdges = new HashSet<int>();
    }

    public static class MeshConstraintUtil
    {
        public static void FixAllBoundaryEdges(MeshConstraints cons, DMesh3 mesh)
        {
            // This stub only records the boundary edge ids, whereas geometry3Sharp's version also
            // pins both vertices of each boundary edge.
            foreach (int eid in mesh.BoundaryEdgeIndices()) cons.FixedEdges.Add(eid);
        }
    }

    public class MeshRefinerBase
    {
        protected DMesh3 mesh;
        MeshConstraints constraints;
        public MeshRefinerBase(DMesh3 m) { mesh = m; }
        public DMesh3 Mesh => mesh;
        public MeshConstraints Constraints => constraints;
        public void SetExternalConstraints(MeshConstraints cons) { constraints = cons; }
    }
}

// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    [Flags]
    public enum MeshComponents { None = 0, VertexNormals = 1, VertexColors = 2, VertexUVs = 4, FaceGroups = 8 }

    public enum FailMode { DebugAssert, gDevAssert, Throw, ReturnOnly }

    public interface IPointSet
    {
        int VertexCount { get; }
        int MaxVertexID { get; }
        bool IsVertex(int vID);
        Vector3d GetVertex(int vID);
        IEnumerable<int> VertexIndices();
    }

    public interface IMesh : IPointSet
    {
        int TriangleCount { get; }
        int MaxTriangleID { get; }
        bool IsTriangle(int tID);
        Index3i GetTriangle(int tID);
        IEnumerable<int> TriangleIndices();
    }

    public interface IDeformableMesh : IMesh
    {
        void SetVertex(int vID, Vector3d vNewPos);
    }

    public struct NewVertexInfo
    {
        public Vector3d v;
        public Vector3f n, c;
        public Vector2f uv;
        public bool bHaveN, bHaveC, bHaveUV;
        public NewVertexInfo(Vector3d v) { this.v = v; n = c = new Vector3f(); uv = new Vector2f(); bHaveN = bHaveC = bHaveUV = false; }
        public NewVertexInfo(Vector3d v, Vector3f n) : this(v) { this.n = n; bHaveN = true; }
    }

    public class DMesh3 : IDeformableMesh
    {
        List<Vector3d> vertices = new List<Vector3d>();
        List<bool> vAlive = new List<bool>();
        List<List<int>> vEdges = new List<List<int>>();
        List<Vector3f> normals, colors;
        List<Vector2f> uvs;

        List<Index3i> triangles = new List<Index3i>();
        List<bool> tAlive = new List<bool>();
        List<Index3i> triEdges = new List<Index3i>();
        List<int> groups;
        int maxGroupID;

        // Each edge is (vertex a, vertex b, triangle 0, triangle 1) with a < b; triangle 1 is -1 on a boundary.
        List<Index4i> edges = new List<Index4i>();
        List<bool> eAlive = new List<bool>();

        int vertexCount, triangleCount;
        int timestamp, boundsTimestamp = -1;
        AxisAlignedBox3d cachedBounds;

        public DMesh3(bool bWantNormals = true, bool bWantColors = false, bool bWantUVs = false, bool bWantTriGroups = false)
        {
            if (bWantNormals) normals = new List<Vector3f>();
            if (bWantColors) colors = new List<Vector3f>();
            if (bWantUVs) uvs = new List<Vector2f>();
            if (bWantTriGroups) groups = new List<int>();
        }

        public DMesh3(MeshComponents flags)
            : this((flags & MeshComponents.VertexNormals) != 0, (flags & MeshComponents.VertexColors) != 0,
                   (flags & MeshComponents.VertexUVs) != 0, (flags & MeshComponents.FaceGroups) != 0) { }

        public DMesh3(DMesh3 copy, bool bCompact = false, bool bWantNormals = true, bool bWantColors = true, bool bWantUVs = true)
            : this(bWantNormals && copy.HasVertexNormals, bWantColors && copy.HasVertexColors, bWantUVs && copy.HasVertexUVs, copy.HasTriangleGroups)
        {
            if (bCompact && !copy.IsCompact) AppendCompact(copy);
            else CopyExact(copy);
        }

        void CopyExact(DMesh3 copy)
        {
            vertices.AddRange(copy.vertices);
            vAlive.AddRange(copy.vAlive);
            foreach (var l in copy.vEdges) vEdges.Add(new List<int>(l));
            if (normals != null) normals.AddRange(copy.normals);
            if (colors != null) colors.AddRange(copy.colors);
            if (uvs != null) uvs.AddRange(copy.uvs);
            triangles.AddRange(copy.triangles);
            tAlive.AddRange(copy.tAlive);
            triEdges.AddRange(copy.triEdges);
            if (groups != null) groups.AddRange(copy.groups);
            maxGroupID = copy.maxGroupID;
            edges.AddRange(copy.edges);
            eAlive.AddRange(copy.eAlive);
            vertexCount = copy.vertexCount; triangleCount = copy.triangleCount;
        }

        void AppendCompact(DMesh3 copy)
        {
            var map = new int[copy.MaxVertexID];
            foreach (int vid in copy.VertexIndices()) map[vid] = AppendVertex(copy.GetVertexInfo(vid));
            foreach (int tid in copy.TriangleIndices())
            {
                var t = copy.triangles[tid];
                AppendTriangle(map[t.a], map[t.b], map[t.c], copy.GetTriangleGroup(tid));
            }
            maxGroupID = Math.Max(maxGroupID, copy.maxGroupID);
        }

        // ---- sizes and flags
        public int VertexCount => vertexCount;
        public int TriangleCount => triangleCount;
        public int MaxVertexID => vertices.Count;
        public int MaxTriangleID => triangles.Count;
        public bool IsCompact => vertexCount == vertices.Count && triangleCount == triangles.Count;
        public bool HasVertexNormals => normals != null;
        public bool HasVertexColors => colors != null;
        public bool HasVertexUVs => uvs != null;
        public bool HasTriangleGroups => groups != null;
        public MeshComponents Components =>
            (HasVertexNormals ? MeshComponents.VertexNormals : 0) | (HasVertexColors ? MeshComponents.VertexColors : 0) |
            (HasVertexUVs ? MeshComponents.VertexUVs : 0) | (HasTriangleGroups ? MeshComponents.FaceGroups : 0);
        public int Timestamp => timestamp;

        public bool IsVertex(int vID) => vID >= 0 && vID < vertices.Count && vAlive[vID];
        public bool IsTriangle(int tID) => tID >= 0 && tID < triangles.Count && tAlive[tID];

        // ---- vertices
        public int AppendVertex(Vector3d v) => AppendVertex(new NewVertexInfo(v));

        public int AppendVertex(NewVertexInfo info)
        {
            int id = vertices.Count;
            vertices.Add(info.v);
            vAlive.Add(true);
            vEdges.Add(new List<int>());
            normals?.Add(info.bHaveN ? info.n : Vector3f.AxisY);
            colors?.Add(info.bHaveC ? info.c : new Vector3f(1f));
            uvs?.Add(info.bHaveUV ? info.uv : new Vector2f(0f, 0f));
            vertexCount++;
            timestamp++;
            return id;
        }

        public NewVertexInfo GetVertexInfo(int vID)
        {
            var info = new NewVertexInfo(vertices[vID]);
            if (normals != null) { info.n = normals[vID]; info.bHaveN = true; }
            if (colors != null) { info.c = colors[vID]; info.bHaveC = true; }
            if (uvs != null) { info.uv = uvs[vID]; info.bHaveUV = true; }
            return info;
        }

        public Vector3d GetVertex(int vID) => vertices[vID];
        public void SetVertex(int vID, Vector3d vNewPos) { vertices[vID] = vNewPos; timestamp++; }
        public IEnumerable<int> VertexIndices() { for (int i = 0; i < vertices.Count; i++) if (vAlive[i]) yield return i; }
        public IEnumerable<Vector3d> Vertices() { for (int i = 0; i < vertices.Count; i++) if (vAlive[i]) yield return vertices[i]; }

        public Vector3f GetVertexNormal(int vID) => normals != null ? normals[vID] : Vector3f.AxisY;
        public void SetVertexNormal(int vID, Vector3f n) { if (normals != null) normals[vID] = n; }
        public void EnableVertexNormals(Vector3f initial_normal)
        {
            if (normals != null) return;
            normals = Enumerable.Repeat(initial_normal, vertices.Count).ToList();
        }
        // Vertex normals of the live vertices, in vertex order.
        public IEnumerable<Vector3f> Normals()
        {
            if (normals == null) MeshNormals.QuickCompute(this);
            for (int i = 0; i < vertices.Count; i++) if (vAlive[i]) yield return normals[i];
        }

        public void EnableVertexColors(Vector3f initial_color)
        {
            if (colors != null) return;
            colors = Enumerable.Repeat(initial_color, vertices.Count).ToList();
        }
        public void SetVertexColor(int vID, Vector3f vNewColor) { if (colors != null) colors[vID] = vNewColor; }

        public void EnableVertexUVs(Vector2f initial_uv)
        {
            if (uvs != null) return;
            uvs = Enumerable.Repeat(initial_uv, vertices.Count).ToList();
        }
        public Vector2f GetVertexUV(int vID) => uvs != null ? uvs[vID] : new Vector2f(0f, 0f);
        public void SetVertexUV(int vID, Vector2f vNewUV) { if (uvs != null) uvs[vID] = vNewUV; }

        // ---- triangles
        public int AppendTriangle(Index3i tv, int gid = -1) => AppendTriangle(tv.a, tv.b, tv.c, gid);

        // Returns -1 for an invalid triangle, or when one of its edges already has two triangles.
        public int AppendTriangle(int v0, int v1, int v2, int gid = -1)
        {
            if (!IsVertex(v0) || !IsVertex(v1) || !IsVertex(v2) || v0 == v1 || v1 == v2 || v0 == v2) return -1;
            int e0 = FindEdge(v0, v1), e1 = FindEdge(v1, v2), e2 = FindEdge(v2, v0);
            // An edge that already has two triangles also gives -1 in this stub, whereas
            // geometry3Sharp returns its separate NonManifoldID, -2, so here a caller cannot tell
            // this failure from an invalid triangle.
            if ((e0 >= 0 && edges[e0].d >= 0) || (e1 >= 0 && edges[e1].d >= 0) || (e2 >= 0 && edges[e2].d >= 0)) return -1;
            int tid = triangles.Count;
            triangles.Add(new Index3i(v0, v1, v2));
            tAlive.Add(true);
            if (groups != null) { groups.Add(gid); maxGroupID = Math.Max(maxGroupID, gid + 1); }
            triEdges.Add(new Index3i(AddTriToEdge(e0, v0, v1, tid), AddTriToEdge(e1, v1, v2, tid), AddTriToEdge(e2, v2, v0, tid)));
            triangleCount++;
            timestamp++;
            return tid;
        }

        int AddTriToEdge(int eid, int a, int b, int tid)
        {
            if (eid >= 0)
            {
                var e = edges[eid];
                if (e.c < 0) e.c = tid; else e.d = tid;
                edges[eid] = e;
                return eid;
            }
            eid = edges.Count;
            edges.Add(new Index4i(Math.Min(a, b), Math.Max(a, b), tid, -1));
            eAlive.Add(true);
            vEdges[a].Add(eid);
            vEdges[b].Add(eid);
            return eid;
        }

        /// <summary>
        /// In this stub this returns a bool; geometry3Sharp's RemoveTriangle returns a MeshResult
        /// and also takes a bPreserveManifold argument.
        /// </summary>
        public bool RemoveTriangle(int tID, bool bRemoveIsolatedVertices = true)
        {
            if (!IsTriangle(tID)) return false;
            var te = triEdges[tID];
            for (int j = 0; j < 3; j++)
            {
                int eid = te[j];
                var e = edges[eid];
                if (e.c == tID) { e.c = e.d; e.d = -1; } else if (e.d == tID) e.d = -1;
                edges[eid] = e;
                if (e.c < 0)
                {
                    eAlive[eid] = false;
                    vEdges[e.a].Remove(eid);
                    vEdges[e.b].Remove(eid);
                }
            }
            tAlive[tID] = false;
            triangleCount--;
            if (bRemoveIsolatedVertices)
            {
                var t = triangles[tID];
                for (int j = 0; j < 3; j++) if (vEdges[t[j]].Count == 0) RemoveVertexSlot(t[j]);
            }
            timestamp++;
            return true;
        }

        // Removes a vertex that no triangle uses.
        public bool RemoveVertex(int vID)
        {
            // A vertex still on any edge makes this stub return false, whereas geometry3Sharp's
            // RemoveVertex by default removes the attached triangles and returns a MeshResult.
            if (!IsVertex(vID) || vEdges[vID].Count > 0) return false;
            RemoveVertexSlot(vID);
            return true;
        }

        void RemoveVertexSlot(int vID)
        {
            if (!vAlive[vID]) return;
            vAlive[vID] = false;
            vertexCount--;
        }

        public Index3i GetTriangle(int tID) => triangles[tID];
        public IEnumerable<int> TriangleIndices() { for (int i = 0; i < triangles.Count; i++) if (tAlive[i]) yield return i; }
        public IEnumerable<Index3i> Triangles() { for (int i = 0; i < triangles.Count; i++) if (tAlive[i]) yield return triangles[i]; }

        public void GetTriVertices(int tID, ref Vector3d v0, ref Vector3d v1, ref Vector3d v2)
        {
            var t = triangles[tID];
            v0 = vertices[t.a]; v1 = vertices[t.b]; v2 = vertices[t.c];
        }

        public Vector3d GetTriNormal(int tID)
        {
            var t = triangles[tID];
            return MathUtil.Normal(vertices[t.a], vertices[t.b], vertices[t.c]);
        }

        public Vector3d GetTriCentroid(int tID)
        {
            var t = triangles[tID];
            return (vertices[t.a] + vertices[t.b] + vertices[t.c]) / 3.0;
        }

        public int GetTriangleGroup(int tID) => groups != null ? groups[tID] : -1;
        public int AllocateTriangleGroup()
        {
            if (groups == null) groups = Enumerable.Repeat(-1, triangles.Count).ToList();
            return maxGroupID++;
        }

        // ---- edges
        public int FindEdge(int a, int b)
        {
            if (a < 0 || a >= vEdges.Count) return -1;
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            foreach (int eid in vEdges[a]) { var e = edges[eid]; if (e.a == lo && e.b == hi) return eid; }
            return -1;
        }

        public Index3i GetTriEdges(int tID) => triEdges[tID];
        public Index2i GetEdgeV(int eID) => new Index2i(edges[eID].a, edges[eID].b);
        public Index2i GetEdgeT(int eID) => new Index2i(edges[eID].c, edges[eID].d);
        public Index4i GetEdge(int eID) => edges[eID];
        public bool edge_has_v(int eid, int vid) => edges[eid].a == vid || edges[eid].b == vid;
        public IEnumerable<int> EdgeIndices() { for (int i = 0; i < edges.Count; i++) if (eAlive[i]) yield return i; }
        public IEnumerable<int> BoundaryEdgeIndices() { for (int i = 0; i < edges.Count; i++) if (eAlive[i] && edges[i].d < 0) yield return i; }
        public bool IsClosed() => !BoundaryEdgeIndices().Any();

        public IEnumerable<int> VtxEdgesItr(int vID) => vEdges[vID].ToArray();
        public IEnumerable<int> VtxVerticesItr(int vID) => vEdges[vID].Select(e => edges[e].a == vID ? edges[e].b : edges[e].a).ToArray();

        public IEnumerable<int> VtxTrianglesItr(int vID)
        {
            var set = new List<int>();
            foreach (int eid in vEdges[vID])
            {
                var e = edges[eid];
                if (!set.Contains(e.c)) set.Add(e.c);
                if (e.d >= 0 && !set.Contains(e.d)) set.Add(e.d);
            }
            return set;
        }

        // Triangles sharing an edge with tID.
        public IEnumerable<int> TriTrianglesItr(int tID)
        {
            var te = triEdges[tID];
            for (int j = 0; j < 3; j++)
            {
                var e = edges[te[j]];
                int other = e.c == tID ? e.d : e.c;
                if (other >= 0) yield return other;
            }
        }

        // The neighbour across each of the three edges of tID (-1 on a boundary).
        public Index3i GetTriNeighbourTris(int tID)
        {
            var te = triEdges[tID];
            var r = new Index3i(-1, -1, -1);
            for (int j = 0; j < 3; j++) { var e = edges[te[j]]; r[j] = e.c == tID ? e.d : e.c; }
            return r;
        }

        // ---- whole mesh
        public AxisAlignedBox3d CachedBounds
        {
            get
            {
                if (boundsTimestamp != timestamp) { cachedBounds = GetBounds(); boundsTimestamp = timestamp; }
                return cachedBounds;
            }
        }

        public AxisAlignedBox3d GetBounds()
        {
            var b = AxisAlignedBox3d.Empty;
            bool any = false;
            for (int i = 0; i < vertices.Count; i++) if (vAlive[i]) { b.Contain(vertices[i]); any = true; }
            return any ? b : new AxisAlignedBox3d(Vector3d.Zero, Vector3d.Zero);
        }

        // Centre of the bounding box.
        public Vector3d Center => CachedBounds.Center;

        public void ReverseOrientation(bool bFlipNormals = true)
        {
            for (int i = 0; i < triangles.Count; i++)
            {
                if (!tAlive[i]) continue;
                var t = triangles[i];
                triangles[i] = new Index3i(t.b, t.a, t.c);
                var te = triEdges[i];
                triEdges[i] = new Index3i(te.a, te.c, te.b);
            }
            if (bFlipNormals && normals != null) for (int i = 0; i < normals.Count; i++) normals[i] = -normals[i];
            timestamp++;
        }

        public void ReverseAllTriangleOrientation() => ReverseOrientation(true);

        // Appends all of other's vertices and triangles to this mesh.
        public void Merge(DMesh3 other) => new MeshEditor(this).AppendMesh(other);

        /// <summary>
        /// This stub checks only three things: that live triangles use distinct live vertices, that
        /// live edges point at live triangles and, unless allowed, that no vertex has more than one
        /// triangle fan. Geometry3Sharp's check also cross-checks the edge, triangle and vertex
        /// reference tables.
        /// </summary>
        public bool CheckValidity(bool bAllowNonManifoldVertices = false, FailMode eFailMode = FailMode.Throw)
        {
            bool ok = true;
            foreach (int tid in TriangleIndices())
            {
                var t = triangles[tid];
                if (!IsVertex(t.a) || !IsVertex(t.b) || !IsVertex(t.c) || t.a == t.b || t.b == t.c || t.a == t.c) ok = false;
            }
            foreach (int eid in EdgeIndices())
            {
                var e = edges[eid];
                if (!IsTriangle(e.c) || (e.d >= 0 && !IsTriangle(e.d))) ok = false;
            }
            if (ok && !bAllowNonManifoldVertices)
            {
                foreach (int vid in VertexIndices())
                    if (MeshEditor.TriangleFans(this, vid).Count > 1) { ok = false; break; }
            }
            // Only FailMode.Throw acts here; DebugAssert and gDevAssert just return false in this
            // stub, while geometry3Sharp raises an assertion for them.
            if (!ok && eFailMode == FailMode.Throw) throw new Exception("DMesh3.CheckValidity: mesh is not valid");
            return ok;
        }
    }
}

// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections.Generic;

namespace g3
{
    // Negative inside, positive outside, zero on the surface.
    public interface ImplicitFunction3d
    {
        double Value(ref Vector3d pt);
    }

    public interface BoundedImplicitFunction3d : ImplicitFunction3d
    {
        AxisAlignedBox3d Bounds();
    }

    public class DenseGrid3f
    {
        public float[] Buffer;
        public int ni, nj, nk;

        public DenseGrid3f(int ni, int nj, int nk, float initialValue)
        {
            this.ni = ni; this.nj = nj; this.nk = nk;
            Buffer = new float[ni * nj * nk];
            for (int i = 0; i < Buffer.Length; i++) Buffer[i] = initialValue;
        }

        public float this[int i, int j, int k]
        {
            get { return Buffer[i + ni * (j + nj * k)]; }
        }
    }

    // Signed distance to a closed mesh sampled on a regular grid (negative inside). Distances are exact within
    // ExactBandWidth cells of the surface and carried outwards by sweeping beyond; the sign comes from counting
    // surface crossings along x.
    public class MeshSignedDistanceGrid
    {
        public enum ComputeModes { FullGrid, NarrowBandOnly }

        public DMesh3 Mesh;
        public DMeshAABBTree3 Spatial;
        public float CellSize;
        public int ExactBandWidth = 1;
        public Vector3d ExpandBounds = Vector3d.Zero;
        public ComputeModes ComputeMode = ComputeModes.NarrowBandOnly;

        DenseGrid3f grid;
        Vector3f origin;

        public MeshSignedDistanceGrid(DMesh3 mesh, double cellSize, DMeshAABBTree3 spatial = null)
        {
            Mesh = mesh; CellSize = (float)cellSize; Spatial = spatial;
        }

        public DenseGrid3f Grid => grid;
        public Vector3f GridOrigin => origin;

        /// <summary>
        /// The ComputeMode field is never read, so the sweep below always runs. geometry3Sharp runs
        /// that sweep only in FullGrid mode and leaves cells beyond the exact band unswept in
        /// NarrowBandOnly mode, which is the default both here and there.
        /// </summary>
        public void Compute()
        {
            var bounds = Mesh.CachedBounds;
            double pad = (ExactBandWidth + 1) * CellSize;
            var min = bounds.Min - ExpandBounds - new Vector3d(pad);
            var max = bounds.Max + ExpandBounds + new Vector3d(pad);
            origin = (Vector3f)min;
            double h = CellSize;
            int ni = (int)((max.x - min.x) / h) + 2, nj = (int)((max.y - min.y) / h) + 2, nk = (int)((max.z - min.z) / h) + 2;
            grid = new DenseGrid3f(ni, nj, nk, float.MaxValue);
            var closest = new int[ni * nj * nk];
            for (int i = 0; i < closest.Length; i++) closest[i] = -1;
            Vector3d org = origin;
            Vector3d a = new Vector3d(), b = new Vector3d(), c = new Vector3d();

            // Exact distances near each triangle.
            foreach (int tid in Mesh.TriangleIndices())
            {
                Mesh.GetTriVertices(tid, ref a, ref b, ref c);
                int i0 = Clamp((int)((Math.Min(a.x, Math.Min(b.x, c.x)) - org.x) / h) - ExactBandWidth, ni);
                int i1 = Clamp((int)((Math.Max(a.x, Math.Max(b.x, c.x)) - org.x) / h) + ExactBandWidth + 1, ni);
                int j0 = Clamp((int)((Math.Min(a.y, Math.Min(b.y, c.y)) - org.y) / h) - ExactBandWidth, nj);
                int j1 = Clamp((int)((Math.Max(a.y, Math.Max(b.y, c.y)) - org.y) / h) + ExactBandWidth + 1, nj);
                int k0 = Clamp((int)((Math.Min(a.z, Math.Min(b.z, c.z)) - org.z) / h) - ExactBandWidth, nk);
                int k1 = Clamp((int)((Math.Max(a.z, Math.Max(b.z, c.z)) - org.z) / h) + ExactBandWidth + 1, nk);
                for (int k = k0; k <= k1; k++)
                    for (int j = j0; j <= j1; j++)
                        for (int i = i0; i <= i1; i++)
                        {
                            var p = new Vector3d(org.x + i * h, org.y + j * h, org.z + k * h);
                            float d = (float)p.Distance(MeshQueries.ClosestPointOnTriangle(p, a, b, c));
                            int idx = i + ni * (j + nj * k);
                            if (d < grid.Buffer[idx]) { grid.Buffer[idx] = d; closest[idx] = tid; }
                        }
            }

            // Carry the nearest triangle of each cell to its neighbours, sweeping in all eight directions.
            for (int pass = 0; pass < 2; pass++)
                for (int s = 0; s < 8; s++)
                {
                    int di = (s & 1) != 0 ? -1 : 1, dj = (s & 2) != 0 ? -1 : 1, dk = (s & 4) != 0 ? -1 : 1;
                    for (int k = dk > 0 ? 1 : nk - 2; k >= 0 && k < nk; k += dk)
                        for (int j = dj > 0 ? 1 : nj - 2; j >= 0 && j < nj; j += dj)
                            for (int i = di > 0 ? 1 : ni - 2; i >= 0 && i < ni; i += di)
                            {
                                var p = new Vector3d(org.x + i * h, org.y + j * h, org.z + k * h);
                                int idx = i + ni * (j + nj * k);
                                Check(idx, i - di + ni * (j + nj * k), p, closest);
                                Check(idx, i + ni * (j - dj + nj * k), p, closest);
                                Check(idx, i + ni * (j + nj * (k - dk)), p, closest);
                            }
                }

            // Sign: crossings of lines along x through each (j, k) grid row.
            var crossings = new int[ni * nj * nk];
            foreach (int tid in Mesh.TriangleIndices())
            {
                Mesh.GetTriVertices(tid, ref a, ref b, ref c);
                int j0 = Clamp((int)Math.Floor((Math.Min(a.y, Math.Min(b.y, c.y)) - org.y) / h), nj);
                int j1 = Clamp((int)Math.Ceiling((Math.Max(a.y, Math.Max(b.y, c.y)) - org.y) / h), nj);
                int k0 = Clamp((int)Math.Floor((Math.Min(a.z, Math.Min(b.z, c.z)) - org.z) / h), nk);
                int k1 = Clamp((int)Math.Ceiling((Math.Max(a.z, Math.Max(b.z, c.z)) - org.z) / h), nk);
                for (int k = k0; k <= k1; k++)
                    for (int j = j0; j <= j1; j++)
                    {
                        // The lines are nudged off the grid so they do not run exactly through shared mesh edges.
                        var o = new Vector3d(org.x - h, org.y + (j + 1.234e-6) * h, org.z + (k + 2.345e-6) * h);
                        if (!MeshQueries.RayTriangle(o, Vector3d.AxisX, a, b, c, out double t) || t < 0) continue;
                        int i = (int)Math.Ceiling((o.x + t - org.x) / h);
                        if (i < 0) i = 0;
                        if (i < ni) crossings[i + ni * (j + nj * k)]++;
                    }
            }
            for (int k = 0; k < nk; k++)
                for (int j = 0; j < nj; j++)
                {
                    int total = 0;
                    for (int i = 0; i < ni; i++)
                    {
                        int idx = i + ni * (j + nj * k);
                        total += crossings[idx];
                        if ((total & 1) == 1) grid.Buffer[idx] = -grid.Buffer[idx];
                    }
                }
        }

        void Check(int idx, int nidx, Vector3d p, int[] closest)
        {
            int t = closest[nidx];
            if (t < 0 || t == closest[idx]) return;
            Vector3d a = new Vector3d(), b = new Vector3d(), c = new Vector3d();
            Mesh.GetTriVertices(t, ref a, ref b, ref c);
            float d = (float)p.Distance(MeshQueries.ClosestPointOnTriangle(p, a, b, c));
            if (d < grid.Buffer[idx]) { grid.Buffer[idx] = d; closest[idx] = t; }
        }

        static int Clamp(int v, int n) => v < 0 ? 0 : v >= n ? n - 1 : v;
    }

    // Trilinear interpolation of a grid of samples; outside the grid, the border value plus the distance to the grid.
    public class DenseGridTrilinearImplicit : BoundedImplicitFunction3d
    {
        public DenseGrid3f Grid;
        public Vector3d GridOrigin;
        public double CellSize;

        public DenseGridTrilinearImplicit(DenseGrid3f grid, Vector3d gridOrigin, double cellSize)
        {
            Grid = grid; GridOrigin = gridOrigin; CellSize = cellSize;
        }

        public AxisAlignedBox3d Bounds() => new AxisAlignedBox3d(GridOrigin,
            GridOrigin + CellSize * new Vector3d(Grid.ni - 1, Grid.nj - 1, Grid.nk - 1));

        /// <summary>
        /// Points off the grid get the clamped estimate here. geometry3Sharp instead returns the
        /// class's fixed Outside value for them, a field this stub does not have.
        /// </summary>
        public double Value(ref Vector3d pt)
        {
            double fx = (pt.x - GridOrigin.x) / CellSize, fy = (pt.y - GridOrigin.y) / CellSize, fz = (pt.z - GridOrigin.z) / CellSize;
            double gx = Math.Max(0, Math.Min(Grid.ni - 1.000001, fx));
            double gy = Math.Max(0, Math.Min(Grid.nj - 1.000001, fy));
            double gz = Math.Max(0, Math.Min(Grid.nk - 1.000001, fz));
            double outside = CellSize * Math.Sqrt((fx - gx) * (fx - gx) + (fy - gy) * (fy - gy) + (fz - gz) * (fz - gz));
            fx = gx; fy = gy; fz = gz;
            int i = Math.Min((int)fx, Grid.ni - 2), j = Math.Min((int)fy, Grid.nj - 2), k = Math.Min((int)fz, Grid.nk - 2);
            if (i < 0 || j < 0 || k < 0) return Grid.Buffer.Length > 0 ? Grid.Buffer[0] : 0;
            double tx = fx - i, ty = fy - j, tz = fz - k;
            double c00 = Grid[i, j, k] * (1 - tx) + Grid[i + 1, j, k] * tx;
            double c10 = Grid[i, j + 1, k] * (1 - tx) + Grid[i + 1, j + 1, k] * tx;
            double c01 = Grid[i, j, k + 1] * (1 - tx) + Grid[i + 1, j, k + 1] * tx;
            double c11 = Grid[i, j + 1, k + 1] * (1 - tx) + Grid[i + 1, j + 1, k + 1] * tx;
            return (c00 * (1 - ty) + c10 * ty) * (1 - tz) + (c01 * (1 - ty) + c11 * ty) * tz + outside;
        }
    }

    // Surface moved outwards by Offset (inwards when negative).
    public class ImplicitOffset3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A;
        public double Offset;

        public double Value(ref Vector3d pt) => A.Value(ref pt) - Offset;

        public AxisAlignedBox3d Bounds()
        {
            var b = A.Bounds();
            b.Expand(Math.Max(0, Offset));
            return b;
        }
    }

    // The solid of A with the solid of B taken away.
    public class ImplicitDifference3d : BoundedImplicitFunction3d
    {
        public BoundedImplicitFunction3d A, B;

        public double Value(ref Vector3d pt) => Math.Max(A.Value(ref pt), -B.Value(ref pt));

        public AxisAlignedBox3d Bounds() => A.Bounds();
    }

    // Zero surface of Implicit inside Bounds, sampled at CubeSize. Each cube is split into six tetrahedra around its
    // main diagonal, so no case tables are needed; vertices on shared edges are shared, and triangles face the
    // positive (outside) values.
    public class MarchingCubes
    {
        public enum RootfindingModes { SingleLerp, LerpSteps }

        public ImplicitFunction3d Implicit;
        public AxisAlignedBox3d Bounds;
        public double CubeSize = 0.1;
        public RootfindingModes RootMode = RootfindingModes.SingleLerp;
        public int RootModeSteps = 5;
        public DMesh3 Mesh;

        static readonly int[][] Tets =
        {
            new[] { 0, 1, 3, 7 }, new[] { 0, 3, 2, 7 }, new[] { 0, 2, 6, 7 },
            new[] { 0, 6, 4, 7 }, new[] { 0, 4, 5, 7 }, new[] { 0, 5, 1, 7 },
        };

        int ni, nj, nk;
        double[] values;
        Dictionary<long, int> edgeVerts;

        public void Generate()
        {
            Mesh = new DMesh3(false);
            edgeVerts = new Dictionary<long, int>();
            double h = CubeSize;
            ni = Math.Max(2, (int)Math.Ceiling(Bounds.Width / h) + 1);
            nj = Math.Max(2, (int)Math.Ceiling(Bounds.Height / h) + 1);
            nk = Math.Max(2, (int)Math.Ceiling(Bounds.Depth / h) + 1);
            values = new double[ni * nj * nk];
            for (int k = 0; k < nk; k++)
                for (int j = 0; j < nj; j++)
                    for (int i = 0; i < ni; i++)
                    {
                        var p = Corner(i, j, k);
                        values[Index(i, j, k)] = Implicit.Value(ref p);
                    }
            var ids = new int[8];
            for (int k = 0; k + 1 < nk; k++)
                for (int j = 0; j + 1 < nj; j++)
                    for (int i = 0; i + 1 < ni; i++)
                    {
                        for (int c = 0; c < 8; c++) ids[c] = Index(i + (c & 1), j + ((c >> 1) & 1), k + ((c >> 2) & 1));
                        foreach (var tet in Tets) Polygonize(ids[tet[0]], ids[tet[1]], ids[tet[2]], ids[tet[3]]);
                    }
        }

        int Index(int i, int j, int k) => i + ni * (j + nj * k);

        Vector3d Corner(int i, int j, int k) => new Vector3d(Bounds.Min.x + i * CubeSize, Bounds.Min.y + j * CubeSize, Bounds.Min.z + k * CubeSize);

        Vector3d Corner(int idx) => Corner(idx % ni, (idx / ni) % nj, idx / (ni * nj));

        void Polygonize(int a, int b, int c, int d)
        {
            var v = new[] { a, b, c, d };
            var inside = new List<int>();
            var outside = new List<int>();
            foreach (int x in v) (values[x] < 0 ? inside : outside).Add(x);
            if (inside.Count == 0 || outside.Count == 0) return;
            if (inside.Count == 1 || outside.Count == 1)
            {
                bool one = inside.Count == 1;
                int apex = one ? inside[0] : outside[0];
                var others = one ? outside : inside;
                int p0 = EdgeVertex(apex, others[0]), p1 = EdgeVertex(apex, others[1]), p2 = EdgeVertex(apex, others[2]);
                Emit(p0, p1, p2, inside, outside);
            }
            else
            {
                int i0 = inside[0], i1 = inside[1], o0 = outside[0], o1 = outside[1];
                int p00 = EdgeVertex(i0, o0), p01 = EdgeVertex(i0, o1), p11 = EdgeVertex(i1, o1), p10 = EdgeVertex(i1, o0);
                Emit(p00, p01, p11, inside, outside);
                Emit(p00, p11, p10, inside, outside);
            }
        }

        // Adds the triangle facing from the inside corners towards the outside ones.
        void Emit(int p0, int p1, int p2, List<int> inside, List<int> outside)
        {
            if (p0 == p1 || p1 == p2 || p0 == p2) return;
            Vector3d a = Mesh.GetVertex(p0), b = Mesh.GetVertex(p1), c = Mesh.GetVertex(p2);
            var n = (b - a).Cross(c - a);
            var ci = Vector3d.Zero; foreach (int x in inside) ci += Corner(x); ci /= inside.Count;
            var co = Vector3d.Zero; foreach (int x in outside) co += Corner(x); co /= outside.Count;
            if (n.Dot(co - ci) < 0) { int t = p1; p1 = p2; p2 = t; }
            MeshEditor.AppendTriangleSafe(Mesh, new Index3i(p0, p1, p2));
        }

        int EdgeVertex(int u, int w)
        {
            long key = u < w ? (long)u * values.Length + w : (long)w * values.Length + u;
            if (edgeVerts.TryGetValue(key, out int id)) return id;
            Vector3d pu = Corner(u), pw = Corner(w);
            double fu = values[u], fw = values[w];
            double t = fu / (fu - fw);
            var p = Vector3d.Lerp(pu, pw, t);
            if (RootMode != RootfindingModes.SingleLerp)
            {
                // Refine on the implicit itself, keeping the bracket between the two corners.
                Vector3d lo = pu, hi = pw;
                double flo = fu, fhi = fw;
                for (int s = 0; s < RootModeSteps; s++)
                {
                    double f = Implicit.Value(ref p);
                    if (Math.Abs(f) < 1e-12) break;
                    if ((f < 0) == (flo < 0)) { lo = p; flo = f; } else { hi = p; fhi = f; }
                    p = Vector3d.Lerp(lo, hi, flo / (flo - fhi));
                }
            }
            id = Mesh.AppendVertex(p);
            edgeVerts[key] = id;
            return id;
        }
    }
}

// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g3
{
    // Bounding-box tree over the mesh triangles for nearest-point queries.
    public class DMeshAABBTree3
    {
        class Node
        {
            public AxisAlignedBox3d Box;
            public Node Left, Right;
            public int[] Tris;
        }

        readonly DMesh3 mesh;
        Node root;
        int builtTimestamp = -1;

        public DMeshAABBTree3(DMesh3 m, bool autoBuild = false)
        {
            mesh = m;
            if (autoBuild) Build();
        }

        public void Build()
        {
            var tris = mesh.TriangleIndices().ToArray();
            var centers = new Vector3d[mesh.MaxTriangleID];
            foreach (int t in tris) centers[t] = mesh.GetTriCentroid(t);
            root = BuildNode(tris, centers);
            builtTimestamp = mesh.Timestamp;
        }

        Node BuildNode(int[] tris, Vector3d[] centers)
        {
            var node = new Node { Box = AxisAlignedBox3d.Empty };
            foreach (int t in tris)
            {
                var tv = mesh.GetTriangle(t);
                node.Box.Contain(mesh.GetVertex(tv.a)); node.Box.Contain(mesh.GetVertex(tv.b)); node.Box.Contain(mesh.GetVertex(tv.c));
            }
            if (tris.Length <= 8) { node.Tris = tris; return node; }
            var d = node.Box.Diagonal;
            int axis = d.x >= d.y && d.x >= d.z ? 0 : d.y >= d.z ? 1 : 2;
            var sorted = tris.OrderBy(t => centers[t][axis]).ToArray();
            int half = sorted.Length / 2;
            node.Left = BuildNode(sorted.Take(half).ToArray(), centers);
            node.Right = BuildNode(sorted.Skip(half).ToArray(), centers);
            return node;
        }

        /// <summary>
        /// Quietly rebuilds the tree whenever the mesh timestamp has moved since the last Build,
        /// whereas geometry3Sharp's tree throws from its nearest queries when the mesh has changed
        /// since construction.
        /// </summary>
        void EnsureBuilt() { if (root == null || builtTimestamp != mesh.Timestamp) Build(); }

        static double BoxDistSqr(AxisAlignedBox3d b, Vector3d p)
        {
            double dx = Math.Max(0, Math.Max(b.Min.x - p.x, p.x - b.Max.x));
            double dy = Math.Max(0, Math.Max(b.Min.y - p.y, p.y - b.Max.y));
            double dz = Math.Max(0, Math.Max(b.Min.z - p.z, p.z - b.Max.z));
            return dx * dx + dy * dy + dz * dz;
        }

        // Returns -1 when no triangle is within fMaxDist.
        public int FindNearestTriangle(Vector3d p, double fMaxDist = double.MaxValue)
        {
            EnsureBuilt();
            double best = fMaxDist == double.MaxValue ? double.MaxValue : fMaxDist * fMaxDist;
            int bestT = -1;
            Nearest(root, p, ref best, ref bestT);
            return bestT;
        }

        void Nearest(Node n, Vector3d p, ref double best, ref int bestT)
        {
            if (n == null || BoxDistSqr(n.Box, p) > best) return;
            if (n.Tris != null)
            {
                foreach (int t in n.Tris)
                {
                    var tv = mesh.GetTriangle(t);
                    var q = MeshQueries.ClosestPointOnTriangle(p, mesh.GetVertex(tv.a), mesh.GetVertex(tv.b), mesh.GetVertex(tv.c));
                    double d = p.DistanceSquared(q);
                    if (d < best) { best = d; bestT = t; }
                }
                return;
            }
            bool leftFirst = BoxDistSqr(n.Left.Box, p) <= BoxDistSqr(n.Right.Box, p);
            Nearest(leftFirst ? n.Left : n.Right, p, ref best, ref bestT);
            Nearest(leftFirst ? n.Right : n.Left, p, ref best, ref bestT);
        }

        // Nearest vertex that is used by a triangle; -1 when none is within fMaxDist.
        public int FindNearestVertex(Vector3d p, double fMaxDist = double.MaxValue)
        {
            EnsureBuilt();
            double best = fMaxDist == double.MaxValue ? double.MaxValue : fMaxDist * fMaxDist;
            int bestV = -1;
            NearestVertex(root, p, ref best, ref bestV);
            return bestV;
        }

        void NearestVertex(Node n, Vector3d p, ref double best, ref int bestV)
        {
            if (n == null || BoxDistSqr(n.Box, p) > best) return;
            if (n.Tris != null)
            {
                foreach (int t in n.Tris)
                {
                    var tv = mesh.GetTriangle(t);
                    for (int j = 0; j < 3; j++)
                    {
                        double d = p.DistanceSquared(mesh.GetVertex(tv[j]));
                        if (d < best) { best = d; bestV = tv[j]; }
                    }
                }
                return;
            }
            bool leftFirst = BoxDistSqr(n.Left.Box, p) <= BoxDistSqr(n.Right.Box, p);
            NearestVertex(leftFirst ? n.Left : n.Right, p, ref best, ref bestV);
            NearestVertex(leftFirst ? n.Right : n.Left, p, ref best, ref bestV);
        }
    }

    /// <summary>
    /// Internal in this stub, whereas geometry3Sharp's MeshQueries is a public static class, so
    /// these helpers are reachable only from inside this assembly.
    /// </summary>
    internal static class MeshQueries
    {
        public static Vector3d ClosestPointOnTriangle(Vector3d p, Vector3d a, Vector3d b, Vector3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b;
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + (d1 / (d1 - d3)) * ab;
            Vector3d cp = p - c;
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + (d2 / (d2 - d6)) * ac;
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + ((d4 - d3) / ((d4 - d3) + (d5 - d6))) * (c - b);
            double denom = 1.0 / (va + vb + vc);
            return a + (vb * denom) * ab + (vc * denom) * ac;
        }

        // Ray/triangle crossing: origin + t * dir lies on the triangle.
        public static bool RayTriangle(Vector3d origin, Vector3d dir, Vector3d a, Vector3d b, Vector3d c, out double t)
        {
            t = 0;
            Vector3d e1 = b - a, e2 = c - a, pv = dir.Cross(e2);
            double det = e1.Dot(pv);
            if (Math.Abs(det) < 1e-14) return false;
            double inv = 1.0 / det;
            Vector3d tv = origin - a;
            double u = tv.Dot(pv) * inv;
            if (u < 0 || u > 1) return false;
            Vector3d qv = tv.Cross(e1);
            double v = dir.Dot(qv) * inv;
            if (v < 0 || u + v > 1) return false;
            t = e2.Dot(qv) * inv;
            return true;
        }

        // Crossings of the segment p0-p1 with the mesh, ordered from p0: (parameter 0..1, triangle, point).
        public static List<Tuple<double, int, Vector3d>> SegmentHits(DMesh3 mesh, Vector3d p0, Vector3d p1)
        {
            var hits = new List<Tuple<double, int, Vector3d>>();
            Vector3d dir = p1 - p0;
            Vector3d v0 = new Vector3d(), v1 = new Vector3d(), v2 = new Vector3d();
            foreach (int tid in mesh.TriangleIndices())
            {
                mesh.GetTriVertices(tid, ref v0, ref v1, ref v2);
                if (RayTriangle(p0, dir, v0, v1, v2, out double t) && t >= 0 && t <= 1)
                    hits.Add(Tuple.Create(t, tid, p0 + t * dir));
            }
            return hits.OrderBy(h => h.Item1).ToList();
        }

        // Inside test for a closed mesh: odd number of crossings along a fixed, slightly skewed ray.
        public static bool IsInside(DMesh3 mesh, Vector3d p)
        {
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            var far = p + (mesh.CachedBounds.DiagonalLength + 1) * dir;
            int n = 0;
            Vector3d v0 = new Vector3d(), v1 = new Vector3d(), v2 = new Vector3d();
            foreach (int tid in mesh.TriangleIndices())
            {
                mesh.GetTriVertices(tid, ref v0, ref v1, ref v2);
                if (RayTriangle(p, far - p, v0, v1, v2, out double t) && t > 0 && t <= 1) n++;
            }
            return (n & 1) == 1;
        }
    }
}

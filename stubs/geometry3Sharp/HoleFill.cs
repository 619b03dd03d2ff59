// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
// The three hole fillers are plain: a fan around a new centre vertex, or ear clipping of the loop.
using System.Collections.Generic;
using System.Linq;
using g3;

namespace g3
{
    // Triangle for a 3-edge hole; otherwise a fan around a new vertex at the loop's centre.
    public class SimpleHoleFiller
    {
        public DMesh3 Mesh;
        public EdgeLoop Loop;
        public int NewVertex = -1;
        public int[] NewTriangles;

        public SimpleHoleFiller(DMesh3 mesh, EdgeLoop loop) { Mesh = mesh; Loop = loop; }

        public bool Fill(int group_id = -1)
        {
            var v = Loop.Vertices;
            if (v.Length < 3) return false;
            if (v.Length == 3)
            {
                int t = Mesh.AppendTriangle(v[0], v[1], v[2], group_id);
                NewTriangles = new[] { t };
                return t >= 0;
            }
            NewVertex = Mesh.AppendVertex(Loop.Center);
            NewTriangles = HoleFill.Fan(Mesh, v, NewVertex, group_id, out bool ok);
            return ok;
        }
    }

    internal static class HoleFill
    {
        public static int[] Fan(DMesh3 mesh, int[] loop, int center, int gid, out bool ok)
        {
            var tris = new List<int>();
            ok = true;
            for (int i = 0; i < loop.Length; i++)
            {
                int t = mesh.AppendTriangle(loop[i], loop[(i + 1) % loop.Length], center, gid);
                if (t < 0) ok = false; else tris.Add(t);
            }
            return tris.ToArray();
        }

        // Ear clipping of the loop seen along its average normal; the triangles follow the loop's direction.
        public static int[] EarFill(DMesh3 mesh, int[] loop, out bool ok)
        {
            var pts = loop.Select(mesh.GetVertex).ToList();
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d a = pts[i], b = pts[(i + 1) % pts.Count];
                n += new Vector3d((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
            }
            n = n.Normalized;
            if (n == Vector3d.Zero) n = Vector3d.AxisZ;
            var u = (System.Math.Abs(n.x) < 0.9 ? Vector3d.AxisX : Vector3d.AxisY).Cross(n).Normalized;
            var w = n.Cross(u);
            var p2 = pts.Select(p => new Vector2d(p.Dot(u), p.Dot(w))).ToList();
            bool flip = PolygonMath.SignedArea(p2) < 0;
            var tris = new List<int>();
            ok = true;
            foreach (var t in EarClipper.Triangulate(p2, Enumerable.Range(0, loop.Length).ToList(), new List<List<int>>()))
            {
                int tid = flip ? mesh.AppendTriangle(loop[t.a], loop[t.c], loop[t.b]) : mesh.AppendTriangle(loop[t.a], loop[t.b], loop[t.c]);
                if (tid < 0) ok = false; else tris.Add(tid);
            }
            return tris.ToArray();
        }
    }
}

namespace gs
{
    // Fills the hole with triangles between the loop's own vertices (no new vertices).
    public class MinimalHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        public int[] FillTriangles;

        public MinimalHoleFill(DMesh3 mesh, EdgeLoop fillLoop) { Mesh = mesh; FillLoop = fillLoop; }

        public bool Apply()
        {
            if (FillLoop.Vertices.Length < 3) return false;
            FillTriangles = HoleFill.EarFill(Mesh, FillLoop.Vertices, out bool ok);
            return ok;
        }
    }

    // Fan fill around a new centre vertex, moved by OffsetDistanceCentroid along OffsetDirectionCentroid.
    public class DirectionalSmoothedHoleFill
    {
        public DMesh3 Mesh;
        public EdgeLoop FillLoop;
        public Vector3d OffsetDirection = Vector3d.Zero;
        public double OffsetDistance;
        public Vector3d OffsetDirectionCentroid = Vector3d.Zero;
        public double OffsetDistanceCentroid;
        public bool ConstrainToHoleInterior;
        public double SmoothAlpha = 1;
        public double TargetEdgeLength;
        public int[] FillTriangles = new int[0];
        public int[] FillVertices = new int[0];

        public DirectionalSmoothedHoleFill(DMesh3 mesh, EdgeLoop fillLoop) { Mesh = mesh; FillLoop = fillLoop; }

        public bool Apply()
        {
            var loop = FillLoop.Vertices;
            if (loop == null || loop.Length < 3) return false;
            var c = Vector3d.Zero;
            foreach (int v in loop) c += Mesh.GetVertex(v);
            c /= loop.Length;
            c += OffsetDistanceCentroid * OffsetDirectionCentroid.Normalized;
            int center = Mesh.AppendVertex(c);
            FillVertices = new[] { center };
            FillTriangles = HoleFill.Fan(Mesh, loop, center, -1, out bool ok);
            return ok;
        }
    }
}

// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace g3
{
    public struct AxisAlignedBox3d
    {
        public Vector3d Min, Max;

        public static readonly AxisAlignedBox3d Empty = new AxisAlignedBox3d(new Vector3d(double.MaxValue), new Vector3d(-double.MaxValue));

        public AxisAlignedBox3d(Vector3d vMin, Vector3d vMax) { Min = vMin; Max = vMax; }

        public double Width => Math.Max(Max.x - Min.x, 0);
        public double Height => Math.Max(Max.y - Min.y, 0);
        public double Depth => Math.Max(Max.z - Min.z, 0);
        public double MaxDim => Math.Max(Width, Math.Max(Height, Depth));
        public double MinDim => Math.Min(Width, Math.Min(Height, Depth));
        public Vector3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double DiagonalLength => (Max - Min).Length;

        public void Expand(double fRadius)
        {
            Min -= new Vector3d(fRadius);
            Max += new Vector3d(fRadius);
        }

        public void Contain(Vector3d v)
        {
            Min = new Vector3d(Math.Min(Min.x, v.x), Math.Min(Min.y, v.y), Math.Min(Min.z, v.z));
            Max = new Vector3d(Math.Max(Max.x, v.x), Math.Max(Max.y, v.y), Math.Max(Max.z, v.z));
        }

        public bool Contains(Vector3d v) => v.x >= Min.x && v.x <= Max.x && v.y >= Min.y && v.y <= Max.y && v.z >= Min.z && v.z <= Max.z;

        public override string ToString() => "[" + Min + "] - [" + Max + "]";
    }

    public struct Box3d
    {
        public Vector3d Center, AxisX, AxisY, AxisZ, Extent;

        public Box3d(Vector3d center, Vector3d extent)
        {
            Center = center; Extent = extent;
            AxisX = Vector3d.AxisX; AxisY = Vector3d.AxisY; AxisZ = Vector3d.AxisZ;
        }

        public void Expand(double f) { Extent += new Vector3d(f); }
    }

    public struct Plane3d
    {
        public Vector3d Normal;
        public double Constant;
        // A point on the plane (the first of the three the plane was made from).
        public Vector3d Point;

        public Plane3d(Vector3d p0, Vector3d p1, Vector3d p2)
        {
            Normal = (p1 - p0).Cross(p2 - p0).Normalized;
            Constant = Normal.Dot(p0);
            Point = p0;
        }

        public double DistanceTo(Vector3d p) => Normal.Dot(p) - Constant;

        public Vector3d Projection(Vector3d p) => p - DistanceTo(p) * Normal;
    }

    public struct Segment3d
    {
        public Vector3d P0, P1;
        public Segment3d(Vector3d p0, Vector3d p1) { P0 = p0; P1 = p1; }
        public Vector3d PointBetween(double t) => Vector3d.Lerp(P0, P1, t);
    }

    public struct Triangle3d
    {
        public Vector3d V0, V1, V2;
        public Triangle3d(Vector3d v0, Vector3d v1, Vector3d v2) { V0 = v0; V1 = v1; V2 = v2; }
        public Vector3d GeometricCenter() => (V0 + V1 + V2) / 3.0;
    }

    public class PolyLine3d : IEnumerable<Vector3d>
    {
        protected List<Vector3d> vertices = new List<Vector3d>();
        public bool IsClosed;
        public int VertexCount => vertices.Count;
        public void AppendVertex(Vector3d v) { vertices.Add(v); }
        public IEnumerator<Vector3d> GetEnumerator() => vertices.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // An edge between two vertex ids (in ascending order) and their positions.
    public class Edge
    {
        public int PointID0, PointID1;
        public Vector3d Point0, Point1;
        public Edge(int a, int b) { PointID0 = Math.Min(a, b); PointID1 = Math.Max(a, b); }
        public override string ToString() => PointID0 + "-" + PointID1;
    }

    // Two edges are equal when they join the same pair of vertices.
    public class EdgesComparer : IEqualityComparer<Edge>
    {
        public bool Equals(Edge a, Edge b) =>
            ReferenceEquals(a, b) || (a != null && b != null && Math.Min(a.PointID0, a.PointID1) == Math.Min(b.PointID0, b.PointID1) && Math.Max(a.PointID0, a.PointID1) == Math.Max(b.PointID0, b.PointID1));
        public int GetHashCode(Edge e) => Math.Min(e.PointID0, e.PointID1) * 486187739 + Math.Max(e.PointID0, e.PointID1);
    }
}

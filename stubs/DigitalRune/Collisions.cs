// Stand-in for DigitalRune.Geometry.Collisions, written from the project's calls. Plain stand-in: the contact query
// between two triangle meshes is a grid-accelerated brute-force triangle-triangle test (one contact per intersecting
// triangle pair, depth = the pair's own penetration depth); coplanar overlaps are not reported.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DigitalRune.Geometry.Shapes;
using DigitalRune.Mathematics.Algebra;

namespace DigitalRune.Geometry.Collisions
{
    public class CollisionObject
    {
        public CollisionObject(IGeometricObject geometricObject)
        {
            GeometricObject = geometricObject ?? throw new ArgumentNullException(nameof(geometricObject));
        }

        public IGeometricObject GeometricObject { get; }
    }

    public class CollisionObjectCollection : Collection<CollisionObject>
    {
        protected override void InsertItem(int index, CollisionObject item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            base.InsertItem(index, item);
        }
    }

    /// <summary>Holds the collision objects of one scene.</summary>
    public class CollisionDomain
    {
        public CollisionDomain(CollisionDetection collisionDetection)
        {
            if (collisionDetection == null) throw new ArgumentNullException(nameof(collisionDetection));
        }

        public CollisionObjectCollection CollisionObjects { get; } = new CollisionObjectCollection();
    }

    /// <summary>A point where two objects touch.</summary>
    public class Contact
    {
        /// <summary>The contact point on object A, in world space.</summary>
        public Vector3F PositionAWorld { get; internal set; }

        /// <summary>How far the objects overlap at this point (0 when they only touch).</summary>
        public float PenetrationDepth { get; set; }
    }

    /// <summary>The contacts found between two objects.</summary>
    public class ContactSet : IEnumerable<Contact>
    {
        private readonly List<Contact> _contacts = new List<Contact>();

        internal ContactSet() { }

        internal void Add(Contact contact) => _contacts.Add(contact);

        public List<Contact>.Enumerator GetEnumerator() => _contacts.GetEnumerator();

        IEnumerator<Contact> IEnumerable<Contact>.GetEnumerator() => _contacts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _contacts.GetEnumerator();
    }

    public class CollisionDetection
    {
        /// <summary>True when the two objects' triangle meshes intersect.</summary>
        public bool HaveContact(CollisionObject objectA, CollisionObject objectB)
        {
            return Query(objectA, objectB, null);
        }

        /// <summary>
        /// The contacts between the two objects: one per pair of intersecting triangles, placed at the middle of the
        /// pair's intersection. The set is empty (never null) when the objects do not touch.
        /// </summary>
        public ContactSet GetContacts(CollisionObject objectA, CollisionObject objectB)
        {
            var set = new ContactSet();
            Query(objectA, objectB, set);
            return set;
        }

        // ---- implementation ----

        private struct V3
        {
            public double X, Y, Z;
            public V3(double x, double y, double z) { X = x; Y = y; Z = z; }
            public V3(Vector3F v) { X = v.X; Y = v.Y; Z = v.Z; }
            public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
            public static V3 operator *(V3 a, double s) => new V3(a.X * s, a.Y * s, a.Z * s);
            public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            public static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            public double Length => Math.Sqrt(Dot(this, this));
        }

        private struct Box
        {
            public V3 Min, Max;

            public static Box Of(V3 a, V3 b, V3 c) => new Box
            {
                Min = new V3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))),
                Max = new V3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))),
            };

            public static Box Union(Box a, Box b) => new Box
            {
                Min = new V3(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                Max = new V3(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)),
            };

            public bool Overlaps(Box o) =>
                Min.X <= o.Max.X && Max.X >= o.Min.X && Min.Y <= o.Max.Y && Max.Y >= o.Min.Y && Min.Z <= o.Max.Z && Max.Z >= o.Min.Z;
        }

        private sealed class Tri
        {
            public V3 A, B, C;
            public Box Box;
        }

        private static List<Tri> Triangles(CollisionObject collisionObject)
        {
            if (collisionObject == null) throw new ArgumentNullException(nameof(collisionObject));
            var result = new List<Tri>();
            if (!(collisionObject.GeometricObject.Shape is TriangleMeshShape shape))
                return result;

            var mesh = shape.Mesh;
            for (int i = 0; i < mesh.NumberOfTriangles; i++)
            {
                var t = mesh.GetTriangle(i);
                var tri = new Tri { A = new V3(t.Vertex0), B = new V3(t.Vertex1), C = new V3(t.Vertex2) };
                tri.Box = Box.Of(tri.A, tri.B, tri.C);
                result.Add(tri);
            }
            return result;
        }

        private static Box Bounds(List<Tri> tris)
        {
            var box = tris[0].Box;
            foreach (var t in tris) box = Box.Union(box, t.Box);
            return box;
        }

        /// <summary>Finds intersecting triangle pairs; stops at the first one when <paramref name="contacts"/> is null.</summary>
        private static bool Query(CollisionObject objectA, CollisionObject objectB, ContactSet contacts)
        {
            var trisA = Triangles(objectA);
            var trisB = Triangles(objectB);
            if (trisA.Count == 0 || trisB.Count == 0) return false;

            var boundsA = Bounds(trisA);
            var boundsB = Bounds(trisB);
            if (!boundsA.Overlaps(boundsB)) return false;

            // Only triangles inside the region where the two meshes' bounds overlap can meet.
            trisA = trisA.FindAll(t => t.Box.Overlaps(boundsB));
            trisB = trisB.FindAll(t => t.Box.Overlaps(boundsA));
            if (trisA.Count == 0 || trisB.Count == 0) return false;

            // Uniform grid over B's triangles, cell size about one triangle.
            double cell = 0;
            foreach (var t in trisB)
                cell += Math.Max(t.Box.Max.X - t.Box.Min.X, Math.Max(t.Box.Max.Y - t.Box.Min.Y, t.Box.Max.Z - t.Box.Min.Z));
            cell /= trisB.Count;
            if (!(cell > 0)) cell = 1;

            var grid = new Dictionary<(int, int, int), List<int>>();
            for (int j = 0; j < trisB.Count; j++)
            {
                ForEachCell(trisB[j].Box, cell, key =>
                {
                    if (!grid.TryGetValue(key, out var list)) grid.Add(key, list = new List<int>());
                    list.Add(j);
                });
            }

            var visited = new int[trisB.Count];
            var points = new List<V3>(6);
            bool found = false;
            for (int i = 0; i < trisA.Count; i++)
            {
                var a = trisA[i];
                int stamp = i + 1;
                bool stop = false;
                ForEachCell(a.Box, cell, key =>
                {
                    if (stop || !grid.TryGetValue(key, out var list)) return;
                    foreach (int j in list)
                    {
                        if (visited[j] == stamp) continue;
                        visited[j] = stamp;
                        var b = trisB[j];
                        if (!a.Box.Overlaps(b.Box) || !Intersect(a, b, points)) continue;

                        found = true;
                        if (contacts == null) { stop = true; return; }

                        var sum = new V3();
                        foreach (var p in points) sum = sum + p;
                        var position = sum * (1.0 / points.Count);
                        contacts.Add(new Contact
                        {
                            PositionAWorld = new Vector3F((float)position.X, (float)position.Y, (float)position.Z),
                            PenetrationDepth = (float)Depth(a, b),
                        });
                    }
                });
                if (stop) return true;
            }
            return found;
        }

        private static void ForEachCell(Box box, double cell, Action<(int, int, int)> action)
        {
            int x0 = (int)Math.Floor(box.Min.X / cell), x1 = (int)Math.Floor(box.Max.X / cell);
            int y0 = (int)Math.Floor(box.Min.Y / cell), y1 = (int)Math.Floor(box.Max.Y / cell);
            int z0 = (int)Math.Floor(box.Min.Z / cell), z1 = (int)Math.Floor(box.Max.Z / cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        action((x, y, z));
        }

        /// <summary>
        /// Two non-coplanar triangles intersect exactly when an edge of one crosses the other; the crossing points are
        /// the ends of their intersection segment and are returned in <paramref name="points"/>.
        /// </summary>
        private static bool Intersect(Tri a, Tri b, List<V3> points)
        {
            points.Clear();
            EdgeCrossings(a, b, points);
            EdgeCrossings(b, a, points);
            return points.Count > 0;
        }

        private static void EdgeCrossings(Tri edges, Tri face, List<V3> points)
        {
            AddCrossing(edges.A, edges.B, face, points);
            AddCrossing(edges.B, edges.C, face, points);
            AddCrossing(edges.C, edges.A, face, points);
        }

        /// <summary>Segment p-q against the triangle (Moeller-Trumbore with the segment parameter in [0, 1]).</summary>
        private static void AddCrossing(V3 p, V3 q, Tri face, List<V3> points)
        {
            var dir = q - p;
            var e1 = face.B - face.A;
            var e2 = face.C - face.A;
            var h = V3.Cross(dir, e2);
            double det = V3.Dot(e1, h);
            if (Math.Abs(det) <= 1e-12 * dir.Length * e1.Length * e2.Length) return; // parallel or degenerate

            double f = 1.0 / det;
            var s = p - face.A;
            double u = f * V3.Dot(s, h);
            if (u < 0 || u > 1) return;
            var qv = V3.Cross(s, e1);
            double v = f * V3.Dot(dir, qv);
            if (v < 0 || u + v > 1) return;
            double t = f * V3.Dot(e2, qv);
            if (t < 0 || t > 1) return;
            points.Add(p + dir * t);
        }

        /// <summary>
        /// The penetration depth of the two triangles taken as convex bodies: the shortest distance one must move to
        /// separate them, found over the separating-axis candidates (both face normals and the nine edge-edge
        /// cross products).
        /// </summary>
        private static double Depth(Tri a, Tri b)
        {
            V3[] ea = { a.B - a.A, a.C - a.B, a.A - a.C };
            V3[] eb = { b.B - b.A, b.C - b.B, b.A - b.C };
            double depth = double.MaxValue;
            depth = Math.Min(depth, Overlap(V3.Cross(ea[0], ea[1]), a, b));
            depth = Math.Min(depth, Overlap(V3.Cross(eb[0], eb[1]), a, b));
            foreach (var u in ea)
                foreach (var v in eb)
                    depth = Math.Min(depth, Overlap(V3.Cross(u, v), a, b));
            return depth == double.MaxValue ? 0 : depth;
        }

        /// <summary>How far the triangles' projections onto the axis overlap (MaxValue for a degenerate axis).</summary>
        private static double Overlap(V3 axis, Tri a, Tri b)
        {
            double length = axis.Length;
            if (length < 1e-12) return double.MaxValue;
            axis = axis * (1.0 / length);
            double a0 = V3.Dot(axis, a.A), a1 = V3.Dot(axis, a.B), a2 = V3.Dot(axis, a.C);
            double b0 = V3.Dot(axis, b.A), b1 = V3.Dot(axis, b.B), b2 = V3.Dot(axis, b.C);
            double minA = Math.Min(a0, Math.Min(a1, a2)), maxA = Math.Max(a0, Math.Max(a1, a2));
            double minB = Math.Min(b0, Math.Min(b1, b2)), maxB = Math.Max(b0, Math.Max(b1, b2));
            return Math.Max(0, Math.Min(maxA - minB, maxB - minA));
        }
    }
}

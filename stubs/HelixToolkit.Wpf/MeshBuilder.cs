// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// MeshBuilder builds real triangle meshes (positions, normals, texture coordinates, indices).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>Faces of a box, as flags.</summary>
    [Flags]
    public enum BoxFaces
    {
        Top = 1, Bottom = 2, Left = 4, Right = 8, Front = 16, Back = 32,
        All = Top | Bottom | Left | Right | Front | Back
    }

    /// <summary>Collects triangles into a mesh; each Add* method appends one shape.</summary>
    public class MeshBuilder
    {
        private readonly Point3DCollection positions = new Point3DCollection();
        private readonly Int32Collection triangleIndices = new Int32Collection();
        private PointCollection textureCoordinates;

        public MeshBuilder(bool generateNormals = true, bool generateTexCoords = true)
        {
            if (generateNormals) Normals = new Vector3DCollection();
            if (generateTexCoords) textureCoordinates = new PointCollection();
        }

        /// <summary>Vertex normals; null when the builder was made without normals.</summary>
        public Vector3DCollection Normals { get; set; }

        private int AddVertex(Point3D p, Vector3D n, Point uv)
        {
            positions.Add(p);
            Normals?.Add(n);
            textureCoordinates?.Add(uv);
            return positions.Count - 1;
        }

        private void AddTriangleIndices(int a, int b, int c)
        {
            triangleIndices.Add(a);
            triangleIndices.Add(b);
            triangleIndices.Add(c);
        }

        private void AddQuadIndices(int a, int b, int c, int d)
        {
            AddTriangleIndices(a, b, c);
            AddTriangleIndices(a, c, d);
        }

        public void AddTriangle(Point3D p0, Point3D p1, Point3D p2)
        {
            var n = Vector3D.CrossProduct(p1 - p0, p2 - p0);
            if (n.LengthSquared > 0) n.Normalize();
            int i0 = AddVertex(p0, n, new Point(0, 0));
            int i1 = AddVertex(p1, n, new Point(1, 0));
            int i2 = AddVertex(p2, n, new Point(0, 1));
            AddTriangleIndices(i0, i1, i2);
        }

        /// <summary>Adds a planar polygon (convex or not), triangulated by ear clipping in its own plane.</summary>
        public void AddPolygon(IList<Point3D> points)
        {
            if (points == null || points.Count < 3) return;
            var normal = PolygonNormal(points);
            if (normal.LengthSquared < 1e-30) return;
            normal.Normalize();
            var u = AnyPerpendicular(normal);
            var v = Vector3D.CrossProduct(normal, u);
            var origin = points[0];
            var flat = points.Select(p => new Point(Vector3D.DotProduct(p - origin, u), Vector3D.DotProduct(p - origin, v))).ToList();
            var first = positions.Count;
            for (int i = 0; i < points.Count; i++) AddVertex(points[i], normal, flat[i]);
            foreach (var t in Triangulate(flat)) AddTriangleIndices(first + t[0], first + t[1], first + t[2]);
        }

        public void AddBox(Point3D center, double xlength, double ylength, double zlength)
        {
            AddBox(new Rect3D(center.X - xlength / 2, center.Y - ylength / 2, center.Z - zlength / 2, xlength, ylength, zlength));
        }

        public void AddBox(Rect3D rectangle, BoxFaces faces = BoxFaces.All)
        {
            if (rectangle.IsEmpty) return;
            double x0 = rectangle.X, y0 = rectangle.Y, z0 = rectangle.Z;
            double x1 = x0 + rectangle.SizeX, y1 = y0 + rectangle.SizeY, z1 = z0 + rectangle.SizeZ;
            // Each face is given counter-clockwise seen from outside.
            if (faces.HasFlag(BoxFaces.Front)) AddFace(new Vector3D(1, 0, 0), new Point3D(x1, y0, z0), new Point3D(x1, y1, z0), new Point3D(x1, y1, z1), new Point3D(x1, y0, z1));
            if (faces.HasFlag(BoxFaces.Back)) AddFace(new Vector3D(-1, 0, 0), new Point3D(x0, y0, z0), new Point3D(x0, y0, z1), new Point3D(x0, y1, z1), new Point3D(x0, y1, z0));
            if (faces.HasFlag(BoxFaces.Left)) AddFace(new Vector3D(0, -1, 0), new Point3D(x0, y0, z0), new Point3D(x1, y0, z0), new Point3D(x1, y0, z1), new Point3D(x0, y0, z1));
            if (faces.HasFlag(BoxFaces.Right)) AddFace(new Vector3D(0, 1, 0), new Point3D(x0, y1, z0), new Point3D(x0, y1, z1), new Point3D(x1, y1, z1), new Point3D(x1, y1, z0));
            if (faces.HasFlag(BoxFaces.Top)) AddFace(new Vector3D(0, 0, 1), new Point3D(x0, y0, z1), new Point3D(x1, y0, z1), new Point3D(x1, y1, z1), new Point3D(x0, y1, z1));
            if (faces.HasFlag(BoxFaces.Bottom)) AddFace(new Vector3D(0, 0, -1), new Point3D(x0, y0, z0), new Point3D(x0, y1, z0), new Point3D(x1, y1, z0), new Point3D(x1, y0, z0));
        }

        private void AddFace(Vector3D n, Point3D a, Point3D b, Point3D c, Point3D d)
        {
            int i0 = AddVertex(a, n, new Point(0, 1));
            int i1 = AddVertex(b, n, new Point(1, 1));
            int i2 = AddVertex(c, n, new Point(1, 0));
            int i3 = AddVertex(d, n, new Point(0, 0));
            AddQuadIndices(i0, i1, i2, i3);
        }

        /// <summary>Adds the 12 edges of a box as thin square bars of the given thickness.</summary>
        public void AddBoundingBox(Rect3D boundingBox, double diameter)
        {
            if (boundingBox.IsEmpty) return;
            var p = new Point3D[8];
            for (int i = 0; i < 8; i++)
                p[i] = new Point3D(boundingBox.X + ((i & 1) != 0 ? boundingBox.SizeX : 0),
                                   boundingBox.Y + ((i & 2) != 0 ? boundingBox.SizeY : 0),
                                   boundingBox.Z + ((i & 4) != 0 ? boundingBox.SizeZ : 0));
            int[,] edges = { { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 }, { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 }, { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 } };
            var r = diameter / 2;
            for (int e = 0; e < 12; e++)
            {
                var a = p[edges[e, 0]];
                var b = p[edges[e, 1]];
                var minX = Math.Min(a.X, b.X) - r; var minY = Math.Min(a.Y, b.Y) - r; var minZ = Math.Min(a.Z, b.Z) - r;
                AddBox(new Rect3D(minX, minY, minZ, Math.Abs(b.X - a.X) + diameter, Math.Abs(b.Y - a.Y) + diameter, Math.Abs(b.Z - a.Z) + diameter));
            }
        }

        public void AddSphere(Point3D center, double radius = 1, int thetaDiv = 32, int phiDiv = 32)
        {
            AddEllipsoid(center, radius, radius, radius, thetaDiv, phiDiv);
        }

        public void AddEllipsoid(Point3D center, double radiusx, double radiusy, double radiusz, int thetaDiv = 20, int phiDiv = 10)
        {
            thetaDiv = Math.Max(3, thetaDiv);
            phiDiv = Math.Max(2, phiDiv);
            int first = positions.Count;
            for (int i = 0; i <= phiDiv; i++)
            {
                double phi = Math.PI * i / phiDiv;
                for (int j = 0; j <= thetaDiv; j++)
                {
                    double theta = 2 * Math.PI * j / thetaDiv;
                    var d = new Vector3D(Math.Cos(theta) * Math.Sin(phi), Math.Sin(theta) * Math.Sin(phi), Math.Cos(phi));
                    var p = new Point3D(center.X + radiusx * d.X, center.Y + radiusy * d.Y, center.Z + radiusz * d.Z);
                    var n = new Vector3D(d.X / radiusx, d.Y / radiusy, d.Z / radiusz);
                    if (n.LengthSquared > 0) n.Normalize();
                    AddVertex(p, n, new Point((double)j / thetaDiv, (double)i / phiDiv));
                }
            }
            int row = thetaDiv + 1;
            for (int i = 0; i < phiDiv; i++)
                for (int j = 0; j < thetaDiv; j++)
                {
                    int a = first + i * row + j, b = a + row;
                    if (i > 0) AddTriangleIndices(a, b, a + 1);
                    if (i < phiDiv - 1) AddTriangleIndices(a + 1, b, b + 1);
                }
        }

        /// <summary>Adds a cone (or truncated cone) along a direction, with optional caps.</summary>
        public void AddCone(Point3D origin, Point3D apex, double baseRadius, bool baseCap, int thetaDiv)
        {
            var dir = apex - origin;
            AddCone(origin, dir, baseRadius, 0, dir.Length, baseCap, false, thetaDiv);
        }

        public void AddCone(Point3D origin, Vector3D direction, double baseRadius, double topRadius, double height, bool baseCap, bool topCap, int thetaDiv)
        {
            if (direction.LengthSquared == 0 || height <= 0) return;
            direction.Normalize();
            var top = origin + direction * height;
            var section = Circle(thetaDiv);
            var u = AnyPerpendicular(direction);
            var v = Vector3D.CrossProduct(direction, u);
            // Side normals lean by the cone's slope.
            var slope = (baseRadius - topRadius) / height;
            int first = positions.Count;
            for (int j = 0; j <= thetaDiv; j++)
            {
                var s = section[j % thetaDiv];
                var radial = u * s.X + v * s.Y;
                var n = radial + direction * slope;
                n.Normalize();
                var tc = (double)j / thetaDiv;
                AddVertex(origin + radial * baseRadius, n, new Point(tc, 1));
                AddVertex(top + radial * topRadius, n, new Point(tc, 0));
            }
            for (int j = 0; j < thetaDiv; j++)
            {
                int a = first + 2 * j;
                AddQuadIndices(a, a + 2, a + 3, a + 1);
            }
            if (baseCap && baseRadius > 0) AddDisc(origin, -direction, u, v, baseRadius, section);
            if (topCap && topRadius > 0) AddDisc(top, direction, u, v, topRadius, section);
        }

        private void AddDisc(Point3D center, Vector3D normal, Vector3D u, Vector3D v, double radius, IList<Point> section)
        {
            int c = AddVertex(center, normal, new Point(0.5, 0.5));
            int first = positions.Count;
            foreach (var s in section) AddVertex(center + (u * s.X + v * s.Y) * radius, normal, new Point(0.5 + s.X / 2, 0.5 + s.Y / 2));
            bool flip = Vector3D.DotProduct(Vector3D.CrossProduct(u, v), normal) < 0;
            for (int j = 0; j < section.Count; j++)
            {
                int a = first + j, b = first + (j + 1) % section.Count;
                if (flip) AddTriangleIndices(c, b, a); else AddTriangleIndices(c, a, b);
            }
        }

        /// <summary>Adds a cylinder shaft and a cone head; the head is <paramref name="headLength"/> diameters long.</summary>
        public void AddArrow(Point3D point1, Point3D point2, double diameter, double headLength = 3, int thetaDiv = 18)
        {
            var dir = point2 - point1;
            var length = dir.Length;
            if (length == 0) return;
            dir.Normalize();
            var head = Math.Min(diameter * headLength, length);
            var shaftEnd = point2 - dir * head;
            AddCone(point1, dir, diameter / 2, diameter / 2, length - head, true, false, thetaDiv);
            AddCone(shaftEnd, dir, diameter, 0, head, true, false, thetaDiv);
        }

        /// <summary>Adds a double-headed arrow: a head at each end, the shaft between them.</summary>
        public void AddArrow2Heads(Point3D point1, Point3D point2, double diameter, double headLength, int thetaDiv, double headLength2)
        {
            var dir = point2 - point1;
            var length = dir.Length;
            if (length == 0) return;
            dir.Normalize();
            var head1 = Math.Min(diameter * headLength, length / 2);
            var head2 = Math.Min(diameter * headLength2, length / 2);
            var shaftStart = point1 + dir * head1;
            AddCone(shaftStart, dir, diameter / 2, diameter / 2, length - head1 - head2, false, false, thetaDiv);
            AddCone(shaftStart, -dir, diameter, 0, head1, true, false, thetaDiv);
            AddCone(point2 - dir * head2, dir, diameter, 0, head2, true, false, thetaDiv);
        }

        /// <summary>Adds a hollow cylinder (outer and inner wall, both end rings) between two points.</summary>
        public void AddPipe(Point3D point1, Point3D point2, double innerDiameter, double diameter, int thetaDiv)
        {
            var dir = point2 - point1;
            var height = dir.Length;
            if (height == 0) return;
            dir.Normalize();
            var u = AnyPerpendicular(dir);
            var v = Vector3D.CrossProduct(dir, u);
            var section = Circle(thetaDiv);
            double ro = diameter / 2, ri = innerDiameter / 2;
            // Profile around the wall: outer bottom -> outer top -> inner top -> inner bottom -> back.
            var profile = new[] { new Point(0, ro), new Point(height, ro), new Point(height, ri), new Point(0, ri) };
            var profileNormals = new[] { new Vector(0, 1), new Vector(1, 0), new Vector(0, -1), new Vector(-1, 0) };
            for (int k = 0; k < 4; k++)
            {
                if (ri <= 0 && k == 2) continue;
                var pa = profile[k];
                var pb = profile[(k + 1) % 4];
                var pn = profileNormals[k];
                int first = positions.Count;
                for (int j = 0; j <= thetaDiv; j++)
                {
                    var s = section[j % thetaDiv];
                    var radial = u * s.X + v * s.Y;
                    var n = dir * pn.X + radial * pn.Y;
                    var tc = (double)j / thetaDiv;
                    AddVertex(point1 + dir * pa.X + radial * pa.Y, n, new Point(tc, 0));
                    AddVertex(point1 + dir * pb.X + radial * pb.Y, n, new Point(tc, 1));
                }
                for (int j = 0; j < thetaDiv; j++)
                {
                    int a = first + 2 * j;
                    AddQuadIndices(a, a + 2, a + 3, a + 1);
                }
            }
        }

        /// <summary>Adds a round tube of the given diameter along a path.</summary>
        public void AddTube(IList<Point3D> path, double diameter, int thetaDiv, bool isTubeClosed, bool frontCap = false, bool backCap = false)
        {
            var circle = Circle(thetaDiv).Select(p => new Point(p.X * diameter / 2, p.Y * diameter / 2)).ToList();
            AddTube(path, circle, isTubeClosed, frontCap, backCap);
        }

        /// <summary>Sweeps a closed 2-D section along a path (section X along the side vector, Y along the up vector of each path frame).</summary>
        public void AddTube(IList<Point3D> path, IList<Point> section, bool isTubeClosed, bool frontCap = false, bool backCap = false)
        {
            if (path == null || section == null || section.Count < 2) return;
            var pts = new List<Point3D>();
            foreach (var p in path) if (pts.Count == 0 || (p - pts[pts.Count - 1]).LengthSquared > 1e-24) pts.Add(p);
            if (isTubeClosed && pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).LengthSquared < 1e-24) pts.RemoveAt(pts.Count - 1);
            int n = pts.Count;
            if (n < 2) return;
            int m = section.Count;
            // Section vertex normals: outward, from the two neighbouring edges of the section.
            var sectionNormals = new Vector[m];
            double area = 0;
            for (int j = 0; j < m; j++) area += section[j].X * section[(j + 1) % m].Y - section[(j + 1) % m].X * section[j].Y;
            double orient = area >= 0 ? 1 : -1;
            for (int j = 0; j < m; j++)
            {
                var e0 = section[j] - section[(j + m - 1) % m];
                var e1 = section[(j + 1) % m] - section[j];
                var nv = new Vector(e0.Y, -e0.X) * orient + new Vector(e1.Y, -e1.X) * orient;
                if (nv.LengthSquared > 0) nv.Normalize();
                sectionNormals[j] = nv;
            }

            // Frames along the path: tangent, then a side vector carried from point to point.
            var tangents = new Vector3D[n];
            for (int i = 0; i < n; i++)
            {
                Vector3D t;
                if (isTubeClosed) t = Dir(pts[i], pts[(i + 1) % n]) + Dir(pts[(i + n - 1) % n], pts[i]);
                else if (i == 0) t = pts[1] - pts[0];
                else if (i == n - 1) t = pts[n - 1] - pts[n - 2];
                else t = Dir(pts[i], pts[i + 1]) + Dir(pts[i - 1], pts[i]);
                if (t.LengthSquared < 1e-24) t = pts[Math.Min(i + 1, n - 1)] - pts[Math.Max(i - 1, 0)];
                t.Normalize();
                tangents[i] = t;
            }
            var side = AnyPerpendicular(tangents[0]);
            int rings = isTubeClosed ? n + 1 : n;
            int first = positions.Count;
            double along = 0;
            for (int r = 0; r < rings; r++)
            {
                int i = r % n;
                var t = tangents[i];
                side = side - t * Vector3D.DotProduct(side, t);
                if (side.LengthSquared < 1e-24) side = AnyPerpendicular(t);
                side.Normalize();
                var up = Vector3D.CrossProduct(t, side);
                if (r > 0) along += (pts[i] - pts[(r - 1) % n]).Length;
                for (int j = 0; j <= m; j++)
                {
                    var s = section[j % m];
                    var sn = sectionNormals[j % m];
                    AddVertex(pts[i] + side * s.X + up * s.Y, side * sn.X + up * sn.Y, new Point(along, (double)j / m));
                }
            }
            int row = m + 1;
            for (int r = 0; r < rings - 1; r++)
                for (int j = 0; j < m; j++)
                {
                    int a = first + r * row + j, b = a + row;
                    if (orient > 0) AddQuadIndices(a, a + 1, b + 1, b); else AddQuadIndices(a, b, b + 1, a + 1);
                }
            if (!isTubeClosed)
            {
                if (frontCap) AddSectionCap(first, m, -tangents[0], orient > 0);
                if (backCap) AddSectionCap(first + (rings - 1) * row, m, tangents[n - 1], orient <= 0);
            }
        }

        private void AddSectionCap(int ringStart, int m, Vector3D normal, bool flip)
        {
            var ring = Enumerable.Range(0, m).Select(j => positions[ringStart + j]).ToList();
            var c = new Point3D(ring.Average(p => p.X), ring.Average(p => p.Y), ring.Average(p => p.Z));
            int ci = AddVertex(c, normal, new Point(0.5, 0.5));
            int first = positions.Count;
            foreach (var p in ring) AddVertex(p, normal, new Point(0, 0));
            for (int j = 0; j < m; j++)
            {
                int a = first + j, b = first + (j + 1) % m;
                if (flip) AddTriangleIndices(ci, b, a); else AddTriangleIndices(ci, a, b);
            }
        }

        /// <summary>Appends ready-made vertices and triangles; missing normals are computed from the triangles.</summary>
        public void Append(IList<Point3D> positionsToAppend, IList<int> triangleIndicesToAppend, IList<Vector3D> normalsToAppend = null, IList<Point> textureCoordinatesToAppend = null)
        {
            if (positionsToAppend == null) return;
            int offset = positions.Count;
            // When the builder keeps normals but none are passed, or their count differs from the
            // positions, this stub computes normals from the triangles and goes on, unlike
            // HelixToolkit, which throws an InvalidOperationException in those cases.
            if (Normals != null && (normalsToAppend == null || normalsToAppend.Count != positionsToAppend.Count))
                normalsToAppend = MeshGeometryHelper.CalculateNormals(positionsToAppend, triangleIndicesToAppend);
            for (int i = 0; i < positionsToAppend.Count; i++)
            {
                positions.Add(positionsToAppend[i]);
                Normals?.Add(normalsToAppend[i]);
                // When the builder keeps texture coordinates and none are passed, this stub pads
                // with (0,0) for each appended vertex, unlike HelixToolkit, which throws an
                // InvalidOperationException when they are null.
                textureCoordinates?.Add(textureCoordinatesToAppend != null && i < textureCoordinatesToAppend.Count ? textureCoordinatesToAppend[i] : new Point());
            }
            if (triangleIndicesToAppend != null)
                foreach (var index in triangleIndicesToAppend) triangleIndices.Add(index + offset);
        }

        public MeshGeometry3D ToMesh(bool freeze = false)
        {
            var mesh = new MeshGeometry3D
            {
                Positions = positions.Clone(),
                TriangleIndices = triangleIndices.Clone()
            };
            // If the normal or texture-coordinate count differs from the position count, this stub
            // leaves that collection off the mesh, unlike HelixToolkit, which throws an
            // InvalidOperationException.
            if (Normals != null && Normals.Count == positions.Count) mesh.Normals = Normals.Clone();
            if (textureCoordinates != null && textureCoordinates.Count == positions.Count) mesh.TextureCoordinates = textureCoordinates.Clone();
            if (freeze) mesh.Freeze();
            return mesh;
        }

        // ---- helpers ----

        private static Vector3D Dir(Point3D a, Point3D b)
        {
            var d = b - a;
            if (d.LengthSquared > 0) d.Normalize();
            return d;
        }

        internal static Vector3D AnyPerpendicular(Vector3D n)
        {
            var a = Math.Abs(n.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
            var u = Vector3D.CrossProduct(n, a);
            u.Normalize();
            return u;
        }

        private static IList<Point> Circle(int thetaDiv)
        {
            thetaDiv = Math.Max(3, thetaDiv);
            var list = new List<Point>(thetaDiv);
            for (int j = 0; j < thetaDiv; j++)
            {
                double a = 2 * Math.PI * j / thetaDiv;
                list.Add(new Point(Math.Cos(a), Math.Sin(a)));
            }
            return list;
        }

        internal static Vector3D PolygonNormal(IList<Point3D> points)
        {
            // Newell's method: robust for non-convex planar polygons.
            var n = new Vector3D();
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                n.X += (a.Y - b.Y) * (a.Z + b.Z);
                n.Y += (a.Z - b.Z) * (a.X + b.X);
                n.Z += (a.X - b.X) * (a.Y + b.Y);
            }
            return n;
        }

        /// <summary>Ear clipping of a simple 2-D polygon; triangles are returned counter-clockwise.</summary>
        internal static List<int[]> Triangulate(IList<Point> poly)
        {
            var result = new List<int[]>();
            int n = poly.Count;
            if (n < 3) return result;
            double area = 0;
            for (int i = 0; i < n; i++) area += poly[i].X * poly[(i + 1) % n].Y - poly[(i + 1) % n].X * poly[i].Y;
            var idx = Enumerable.Range(0, n).ToList();
            if (area < 0) idx.Reverse();
            // Walk around the polygon clipping ears; give up after a full round without one.
            int k = 0, sinceLast = 0;
            while (idx.Count > 3 && sinceLast < idx.Count)
            {
                k %= idx.Count;
                int ia = idx[(k + idx.Count - 1) % idx.Count], ib = idx[k], ic = idx[(k + 1) % idx.Count];
                if (IsEar(poly, idx, ia, ib, ic))
                {
                    result.Add(new[] { ia, ib, ic });
                    idx.RemoveAt(k);
                    k = (k + idx.Count - 1) % idx.Count;
                    sinceLast = 0;
                }
                else
                {
                    k++;
                    sinceLast++;
                }
            }
            // Whatever is left (degenerate input) is closed with a fan.
            for (int f = 1; f + 1 < idx.Count; f++) result.Add(new[] { idx[0], idx[f], idx[f + 1] });
            return result;
        }

        private static bool IsEar(IList<Point> poly, List<int> idx, int ia, int ib, int ic)
        {
            Point a = poly[ia], b = poly[ib], c = poly[ic];
            if (Cross(a, b, c) <= 0) return false;
            foreach (var j in idx)
            {
                if (j == ia || j == ib || j == ic) continue;
                var p = poly[j];
                if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0) return false;
            }
            return true;
        }

        private static double Cross(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }
}

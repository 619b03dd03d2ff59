// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Mesh operations on MeshGeometry3D: normals, plane cut, plane contour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class MeshGeometryHelper
    {
        /// <summary>Area-weighted vertex normals of the mesh.</summary>
        public static Vector3DCollection CalculateNormals(this MeshGeometry3D mesh)
        {
            return CalculateNormals(mesh.Positions, mesh.TriangleIndices);
        }

        internal static Vector3DCollection CalculateNormals(IList<Point3D> positions, IList<int> triangleIndices)
        {
            var normals = new Vector3D[positions?.Count ?? 0];
            if (triangleIndices != null)
                for (int t = 0; t + 2 < triangleIndices.Count; t += 3)
                {
                    int a = triangleIndices[t], b = triangleIndices[t + 1], c = triangleIndices[t + 2];
                    // A triangle with an index past the end of Positions is skipped in this stub,
                    // whereas the Helix helper indexes its normals directly and throws.
                    if (a >= normals.Length || b >= normals.Length || c >= normals.Length) continue;
                    var n = Vector3D.CrossProduct(positions[b] - positions[a], positions[c] - positions[a]);
                    normals[a] += n;
                    normals[b] += n;
                    normals[c] += n;
                }
            var result = new Vector3DCollection(normals.Length);
            foreach (var n in normals)
            {
                var v = n;
                if (v.LengthSquared > 0) v.Normalize();
                result.Add(v);
            }
            return result;
        }

        /// <summary>
        /// Cuts the mesh by a plane and keeps the part on the side the normal points to. Triangles crossing the
        /// plane are clipped; normals and texture coordinates of new vertices are interpolated.
        /// </summary>
        public static MeshGeometry3D Cut(this MeshGeometry3D mesh, Point3D plane, Vector3D normal)
        {
            var result = new MeshGeometry3D();
            if (mesh == null) return result;
            var pos = mesh.Positions;
            bool hasNormals = mesh.Normals != null && mesh.Normals.Count == pos.Count;
            bool hasUv = mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count == pos.Count;
            var positions = new Point3DCollection();
            var normals = new Vector3DCollection();
            var uvs = new PointCollection();
            var indices = new Int32Collection();
            var dist = pos.Select(p => Vector3D.DotProduct(p - plane, normal)).ToArray();
            var kept = new Dictionary<int, int>();
            var split = new Dictionary<long, int>();

            int Keep(int i)
            {
                if (kept.TryGetValue(i, out var j)) return j;
                positions.Add(pos[i]);
                if (hasNormals) normals.Add(mesh.Normals[i]);
                if (hasUv) uvs.Add(mesh.TextureCoordinates[i]);
                kept[i] = positions.Count - 1;
                return positions.Count - 1;
            }

            int Split(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (split.TryGetValue(key, out var j)) return j;
                double f = dist[a] / (dist[a] - dist[b]);
                positions.Add(pos[a] + (pos[b] - pos[a]) * f);
                if (hasNormals) normals.Add(mesh.Normals[a] + (mesh.Normals[b] - mesh.Normals[a]) * f);
                if (hasUv) uvs.Add(mesh.TextureCoordinates[a] + (mesh.TextureCoordinates[b] - mesh.TextureCoordinates[a]) * f);
                split[key] = positions.Count - 1;
                return positions.Count - 1;
            }

            var tri = mesh.TriangleIndices;
            int count = tri.Count > 0 ? tri.Count : pos.Count;
            for (int t = 0; t + 2 < count; t += 3)
            {
                var corners = tri.Count > 0 ? new[] { tri[t], tri[t + 1], tri[t + 2] } : new[] { t, t + 1, t + 2 };
                var poly = new List<int>(4);
                for (int k = 0; k < 3; k++)
                {
                    int a = corners[k], b = corners[(k + 1) % 3];
                    bool ina = dist[a] >= 0, inb = dist[b] >= 0;
                    if (ina) poly.Add(Keep(a));
                    if (ina != inb) poly.Add(Split(a, b));
                }
                for (int k = 1; k + 1 < poly.Count; k++)
                {
                    indices.Add(poly[0]);
                    indices.Add(poly[k]);
                    indices.Add(poly[k + 1]);
                }
            }
            result.Positions = positions;
            result.TriangleIndices = indices;
            if (hasNormals) result.Normals = normals;
            if (hasUv) result.TextureCoordinates = uvs;
            return result;
        }

        /// <summary>The segments where the plane crosses the mesh triangles, as pairs of points.</summary>
        public static IList<Point3D> GetContourSegments(this MeshGeometry3D mesh, Point3D plane, Vector3D normal)
        {
            var segments = new List<Point3D>();
            var pos = mesh.Positions;
            var tri = mesh.TriangleIndices;
            var dist = pos.Select(p => Vector3D.DotProduct(p - plane, normal)).ToArray();
            for (int t = 0; t + 2 < tri.Count; t += 3)
            {
                var found = new List<Point3D>(2);
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[t + k], b = tri[t + (k + 1) % 3];
                    if ((dist[a] >= 0) != (dist[b] >= 0))
                    {
                        double f = dist[a] / (dist[a] - dist[b]);
                        found.Add(pos[a] + (pos[b] - pos[a]) * f);
                    }
                }
                if (found.Count == 2)
                {
                    segments.Add(found[0]);
                    segments.Add(found[1]);
                }
            }
            return segments;
        }

        /// <summary>Joins segments (pairs of points) whose ends are within <paramref name="eps"/> into polylines.</summary>
        public static IEnumerable<IList<Point3D>> CombineSegments(IList<Point3D> segments, double eps)
        {
            var open = new List<(Point3D A, Point3D B)>();
            for (int i = 0; i + 1 < segments.Count; i += 2) open.Add((segments[i], segments[i + 1]));
            double eps2 = eps * eps;
            bool Near(Point3D p, Point3D q) => (p - q).LengthSquared <= eps2;
            while (open.Count > 0)
            {
                var line = new List<Point3D> { open[0].A, open[0].B };
                open.RemoveAt(0);
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var s = open[i];
                        var head = line[0];
                        var tail = line[line.Count - 1];
                        if (Near(tail, s.A)) line.Add(s.B);
                        else if (Near(tail, s.B)) line.Add(s.A);
                        else if (Near(head, s.B)) line.Insert(0, s.A);
                        else if (Near(head, s.A)) line.Insert(0, s.B);
                        else continue;
                        open.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                yield return line;
            }
        }
    }
}

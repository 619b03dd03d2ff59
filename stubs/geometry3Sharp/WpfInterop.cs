// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
// The one member that hands a mesh to WPF; kept apart so the rest of the library loads without WPF.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace g3
{
    public static class DMesh3WpfExtensions
    {
        public static MeshGeometry3D DMesh3ToGeometry3D(this DMesh3 mesh)
        {
            var g = new MeshGeometry3D();
            var map = new Dictionary<int, int>();
            var positions = new Point3DCollection();
            var normals = new Vector3DCollection();
            var uvs = new PointCollection();
            foreach (int v in mesh.VertexIndices())
            {
                map[v] = positions.Count;
                var p = mesh.GetVertex(v);
                positions.Add(new Point3D(p.x, p.y, p.z));
                if (mesh.HasVertexNormals) { var n = mesh.GetVertexNormal(v); normals.Add(new Vector3D(n.x, n.y, n.z)); }
                if (mesh.HasVertexUVs) { var uv = mesh.GetVertexUV(v); uvs.Add(new Point(uv.x, uv.y)); }
            }
            var indices = new Int32Collection();
            foreach (var t in mesh.Triangles()) { indices.Add(map[t.a]); indices.Add(map[t.b]); indices.Add(map[t.c]); }
            g.Positions = positions;
            g.TriangleIndices = indices;
            if (mesh.HasVertexNormals) g.Normals = normals;
            if (mesh.HasVertexUVs) g.TextureCoordinates = uvs;
            return g;
        }
    }
}

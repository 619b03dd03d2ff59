// Part of a stand-in for the outside library geometry3Sharp, written from the project's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace g3
{
    public enum IOCode { Ok = 0, FileAccessError = 1, UnknownFormatError = 2, FormatError = 3, WriterError = 4 }

    public struct IOReadResult
    {
        public IOCode code { get; set; }
        public string message { get; set; }
        public IOReadResult(IOCode r, string s) { code = r; message = s; }
    }

    public struct IOWriteResult
    {
        public IOCode code { get; set; }
        public string message { get; set; }
        public IOWriteResult(IOCode r, string s) { code = r; message = s; }
    }

    public class ReadOptions
    {
        public static readonly ReadOptions Defaults = new ReadOptions();
    }

    public struct WriteOptions
    {
        public bool bWriteBinary;
        public static WriteOptions BinaryStl => new WriteOptions { bWriteBinary = true };
    }

    public struct WriteMesh
    {
        public IMesh Mesh;
        public string Name;
        public WriteMesh(IMesh mesh, string name = "") { Mesh = mesh; Name = name; }
    }

    // STL (binary or ASCII) and OBJ, chosen by file extension.
    public class StandardMeshReader
    {
        public IMeshBuilder MeshBuilder { get; set; }

        /// <summary>
        /// The bIncludeDefaultReaders flag is ignored and no readers are registered, unlike
        /// geometry3Sharp, whose constructor adds its default readers, OFF among them.
        /// </summary>
        public StandardMeshReader(bool bIncludeDefaultReaders = true) { }

        // The mesh in the file, or null if it cannot be read.
        public static DMesh3 ReadMesh(string sFilename)
        {
            var builder = new DMesh3Builder();
            var reader = new StandardMeshReader { MeshBuilder = builder };
            var r = reader.Read(sFilename, ReadOptions.Defaults);
            return r.code == IOCode.Ok && builder.Meshes.Count > 0 ? builder.Meshes[0] : null;
        }

        public IOReadResult Read(string sFilename, ReadOptions options)
        {
            if (!File.Exists(sFilename)) return new IOReadResult(IOCode.FileAccessError, "file not found: " + sFilename);
            string ext = Path.GetExtension(sFilename).ToLowerInvariant();
            DMesh3 mesh;
            try
            {
                if (ext == ".stl") mesh = ReadStl(File.ReadAllBytes(sFilename));
                else if (ext == ".obj") mesh = ReadObj(File.ReadAllLines(sFilename));
                else return new IOReadResult(IOCode.UnknownFormatError, "unknown format: " + ext);
            }
            catch (Exception e) { return new IOReadResult(IOCode.FormatError, e.Message); }
            (MeshBuilder ?? (MeshBuilder = new DMesh3Builder())).AppendNewMesh(mesh);
            return new IOReadResult(IOCode.Ok, "");
        }

        static DMesh3 ReadStl(byte[] data)
        {
            var tris = new List<Vector3d>();
            bool binary = data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length;
            if (binary)
            {
                int n = (int)BitConverter.ToUInt32(data, 80);
                for (int i = 0; i < n; i++)
                {
                    int o = 84 + 50 * i + 12;
                    for (int v = 0; v < 3; v++, o += 12)
                        tris.Add(new Vector3d(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8)));
                }
            }
            else
            {
                foreach (var line in Encoding.ASCII.GetString(data).Split('\n'))
                {
                    var t = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length >= 4 && t[0] == "vertex")
                        tris.Add(new Vector3d(ParseD(t[1]), ParseD(t[2]), ParseD(t[3])));
                }
            }
            var mesh = new DMesh3(true);
            var ids = new Dictionary<Vector3d, int>();
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                var t = new Index3i(Weld(mesh, ids, tris[i]), Weld(mesh, ids, tris[i + 1]), Weld(mesh, ids, tris[i + 2]));
                MeshEditor.AppendTriangleSafe(mesh, t);
            }
            RemoveUnused(mesh);
            MeshNormals.QuickCompute(mesh);
            return mesh;
        }

        static int Weld(DMesh3 mesh, Dictionary<Vector3d, int> ids, Vector3d v)
        {
            if (!ids.TryGetValue(v, out int id)) { id = mesh.AppendVertex(v); ids[v] = id; }
            return id;
        }

        static void RemoveUnused(DMesh3 mesh)
        {
            var used = new HashSet<int>(mesh.Triangles().SelectMany(t => new[] { t.a, t.b, t.c }));
            foreach (int v in mesh.VertexIndices().ToList()) if (!used.Contains(v)) mesh.RemoveVertex(v);
        }

        static DMesh3 ReadObj(string[] lines)
        {
            var pos = new List<Vector3d>();
            var normals = new List<Vector3f>();
            var faces = new List<int[]>();
            var faceNormals = new List<int[]>();
            foreach (var raw in lines)
            {
                var t = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (t[0] == "v" && t.Length >= 4) pos.Add(new Vector3d(ParseD(t[1]), ParseD(t[2]), ParseD(t[3])));
                else if (t[0] == "vn" && t.Length >= 4) normals.Add(new Vector3f(ParseD(t[1]), ParseD(t[2]), ParseD(t[3])));
                else if (t[0] == "f" && t.Length >= 4)
                {
                    var f = new int[t.Length - 1];
                    var fn = new int[t.Length - 1];
                    for (int i = 1; i < t.Length; i++)
                    {
                        var parts = t[i].Split('/');
                        int vi = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        f[i - 1] = vi < 0 ? pos.Count + vi : vi - 1;
                        fn[i - 1] = -1;
                        if (parts.Length >= 3 && parts[2].Length > 0)
                        {
                            int ni = int.Parse(parts[2], CultureInfo.InvariantCulture);
                            fn[i - 1] = ni < 0 ? normals.Count + ni : ni - 1;
                        }
                    }
                    faces.Add(f);
                    faceNormals.Add(fn);
                }
            }
            var mesh = new DMesh3(true);
            foreach (var p in pos) mesh.AppendVertex(p);
            for (int k = 0; k < faces.Count; k++)
            {
                var f = faces[k];
                for (int i = 1; i + 1 < f.Length; i++) MeshEditor.AppendTriangleSafe(mesh, new Index3i(f[0], f[i], f[i + 1]));
                for (int i = 0; i < f.Length; i++)
                    if (faceNormals[k][i] >= 0 && faceNormals[k][i] < normals.Count) mesh.SetVertexNormal(f[i], normals[faceNormals[k][i]]);
            }
            RemoveUnused(mesh);
            if (normals.Count == 0) MeshNormals.QuickCompute(mesh);
            return mesh;
        }

        static double ParseD(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    public class StandardMeshWriter : IDisposable
    {
        public static IOWriteResult WriteMesh(string sFilename, IMesh mesh, WriteOptions options) =>
            WriteFile(sFilename, new List<WriteMesh> { new WriteMesh(mesh) }, options);

        public static IOWriteResult WriteFile(string sFilename, List<WriteMesh> vMeshes, WriteOptions options)
        {
            string ext = Path.GetExtension(sFilename).ToLowerInvariant();
            try
            {
                if (ext == ".stl")
                {
                    if (options.bWriteBinary) WriteBinaryStl(sFilename, vMeshes);
                    else WriteAsciiStl(sFilename, vMeshes);
                }
                else if (ext == ".obj") WriteObj(sFilename, vMeshes);
                else return new IOWriteResult(IOCode.UnknownFormatError, "unknown format: " + ext);
            }
            catch (Exception e) { return new IOWriteResult(IOCode.WriterError, e.Message); }
            return new IOWriteResult(IOCode.Ok, "");
        }

        static IEnumerable<Vector3d[]> Tris(IMesh m) =>
            m.TriangleIndices().Select(t => { var tv = m.GetTriangle(t); return new[] { m.GetVertex(tv.a), m.GetVertex(tv.b), m.GetVertex(tv.c) }; });

        static void WriteBinaryStl(string path, List<WriteMesh> meshes)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[80]);
                w.Write((uint)meshes.Sum(m => m.Mesh.TriangleCount));
                foreach (var m in meshes)
                    foreach (var t in Tris(m.Mesh))
                    {
                        var n = MathUtil.Normal(t[0], t[1], t[2]);
                        w.Write((float)n.x); w.Write((float)n.y); w.Write((float)n.z);
                        foreach (var v in t) { w.Write((float)v.x); w.Write((float)v.y); w.Write((float)v.z); }
                        w.Write((ushort)0);
                    }
            }
        }

        static void WriteAsciiStl(string path, List<WriteMesh> meshes)
        {
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            sb.Append("solid mesh\n");
            foreach (var m in meshes)
                foreach (var t in Tris(m.Mesh))
                {
                    var n = MathUtil.Normal(t[0], t[1], t[2]);
                    sb.AppendFormat(ci, "facet normal {0} {1} {2}\nouter loop\n", n.x, n.y, n.z);
                    foreach (var v in t) sb.AppendFormat(ci, "vertex {0:R} {1:R} {2:R}\n", v.x, v.y, v.z);
                    sb.Append("endloop\nendfacet\n");
                }
            sb.Append("endsolid mesh\n");
            File.WriteAllText(path, sb.ToString());
        }

        static void WriteObj(string path, List<WriteMesh> meshes)
        {
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            int offset = 1;
            foreach (var m in meshes)
            {
                var map = new Dictionary<int, int>();
                foreach (int v in m.Mesh.VertexIndices())
                {
                    var p = m.Mesh.GetVertex(v);
                    sb.AppendFormat(ci, "v {0:R} {1:R} {2:R}\n", p.x, p.y, p.z);
                    map[v] = offset + map.Count;
                }
                foreach (int t in m.Mesh.TriangleIndices())
                {
                    var tv = m.Mesh.GetTriangle(t);
                    sb.AppendFormat(ci, "f {0} {1} {2}\n", map[tv.a], map[tv.b], map[tv.c]);
                }
                offset += map.Count;
            }
            File.WriteAllText(path, sb.ToString());
        }

        public void Dispose() { }
    }
}

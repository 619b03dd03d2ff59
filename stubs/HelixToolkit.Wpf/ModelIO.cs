// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// STL import (binary and ASCII), STL export (binary) and OBJ export (with an optional .mtl file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    /// <summary>Reads a model file into a Model3DGroup.</summary>
    public abstract class ModelReader
    {
        protected ModelReader(Dispatcher dispatcher = null)
        {
            Dispatcher = dispatcher;
        }

        /// <summary>When set, the models are created on this dispatcher's thread.</summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>Material given to the models read.</summary>
        public Material DefaultMaterial { get; set; } = Materials.Blue;

        public virtual Model3DGroup Read(string path)
        {
            using (var s = File.OpenRead(path)) return Read(s);
        }

        public abstract Model3DGroup Read(Stream s);

        protected T Invoke<T>(Func<T> create) => Dispatcher != null && !Dispatcher.CheckAccess() ? Dispatcher.Invoke(create) : create();
    }

    /// <summary>
    /// STL reader. Each ASCII "solid" becomes one GeometryModel3D; a binary file gives one. Equal vertex positions
    /// are merged, so the meshes are indexed; normals are computed from the triangles.
    /// </summary>
    public class StLReader : ModelReader
    {
        private readonly List<MeshGeometry3D> meshes = new List<MeshGeometry3D>();

        public StLReader(Dispatcher dispatcher = null) : base(dispatcher) { }

        public override Model3DGroup Read(Stream s)
        {
            meshes.Clear();
            var data = ReadAll(s);
            var parts = IsAscii(data) ? ParseAscii(data) : ParseBinary(data);
            return Invoke(() =>
            {
                foreach (var triangles in parts.Where(t => t.Count > 0)) meshes.Add(BuildMesh(triangles));
                return ToModel3D();
            });
        }

        /// <summary>A new group with one model per mesh of the last file read.</summary>
        public Model3DGroup ToModel3D()
        {
            var group = new Model3DGroup();
            foreach (var mesh in meshes) group.Children.Add(new GeometryModel3D(mesh, DefaultMaterial) { BackMaterial = DefaultMaterial });
            return group;
        }

        private static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static bool IsAscii(byte[] data)
        {
            if (data.Length < 6 || Encoding.ASCII.GetString(data, 0, 5).ToLowerInvariant() != "solid") return false;
            // Binary files may also start with "solid": trust the size in the header when it matches.
            if (data.Length >= 84)
            {
                var count = BitConverter.ToUInt32(data, 80);
                if (84 + 50L * count == data.Length) return false;
            }
            return true;
        }

        private static List<List<Point3D>> ParseBinary(byte[] data)
        {
            var triangles = new List<Point3D>();
            if (data.Length < 84) return new List<List<Point3D>> { triangles };
            var count = BitConverter.ToUInt32(data, 80);
            long offset = 84;
            for (long i = 0; i < count && offset + 50 <= data.Length; i++, offset += 50)
                for (int v = 0; v < 3; v++)
                {
                    int o = (int)offset + 12 + v * 12;
                    triangles.Add(new Point3D(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8)));
                }
            return new List<List<Point3D>> { triangles };
        }

        private static List<List<Point3D>> ParseAscii(byte[] data)
        {
            var parts = new List<List<Point3D>>();
            List<Point3D> current = null;
            using (var reader = new StringReader(Encoding.ASCII.GetString(data)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var tokens = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length == 0) continue;
                    switch (tokens[0].ToLowerInvariant())
                    {
                        case "solid":
                            current = new List<Point3D>();
                            parts.Add(current);
                            break;
                        case "vertex" when tokens.Length >= 4:
                            if (current == null) parts.Add(current = new List<Point3D>());
                            current.Add(new Point3D(Parse(tokens[1]), Parse(tokens[2]), Parse(tokens[3])));
                            break;
                    }
                }
            }
            foreach (var p in parts) p.RemoveRange(p.Count - p.Count % 3, p.Count % 3);
            return parts;
        }

        private static double Parse(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static MeshGeometry3D BuildMesh(List<Point3D> corners)
        {
            var positions = new Point3DCollection();
            var indices = new Int32Collection(corners.Count);
            var map = new Dictionary<Point3D, int>();
            foreach (var p in corners)
            {
                if (!map.TryGetValue(p, out var index))
                {
                    index = positions.Count;
                    positions.Add(p);
                    map[p] = index;
                }
                indices.Add(index);
            }
            var mesh = new MeshGeometry3D { Positions = positions, TriangleIndices = indices };
            mesh.Normals = mesh.CalculateNormals();
            return mesh;
        }
    }

    /// <summary>Writes the meshes of a visual tree or viewport to a stream.</summary>
    public abstract class Exporter<T>
    {
        /// <summary>Exports every mesh of the viewport's visuals.</summary>
        public void Export(Viewport3D viewport, Stream stream)
        {
            var writer = Create(stream);
            foreach (var visual in viewport.Children) ExportVisual(writer, visual);
            Close(writer);
        }

        /// <summary>Exports every mesh of the visual and its child visuals.</summary>
        public void Export(Visual3D visual, Stream stream)
        {
            var writer = Create(stream);
            ExportVisual(writer, visual);
            Close(writer);
        }

        private void ExportVisual(T writer, Visual3D visual)
        {
            visual.Traverse<GeometryModel3D>((model, transform) =>
            {
                if (model.Geometry is MeshGeometry3D mesh) ExportMesh(writer, model, mesh, transform.Value);
            });
        }

        protected abstract T Create(Stream stream);

        protected abstract void ExportMesh(T writer, GeometryModel3D model, MeshGeometry3D mesh, Matrix3D transform);

        protected abstract void Close(T writer);
    }

    /// <summary>Binary STL writer (triangles in world coordinates).</summary>
    public class StlExporter : Exporter<StlExporter.StlWriter>
    {
        public class StlWriter
        {
            internal BinaryWriter Writer;
            internal long CountPosition;
            internal uint Count;
        }

        protected override StlWriter Create(Stream stream)
        {
            var w = new BinaryWriter(stream, Encoding.ASCII, true);
            w.Write(new byte[80]);
            var result = new StlWriter { Writer = w, CountPosition = stream.CanSeek ? stream.Position : -1 };
            w.Write(0u);
            return result;
        }

        protected override void ExportMesh(StlWriter writer, GeometryModel3D model, MeshGeometry3D mesh, Matrix3D transform)
        {
            var pos = mesh.Positions.Select(p => transform.Transform(p)).ToArray();
            var tri = mesh.TriangleIndices;
            int count = tri.Count > 0 ? tri.Count : pos.Length;
            for (int t = 0; t + 2 < count; t += 3)
            {
                var a = pos[tri.Count > 0 ? tri[t] : t];
                var b = pos[tri.Count > 0 ? tri[t + 1] : t + 1];
                var c = pos[tri.Count > 0 ? tri[t + 2] : t + 2];
                var n = Vector3D.CrossProduct(b - a, c - a);
                if (n.LengthSquared > 0) n.Normalize();
                var w = writer.Writer;
                w.Write((float)n.X); w.Write((float)n.Y); w.Write((float)n.Z);
                foreach (var p in new[] { a, b, c }) { w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z); }
                w.Write((ushort)0);
                writer.Count++;
            }
        }

        protected override void Close(StlWriter writer)
        {
            var w = writer.Writer;
            if (writer.CountPosition >= 0)
            {
                var end = w.BaseStream.Position;
                w.BaseStream.Position = writer.CountPosition;
                w.Write(writer.Count);
                w.BaseStream.Position = end;
            }
            w.Flush();
        }
    }

    /// <summary>OBJ writer (vertices in world coordinates, one group per mesh). With TextureFolder set, the diffuse colours go to a materials.mtl file there.</summary>
    public class ObjExporter : Exporter<ObjExporter.ObjWriters>
    {
        public class ObjWriters
        {
            internal StreamWriter Obj;
            internal StringBuilder Mtl;
            internal int VertexBase = 1, UvBase = 1, NormalBase = 1;
            internal int Group;
            internal Dictionary<Material, string> Materials = new Dictionary<Material, string>();
        }

        /// <summary>Folder that receives materials.mtl; no material file is written when null.</summary>
        public string TextureFolder { get; set; }

        protected override ObjWriters Create(Stream stream)
        {
            var w = new ObjWriters { Obj = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) };
            if (TextureFolder != null)
            {
                w.Mtl = new StringBuilder();
                w.Obj.WriteLine("mtllib materials.mtl");
            }
            return w;
        }

        protected override void ExportMesh(ObjWriters writer, GeometryModel3D model, MeshGeometry3D mesh, Matrix3D transform)
        {
            var o = writer.Obj;
            var ci = CultureInfo.InvariantCulture;
            o.WriteLine("g group{0}", ++writer.Group);
            if (writer.Mtl != null && model.Material != null)
            {
                if (!writer.Materials.TryGetValue(model.Material, out var name))
                {
                    name = "mat" + (writer.Materials.Count + 1);
                    writer.Materials[model.Material] = name;
                    // This stub writes only a diffuse colour per material and no texture images,
                    // whereas Helix's ObjExporter also renders brush textures to image files in
                    // TextureFolder.
                    var color = DiffuseColor(model.Material);
                    writer.Mtl.AppendLine("newmtl " + name);
                    writer.Mtl.AppendLine(string.Format(ci, "Kd {0} {1} {2}", color.R / 255.0, color.G / 255.0, color.B / 255.0));
                    writer.Mtl.AppendLine(string.Format(ci, "d {0}", color.A / 255.0));
                }
                o.WriteLine("usemtl " + name);
            }
            foreach (var p in mesh.Positions.Select(p => transform.Transform(p)))
                o.WriteLine(string.Format(ci, "v {0} {1} {2}", p.X, p.Y, p.Z));
            bool hasUv = mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count == mesh.Positions.Count;
            bool hasNormals = mesh.Normals != null && mesh.Normals.Count == mesh.Positions.Count;
            if (hasUv)
                foreach (var t in mesh.TextureCoordinates) o.WriteLine(string.Format(ci, "vt {0} {1}", t.X, 1 - t.Y));
            if (hasNormals)
                foreach (var n in mesh.Normals.Select(n => transform.Transform(n))) o.WriteLine(string.Format(ci, "vn {0} {1} {2}", n.X, n.Y, n.Z));
            var tri = mesh.TriangleIndices;
            int count = tri.Count > 0 ? tri.Count : mesh.Positions.Count;
            string Corner(int i)
            {
                int k = tri.Count > 0 ? tri[i] : i;
                int v = k + writer.VertexBase, vt = k + writer.UvBase, vn = k + writer.NormalBase;
                return hasUv && hasNormals ? v + "/" + vt + "/" + vn : hasUv ? v + "/" + vt : hasNormals ? v + "//" + vn : v.ToString(ci);
            }
            for (int t = 0; t + 2 < count; t += 3) o.WriteLine("f {0} {1} {2}", Corner(t), Corner(t + 1), Corner(t + 2));
            writer.VertexBase += mesh.Positions.Count;
            if (hasUv) writer.UvBase += mesh.Positions.Count;
            if (hasNormals) writer.NormalBase += mesh.Positions.Count;
        }

        protected override void Close(ObjWriters writer)
        {
            writer.Obj.Flush();
            if (writer.Mtl != null) File.WriteAllText(Path.Combine(TextureFolder, "materials.mtl"), writer.Mtl.ToString());
        }

        private static Color DiffuseColor(Material material)
        {
            switch (material)
            {
                case DiffuseMaterial d when d.Brush is SolidColorBrush s: return s.Color;
                case MaterialGroup g:
                    foreach (var child in g.Children) if (child is DiffuseMaterial) return DiffuseColor(child);
                    break;
            }
            return Colors.Gray;
        }
    }
}

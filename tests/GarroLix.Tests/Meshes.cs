/*
 * Builds the shared test inputs. It makes closed meshes by extruding (x, z) outlines along y, with
 * an optional refine step that splits triangles, and turns meshes into STL files or AlbFile
 * records. It also builds a small case of two horseshoe gums with four box teeth each, plus the
 * JSON of one saved setup for it. LoadCase combines these into a MainModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using GarroLix;
using GarroLix.Common;
using GarroLix.Tools;

// Small closed meshes, STL files and a small case for the tests.
static class Meshes
{
    /// <summary>
    /// The box's x–z rectangle is extruded from min.y to max.y, giving 8 vertices and 12 triangles.
    /// </summary>
    public static DMesh3 Box(Vector3d min, Vector3d max) =>
        Prism(new[] { new Vector2d(min.x, min.z), new Vector2d(max.x, min.z), new Vector2d(max.x, max.z), new Vector2d(min.x, max.z) },
              new[] { new[] { 0, 1, 2, 3 } }, min.y, max.y);

    // A horseshoe slab between y0 and y1: 40 wide (x), 30 deep (z), open towards +z, with 8-wide arms and front.
    public static DMesh3 Arch(double y0, double y1)
    {
        // Points 0–3 run along the back. Points 4–7 outline the right arm and 8–11 the left arm,
        // joined at the back by quads through 7 and 8.
        double[] x = { -20, -12, 12, 20, 20, 20, 12, 12, -12, -12, -20, -20 }, z = { -15, -15, -15, -15, -7, 15, 15, -7, -7, 15, 15, -7 };
        return Prism(x.Select((v, i) => new Vector2d(v, z[i])).ToArray(),
            new[] { new[] { 0, 1, 8, 11 }, new[] { 1, 2, 7, 8 }, new[] { 2, 3, 4, 7 }, new[] { 11, 8, 9, 10 }, new[] { 7, 4, 5, 6 } }, y0, y1);
    }

    // Extrudes an outline (x, z) from y0 to y1; the caps are quads of outline points. Faces point outwards.
    static DMesh3 Prism(Vector2d[] o, int[][] caps, double y0, double y1)
    {
        // Vertices 0..n−1 form the y0 ring and n..2n−1 the y1 ring. Each cap quad becomes two
        // triangles, and the y1 copy is wound the other way.
        var m = new DMesh3();
        int n = o.Length;
        foreach (var y in new[] { y0, y1 })
            foreach (var p in o) m.AppendVertex(new Vector3d(p.x, y, p.y));
        var tris = new List<Index3i>();
        foreach (var q in caps)
            tris.AddRange(new[] { new Index3i(q[0], q[1], q[2]), new Index3i(q[0], q[2], q[3]), new Index3i(n + q[0], n + q[2], n + q[1]), new Index3i(n + q[0], n + q[3], n + q[2]) });
        // Each outline edge gives two side triangles. The modulo closes the ring from the last
        // point back to point 0.
        for (int i = 0; i < n; i++)
            tris.AddRange(new[] { new Index3i((i + 1) % n, i, n + i), new Index3i((i + 1) % n, n + i, n + (i + 1) % n) });
        // This sums a·(b × c) over all triangles, which is six times the signed volume. If it is
        // negative, every triangle is flipped so the faces point outwards, whichever way the
        // outline runs.
        double vol = tris.Sum(t => m.GetVertex(t.a).Dot(m.GetVertex(t.b).Cross(m.GetVertex(t.c))));
        foreach (var t in tris) m.AppendTriangle(vol > 0 ? t : new Index3i(t.a, t.c, t.b));
        MeshNormals.QuickCompute(m);
        return m;
    }

    // Splits every triangle into four, rounds times.
    public static DMesh3 Refine(DMesh3 m, int rounds)
    {
        for (int r = 0; r < rounds; r++)
        {
            var o = new DMesh3();
            foreach (var v in m.Vertices()) o.AppendVertex(v);
            // Midpoints are keyed by the sorted vertex pair. The two triangles sharing an edge
            // then reuse one midpoint, so the mesh stays closed.
            var mid = new Dictionary<(int, int), int>();
            int Mid(int a, int b)
            {
                var k = (Math.Min(a, b), Math.Max(a, b));
                if (!mid.TryGetValue(k, out int v)) mid[k] = v = o.AppendVertex((m.GetVertex(a) + m.GetVertex(b)) * 0.5);
                return v;
            }
            foreach (var t in m.Triangles())
            {
                int ab = Mid(t.a, t.b), bc = Mid(t.b, t.c), ca = Mid(t.c, t.a);
                // The three corner triangles keep their parent's winding, and the centre one joins
                // the three midpoints. A box refined twice goes from 12 to 48 to 192 triangles.
                o.AppendTriangle(t.a, ab, ca); o.AppendTriangle(ab, t.b, bc); o.AppendTriangle(ca, bc, t.c); o.AppendTriangle(ab, bc, ca);
            }
            m = o;
        }
        MeshNormals.QuickCompute(m);
        return m;
    }

    public static string NewDir()
    {
        // A GUID in the name gives each call a fresh, empty folder.
        var dir = Path.Combine(Path.GetTempPath(), "gxt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Stl(string path, DMesh3 m)
    {
        // The STL is written in binary form.
        StandardMeshWriter.WriteMesh(path, m, new WriteOptions { bWriteBinary = true });
        return path;
    }

    /// <summary>
    /// Positions are written as invariant-culture "x,y,z" strings and the normals are left empty.
    /// The triangles form a flat index list, three indices per triangle.
    /// </summary>
    public static AlbFile Alb(string name, string id, Arches arch, DMesh3 m) => new AlbFile
    {
        ObjectName = name, ObjectId = id, Arch = arch,
        Geometry = new GalronexStringGeometry
        {
            Positions = m.Vertices().Select(v => FormattableString.Invariant($"{v.x},{v.y},{v.z}")).ToList(),
            Normals = new List<string>(),
            Triangles = m.Triangles().SelectMany(t => new[] { t.a, t.b, t.c }).ToList()
        }
    };

    // Upper and lower gum slabs (y 5..14 and -14..-5) with four box teeth each (y 1..7 and -7..-1), set unevenly
    // along the arch.
    public static readonly int[] UpperTeeth = { 3, 8, 9, 14 }, LowerTeeth = { 19, 24, 25, 30 };
    /// <summary>
    /// These are the (x, z) centres of the four teeth, in arch order. An upper tooth and its lower
    /// partner share a centre.
    /// </summary>
    static readonly double[,] Spots = { { -16, 4 }, { -5, -11 }, { 3, -11.5 }, { 16.5, 6 } };

    public static GalronexCase CaseFile(int caseId)
    {
        // The gums are refined twice and the teeth once. Ids ub and lb name the gums, and u0–u3
        // and l0–l3 name the teeth.
        var files = new List<AlbFile> { Alb("Upper jaw", "ub", Arches.Upper, Refine(Arch(5, 14), 2)), Alb("Lower jaw", "lb", Arches.Lower, Refine(Arch(-14, -5), 2)) };
        for (int i = 0; i < 4; i++)
        {
            double x = Spots[i, 0], z = Spots[i, 1];
            // Each tooth is a 4 × 6 × 4 box around its spot, standing on the gum side of y = 0.
            files.Add(Alb("Tooth_" + UpperTeeth[i], "u" + i, Arches.Upper, Refine(Box(new Vector3d(x - 2, 1, z - 2), new Vector3d(x + 2, 7, z + 2)), 1)));
            files.Add(Alb("Tooth_" + LowerTeeth[i], "l" + i, Arches.Lower, Refine(Box(new Vector3d(x - 2, -7, z - 2), new Vector3d(x + 2, -1, z + 2)), 1)));
        }
        return new GalronexCase { CaseId = caseId, Files = files };
    }

    // One saved setup: every tooth has stages 0, 1 and 2, moving 0.5 along x per stage (stage 1 is the setup).
    public static string Revision(GalronexCase c, string[] attachments) =>
        "{\"Setup 3\":{\"Version\":\"1.5\",\"IsSetupPrep\":false,\"CloudItemRevisions\":[" + string.Join(",", c.Files.Where(f => f.ObjectName.StartsWith("Tooth")).Select(f =>
            "{\"ObjectID\":\"" + f.ObjectId + "\",\"Revision\":{\"ToothId\":\"UR1\",\"Attachments\":[" +
            string.Join(",", (f.ObjectId == "u0" ? attachments : new string[0]).Select(a => "{\"File\":\"" + a + "\",\"Transform\":\"identity\"}")) + "],\"Aligners\":{" +
            "\"0\":{\"Aligner\":\"identity\",\"Speed\":1},\"100\":{\"Aligner\":\"1,0,0,0,0,1,0,0,0,0,1,0,0.5,0,0,1\",\"Speed\":1,\"IsSetup\":true}," +
            "\"200\":{\"Aligner\":\"1,0,0,0,0,1,0,0,0,0,1,0,1,0,0,1\",\"Speed\":2}}}}")) + "]}}";

    // Tooth u0 carries the given attachments.
    public static MainModel LoadCase(int caseId, params string[] attachments)
    {
        var c = CaseFile(caseId);
        // The case number is the case id plus 20000000.
        return new MainModel(c, new CaseMetaData { CaseNumber = 20000000 + caseId, PatientName = "Ann Smith" }, Revision(c, attachments));
    }
}

/*
 * Builds horseshoe slabs, boxes and folders of STL files with the Meshes helpers, then checks what
 * JawModel finds and does. It checks which axis is the bite axis and which way each axis faces,
 * the offset inner wall of a hollowed shell, plane cuts with their boundary loop, hole filling and
 * the older cutter-plane search. MouthCavity and MainModel then run over folders whose file names
 * give each mesh its role, through loading, hollowing, export and print layout. Empty and missing
 * files go through the same paths, and the tests check that they yield no position and raise no
 * error.
 */
using System.IO;
using System;
using System.Linq;
using System.Threading.Tasks;
using g3;
using GarroLix;
using GarroLix.Common;
using GarroLix.Tools;
using Xunit;

// JawModel's mesh jobs and the folder jobs built on it, on a horseshoe slab (a jaw or aligner seen from its base).
public class JawTests
{
    /// <summary>
    /// Three points that all have y = 4 define the plane y = 4, which lies across the middle of a
    /// slab spanning y 0 to 10.
    /// </summary>
    static readonly Plane3d MidPlane = new Plane3d(new Vector3d(0, 4, 0), new Vector3d(1, 4, 0), new Vector3d(0, 4, 1));

    [Fact]
    public void ToothFolderLoadsIntoAMouthCavity()
    {
        var dir = Meshes.NewDir();
        Meshes.Stl(Path.Combine(dir, "Jaw_Lower.stl"), Meshes.Arch(-10, 0));
        Meshes.Stl(Path.Combine(dir, "Jaw_Upper.stl"), Meshes.Arch(0, 10));
        Meshes.Stl(Path.Combine(dir, "Impression_Lower.stl"), Meshes.Box(new Vector3d(0, 0, 0), new Vector3d(1, 1, 1)));
        // One tooth is expected upper and two lower; each refined box counts 48 triangles in the
        // aligner totals below.
        foreach (var n in new[] { 3, 20, 21 })
            Meshes.Stl(Path.Combine(dir, $"Tooth_{n}.stl"), Meshes.Refine(Meshes.Box(new Vector3d(n, 0, 0), new Vector3d(n + 1, 1, 1)), 1));
        var mouth = new MouthCavity(dir);
        Assert.Equal((1, 2), (mouth.UpperTeeth.Count, mouth.LowerTeeth.Count));
        Assert.Equal(12, mouth.LowerScan.TriangleCount);
        // The lower aligner joins the 44-triangle jaw with its two teeth: 44 + 2 × 48 = 140. Its
        // box reaches x 22 through tooth 21's box and y 1 through the teeth tops, above the slab
        // from −10 to 0.
        var lower = mouth.GetAligner(Arches.Lower);
        Assert.Equal(44 + 2 * 48, lower.TriangleCount);
        Assert.Equal(new AxisAlignedBox3d(new Vector3d(-20, -10, -15), new Vector3d(22, 1, 15)), BoundsUtil.Bounds(lower));
        Assert.Equal(44 + 48, mouth.GetAligner(Arches.Upper).TriangleCount);
    }

    [Fact]
    public void JawShellIsOffsetAndHollowed()
    {
        var jaw = new JawModel(Meshes.Stl(Path.Combine(Meshes.NewDir(), "Aligner_Lower_1.stl"), Meshes.Arch(0, 10)));
        // Rays from inside the horseshoe meet both arms and the front but not the open back (+z).
        Assert.True(jaw.position_founded);
        Assert.Equal((1, 0, 1, -1, 0), (jaw.axis, jaw.x_pos, jaw.y_pos, jaw.z_pos, jaw.Position));
        // The same slab turned to be thinnest along x is found on that axis.
        var turned = Meshes.Arch(0, 10);
        // Swapping x and y lays the slab on its side, so its thinnest extent moves from y to x.
        foreach (int v in turned.VertexIndices().ToList())
            turned.SetVertex(v, new Vector3d(turned.GetVertex(v).y, turned.GetVertex(v).x, turned.GetVertex(v).z));
        var side = new JawModel(turned);
        Assert.True(side.position_founded);
        Assert.Equal((0, 1, 0, -1), (side.axis, side.x_pos, side.y_pos, side.z_pos));
        // Hollow appends the inner wall after the original vertices, so ids from the old
        // MaxVertexID onward are the new wall. Offsetting 2 inward from the slab (−20..20, 0..10,
        // −15..15) gives −18..18, 2..8 and −13..13, within 0.35.
        var shell = jaw.Hollow(2);
        var inner = Enumerable.Range(jaw.Model.MaxVertexID, shell.MaxVertexID - jaw.Model.MaxVertexID).Select(shell.GetVertex).ToList();
        Assert.Equal(jaw.Model.Vertices(), shell.Vertices().Take(jaw.Model.VertexCount));
        var box = BoundsUtil.Bounds(inner);
        foreach (var (got, want) in new[] { (box.Min, new Vector3d(-18, 2, -13)), (box.Max, new Vector3d(18, 8, 13)) })
            Assert.True(got.Distance(want) < 0.35, $"{got} vs {want}");
    }

    [Fact]
    public void JawIsCutByAPlaneAndItsHolesAreFilled()
    {
        var jaw = new JawModel(Meshes.Arch(0, 10));
        jaw.CutModel(MidPlane, 1);
        // Triangles crossing the plane are split, so each lies on one side; the outline is one loop round the arch.
        Assert.All(jaw.Model.TriangleIndices(), t =>
        {
            var tri = jaw.Model.GetTriangle(t);
            var ys = new[] { tri.a, tri.b, tri.c }.Select(v => jaw.Model.GetVertex(v).y).ToArray();
            Assert.True(ys.All(y => y <= 4 + 1e-9) || ys.All(y => y >= 4 - 1e-9));
        });
        Assert.Single(jaw.Model.Loops);
        // Group 1 is the part below the plane; its top lies at y 4, and being closed shows the cut
        // opening was capped.
        var below = jaw.Model.ExtractMesh(1);
        Assert.True(below.IsClosed());
        Assert.Equal(4, BoundsUtil.Bounds(below).Max.y, 9);

        // A refined cube with its top triangles removed leaves one open rim for RemoveHoles to
        // close.
        var open = Meshes.Refine(Meshes.Box(new Vector3d(0, 0, 0), new Vector3d(4, 4, 4)), 1);
        foreach (var t in open.TriangleIndices().Where(t => open.GetTriCentroid(t).y > 3.99).ToList()) open.RemoveTriangle(t);
        var holed = new JawModel(open);
        holed.RemoveHoles();
        Assert.True(holed.Model.IsClosed());
    }

    [Fact]
    public void AlignerFolderIsHollowedJoinedAndExported()
    {
        var dir = Meshes.NewDir();
        Meshes.Stl(Path.Combine(dir, "Aligner_Lower_1.stl"), Meshes.Refine(Meshes.Arch(0, 10), 3));
        Meshes.Stl(Path.Combine(dir, "Aligner_Bar_1.stl"), Meshes.Box(new Vector3d(-5, 0, -20), new Vector3d(5, 4, -15)));
        Meshes.Stl(Path.Combine(dir, "Scan_Upper.stl"), Meshes.Arch(0, 10));
        var mm = new MainModel();
        mm.LoadAligners(dir);
        Assert.Equal((1, 1), (mm.LoadedAligners.Count, mm.AlignersBar.Count));
        // The cut keeps vertices from y 7.9 up to the open side at 10; the bar's vertices, all at
        // z −15 or below, are the only ones exempt.
        mm.MakeHollowToAligners(true);
        // The shell keeps the 2.1 rim at the open (+y) side, hollowed, and the bar joins it.
        Assert.True(mm.LoadedAligners[0].WasCutted);
        var aligner = mm.LoadedAligners[0].Model;
        Assert.All(aligner.Vertices(), v => Assert.True(v.y >= 7.9 - 1e-9 || v.z <= -15));
        // This vertex near y 8 sits inside the left arm, at least 2 in from its outer face at x
        // −20.
        Assert.Contains(aligner.Vertices(), v => v.y > 7.9 && v.y < 8.1 && v.x > -17.9 && v.x < -12.1);
        mm.ExportAligners(dir);
        var ready = StandardMeshReader.ReadMesh(Path.Combine(dir, "AlignExportToPrint", "Aligner_Lower_1_ready.stl"));
        Assert.Equal(aligner.TriangleCount, ready.TriangleCount);
        Assert.Equal(new AxisAlignedBox3d(new Vector3d(-20, 0, -20), new Vector3d(20, 10, 15)), BoundsUtil.Bounds(ready));

        // Print preparation adds to the loaded model itself, so it ends with more triangles than
        // the cut shell and matches the written file.
        mm.PrepareImpresion(dir, MeshPosition.Centered, MeshPosition.DownVertical, false);
        var print = StandardMeshReader.ReadMesh(Path.Combine(dir, "Impresions", "Aligner_Lower_1_readyCentered.stl"));
        Assert.Equal(mm.LoadedAligners[0].Model.TriangleCount, print.TriangleCount);
        Assert.True(print.TriangleCount > aligner.TriangleCount);
    }

    [Fact]
    public void EmptyOrMissingJawFilesGiveNoPosition()
    {
        var dir = Meshes.NewDir();
        // An empty mesh written to disk loads with no triangles, so no position, cutter plane,
        // text or mark can be placed on it.
        var empty = new JawModel(Meshes.Stl(Path.Combine(dir, "Aligner_Lower_1.stl"), new DMesh3()));
        var plane = new Plane3d();
        Assert.Equal((0, false, false), (empty.Model.TriangleCount, empty.position_founded, empty._GetCutterPlane(ref plane)));
        Assert.False(empty.AddText3D("AB", MeshPosition.Centered));
        Assert.False(empty.AddMark());
        // A path with no file behind it leaves both Model and FileName null.
        var missing = new JawModel(Path.Combine(dir, "Aligner_Lower_2.stl"));
        Assert.Equal((null, null, false), (missing.Model, missing.FileName, missing.position_founded));
        // The batch job takes the empty aligner through and writes it out empty.
        var mm = new MainModel();
        mm.LoadAligners(dir);
        mm.ExportAligners(dir);
        Assert.Equal(0, StandardMeshReader.ReadMesh(Path.Combine(dir, "AlignExportToPrint", "Aligner_Lower_1_ready.stl")).TriangleCount);
    }

    [Fact]
    public void OldCutterPlaneSearchEndsWhenNoRayCrossesTheBaseTwice()
    {
        // The slab's walls without its caps: the rays down the bite axis meet no surface.
        var walls = Meshes.Arch(0, 10);
        // Triangles whose normal is mostly along y are the top and bottom caps, so only the side
        // walls remain.
        foreach (int t in walls.TriangleIndices().ToList())
            if (Math.Abs(walls.GetTriNormal(t).y) > 0.5) walls.RemoveTriangle(t);
        var jaw = new JawModel(walls);
#pragma warning disable CS0618
        // The search runs on a worker task so that a loop that never ends fails after 60 s instead
        // of hanging the run. With a unit normal along y, Normal.y × Constant is the plane's
        // height, so −0.5 means y = −0.5, below the base face at 0.
        var search = Task.Run(() => { var plane = new Plane3d(); int axis = 0; return (jaw.GetCutterPlane(ref plane, ref axis), plane.Normal.y * plane.Constant, axis); });
#pragma warning restore CS0618
        Assert.True(search.Wait(60000));
        // With no thickness found, the plane lies 0.5 below the base face.
        Assert.Equal((true, -0.5, 1), search.Result);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g3;
using GarroLix.Tools;
using Xunit;
using G = GarroTor.GarroTors;

// Fixture bars come from Library\*.stl in the output (GarroLix ships them as plain boxes); a label is appended after
// the bar's own vertices.
public class BarTests
{
    static DMesh3 Library(string file) => StandardMeshReader.ReadMesh(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library", file));

    static AxisAlignedBox3d Bar(DMesh3 result, DMesh3 file) =>
        BoundsUtil.Bounds(result.VertexIndices().Where(v => v < file.MaxVertexID).Select(result.GetVertex));

    // Lettering 8 high or a QR code 8.4 high against the bar's back face, 0.2 above its middle, centred on the
    // bar or from its left end; the bar is stretched along X to the length.
    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public void StandardBarCarriesItsLabelOnTheBack(bool centered, int textType)
    {
        var file = Library("standard_bar.stl");
        var box = BoundsUtil.Bounds(file);
        var result = G.ComputeBarRequirementBaseForAligners("AB", textType, centered, 30);
        var bar = Bar(result, file);
        var label = Meshes.Appended(result, file);
        Assert.Equal(30, bar.Width, 6);
        Assert.Equal(box.Height, bar.Height, 6);
        Assert.Equal(textType == 0 ? 8 : 8.4, label.Height, 6);
        Assert.Equal(box.Min.z, label.Max.z, 6);
        Assert.Equal(box.Center.y + 0.2, label.Min.y, 6);
        Assert.Equal(centered ? box.Center.x : bar.Min.x, centered ? label.Center.x : label.Min.x, 6);
    }

    [Fact]
    public void StarBarWithoutTextIsTheBarAlone()
    {
        var file = Library("standard_bar_for_star.stl");
        var result = G.ComputeBarRequirementBaseForAligners("", 0, true, 0, true);
        Assert.Equal(file.VertexCount, result.VertexCount);
        Assert.Equal(BoundsUtil.Bounds(file), BoundsUtil.Bounds(result));
    }

    // The Aliwell set is the NewPridedor one: the main bar and three more in the list, in file order.
    [Fact]
    public void AliwellSetLoadsItsFourBars()
    {
        var aux = new List<DMesh3>();
        var main = G.ComputeNewAliwellAlignersBaseForAligners(aux);
        Assert.Equal(BoundsUtil.Bounds(Library("Renlatro_Positive_1.stl")), BoundsUtil.Bounds(main));
        Assert.Equal(new[] { 2, 3, 4 }.Select(i => BoundsUtil.Bounds(Library($"Renlatro_Positive_{i}.stl"))), aux.Select(m => BoundsUtil.Bounds(m)));
    }

    delegate bool Move(DMesh3 model, DMesh3 bar, Arches arch, double offX, double cutY, double offZ, out Matrix4f m);

    static readonly Dictionary<string, Move> Moves = new Dictionary<string, Move>
    {
        ["SelsaNo"] = G.moveSelsaNoBarToAlignerPosition,
        ["Weltera"] = G.moveWelteraBarToAlignerPosition,
        ["MaxFlex"] = (DMesh3 model, DMesh3 bar, Arches arch, double x, double y, double z, out Matrix4f m) =>
        {
            m = Matrix4f.Identity;
            return G.moveMaxFlexBarToAlignerPosition(model, bar, arch, x, y, z, ref m);
        },
        ["LanreNor"] = G.moveLanreNorBarToAlignerPosition,
        ["ALSDental"] = G.moveALSDentalBarToAlignerPosition,
        ["NewPridedor"] = G.moveNewPridedorBarToAlignerPosition,
        ["OrthoAutomation"] = G.moveOrthoAutomationToAlignerPosition,
    };

    static readonly DMesh3 Jaw = Meshes.Box(new Vector3d(-20, 0, -15), new Vector3d(20, 10, 15));
    static readonly DMesh3 Bar5 = Meshes.Box(new Vector3d(-10, -2, -1), new Vector3d(10, 5, 1));

    // These bars stand on the jaw's centre: the bar's top (y 5) meets the jaw's top (z 15) plus the z offset, the
    // bar's y = 0 plane lies at the cut height, and the upper bar is turned to face the other way along X.
    [Theory]
    [InlineData("SelsaNo")]
    [InlineData("Weltera")]
    [InlineData("MaxFlex")]
    public void CentredBarsMeetTheJawTop(string make)
    {
        foreach (var arch in new[] { Arches.Upper, Arches.Lower })
        {
            Assert.True(Moves[make](Jaw, Bar5, arch, 2, -3, 0.5, out Matrix4f m));
            var top = Meshes.Apply(m, new Vector3d(0, 5, 0));
            Assert.Equal(new Vector3d(2, -3, 15.5), top, new VectorComparer());
            var side = Meshes.Apply(m, new Vector3d(1, 5, 0));
            Assert.Equal(arch == Arches.Upper ? 1 : 3, side.x, 5);
        }
    }

    // The new placements follow their siblings on the slot found on the jaw.
    [Theory]
    [InlineData("ALSDental", "LanreNor")]
    [InlineData("OrthoAutomation", "NewPridedor")]
    public void SlotBarsMatchTheirSiblings(string make, string sibling)
    {
        foreach (var arch in new[] { Arches.Upper, Arches.Lower })
        {
            Moves[make](Jaw, Bar5, arch, 2, -3, 0.5, out Matrix4f m);
            Moves[sibling](Jaw, Bar5, arch, 2, -3, 0.5, out Matrix4f s);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    Assert.Equal(s[i, j], m[i, j], 5);
        }
        // On a jaw where no slot is found, the placements say so.
        Assert.False(Moves[make](new DMesh3(), Bar5, Arches.Upper, 2, -3, 0.5, out _));
        Assert.False(Moves[sibling](new DMesh3(), Bar5, Arches.Upper, 2, -3, 0.5, out _));
    }

    class VectorComparer : IEqualityComparer<Vector3d>
    {
        public bool Equals(Vector3d a, Vector3d b) => a.Distance(b) < 1e-5;
        public int GetHashCode(Vector3d v) => 0;
    }
}

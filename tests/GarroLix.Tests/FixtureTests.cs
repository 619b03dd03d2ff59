using System;
using System.Linq;
using g3;
using GarroLix.Common;
using GarroLix.Modeling;
using Xunit;

// Fixture bars and attachments loaded from the program's Library folder, and the QR tag.
public class FixtureTests
{
    static AxisAlignedBox3d Load(Action<AutomationBar> load)
    {
        var bar = new AutomationBar();
        load(bar);
        Assert.True(bar.Model.TriangleCount > 0);
        Assert.All(bar.Model.VertexIndices(), v => Assert.Equal(Colors.Orange, bar.Model.GetVertexInfo(v).c));
        return BoundsUtil.Bounds(bar.Model);
    }

    [Fact]
    public void FixtureBarsLoadFromTheLibraryInOrange()
    {
        var single = new Action<AutomationBar>[] { b => b.LoadDraraFenBar(), b => b.LoadStandardBar(), b => b.LoadStandardBar(true),
            b => b.LoadParaSolidAsStandardBar(), b => b.LoadJalvoLorBar(), b => b.LoadCandidBar(), b => b.LoadMaxFlexBar(), b => b.Load5XMBar(),
            b => b.LoadAlrovanAlignersBar(), b => b.LoadParaSolidBar(), b => b.LoadLanreNorAlignersBar() };
        Assert.All(single, l => Load(l));
        // Versions and fixture numbers pick their own meshes; any other number falls back to the default one.
        var families = new[] { (new Action<AutomationBar, int>((b, v) => b.LoadOrthoAutomationBar(v)), new[] { 40, 41, 42 }),
            ((b, v) => b.LoadWelteraAlignersBar(v), new[] { 0, 1, 2, 3 }), ((b, v) => b.LoadNewRenlatroAlignersBar(v), new[] { 0, 1, 2, 3 }) };
        foreach (var (load, numbers) in families)
        {
            var boxes = numbers.Select(v => Load(b => load(b, v))).ToList();
            Assert.Equal(numbers.Length, boxes.Distinct().Count());
            Assert.Equal(boxes[0], Load(b => load(b, 7)));
        }
        Assert.Equal(Load(b => b.LoadAlrovanAlignersBar()), Load(b => b.LoadAlrovanAlignersBar(42)));
    }

    [Fact]
    public void AttachmentsLoadTheirMeshFromTheLibrary()
    {
        var attachment = new Attachment("OCR Locator.stl");
        Assert.Equal(12, attachment.Model.TriangleCount);
        Assert.Null(new Attachment("no such attachment.stl").Model);
        Assert.Null(new Attachment(null).Model);
    }

    [Fact]
    public void QrTagHasOneBlockPerDarkModule()
    {
        var qr = new Qr3DBar("U1234503", 2);
        qr.Generate3DQrCode();
        int dark;
        using (var data = new QRCoder.QRCodeGenerator().CreateQrCode("U1234503", QRCoder.QRCodeGenerator.ECCLevel.L))
            dark = data.ModuleMatrix.Sum(row => row.Cast<bool>().Count(b => b));
        // A version-1 code: 21 x 21 modules of 1, 2 deep, read upright from +z.
        Assert.Equal(12 * dark, qr.QrMesh.TriangleCount);
        Assert.Equal(new AxisAlignedBox3d(Vector3d.Zero, new Vector3d(21, 21, 2)), BoundsUtil.Bounds(qr.QrMesh));
        Assert.Equal(Colors.Black, qr.QrMesh.GetVertexInfo(0).c);
        // A line through module (col, row) crosses a block's top and bottom when the module is dark.
        int Hits(int col, int row)
        {
            var hits = new System.Collections.Generic.List<Vector3d>();
            return MeshUtil.FindAllIntersections(qr.QrMesh, new Vector3d(col + 0.3, 20.6 - row, -1), new Vector3d(col + 0.3, 20.6 - row, 3), ref hits);
        }
        // The finder pattern in the top-left corner: dark rim, light ring, dark centre.
        Assert.Equal((2, 0, 2), (Hits(0, 0), Hits(1, 1), Hits(3, 3)));
    }
}

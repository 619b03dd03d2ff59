using System.IO;
using System.Linq;
using g3;
using GarroLix.Tools;
using Xunit;
using G = GarroTor.GarroTors;

// Labels on a slot 30 x 10 x 2 (x -15..15, y -5..5, z 0..2). Each line is scaled to the text size in height,
// whatever its glyphs, so the layout does not hang on the font.
public class SlotTests
{
    static readonly DMesh3 Slot = Meshes.Box(new Vector3d(-15, -5, 0), new Vector3d(15, 5, 2));

    static DMesh3 Label(string method, int textType)
    {
        switch (method)
        {
            case "Melrevia": return G.addTextToSlotMelrevia(Slot, "AB", 2, 1, textType);
            case "Weltera": return G.addTextToSlotWeltera(Slot, "ABEABEAB", Arches.Upper, 2, 1, textType);
            case "SelsaNo": return G.addTextToSlotSelsaNo(Slot, "A", "B", "E", 1, 2, textType);
            case "Candid": return G.addTextToSlotCandid(Slot, "AB", "A", "A", 2, 1, textType);
            default: return G.addTextToSlotPridedor(Slot, "AB", "A", 2, 1, textType);
        }
    }

    // minY and maxY of all lines together; every block is centred on x = 0 and the slot itself stays as it was.
    [Theory]
    [InlineData("Melrevia", -4, -2)]             // one line, its centre one height above the slot's bottom
    [InlineData("Weltera", 1.05, 6.05)]          // 7 characters over the rest, 1 apart, the block's bottom at 1.05
    [InlineData("SelsaNo", -1.25, 6.25)]         // three lines 0.75 apart, lifted by half the block minus one line
    [InlineData("Candid", -3.7, 2.2507)]         // the upper line and a lower row of two texts 10 apart
    [InlineData("Pridedor", -4.6, 4.9507)]       // two lines 3.8 high whatever the text size
    public void TextLinesLandOnTheSlot(string method, double minY, double maxY)
    {
        int slotVertices = Slot.VertexCount;
        DMesh3 result = Label(method, 0);
        var label = Meshes.Appended(result, Slot);
        Assert.Equal(minY, label.Min.y, 4);
        Assert.Equal(maxY, label.Max.y, 4);
        Assert.Equal(0, label.Center.x, 4);
        Assert.Equal(slotVertices, Slot.VertexCount);
    }

    // A QR code 7 high, square, sunk 0.1 into the slot's top; SelsaNo puts it 18 below the centre and first writes
    // the centred code to QR.stl in the working directory, the others put it 13 to the left.
    [Theory]
    [InlineData("Melrevia", -13, 0)]
    [InlineData("Weltera", -13, 0)]
    [InlineData("Candid", -13, 0)]
    [InlineData("Pridedor", -13, 0)]
    [InlineData("SelsaNo", 0, -18)]
    public void QrCodesLandOnTheSlot(string method, double x, double y)
    {
        File.Delete("QR.stl");
        var qr = Meshes.Appended(Label(method, 1), Slot);
        Assert.Equal(7, qr.Height, 6);
        Assert.Equal(7, qr.Width, 6);
        Assert.Equal(x, qr.Center.x, 6);
        Assert.Equal(y, qr.Center.y, 6);
        Assert.Equal(1.9, qr.Min.z, 6);
        Assert.Equal(method == "SelsaNo", File.Exists("QR.stl"));
    }

    // On a jaw whose bite axis is y, off centre in x and above it in y, the slot is turned half a turn about x through
    // its centre, then moved to the point less its height: its corner (-1, 0, 0) lands at (4, 10.25, 4).
    [Fact]
    public void SlotIsTurnedOnceOnTheJawsUpperSide()
    {
        var slot = Meshes.Box(new Vector3d(-1, 0, 0), new Vector3d(1, 2, 4));
        int corner = slot.VertexIndices().First(v => slot.GetVertex(v).Distance(new Vector3d(-1, 0, 0)) < 1e-9);
        var jaw = new GarroLix.Common.JawModel { position_founded = true, axis = 1, x_pos = 1, y_pos = 1 };
        G.MoveSTLSlot2IntersectionPosition(jaw, slot, new Vector3d(5, 10, 0));
        Assert.True(slot.GetVertex(corner).Distance(new Vector3d(4, 10.25, 4)) < 1e-6, slot.GetVertex(corner).ToString());
    }
}

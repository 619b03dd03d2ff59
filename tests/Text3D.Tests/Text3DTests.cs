using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using g3;
using Text3D;
using Xunit;

public class Text3DTests
{
    // Mono's libgdiplus draws fonts from a PrivateFontCollection as empty boxes, so once the job has loaded its font
    // file, the same file is taken by name through fontconfig, pointed here at the output's Font folder. Its Flatten
    // also drops the close mark of outlines that end in a curve (GDI+ keeps it), and FontGenerator keeps only closed
    // outlines, so the texts below use letters whose outlines end in a straight line ("A" in OCR-B; "A", "B", "E"
    // in OCR-A).
    static Text3DTests()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory, conf = Path.Combine(dir, "fonts.conf");
        File.WriteAllText(conf, "<?xml version=\"1.0\"?>\n<!DOCTYPE fontconfig SYSTEM \"fonts.dtd\">\n<fontconfig>\n" +
            "<include ignore_missing=\"yes\">/etc/fonts/fonts.conf</include>\n" +
            $"<dir>{Path.Combine(dir, "Font")}</dir>\n<cachedir>{Path.Combine(Path.GetTempPath(), "text3d-fontcache")}</cachedir>\n</fontconfig>\n");
        Environment.SetEnvironmentVariable("FONTCONFIG_FILE", conf);
    }

    static T WithFont<T>(T g, bool ocrA) where T : FontGenerator
    {
        if (ocrA) g.UseOCRAExtendedRegularFontFamily(); else g.UseOCRBFontFamily();
        if (Type.GetType("Mono.Runtime") != null) g.Family = new FontFamily(g.Family.Name);
        Assert.Equal(ocrA ? "OCR A Extended" : "OcrB", g.Family.Name);
        return g;
    }

    static DMesh3 SolidText(string text, bool ocrA) => WithFont(new SolidTextGenerator { Text = text, Size = 20, Depth = 2 }, ocrA).GetMesh();

    // GetMesh gives every triangle its own vertices, so edges are matched by position: on a closed, consistently
    // wound surface each edge is met once in each direction.
    static bool IsClosed(DMesh3 m)
    {
        var edges = new Dictionary<(Vector3d, Vector3d), int>();
        foreach (var t in m.Triangles())
            for (int j = 0; j < 3; j++)
            {
                var e = (m.GetVertex(t[j]), m.GetVertex(t[(j + 1) % 3]));
                edges[e] = edges.TryGetValue(e, out int n) ? n + 1 : 1;
            }
        return edges.All(kv => kv.Value == 1 && edges.TryGetValue((kv.Key.Item2, kv.Key.Item1), out int r) && r == 1);
    }

    [Theory, InlineData("A", false), InlineData("ABE", true)]
    public void SolidTextIsClosedAndGrowsWithTheText(string text, bool ocrA)
    {
        DMesh3 shortText = SolidText(text, ocrA), longText = SolidText(text + text + text, ocrA);
        Assert.True(IsClosed(shortText));
        Assert.True(IsClosed(longText));
        Assert.True(longText.TriangleCount >= 3 * shortText.TriangleCount);
        Assert.True(BoundsUtil.Bounds(longText).Width > 2.5 * BoundsUtil.Bounds(shortText).Width);
        Assert.Equal(2, BoundsUtil.Bounds(shortText).Depth, 6);
    }

    [Fact]
    public void RibbonTextStandsOnAPlateOfTheGivenSize()
    {
        var g = WithFont(new RibbonTextGenerator { Text = "AAA", Size = 20, Depth = 1, BaseDepth = 2, BaseLength = 60, BaseHeight = 30 }, false);
        var box = BoundsUtil.Bounds(g.GetMesh());
        Assert.Equal(60, box.Width, 6);
        Assert.Equal(30, box.Height, 6);
        Assert.Equal(3, box.Depth, 6);
    }

    [Fact]
    public void OutlinesKeepTheCountersAsHoles()
    {
        var g = WithFont(new FontGenerator(), false);
        var letters = g.GenerateText("AAA");
        Assert.Equal(3, letters.Count);
        Assert.All(letters, a => Assert.Single(a.Holes));
        Assert.True(letters.All(a => a.Outer.VertexCount > 10 && a.Outer.Area > a.Holes[0].Area));
    }
}

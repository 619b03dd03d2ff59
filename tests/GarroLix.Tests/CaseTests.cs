using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using g3;
using GarroLix;
using GarroLix.Common;
using GarroLix.Modeling;
using GarroLix.Tools;
using SyviNor.Models.ApiTools;
using Newtonsoft.Json;
using Xunit;

// MainModel's jobs on a small case: two horseshoe gums with four box teeth each and one saved setup of three stages.
public class CaseTests
{
    [Fact]
    public void CaseLoadsWithItsLastSetup()
    {
        var mm = Meshes.LoadCase(910001, "OCR Locator.stl", "not in the library.stl");
        Assert.Equal(new[] { Arches.Upper, Arches.Lower }, mm.Bases.Values.Select(b => b.Arch).ToArray());
        Assert.Equal(Meshes.UpperTeeth.Concat(Meshes.LowerTeeth).OrderBy(i => i), mm.Teeth.Values.Select(t => t.Index).OrderBy(i => i));
        Assert.Equal("Setup 3", mm.LastSetupName);
        Assert.Equal(1.5, mm.Version());
        // The stored version reads the same on a machine with a decimal comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.Equal(1.5, mm.Version()); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.True(mm.HasAligners && mm.Teeth.Values.All(t => t.Aligners.Count == 3));
        Assert.Equal(new[] { 0f, 0.5f, 1f }, Enumerable.Range(0, 3).Select(i => mm.Teeth["l2"].GetAlignerTransform(i).Row3.x));
        // The step from the previous stage: each stage moves the tooth 0.5 further.
        Assert.Equal(new[] { 0f, 0.5f, 0.5f }, Enumerable.Range(0, 3).Select(i => mm.Teeth["l2"].GetDeltaAlignerTransform(i).Row3.x));
        // An attachment whose mesh is not in the library is dropped.
        Assert.Equal("OCR Locator.stl", mm.Teeth["u0"].Attachments.Single().AttachmentFileName);
        // The upper gum is thinnest along y, so the bite axis is y; the teeth boxes and jaw boxes follow the meshes.
        Assert.True(mm.PositionFounded);
        Assert.Equal(1, mm.axis);
        Assert.Equal(7, mm.UpperTeethBox.Max.y);
        Assert.Equal(-14, mm.LowerJawBox.Min.y);
    }

    [Fact]
    public void BasesAreCutAtTheirCutterPlanes()
    {
        var mm = Meshes.LoadCase(910002);
        int upperTriangles = mm.Bases["ub"].ModifiedModel.TriangleCount;
        Assert.True(mm.CutBases(1, 1));
        // The planes lie 1 beyond the teeth, inside each gum's safety box; each cut keeps the gum's far side.
        Assert.Equal(8, mm.UpperCuttedPoint.y, 6);
        Assert.Equal(-8, mm.LowerCuttedPoint.y, 6);
        Assert.All(mm.Bases["ub"].CuttedModel.Vertices(), v => Assert.True(v.y >= 8 - 1e-9));
        Assert.All(mm.Bases["lb"].CuttedModel.Vertices(), v => Assert.True(v.y <= -8 + 1e-9));
        Assert.Equal(upperTriangles, mm.Bases["ub"].ModifiedModel.TriangleCount);
        Assert.True(mm.CutBase(Arches.Lower, 2.5));
        Assert.Equal(-9.5, mm.LowerCuttedPoint.y, 6);
        Assert.Equal(-9.5, BoundsUtil.Bounds(mm.Bases["lb"].CuttedModel).Max.y, 6);
    }

    [Fact]
    public void StagesGiveSectionsAndAPrintList()
    {
        var mm = Meshes.LoadCase(910003);
        var sections = mm.GetAlignersForSections();
        Assert.Equal(new[] { 0, 100, 200 }, sections.UpperArch.Keys);
        Assert.Equal(new[] { false, true, false }, sections.LowerArch.Values.Select(s => s.IsSetup));
        Assert.Equal(new[] { 1.0, 1, 2 }, mm.GetAlignersForSections(Arches.Upper).Values.Select(s => s.Speed));
        mm.BuildAlignerToPrintStrucForAllAligners();
        Assert.Equal(6, mm.AlignersToPrint.Count);
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, mm.AlignersToPrint.Select(a => a.AlignerIndex));
        Assert.Equal(mm.Bases.Values.Select(b => b.Arch), mm.AlignersToPrint.Take(2).Select(a => a.Arch));
        // A tooth that lacks a stage leaves it as the arch's other teeth set it.
        mm.Teeth["u3"].Aligners.RemoveLast();
        Assert.Equal(2, mm.GetAlignersForSections().UpperArch[200].Speed);
    }

    [Fact]
    public void GumPointsKeepTheTwoNearestTeethWithinTheDistance()
    {
        var mm = Meshes.LoadCase(910004);
        mm.ReComputeGumPoints(Arches.Upper, false, 3);
        mm.CalcTexturesCoords(Arches.Upper, false);
        var upper = mm.Bases["ub"];
        var points = mm.GumPoints[upper];
        Assert.NotEmpty(points);
        foreach (var kv in points)
        {
            Assert.InRange(kv.Value.Count, 1, 2);
            var gum = upper.ModifiedModel.GetVertex(kv.Key);
            foreach (var gp in kv.Value)
            {
                Assert.InRange(gp.Distance, 0, 3);
                Assert.Equal(gp.Distance, mm.Teeth[gp.ToothObjectId].Model.Vertices().Min(v => v.Distance(gum)), 4);
                Assert.InRange(gp.Percentage, 0, 100);
            }
        }
        // The lower arch keeps the 6-unit points the case was loaded with.
        Assert.Contains(mm.GumPoints[mm.Bases["lb"]].Values.SelectMany(l => l), gp => gp.Distance > 3);
        // Each gum vertex is shaded by its nearest tooth; the others by the far colour.
        Assert.Equal(upper.ModifiedModel.MaxVertexID, upper.TexturesCoordinates.Count);
        Assert.All(points, kv => Assert.Equal((float)kv.Value.Min(p => p.Distance).GetBaseTextureColor(), upper.TexturesCoordinates[kv.Key].x));
        Assert.Contains(upper.TexturesCoordinates, uv => uv.x == (float)1000.0.GetBaseTextureColor());
    }

    // A stage's aligner as RecordCompleteAligners would build it for stage 0: the gum with its teeth.
    static DMesh3Splitteable Aligner(MainModel mm, Arches arch)
    {
        var m = new DMesh3Splitteable();
        var e = new MeshEditor(m);
        e.AppendMesh(mm.Bases.Values.First(b => b.Arch == arch).Model);
        foreach (var t in mm.Teeth.Values.Where(t => t.Arch == arch)) e.AppendMesh(t.Model);
        return m;
    }

    static MainModel WithAligners(int caseId)
    {
        var mm = Meshes.LoadCase(caseId);
        mm.BaseAligners = new List<DMesh3Splitteable> { Aligner(mm, Arches.Lower), Aligner(mm, Arches.Upper) };
        mm.AlignersComputed = mm.CompletedAlignersComputed = true;
        return mm;
    }

    [Fact]
    public void AlignersAreHollowedAndCutAtTheirGum()
    {
        var mm = WithAligners(910005);
        mm.RecordHollowedAligners(2, 0.1);
        // Each keeps the 2.1 slab at the gum's far side, with the inner wall 2 inside the outer one.
        Assert.Equal(2, mm.HollowedAligners.Count);
        var lower = BoundsUtil.Bounds(mm.HollowedAligners[0]);
        var upper = BoundsUtil.Bounds(mm.HollowedAligners[1]);
        Assert.Equal((-14, -11.9), (lower.Min.y, Math.Round(lower.Max.y, 6)));
        Assert.Equal((11.9, 14), (Math.Round(upper.Min.y, 6), upper.Max.y));
        Assert.Contains(mm.HollowedAligners[0].Vertices(), v => Math.Abs(v.y + 12) < 0.3 && Math.Abs(v.x) < 17);
        Assert.Contains(mm.HollowedAligners[1].Vertices(), v => Math.Abs(v.y - 12) < 0.3 && Math.Abs(v.x) < 17);
    }

    [Fact]
    public void MarkTagsSitOnAToothFacingOut()
    {
        var mm = Meshes.LoadCase(910006);
        DMesh3 tag = null;
        // "4" is a straight-line glyph, so it has an outline under Mono's GDI+ too.
        string tooth = mm.GetTagForAligner(4, Arches.Upper, ref tag);
        Assert.Equal("u1", tooth);
        var box = BoundsUtil.Bounds(tag);
        Assert.Contains(mm.Teeth[tooth].Model.Vertices(), v => v.Distance(box.Center) < 1e-6);
        // The tag stands on the tooth's -x face, its relief 0.6 deep across the face.
        Assert.Equal(-7, box.Center.x, 6);
        Assert.Equal(0.6, box.Width, 5);
        Assert.True(box.Height > 1 && box.Depth > 1);
        var corner = mm.GetTagForAligner("u2", 0, 7);
        Assert.True(corner.TriangleCount > 0);
        Assert.True(BoundsUtil.Bounds(corner).Contains(mm.Teeth["u2"].Model.GetVertex(0)));
    }

    [Fact]
    public void TextLabelsAndGebissBarsJoinTheAligners()
    {
        var mm = WithAligners(910007);
        var before = mm.BaseAligners.Select(a => a.TriangleCount).ToArray();
        mm.ComputeText3DBaseForAligners("AB", MeshPosition.Centered);
        Assert.Equal(before[1] + mm.Text3DBase.TriangleCount, mm.BaseAligners[1].TriangleCount);
        Assert.True(mm.BaseAligners[0].TriangleCount > before[0]);
        before = mm.BaseAligners.Select(a => a.TriangleCount).ToArray();
        var fronts = mm.BaseAligners.Select(a => BoundsUtil.Bounds(a).Min.z).ToArray();
        // The bar (the library's 12-triangle Gebiss bar with the lettering) is set against each aligner's front.
        mm.AddQR3DBaseToAligners("ABE", MeshPosition.Centered);
        for (int i = 0; i < 2; i++)
        {
            Assert.True(mm.BaseAligners[i].TriangleCount >= before[i] + 12);
            Assert.True(BoundsUtil.Bounds(mm.BaseAligners[i]).Min.z < fronts[i] - 1);
        }
    }

    [Fact]
    public void RevisionsAreReadPlainWrappedOrPackedAndTheLastSetupWins()
    {
        const string items = "[{\"ObjectID\":\"WireUpper\",\"Revision\":{}}]";
        string Setup(string name, bool prep, string date, string list) => $"\"{name}\":{{\"Version\":\"2\",\"IsSetupPrep\":{(prep ? "true" : "false")},\"SavedDate\":\"{date}\",{list}}}";
        // The packed form: the text's length, then its gzip stream, in base64.
        var bytes = Encoding.UTF8.GetBytes(items);
        var packed = new MemoryStream();
        packed.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        using (var gz = new GZipStream(packed, CompressionMode.Compress, true)) gz.Write(bytes, 0, bytes.Length);
        string plain = "{" + Setup("Setup 2", true, "2024-03-01", "\"CloudItemRevisions\":" + items) + "," +
                       Setup("Setup 10", false, "2024-01-01", "\"CloudItemRevisionsCompressed\":\"" + Convert.ToBase64String(packed.ToArray()) + "\"") + "," +
                       Setup("Setup 9", false, "2024-02-01", "\"CloudItemRevisions\":[]") + "}";
        string wrapped = JsonConvert.SerializeObject(new { Data = "{\"tablename\":\"CloudRevisions\",\"data\":" + plain + "}" });
        foreach (var data in new[] { plain, wrapped })
        {
            var revisions = new ApiHelper().ReadRevisions(data);
            Assert.Equal(new[] { "Setup 2", "Setup 10", "Setup 9" }, revisions.Keys);
            Assert.Equal("WireUpper", revisions["Setup 10"].CloudItemRevisions.Single().ObjectID);
            var mm = new MainModel { CloudRevisions = revisions };
            Assert.Equal(2, mm.Version());
            Assert.Equal("Setup 2", mm.LastSetupName);
            mm.OpenLastRevision();
            Assert.Equal("Setup 10", mm.LastSetupName);
        }
    }
}

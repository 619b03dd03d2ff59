/*
 * Runs AlbManager and AzureHelpers on real archives and JSON case files written into temp folders.
 * AlbManager takes a case.alb archive holding one case.alb entry and writes a password-sealed copy
 * into a Reduced folder beside it. It refuses foreign archives without leaving that folder.
 * AzureHelpers reads the case file into named meshes. It also unpacks downloaded temp zips into
 * the case folder with their checksum. Both work from the shared temp AViewer\<case id> folder, so
 * each test uses its own case id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using g3;
using GarroLix;
using GarroLix.Models;
using GarroLix.Revision;
using GarroLix.Tools;
using Ionic.Zip;
using Newtonsoft.Json;
using Xunit;

// ALB case files: the sealed (password-protected) archive AlbManager rewrites, and the case file and downloaded
// archives AzureHelpers reads from the case's temp folder.
public class AlbTests
{
    /// <summary>
    /// Writes a one-entry archive named case.alb into dir and returns its path. With a password,
    /// the entry is encrypted with WinZip AES-256.
    /// </summary>
    static string Archive(string dir, string entry, string content, string password = null)
    {
        var path = Path.Combine(dir, "case.alb");
        using (var zip = new ZipFile())
        {
            if (password != null) { zip.Password = password; zip.Encryption = EncryptionAlgorithm.WinZipAes256; }
            zip.AddEntry(entry, content);
            zip.Save(path);
        }
        return path;
    }

    [Fact]
    public void AlbArchiveIsRewrittenSealedUnderReduced()
    {
        var dir = Meshes.NewDir();
        // A 4 × 6 × 4 box refined twice, so its 12 triangles become 192.
        var mesh = Meshes.Refine(Meshes.Box(new Vector3d(0, 0, 0), new Vector3d(4, 6, 4)), 2);
        // The entry's text is a JSON array holding a single upper tooth.
        Archive(dir, "case.alb", JsonConvert.SerializeObject(new[] { Meshes.Alb("Tooth_8", "t8", Arches.Upper, mesh) }));
        new AlbManager().ProcessFolder(dir);
        var sealedPath = Path.Combine(dir, "Reduced", "case.alb");
        long size;
        using (var zip = ZipFile.Read(sealedPath))
        {
            var entry = zip.Single();
            // The sealed copy keeps the entry name, and opening it without the password fails.
            Assert.Equal(("case.alb", EncryptionAlgorithm.WinZipAes256), (entry.FileName, entry.Encryption));
            Assert.Throws<BadPasswordException>(() => entry.Extract(Stream.Null));
            size = entry.UncompressedSize;
        }
        // The code opens its own sealed copy again, and the case inside comes out the same.
        new AlbManager().ProcessAlbFile(sealedPath);
        // The second pass writes beside the file it was given, so the result lands in
        // Reduced\Reduced.
        using (var zip = ZipFile.Read(Path.Combine(dir, "Reduced", "Reduced", "case.alb")))
            Assert.Equal(size, zip.Single().UncompressedSize);
        // Nothing unpacked is left behind in dir.
        Assert.Equal(new[] { "case.alb", "Reduced" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void AlbArchiveWithAnotherPasswordOrNoCaseFileIsRefused()
    {
        var dir = Meshes.NewDir();
        // A foreign password and an archive without a case.alb entry fail with different
        // exceptions.
        Assert.Throws<BadPasswordException>(() => new AlbManager().ProcessAlbFile(Archive(dir, "case.alb", "[]", "not the archive password")));
        Assert.Throws<InvalidOperationException>(() => new AlbManager().ProcessAlbFile(Archive(dir, "notes.txt", "[]")));
        // Neither refusal creates the Reduced folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "Reduced")));
    }

    [Fact]
    public void CaseFileIsReadIntoNamedMeshes()
    {
        const int caseId = 930001;
        var tooth = Meshes.Alb(null, "t", Arches.Upper, Meshes.Box(new Vector3d(0, 0, 0), new Vector3d(1, 1, 1)));
        // There are eight "u,0" strings, one for each box vertex, so vertex 5 reads (5, 0).
        tooth.Geometry.TextureCoordinates = Enumerable.Range(0, 8).Select(i => $"{i},0").ToList();
        tooth.ParentTheModel = new TheModel { ModelType = ModelTypes.Tooth, Arch = Arches.Upper };
        var gum = Meshes.Alb("", "g", Arches.Lower, Meshes.Arch(0, 5));
        gum.ParentTheModel = new TheModel { ModelType = ModelTypes.Base, Arch = Arches.Lower };
        var named = Meshes.Alb("Tooth_12", "n", Arches.Upper, Meshes.Box(new Vector3d(2, 0, 0), new Vector3d(3, 1, 1)));
        named.ParentTheModel = tooth.ParentTheModel;
        // The case folder is named the way AzureHelpers names it.
        var folder = Path.GetTempPath() + "AViewer" + "\\" + caseId + "\\";
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "1 A U 0.ver1.arc"), JsonConvert.SerializeObject(new GalronexCase { CaseId = caseId, Files = new List<AlbFile> { tooth, gum, named } }));

        var meshes = new AzureHelpers(caseId).ReadFile().ToList();
        // A null name comes out as Tooth_0 and the empty lower name as Tooth_LowerJaw, while a
        // given name is kept.
        Assert.Equal(new[] { "Tooth_0", "Tooth_LowerJaw", "Tooth_12" }, meshes.Select(m => m.Name));
        Assert.Equal(new[] { Arches.Upper, Arches.Lower, Arches.Upper }, meshes.Select(m => m.Arch).ToArray());
        // A box has 12 triangles. The horseshoe has 44: its caps hold 5 quads, giving 20, and its
        // 12 sides give 24.
        Assert.Equal(new[] { 12, 44, 12 }, meshes.Select(m => m.Mesh.TriangleCount));
        Assert.Equal(new Vector2f(5, 0), meshes[0].Mesh.GetVertexUV(5));
        Assert.False(meshes[1].Mesh.HasVertexUVs);
        // Reading is lazy: a case without its file fails only when the meshes are taken.
        var missing = new AzureHelpers(caseId + 1).ReadFile();
        Assert.ThrowsAny<IOException>(() => missing.First());
    }

    [Fact]
    public void DownloadedArchivesAreUnpackedWithTheirChecksum()
    {
        const int caseId = 930002;
        var helper = new AzureHelpers(caseId);
        var temp = Path.Combine(Meshes.NewDir(), "1 G U 0.zipTemp");
        using (var zip = new ZipFile()) { zip.AddEntry("1 G U 0.json", "{}"); zip.AddEntry("parts/1 G L 0.json", "[]"); zip.Save(temp); }
        // The checksum bytes are ASCII, and the test expects them back as that same text.
        var file = new CloudData { Name = "1 G U 0.zip", LocalTempFile = temp, MD5 = Encoding.ASCII.GetBytes("0123abcd") };
        Assert.True(helper.UnZipTempFiles(new List<CloudData> { file }));
        var folder = Path.Combine(Path.GetTempPath(), "AViewer", caseId.ToString());
        Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "1 G U 0.ver1.arc")));
        // An entry stored in a folder is unpacked beside the others.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(folder, "1 G L 0.ver1.arc")));
        Assert.Equal("0123abcd", File.ReadAllText(Path.Combine(folder, "1 G U 0.ver1.MD5")));
        // The downloaded temp file is removed once it is unpacked.
        Assert.False(File.Exists(temp));
    }
}

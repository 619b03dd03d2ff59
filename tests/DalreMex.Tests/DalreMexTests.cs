using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using DalreMex;
using Ionic.Zip;
using Newtonsoft.Json;
using Xunit;

// Only WPF-free jobs of the program: System.Windows.Point comes from WindowsBase, which Mono ships.
public class DalreMexTests
{
    [Fact]
    public void Spline2PassesThroughItsPointsAndIsUndefinedOutside()
    {
        var points = new[] { new Point(3, 9), new Point(0, 0), new Point(1, 1), new Point(2, 4) };
        var spline = new Spline2(points);
        foreach (var p in points)
            Assert.Equal(p.Y, spline.GetValue(p.X), 6);
        var mid = spline.GetValue(1.5);
        Assert.InRange(mid, 1.0, 4.0);
        Assert.True(double.IsNaN(spline.GetValue(-1)));
    }

    [Fact]
    public void CubicApproximationOfAStraightLineIsItsEnds()
    {
        var line = new Polynomial(new double[] { 1, 2, 0, 0 });
        var points = CubicPolynomialPolylineApproximation.Approximate(line, 0, 5, 0.01);
        Assert.Equal(new[] { new Point(0, 1), new Point(5, 11) }, points.ToArray());
    }

    [Fact]
    public void CubicApproximationPointsLieOnTheCurve()
    {
        var cubic = new Polynomial(new double[] { 0, -3, 0, 1 });
        var points = CubicPolynomialPolylineApproximation.Approximate(cubic, -2, 2, 0.01);
        Assert.True(points.Count > 2);
        Assert.Equal(-2, points.First().X, 6);
        Assert.Equal(2, points.Last().X, 6);
        foreach (var p in points)
            Assert.Equal(cubic.GetValue(p.X), p.Y, 6);
    }

    [Fact]
    public void CasesZipperUnzipsAZippedCaseOnce()
    {
        var caseId = new Random().Next(100000, 999999);
        var path = Path.GetTempPath() + "AViewer";
        Directory.CreateDirectory(path);
        var zipFile = Path.Combine(path, caseId + ".zip");
        var caseFolder = Path.Combine(path, caseId.ToString());
        using (var zip = new ZipFile())
        using (var bytes = new MemoryStream())
        {
            zip.AddEntry("case.txt", "tooth data");
            zip.Save(bytes);
            File.WriteAllBytes(zipFile, bytes.ToArray());
        }
        var zipper = new CasesZipper();
        Assert.True(zipper.IsCaseZipped(caseId));
        zipper.UnZipCase(caseId);
        Assert.False(zipper.IsCaseZipped(caseId));
        Assert.Equal("tooth data", File.ReadAllText(Path.Combine(caseFolder, "case.txt")));
        Directory.Delete(caseFolder, true);
    }

    // Against the backend stand-in that .ci/run starts, where the program's settings point by default.
    [Fact]
    public void CaseRevisionsLoadFromTheCaseService()
    {
        var caseId = 4000000 + new Random().Next(900000);
        var api = DalreMex.Properties.Settings.Default.ApiBaseAddress.TrimEnd('/');
        var row = "{\"tablename\":\"CloudRevisions\",\"uniqueid\":\"" + caseId + "\",\"data\":{\"Setup 1\":{\"SetupName\":\"Setup 1\",\"UserName\":\"labtech\",\"CloudItemRevisions\":[{\"ObjectID\":\"WireUpper\",\"Revision\":{}}]}}}";
        using (var client = new HttpClient())
            client.PostAsync(api + "/api/BigData/DynamicBigData", new StringContent(row, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        // The body MainViewModel.LoadRevisionsFromCloud sends, and its reading of the answer.
        ServiceResponse<string> Load(int id) => HttpRequestManager.httpCaseService.GetRevisionsAsync(Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(
            new { CaseInfo = new { SessionId = "s1", Client = "Desktop", CaseId = id, UserId = "doctor@example.com", Role = "Doctor" } }))).Result;
        var response = Load(caseId);
        Assert.Equal(0, response.Code);
        // The program reads Data with MainViewModel.Decompress into its CloudRevision types, which load WPF types:
        // the UTF-8 length, then gzip.
        var packed = Convert.FromBase64String(response.Data);
        string json;
        using (var reader = new StreamReader(new System.IO.Compression.GZipStream(new MemoryStream(packed, 4, packed.Length - 4), System.IO.Compression.CompressionMode.Decompress)))
            json = reader.ReadToEnd();
        Assert.Equal(Encoding.UTF8.GetByteCount(json), BitConverter.ToInt32(packed, 0));
        var setup = Newtonsoft.Json.Linq.JObject.Parse(json)["Setup 1"];
        Assert.Equal("labtech", (string)setup["UserName"]);
        Assert.Equal("WireUpper", (string)setup["CloudItemRevisions"].Single()["ObjectID"]);

        // An unknown case: the service's 404 comes back as its code, which the caller takes as a failure.
        Assert.Equal(404, Load(caseId + 1).Code);
    }
}

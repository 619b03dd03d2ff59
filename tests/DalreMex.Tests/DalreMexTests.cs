/*
 * Covers the program's plain calculations and one file job: the spline built from points, the
 * cubic-to-polyline approximation, and CasesZipper unpacking a zipped case in the temp AViewer
 * folder. Only the zip test touches the disk, and it deletes the case folder it unpacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using DalreMex;
using Ionic.Zip;
using Xunit;

// Only WPF-free jobs of the program: System.Windows.Point comes from WindowsBase, which Mono ships.
public class DalreMexTests
{
    [Fact]
    public void Spline2PassesThroughItsPointsAndIsUndefinedOutside()
    {
        // The points are given out of x order, and the spline must still pass through each of them
        // on y = x².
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
        // The coefficients run from the constant up, so this is 1 + 2x. From 0 to 5 it runs from
        // (0, 1) to (5, 11), and a straight line needs no points between its ends.
        var line = new Polynomial(new double[] { 1, 2, 0, 0 });
        var points = CubicPolynomialPolylineApproximation.Approximate(line, 0, 5, 0.01);
        Assert.Equal(new[] { new Point(0, 1), new Point(5, 11) }, points.ToArray());
    }

    [Fact]
    public void CubicApproximationPointsLieOnTheCurve()
    {
        // This is x³ − 3x: it gives −2 at −2 and 2 at 2, and it bends in between, so more than two
        // points are needed.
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
        // The zip is written straight into the folder that CasesZipper searches. Once UnZipCase
        // has run, the case no longer counts as zipped.
        Assert.True(zipper.IsCaseZipped(caseId));
        zipper.UnZipCase(caseId);
        Assert.False(zipper.IsCaseZipped(caseId));
        Assert.Equal("tooth data", File.ReadAllText(Path.Combine(caseFolder, "case.txt")));
        Directory.Delete(caseFolder, true);
    }
}

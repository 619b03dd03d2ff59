/*
 * Checks order id conversions, temp paths, tooth numbering and small string, exception and file
 * helpers.
 */
using System;
using System.IO;
using TorviLio;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void PublicIdAndContainerIdConvertBothWays()
    {
        // A bare public id gains the container prefix (12345 gives 2012345), while 2012345 and
        // 1999999999 come back unchanged.
        Assert.Equal(2012345, 12345.GetOrderContainer());
        Assert.Equal(2012345, 2012345.GetOrderContainer());
        // The reverse drops the millions prefix whatever its digit, so 6012345 also gives 12345,
        // and 20 stays 20.
        Assert.Equal(12345, 2012345.GetOrderPublicId());
        Assert.Equal(12345, 6012345.GetOrderPublicId());
        Assert.Equal(20, 20.GetOrderPublicId());
        Assert.Equal(1999999999, 1999999999.GetOrderContainer());
    }

    [Fact]
    public void CaseTempPathIsUnderTheViewerTempFolder()
    {
        Assert.Equal(Path.Combine(Path.GetTempPath(), "AViewer"), Utils.GetTempPath);
        // The case folder is appended with a literal backslash, not Path.Combine.
        Assert.Equal(Utils.GetTempPath + "\\77", Utils.GetCaseTempPath(77));
    }

    [Fact]
    public void ToothNumbersMapToQuadrantCodesAndIndexes()
    {
        var angles = new int[32];
        for (var i = 0; i < 32; i++) angles[i] = i * 10;
        // With angles[i] = i * 10 the angle is taken at the tooth number less one (tooth 9 gives
        // 80), while the index runs backwards through the upper right, so tooth 1 gives 7.
        var ur8 = 1.ToGalronexToothIndexer(angles);
        Assert.Equal(("UR8", 7, 0), (ur8.ToothId, ur8.ToothIndex, ur8.Angle));
        var ul1 = 9.ToGalronexToothIndexer(angles);
        Assert.Equal(("UL1", 8, 80), (ul1.ToothId, ul1.ToothIndex, ul1.Angle));
        var ll8 = 17.ToGalronexToothIndexer(angles);
        Assert.Equal(("LL8", 31), (ll8.ToothId, ll8.ToothIndex));
        var lr8 = 32.ToGalronexToothIndexer(angles);
        Assert.Equal(("LR8", 23, 310), (lr8.ToothId, lr8.ToothIndex, lr8.Angle));
        Assert.Null(0.ToGalronexToothIndexer(angles));
        Assert.Null(33.ToGalronexToothIndexer(angles));
        Assert.Null((-1).ToGalronexToothIndexer(angles));
    }

    [Fact]
    public void ExtensionHelpers()
    {
        var ex = new InvalidOperationException("outer", new ArgumentException("inner"));
        Assert.Equal("outer" + Environment.NewLine + "inner", ex.GetAllMessages());

        Assert.Equal("/x/case.stl", "/x/case (2).stl".RemoveRepair());
        Assert.Equal("/x/case.stl", "/x/case.stl".RemoveRepair());

        var file = Path.GetTempFileName();
        Assert.False(new FileInfo(file).IsFileLocked());
        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.True(new FileInfo(file).IsFileLocked());
        File.Delete(file);
        // Any file that cannot be opened counts as locked, including a deleted one.
        Assert.True(new FileInfo(file).IsFileLocked());
    }
}

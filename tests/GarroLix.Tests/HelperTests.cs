/*
 * Checks the naming rules of CaseFileData and CaseMetaData, the grid-keyed
 * GalronexOrderedStringDictionary and the FileList lookup by name.
 */
using System.Collections.Generic;
using GarroLix.Common;
using GarroLix.Revision;
using GarroLix.Tools;
using Xunit;

// The case, bed-job file and file-list helpers.
public class HelperTests
{
    [Fact]
    public void AlignerFilesAreNamedAndTaggedFromTheCase()
    {
        var file = new CaseFileData { CaseId = 2070529, Arch = "L", AlignerNumber = 3, PatientName = "Dana Fielding" };
        // A two-word name gives its initial, a dot and four capital letters of the surname. The
        // case id keeps its last five digits, so 2070529 gives 70529.
        Assert.Equal(("Lower_Aligner_3.stl", "D.FIEL-L-70529-3"), (file.FileName, file.Tag));
        file.PatientName = " Dana Fielding";
        Assert.Equal("D.FIEL-L-70529-3", file.Tag);
        file = new CaseFileData { CaseId = 6012, Arch = "U", AlignerNumber = 12, PatientName = "Cherilyn" };
        // A one-word name keeps six letters as written. 6012 is shorter than five digits and stays
        // whole.
        Assert.Equal(("Upper_Aligner_12.stl", "Cheril-U-6012-12"), (file.FileName, file.Tag));
        Assert.Equal("N/A-U-6012-12", new CaseFileData { CaseId = 6012, Arch = "U", AlignerNumber = 12 }.Tag);
        Assert.Equal("O_Neil Smith", new CaseMetaData { PatientName = "O'Neil Smith" }.PatientName);
    }

    [Fact]
    public void OrderedStringDictionaryMovesAndSwapsNamesOnItsGrid()
    {
        // Keys are row × maxIntegerNumber + column, so (2, 3) is 23 and (4, 4) is 44.
        var grid = new GalronexOrderedStringDictionary { maxIntegerNumber = 10 };
        grid.add(0, 0, "a");
        grid.add(2, 3, "b");
        Assert.Equal("b", grid[23]);
        Assert.Equal((2, 3), grid.degenerateKey(23));
        grid.add(4, 4, 2, 3, "b");
        Assert.Equal((false, "b"), (grid.contain_key(2, 3), grid[44]));
        grid.add(0, 0, 4, 4, "b");
        // Moving a name onto a taken cell swaps the two names.
        Assert.Equal(("b", "a"), (grid[0], grid[44]));
        Assert.Equal((0, 1), grid.getFreeSpace());
        grid.remove("a");
        Assert.False(grid.ContainsValue("a"));
        // (0, 0) still holds "b", so adding another name there throws.
        Assert.Throws<System.ArgumentException>(() => grid.add(0, 0, "c"));
    }

    [Fact]
    public void FileListFindsModelsByNameIgnoringCase()
    {
        var upper = new TheModel { Name = "1 A U 0" };
        var list = new FileList { Models = new List<TheModel> { new TheModel { Name = "1 G L 0" }, upper } };
        Assert.Same(upper, list["1 a u 0"]);
        Assert.Null(list["1 B U 0"]);
    }
}

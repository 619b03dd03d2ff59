/*
 * Tests the naming-pattern tools: a lexer that splits a pattern into typed tokens, a parser that
 * compiles the pattern against one order's data, and helpers that build that data from a case id
 * and a patient's full name. The compiled line is split at its slash into a path and a file name.
 * Placeholders in braces take a property's value, and a bracketed count after them keeps that many
 * leading characters, or trailing ones when negative. Malformed patterns are copied as written,
 * with an empty path.
 */
using System.Collections.Generic;
using GarroLix.Tools;
using GarroTor.Parser.Interpret;
using GarroTor.Parser.Interpret.Model;
using Xunit;
using G = GarroTor.GarroTors;

public class ParserTests
{
    /// <summary>
    /// DoctorName is left unset here, so its placeholder stays in the output.
    /// </summary>
    static readonly GeneralData Data = new GeneralData
    {
        OrderPublicId = "12345", PatientFirstName = "Ana", PatientLastName = "Ruiz", Type = "Aligner", Number = "07", Arch = "Upper", Extension = "stl"
    };

    [Fact]
    public void LexerSplitsWordsNumbersAndSymbols()
    {
        var lexer = new LexicoAnalizer("{Ab}[-12] 12a/x\\");
        var types = new List<string>();
        for (var t = lexer.Analize(); t.Type != "END"; t = lexer.Analize())
            types.Add(t.Value + ":" + t.Type);
        // Digits followed by a letter form one WORD ("12a"), while digits alone form a NUMBER.
        Assert.Equal(new[] { "{:OPEN_BRACES", "Ab:WORD", "}:CLOSE_BRACES", "[:OPEN_BRACKETS", "-:MINUS_OPERATOR", "12:NUMBER", "]:CLOSE_BRACKETS",
            " :WHITE_SPACE", "12a:WORD", "/:PATH_SEPARATOR", "x:WORD", "\\:PATH_SEPARATOR" }, types);
        Assert.Equal("END", lexer.Analize().Type);
    }

    [Fact]
    public void ValidProgramFillsPlaceholdersAndSubstrings()
    {
        var parser = new SyntacticAnalizer("Case {OrderPublicId}/{PatientFirstName}[1]{PatientLastName}[-3]_{Type}[+3]{Number}[10].{Extension}");
        CompilerResponse r = parser.Compiler(Data);
        // Traced: [1] keeps "A", [-3] keeps "uiz", [+3] keeps "Ali", and [10] is longer than "07",
        // so all of it stays.
        Assert.Equal("Case 12345/Auiz_Ali07.stl", r.Line);
        Assert.Equal("Case 12345", r.Path);
        Assert.Equal("Auiz_Ali07.stl", r.FileName);
        // The parsed line compiles again from the start.
        Assert.Equal(r.Line, parser.Compiler(Data).Line);
    }

    // Unknown or empty properties keep their placeholder, and unclosed braces or brackets are copied as written.
    [Theory]
    [InlineData("{Unknown}_{DoctorName}[3]", "{Unknown}_{DoctorName}[3]")]
    [InlineData("{Arch{Number}[ab", "{Arch07[ab")]
    [InlineData("x}{}]", "x}{}]")]
    [InlineData("{Number}[ab]_{Arch}[-]", "07[ab]_Upper[-]")]
    public void InvalidProgramIsCopiedLiterally(string program, string expected)
    {
        CompilerResponse r = new SyntacticAnalizer(program).Compiler(Data);
        Assert.Equal(expected, r.Line);
        Assert.Equal("", r.Path);
        Assert.Equal(expected, r.FileName);
    }

    [Theory]
    [InlineData("Ana 77 Ruiz", "12345/ARuiz_R9_Lower07.stl")]
    [InlineData("Ana", "12345/A{PatientLastName}_R9_Lower07.stl")]
    [InlineData(" ", "12345/DDemo_R9_Lower07.stl")]
    public void AlignerNamePatternTakesTheNameApart(string patient, string expected)
    {
        // Case id 2012345 yields order id 12345. A blank name gives "Demo", and a one-word name
        // leaves the last name empty, so its placeholder stays.
        var r = G.ParseAlignerNamePattern(2012345, "R9", "{OrderPublicId}/{PatientFirstName}[1]{PatientLastName}_{ReferenceNumber}_{Arch}{Number}.{Extension}",
            "Aligner", "07", Arches.Lower, "stl", "Dr X", patient);
        Assert.Equal(expected, r.Line);
        Assert.Equal("12345", r.Path);
    }

    [Theory]
    [InlineData("Ana", "Ana", "")]
    [InlineData("Ana Ruiz", "Ana", "Ruiz")]
    [InlineData("Ana ", "Ana", "")]
    [InlineData("Ana 77 Ruiz Gil", "Ana", "Ruiz")]
    public void ParseNameSkipsTheCasePart(string full, string first, string last)
    {
        // With three or more words the second is skipped, so "Ana 77 Ruiz Gil" gives "Ruiz".
        Assert.Equal(System.Tuple.Create(first, last), G.ParseName(full));
    }
}

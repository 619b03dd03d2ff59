/*
 * Checks the two string lookups in PortalsTools: each InlineData row feeds one name to
 * GetPortalFromString or GetFixtureFromString and compares the enum value that comes back.
 */
using GarroTor.Portals;
using Xunit;

public class PortalTests
{
    // Names are trimmed and matched without case; no name means the company's own portal, an unknown one the
    // default print exporter.
    [Theory]
    [InlineData("drarafen", PortalName.DraraFen)]
    [InlineData("ZenmeRia", PortalName.ZenmeRia)]
    [InlineData("valritix", PortalName.Valritix)]
    [InlineData("jalronor", PortalName.Candid)]
    [InlineData(" DOC ", PortalName.DOC)]
    [InlineData("dalnerex", PortalName.Dalnerex)]
    [InlineData("pridalin", PortalName.PridaLin)]
    [InlineData("pribeno", PortalName.PridaLin)]
    [InlineData("brivira", PortalName.Galronex)]
    [InlineData(null, PortalName.Galronex)]
    [InlineData("ixmerio", PortalName.Ixmerio)]
    [InlineData("jalrenors", PortalName.JalreNors)]
    [InlineData("Weltera", PortalName.Weltera)]
    [InlineData("someone else", PortalName.PrintDefault)]
    public void PortalNamesMapToTheirExporters(string name, PortalName portal)
    {
        // Several rows expect a member whose name differs from the input, such as "jalronor"
        // giving Candid and both "pridalin" and "pribeno" giving PridaLin.
        Assert.Equal(portal, PortalsTools.GetPortalFromString(name));
    }

    /// <summary>
    /// A name that begins with another row's name still gets its own fixture ("lac_fixture_alrovan"
    /// is ParaSolidFixture, not LacFixture), and an unknown name falls back to DefaultFixture
    /// rather than failing.
    /// </summary>
    [Theory]
    [InlineData("DraraFen_Fixture", PortalFixture.DraraFenFixture)]
    [InlineData("weltera_fixture", PortalFixture.WelteraFixture)]
    [InlineData("alrovan_fixture", PortalFixture.AlrovanFixture)]
    [InlineData("lanrenor_fixture", PortalFixture.LanreNorFixture)]
    [InlineData("renrelia_fixture", PortalFixture.CandidFixture)]
    [InlineData("ralneno_fixture", PortalFixture.OrthoFixture)]
    [InlineData("jalvolor_fixture", PortalFixture.JalvoLorFixture)]
    [InlineData("lac_fixture", PortalFixture.LacFixture)]
    [InlineData("lac_fixture_alrovan", PortalFixture.ParaSolidFixture)]
    [InlineData("default_fixture", PortalFixture.DefaultFixture)]
    [InlineData("no such fixture", PortalFixture.DefaultFixture)]
    public void FixtureNamesMapToFixtures(string name, PortalFixture fixture)
    {
        Assert.Equal(fixture, PortalsTools.GetFixtureFromString(name));
    }
}

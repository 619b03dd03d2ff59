using GarroTor.Portals;
using Xunit;

// PortalsTools against the local backend stand-in (App.config points the clients at it) and its seed data.
public class HostsTests
{
    [Fact]
    public void ClientPortalTakesTheCompanyConfigurationAndTheOrderData()
    {
        var portal = PortalsTools.GetGalronexClientPortal(PortalName.Alrovan, 2012346, "labtech");
        Assert.Equal((2.2, 0.8, 1.8, 5.0), (portal.TextSize, portal.SpacingText, portal.GumTextSize, portal.CutUpperBaseThickness));
        Assert.Equal(PortalFixture.AlrovanFixture, portal.Fixture);
        Assert.Equal(("AL-2002", "Paul Reyes", 2), (portal.OrderReferenceNumber, portal.DoctorName, portal.PortalId));
        Assert.Equal("ALV-77031", portal.AlrovanId);
        Assert.True(portal.SplitByMovement);
        // The company's gum-tag pattern is in the name parser's own syntax, so the engraved tag holds no placeholder.
        Assert.Equal("OHaddad", GarroTor.GarroTors.ParseAlignerNamePattern(2012346, portal.OrderReferenceNumber, portal.GumTagPatern,
            "Aligner", "00", GarroLix.Tools.Arches.Upper, "stl", portal.DoctorName, "Omar Haddad").FileName);

        // An order the server does not know: the configuration is empty and the portal keeps its defaults.
        var unknown = PortalsTools.GetGalronexClientPortal(PortalName.Alrovan, 2099999, "labtech");
        var fresh = new GalronexClientPortal(PortalName.Alrovan);
        Assert.Equal((fresh.TextSize, fresh.Fixture, fresh.AlrovanId, fresh.PortalId), (unknown.TextSize, unknown.Fixture, unknown.AlrovanId, unknown.PortalId));
    }
}

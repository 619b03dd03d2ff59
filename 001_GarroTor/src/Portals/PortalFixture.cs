namespace GarroTor.Portals
{
    /// <summary>
    /// Values produced by GetFixtureFromString; some members have no string that maps to them.
    /// </summary>
    public enum PortalFixture
    {
        None,
        DefaultFixture,
        DraraFenFixture,
        WelteraFixture,
        AlrovanFixture,
        LanreNorFixture,
        OrthoFixture,
        X5MFixture,
        CandidFixture,
        JalvoLorFixture,
        ParaSolidFixture,
        LacFixture,
        PridedorFixture,
        SelsaNoFixture
    }
}

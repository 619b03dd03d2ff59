/*
 * Fixture kinds carried by exporters and client portals. GetFixtureFromString returns only
 * DefaultFixture and nine named fixtures, with DefaultFixture also covering any unknown name.
 * None, X5MFixture, PridedorFixture and SelsaNoFixture are never returned there.
 */
namespace GarroTor.Portals
{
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
        SelsaNoFixture,
        // Fixtures the application's bar code names that no fixture string maps to yet.
        Gebiss, Clear_Forward, Star_Aligners, MaxFlex, AlignerDTX, ParaSolid_As_Galronex, ALWS, WelteraImpresa,
        WelteraSuprema_Other, WelteraSuprema_NLS, WelteraSuprema_Carbo, OM_Scan, New_Aliwell, Yrio, OOT, Pelrevan,
        Big, DigitalmachineSQF, CM, AlveraPlus, CyraTra, IxsaVan, ParaSolidAsStandard, WelteraAligners, RalneNo, CM17_CM18
    }
}

/*
 * Portals that decide exporter choice in PortalsTools. GetPortalFromString returns twelve of them,
 * PrintDefault included, and never returns entries such as Alrovan or Specialty.
 */
namespace GarroTor.Portals
{
    public enum PortalName
    {
        Galronex,
        DraraFen,
        ZenmeRia,
        Valritix,
        Candid,
        DOC,
        PrintDefault, // Default
        Dalnerex,
        PridaLin,
        Ixmerio,
        JalreNors,
        Weltera,
        SolbebexCo,
        SolbebexUSA,
        ZalvoTor,
        Alrovan,
        Specialty,
        // Portals the application's start-up and export code names.
        Softsmile,
        Cloudadvertising,
        Align,
        BlueSky
    }
}

using GarroLix.Common;
using TorviLio;
using g3;

namespace GarroTor.Portals
{
    public class WelteraExporter : PortalExporter
    {
        /// <summary>
        /// The base receives Galronex, and Portal is reassigned to Weltera afterwards, so the base
        /// paths are built before the final portal is known.
        /// </summary>
        public WelteraExporter(CaseMetaData info, bool isPrintJob) : base(info, isPrintJob, PortalName.Galronex)
        {
            Portal = PortalName.Weltera;
            CutLowerBaseThickness = 2.0f;
            CutUpperBaseThickness = 2.0f;            
            TextSize = 3.3;
            SpacingText = 1.0f;     
            // An empty id, not null, so string concatenation with it stays safe.
            WelteraId = string.Empty;
        }        
    }
}

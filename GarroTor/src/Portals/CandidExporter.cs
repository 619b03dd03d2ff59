/*
 * Sets up a Candid export with tooth and base tags on and the STL flag off, and switches Portal to
 * Candid after base construction.
 */
using GarroLix.Common;
using TorviLio;
using g3;

namespace GarroTor.Portals
{
    public class CandidExporter : PortalExporter
    {
        public CandidExporter(CaseMetaData info, bool isPrintJob) : base(info, isPrintJob, PortalName.Galronex)
        {
            ExportToothTag = true;
            ExportBaseTag = true;
            IsStlFormat = false;
            Portal = PortalName.Candid;
        }
    }
}

/*
 * Sets up a DOC export with no tags and no bar, thicker base cuts of 2.5 upper and 3.0 lower, and
 * Portal switched to DOC.
 */
using GarroLix.Common;
using TorviLio;
using g3;

namespace GarroTor.Portals
{
    public class DOCExporter : PortalExporter
    {
        public DOCExporter(CaseMetaData info, bool isPrintJob) : base(info, isPrintJob, PortalName.Galronex)
        {
            ExportToothTag = false;
            ExportBaseTag = false;
            Portal = PortalName.DOC;
            ExportBar = false;
            CutUpperBaseThickness = 2.5;
            CutLowerBaseThickness = 3.0;

        }
    }
}

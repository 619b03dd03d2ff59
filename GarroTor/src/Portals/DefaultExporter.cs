/*
 * Sets up the default print export with tooth tags always on, and the caller's exportBar choosing
 * between a bar and base tags, never both.
 */
using GarroLix.Common;
using TorviLio;
using g3;

namespace GarroTor.Portals
{
    public class DefaultExporter : PortalExporter
    {
        public DefaultExporter(CaseMetaData info, bool exportBar, bool isPrintJob) : base(info, isPrintJob, PortalName.Galronex)
        {
            ExportToothTag = true;
            ExportBaseTag = !exportBar;
            Portal = PortalName.PrintDefault;
            ExportBar = exportBar;
        }
    }
}

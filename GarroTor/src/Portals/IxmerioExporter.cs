/*
 * Sets up an Ixmerio export with tooth and base tags off, keeps every other base default and
 * switches Portal to Ixmerio.
 */
using GarroLix.Common;
using TorviLio;
using g3;

namespace GarroTor.Portals
{
    public class IxmerioExporter : PortalExporter
    {
        public IxmerioExporter(CaseMetaData info, bool isPrintJob): base(info, isPrintJob, PortalName.Galronex)
        {            
            ExportToothTag = false;
            ExportBaseTag = false;
            Portal = PortalName.Ixmerio;            
        }     
    }
}

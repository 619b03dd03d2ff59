/*
 * Exporter that passes Galronex to its base constructor but reports PridaLin, with tags, base
 * cutting, the bar, flipping and repair all off. A loaded company config can switch tags, the bar
 * and repair back on, but not base cutting or flipping.
 */
using GarroLix.Common;

namespace GarroTor.Portals
{
    public class PridaLinExporter : PortalExporter
    {
        public PridaLinExporter(CaseMetaData info, bool isPrintJob)
            : base(info, isPrintJob, PortalName.Galronex)
        {
            ExportToothTag = false;
            ExportBaseTag = false;
            CutBase = false;
            ExportBar = false;
            Portal = PortalName.PridaLin;
            FlipAligners = false;
            Repair = false;
        }
    }
}

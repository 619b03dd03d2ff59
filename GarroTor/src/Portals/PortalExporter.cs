using GarroLix.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarroTor.Portals {

  /// <summary>
  /// used to export toe the print company
  /// </summary>
  public class GalronexExporter : PortalExporter {

    public GalronexExporter(CaseMetaData info, bool isPrintJob)
      : base(info, isPrintJob, PortalName.Galronex) {
      ExportToothTag = true;
      ExportBaseTag = false;
      Portal = PortalName.Galronex;
    }
  }

  /// <summary>
  /// used to export toe the print company
  /// </summary>
  public class DraraFenExporter : PortalExporter {

    public DraraFenExporter(CaseMetaData info, bool isPrintJob)
      : base(info, isPrintJob, PortalName.Galronex) {
      ExportToothTag = true;
      ExportBaseTag = false;
      VerticalSupport = false;
      Portal = PortalName.DraraFen;
      BarDistance = 33;
      FlipAligners = false;
      BarType = 0;
      CutUpperBaseThickness = 2.5;
      // These differ from the 2.0 default thickness used by GalronexClientPortal.
      CutLowerBaseThickness = 3.5;
    }

  }
}

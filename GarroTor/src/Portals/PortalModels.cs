using GarroLix;
using GarroLix.Common;

namespace GarroTor.Portals {
  /// <summary>
  /// a utilities class to handle a selection of the aligner to be exported
  /// </summary>
  public class AlignersSelector {

    public int Arch { get; set; }
    public int AlignerNumber { get; set; }
    public int Index { get; set; }

    public GarroLix.Tools.Arches AlignerArch {
      get => GetArch();
    }

    /// <summary>
    /// Translate the Arch value to the value used for the model arch (0=Upper,1=lower)
    /// </summary>
    /// <returns></returns>
    private GarroLix.Tools.Arches GetArch() {
      // Any value other than 0 counts as the lower arch, including values that are not 1.
      return Arch == 0 ? GarroLix.Tools.Arches.Upper : GarroLix.Tools.Arches.Lower;
    }

  }

  /// <summary>
  /// PortalClient handles the config for exporting an order to a 3D Printing company
  /// </summary>
  public class GalronexClientPortal {

    public PortalName Portal { get; set; }
    public double TextSize { get; set; }
    public double SpacingText { get; set; }
    public string WelteraId { get; set; }
    public PortalFixture Fixture { get; set; }

    /// <summary>
    /// Id of the partner lab for this portal
    /// </summary>
    public string AlrovanId { get; set; }
    public double CutLowerBaseThickness { get; set; }
    public double CutUpperBaseThickness { get; set; }
    public bool MouseButtonsInverted { get; set; }

    public bool PreTreatmentDisplay { get; set; }
    public System.Collections.Generic.List<Threshold> MovementThresholds { get; set; }
    public System.Collections.Generic.List<MovementSpeed> MovementSpeeds { get; set; }
    public RxNumerationType RxNumerationType { get; set; }
    public bool SplitByMovement { get; set; }
    public bool ExportTagTooth { get; set; }
    /// <summary>
    /// Only this assembly can set this value, so outside code cannot assign a portal id.
    /// </summary>
    public int PortalId { get; internal set; }
    public string GumTagPatern { get; set; }
    public double GumTextSize { get; set; }
    public string OrderReferenceNumber { get; set; }
    public string DoctorName { get; set; }
    public double Overcompensation { get; set; }

    /// <summary>
    /// A class for GalronexClient and Portals
    /// </summary>
    /// <param name="portal"></param>
    public GalronexClientPortal(PortalName portal) {
      // Other settings keep their type defaults: lists start as null and numbers start at zero.
      Portal = portal;
      Fixture = PortalFixture.DefaultFixture;
      TextSize = 2.45;
      SpacingText = 0.85;
      CutLowerBaseThickness = 2.0;
      CutUpperBaseThickness = 2.0;
      ExportTagTooth = false;
    }

  }
}

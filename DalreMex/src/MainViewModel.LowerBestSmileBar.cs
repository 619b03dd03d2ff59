/*
 * Builds the lower-arch smile bar for the fixture chosen in the portal config, loads its
 * best-smile state from a cloud revision, and stores it in mainWindow.lowerBar. Each branch first
 * runs a fixture-specific Compute...RequirementBase call and only then reads LowerBarRequirement
 * or AuxLowerBarRequirement. It then takes the first lower-arch visual and builds the bar around
 * it. Some fixtures swap the bar content after loading, based on BarId, and Gebiss also builds an
 * exclusion area. After the switch, a lower-arch visual with a TagBaseIndex other than -1 gets a
 * tag-base point marker.
 */
using System.Linq;
using System.Windows.Media.Media3D;
using g3;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;

namespace DalreMex
{
public partial class MainViewModel : Observable, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The dynamic revision is passed unchanged to LoadBestSmileFromCloud in whichever branch runs.
    /// </summary>
    public void LoadLowerBestSmileBarFromCloud(dynamic revision, Arches arch)
    {

        // Constant passed as the first argument to most of the Compute...RequirementBase calls
        // below.
        const int arch2 = 0;
        // Stays null when no case matches, when DefaultFixture finds an existing lower bar, or
        // when no lower-arch visual exists; the marker block at the end then does nothing.
        BaseGalronexVisual3D x3_del = null;

        // A fixture value with no case leaves mainWindow.lowerBar as it was.
        switch (this.mainWindow._portalConfig.Fixture)
        {
            // Gebiss
            case GarroTor.Portals.PortalFixture.Gebiss:
                // Runs before LowerBarRequirement is read for the bar content below.
                ComputeLowerGebissRequirementBase(arch2, "0", true, 0);

                // This can be null when no visual belongs to the lower arch. The bar constructor
                // then gets null, and the exclusion area below is left hidden.
                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                // Replaces whatever mainWindow.lowerBar held before, with content built from
                // LowerBarRequirement as it stands now.
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                // Loading comes before the Transform reset, so any Transform the load sets is
                // overwritten by the identity on the next line.
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.Transform = Transform3D.Identity;

                // Every branch uses this same ObjectId for the lower bar.
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                // Called before ExclusionArea is read on the next line.
                LoadExclusionAreaForAligners();

                // Builds a new DMesh3 from ExclusionArea for the exclusion-area visual.
                var curve_excluArea = new DMesh3(this.ExclusionArea);
                this.mainWindow.lowerExclusionArea = new GenericContentVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(curve_excluArea));
                this.mainWindow.lowerExclusionArea.Transform = Transform3D.Identity;
                // Read after LoadBestSmileFromCloud, so the exclusion area takes the bar's final
                // transform as loaded.
                this.mainWindow.lowerExclusionArea.FinalTransform3D = this.mainWindow.lowerBar.FinalTransform3D;
                // A missing visual or a BarTagBaseID of 1 or -1 hides the exclusion area. Any other value shows it.
                if (x3_del == null || x3_del.BarTagBaseID == 1 || x3_del.BarTagBaseID == -1)
                {

                    this.mainWindow.lowerExclusionArea.IsHidden = true;
                }
                else
                {
                    this.mainWindow.lowerExclusionArea.IsHidden = false;
                }
                // Show is called on both paths; IsHidden has already been set just above.
                this.mainWindow.lowerExclusionArea.Show();
                // Each branch sets the bar to hidden before calling Show.
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();


                break;
            // Clear_Forward
            case GarroTor.Portals.PortalFixture.Clear_Forward:
                // Takes Arches.Lower directly instead of arch2.
                ComputeClearForwardRequirementBase(Arches.Lower, true);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.Transform = Transform3D.Identity;
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";

                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();

                break;
            // Star_Aligners
            case GarroTor.Portals.PortalFixture.Star_Aligners:
                // Computes requirements for the Star_Aligners fixture before the bar is built.
                ComputeJalreNorsRequirementBase(arch2, false, Arches.Lower);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                // BarId is read only after the load. Only when it is 1 and aux slot 0 holds
                // geometry is the content swapped; otherwise the bar keeps LowerBarRequirement and
                // the manipulator is left unchanged.
                if (this.mainWindow.lowerBar.BarId == 1 && this.AuxLowerBarRequirement[0] != null)
                {
                    this.mainWindow.lowerBar.Content = CreateContent(this.AuxLowerBarRequirement[0]);
                    // Z translation is turned on only on this aux-geometry path.
                    this.mainWindow.lowerBar.Manipulator.CanTranslateZ = true;
                    // Position and Pivot are taken from the new content's bounds, so they follow
                    // the aux geometry rather than the construction-time content.
                    this.mainWindow.lowerBar.Manipulator.Position = this.mainWindow.lowerBar.Content.Bounds.GetCenter();
                    this.mainWindow.lowerBar.Manipulator.Pivot = this.mainWindow.lowerBar.Content.Bounds.GetCenter();
                }

                // The identity Transform is set after any content swap, in both outcomes of the
                // check above.
                this.mainWindow.lowerBar.Transform = Transform3D.Identity;
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;

                this.mainWindow.lowerBar.Show();

                break;
            // ParaSolid
            case GarroTor.Portals.PortalFixture.ParaSolidFixture:
                // Unlike Gebiss, Clear_Forward and Star_Aligners, this branch does not reset
                // Transform after loading.
                ComputeParaSolidRequirementBase(arch2, false, Arches.Lower);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();
                break;
            // OrthoAutomation
            case GarroTor.Portals.PortalFixture.OrthoFixture:
                // OrthoAutomation requirement step; it builds the bar only from
                // LowerBarRequirement.
                ComputeOrthoAutomationRequirementBase(arch2, 0, 1);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();
                break;
            // Weltera
            case GarroTor.Portals.PortalFixture.WelteraFixture:
                // Weltera requirement step; the content chosen later may come from
                // AuxLowerBarRequirement.
                ComputeWelteraAlignersRequirementBase(arch2, false, 1);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                // tempGeom is used for the construction-time content and is then picked again from
                // BarId once the load has run.
                var tempGeom = this.LowerBarRequirement;
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(tempGeom));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);

                // BarId 1, 2 and 3 read aux slots 0, 1 and 2. For example, BarId 2 with slot 1
                // null falls back to LowerBarRequirement, and BarId 4 goes to default.
                switch (this.mainWindow.lowerBar.BarId)
                {
                    case 1:
                        if (this.AuxLowerBarRequirement[0] != null)
                        {
                            tempGeom = this.AuxLowerBarRequirement[0];
                        }
                        else
                        {
                            tempGeom = this.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (this.AuxLowerBarRequirement[1] != null)
                        {
                            tempGeom = this.AuxLowerBarRequirement[1];
                        }
                        else
                        {
                            tempGeom = this.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (this.AuxLowerBarRequirement[2] != null)
                        {
                            tempGeom = this.AuxLowerBarRequirement[2];
                        }
                        else
                        {
                            tempGeom = this.LowerBarRequirement;
                        }
                        break;
                    default:
                        tempGeom = this.LowerBarRequirement;
                        break;
                }

                // Content is rebuilt on every path, including the fallback where tempGeom is still
                // LowerBarRequirement.
                this.mainWindow.lowerBar.Content = CreateContent(tempGeom);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();

                break;
            // NewPridedor
            case GarroTor.Portals.PortalFixture.PridedorFixture:
                // NewPridedor requirement step, called with the same 0 and 1 trailing arguments as
                // OrthoAutomation.
                ComputeNewPridedorAlignersRequirementBase(arch2, 0, 1);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var tempGeom1 = this.LowerBarRequirement;
                // Construction uses LowerBarRequirement; the switch below may replace it once
                // BarId is known.
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(tempGeom1));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);

                // Same BarId-to-slot mapping as the Weltera branch: 1, 2 and 3 read slots 0, 1
                // and 2, and a null slot or other id uses LowerBarRequirement.
                switch (this.mainWindow.lowerBar.BarId)
                {
                    case 1:
                        if (this.AuxLowerBarRequirement[0] != null)
                        {
                            tempGeom1 = this.AuxLowerBarRequirement[0];
                        }
                        else
                        {
                            tempGeom1 = this.LowerBarRequirement;
                        }
                        break;
                    case 2:
                        if (this.AuxLowerBarRequirement[1] != null)
                        {
                            tempGeom1 = this.AuxLowerBarRequirement[1];
                        }
                        else
                        {
                            tempGeom1 = this.LowerBarRequirement;
                        }
                        break;
                    case 3:
                        if (this.AuxLowerBarRequirement[2] != null)
                        {
                            tempGeom1 = this.AuxLowerBarRequirement[2];
                        }
                        else
                        {
                            tempGeom1 = this.LowerBarRequirement;
                        }
                        break;
                    default:
                        tempGeom1 = this.LowerBarRequirement;
                        break;
                }

                // Rebuilt from the geometry picked by the switch above.
                this.mainWindow.lowerBar.Content = CreateContent(tempGeom1);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();

                break;
            // MaxFlex
            case GarroTor.Portals.PortalFixture.MaxFlex:
                // Text size and spacing come from _modelExport here, while AlignerDTX and Candid
                // take them from _portalConfig.
                ComputeMaxFlexRequirementBase(this.mainWindow._modelExport.TextSize, this.mainWindow._modelExport.SpacingText, arch2, 0, 1);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();
                break;
            // AlignerDTX
            case GarroTor.Portals.PortalFixture.AlignerDTX:
                // AlignerDTX reads text size and spacing from the portal config.
                ComputeLanreNorAlignersRequirementBase(arch2, this.mainWindow._portalConfig.TextSize, this.mainWindow._portalConfig.SpacingText, false);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var tempGeom3 = this.LowerBarRequirement;
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(tempGeom3));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                // Content is set again from the same LowerBarRequirement geometry after the load,
                // so any content the load left in place is replaced.
                this.mainWindow.lowerBar.Content = CreateContent(tempGeom3);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();


                break;
            // Candid
            case GarroTor.Portals.PortalFixture.CandidFixture:
                // Candid is the only branch that passes CaseID, along with Arches.Lower.
                ComputeCandidAlignersRequirementBase(Arches.Lower, CaseID, arch2, this.mainWindow._portalConfig.TextSize, this.mainWindow._portalConfig.SpacingText, false);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var tempGeom4 = this.LowerBarRequirement;
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(tempGeom4));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);

                // Content is set again after the load from tempGeom4, which is still
                // LowerBarRequirement.
                this.mainWindow.lowerBar.Content = CreateContent(tempGeom4);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();
                break;
            // ParaSolid_GalronexModel
            case GarroTor.Portals.PortalFixture.ParaSolid_As_Galronex:
                // Requirement step for ParaSolid_As_Galronex; the bar content comes only from
                // LowerBarRequirement.
                ComputeParaSolidAsGalronexRequirementBase(arch2, false, 1, 0);

                x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);
                this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                this.mainWindow.lowerBar.IsHidden = true;
                this.mainWindow.lowerBar.Show();
                break;
            // Standard
            case GarroTor.Portals.PortalFixture.DefaultFixture:
                // The bar is built only when AllVisuals2 holds no SmileBarVsiVisual for the lower
                // arch. When one exists, nothing in this case runs and x3_del stays null.
                if (!this.AllVisuals2.OfType<SmileBarVsiVisual>().Any(p => p.Arch == Arches.Lower))
                {
                    // Runs only when no lower bar exists yet, so the requirement step is skipped
                    // when a lower bar is already present.
                    ComputeStandardRequirementBase(arch2, true, 0, 0);

                    x3_del = AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                    this.mainWindow.lowerBar = new SmileBarVsiVisual(x3_del, this.mainWindow.ViewPort1, this.LowerModel, CreateContent(this.LowerBarRequirement));
                    this.mainWindow.lowerBar.LoadBestSmileFromCloud(revision);

                    this.mainWindow.lowerBar.ObjectId = "LowerBestSmileBar";
                    this.mainWindow.lowerBar.IsHidden = true;
                    this.mainWindow.lowerBar.Show();
                }

                break;
        }

        // Needs a lower-arch visual and a TagBaseIndex other than -1; the -1 check also keeps -1
        // from reaching MeshIndex below.
        if (x3_del != null && x3_del.TagBaseIndex != -1)
        {
            var sc = new HelixToolkit.Wpf.MeshBuilder();
            // Sphere of radius 0.5 centred at the origin, with 20 theta and 10 phi divisions.
            sc.AddEllipsoid(new Point3D(0, 0, 0), 0.5, 0.5, 0.5, 20, 10);
            // The mesh becomes a blue model visual, whose geometry model is passed to the marker
            // below.
            var pList1 = sc.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);

            // Replaces any marker the visual already had.
            x3_del.TagBasePointManipulator = new PointMarkerTagBaseVsiVisual(x3_del, this.mainWindow.ViewPort1, pList1.GetGeometryModel3D());
            // Children are cleared right after construction, before MeshIndex and IsHidden are
            // set.
            x3_del.TagBasePointManipulator.Children.Clear();
            // The marker is tied to the visual's mesh index, which is never -1 here because of the
            // check above.
            x3_del.TagBasePointManipulator.MeshIndex = x3_del.TagBaseIndex;
            // The marker starts hidden, like the bar in every branch.
            x3_del.TagBasePointManipulator.IsHidden = true;
        }
    }
}
}

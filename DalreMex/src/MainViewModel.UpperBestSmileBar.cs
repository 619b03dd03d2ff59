/*
 * Rebuilds the upper arch's best-smile bar from a cloud revision. A switch on the portal fixture
 * calls that fixture's requirement-base computation and then reads UpperBarRequirement. It finds
 * the first upper arch model in AllVisuals and wraps the mesh in a SmileBarVsiVisual tagged
 * "UpperBestSmileBar". It loads the revision into that visual and leaves it hidden. ALWS also
 * builds an exclusion-area visual that shares the bar's final transform, and some fixtures swap
 * the bar's mesh for an auxiliary one picked by BarId. Last, an upper model with a tag-base index
 * gets a hidden sphere marker.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;
using Newtonsoft.Json;
using GarroTor;
using GarroTor.Portals;
using GarroLix.Updater;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using g3;
using System.ComponentModel.Design;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {

        /// <summary>
        /// Always targets the upper arch through Arches.Upper and UpperModel. The revision reaches
        /// the bar only through LoadBestSmileFromCloud.
        /// </summary>
        public void LoadUpperBestSmileBarFromCloud(dynamic revision, Arches arch)
        {
            // Stays 0 and is passed as is to each fixture's requirement-base call.
            int totalMaxInter = 0;
            // Stays null for fixtures hitting the default branch, and for DefaultFixture when an
            // upper bar already exists. In both cases the tag-base marker at the end is skipped.
            BaseArcadVisual3D refmodel = null;
            DMesh3 UpperBarRequirementMesh;
            DMesh3 UpperExRequirementMesh;
            // Handled cases run in the same order: compute the requirement base, then read
            // UpperBarRequirement, find the reference model, build the bar, then load the
            // revision.
            switch (mainWindow._portalConfig.Fixture)
            {
                case PortalFixture.ALWS:
                    // Must run before UpperBarRequirement is read on the constructor line below.
                    ComputeUpperGebissRequirementBase(totalMaxInter, "0", true, 0, 0);
                    // FirstOrDefault returns null when no upper arch model is present, and that
                    // null reference model is then passed into the bar constructor.
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    // The visual exists with the base requirement mesh before the revision is
                    // loaded into it.
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    // Transform is reset to identity only after the revision has been loaded.
                    mainWindow.upperBar.Transform = Transform3D.Identity;
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    // Must come before the next line, which reads ExclusionArea.
                    LoadExclusionAreaForAligners();
                    UpperExRequirementMesh = new DMesh3(ExclusionArea, false, true, true, true);
                    // Built on the same reference model and upper model as the bar, but with its
                    // own content.
                    mainWindow.upperExclusionArea = new GenericContentVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperExRequirementMesh));
                    mainWindow.upperExclusionArea.Transform = Transform3D.Identity;
                    // Copies the bar's final transform so the exclusion area sits where the bar
                    // does; this follows the bar's identity reset above.
                    mainWindow.upperExclusionArea.FinalTransform3D = mainWindow.upperBar.FinalTransform3D;
                    // When BarTagBaseID is 1 or -1, or no upper model is loaded, the exclusion
                    // area is still built and shown, but as a hidden visual.
                    mainWindow.upperExclusionArea.IsHidden = refmodel == null || refmodel.BarTagBaseID == 1 || refmodel.BarTagBaseID == -1;
                    // Show is called even when IsHidden was set to true just above.
                    mainWindow.upperExclusionArea.Show();
                    // Both visuals stay hidden but are still passed through Show, so they exist in
                    // the viewport without being visible.
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();

                    break;
                case PortalFixture.Clear_Forward:
                    // Unlike ALWS, this fixture builds no exclusion area; only the bar is created.
                    ComputeClearForwardRequirementBase(Arches.Upper, true);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    mainWindow.upperBar.Transform = Transform3D.Identity;
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.WelteraImpresa:
                    // Reads mainWindow._portalConfig only for the fixture here; the other
                    // arguments are constants and the zero counter.
                    ComputeJalreNorsRequirementBase(totalMaxInter, false, Arches.Upper);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    // Only BarId 1 with a non-null first auxiliary mesh swaps the content. Any
                    // other id, or a null entry, keeps the base requirement mesh and leaves the
                    // manipulator as built.
                    if (mainWindow.upperBar.BarId == 1 && AuxUpperBarRequirement[0] != null)
                    {
                        // The bar keeps its reference model, and only the displayed mesh changes.
                        mainWindow.upperBar.Content = CreateContent(AuxUpperBarRequirement[0]);
                        // Z translation is enabled only in this swap branch.
                        mainWindow.upperBar.Manipulator.CanTranslateZ = true;
                        // Position and pivot both move to the centre of the new content's bounds.
                        // For bounds spanning x from -10 to 10, the centre's x is 0.
                        mainWindow.upperBar.Manipulator.Position = mainWindow.upperBar.Content.Bounds.GetCenter();
                        mainWindow.upperBar.Manipulator.Pivot = mainWindow.upperBar.Content.Bounds.GetCenter();
                    }
                    // Runs after any content swap, so the transform is reset whichever mesh is
                    // shown.
                    mainWindow.upperBar.Transform = Transform3D.Identity;
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.WelteraSuprema_Other:
                    // Same build order as the other fixtures, with no auxiliary mesh check.
                    ComputeParaSolidRequirementBase(totalMaxInter, false, Arches.Upper);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    mainWindow.upperBar.Transform = Transform3D.Identity;
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.OM_Scan:
                    // This case does not reset Transform, so the bar keeps whatever transform it
                    // has after loading.
                    ComputeOrthoAutomationRequirementBase(totalMaxInter, 0, 2);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.WelteraSuprema_NLS:
                    ComputeWelteraAlignersRequirementBase(totalMaxInter, false, 2);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    // The local mesh starts as the base requirement and may be replaced by the
                    // BarId switch below.
                    UpperBarRequirementMesh = UpperBarRequirement;
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirementMesh));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);

                    // BarId is read only after LoadBestSmileFromCloud. Ids 1, 2 and 3 map to
                    // auxiliary indexes 0, 1 and 2; for example BarId 2 picks
                    // AuxUpperBarRequirement[1] when it is non-null. A null entry or any other id
                    // falls back to UpperBarRequirement.
                    switch (mainWindow.upperBar.BarId)
                    {
                        case 1:
                            if (AuxUpperBarRequirement[0] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[0];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        case 2:
                            if (AuxUpperBarRequirement[1] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[1];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        case 3:
                            if (AuxUpperBarRequirement[2] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[2];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        default:
                            UpperBarRequirementMesh = UpperBarRequirement; break;
                    }
                    // Content is rebuilt in every branch, even when the base mesh is kept. No
                    // Transform reset follows in this case.
                    mainWindow.upperBar.Content = CreateContent(UpperBarRequirementMesh);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.MaxFlex:
                    // Text size and spacing come from mainWindow._modelExport here, whereas the
                    // Yrio and CandidFixture cases take them from mainWindow._portalConfig.
                    ComputeMaxFlexRequirementBase(mainWindow._modelExport.TextSize, mainWindow._modelExport.SpacingText, totalMaxInter, 0, 2);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.New_Aliwell:
                    ComputeNewAliwellAlignersRequirementBase(totalMaxInter, 0, 2);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    // As in WelteraSuprema_NLS, the local mesh starts as the base requirement
                    // before the BarId check.
                    UpperBarRequirementMesh = UpperBarRequirement;
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirementMesh));


                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);

                    // Same BarId to auxiliary-mesh mapping as the WelteraSuprema_NLS case: 1 to 3
                    // picks index 0 to 2, and a null entry or any other id keeps the default.
                    switch (mainWindow.upperBar.BarId)
                    {
                        case 1:
                            if (AuxUpperBarRequirement[0] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[0];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        case 2:
                            if (AuxUpperBarRequirement[1] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[1];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        case 3:
                            if (AuxUpperBarRequirement[2] != null)
                            {
                                UpperBarRequirementMesh = AuxUpperBarRequirement[2];
                            }
                            else
                            {
                                UpperBarRequirementMesh = UpperBarRequirement;
                            }
                            break;
                        default:
                            UpperBarRequirementMesh = UpperBarRequirement; break;
                    }
                    // Applied after the BarId mapping, so the shown mesh follows the loaded BarId.
                    mainWindow.upperBar.Content = CreateContent(UpperBarRequirementMesh);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.Yrio:
                    // Text size and spacing come from the portal configuration for this fixture.
                    ComputeLanreNorAlignersRequirementBase(totalMaxInter, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, false);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    // This case has no auxiliary mapping, so the local mesh is always the base
                    // requirement.
                    UpperBarRequirementMesh = UpperBarRequirement;
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirementMesh));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    // Sets the content again from the same base mesh after the load, and does not
                    // reset Transform.
                    mainWindow.upperBar.Content = CreateContent(UpperBarRequirementMesh);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.CandidFixture:
                    // The only requirement call that takes CaseID, and it also receives the arch
                    // explicitly.
                    ComputeCandidAlignersRequirementBase(Arches.Upper, CaseID, totalMaxInter, mainWindow._portalConfig.TextSize, mainWindow._portalConfig.SpacingText, false);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    UpperBarRequirementMesh = UpperBarRequirement;
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirementMesh));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    // As with Yrio, the content is rebuilt from the base mesh after the load.
                    mainWindow.upperBar.Content = CreateContent(UpperBarRequirementMesh);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.WelteraSuprema_Carbo:
                    // Builds from the base requirement only, with no auxiliary swap and no
                    // Transform reset.
                    ComputeParaSolidAsGalronexRequirementBase(totalMaxInter, false, 2, 0);
                    refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                    mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                    mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                    mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                    mainWindow.upperBar.IsHidden = true;
                    mainWindow.upperBar.Show();
                    break;
                case PortalFixture.DefaultFixture:
                    // Builds a bar only when AllVisuals2 has no upper SmileBarVsiVisual yet.
                    // Otherwise nothing changes here and refmodel stays null.
                    if (!AllVisuals2.OfType<SmileBarVsiVisual>().Any(p => (p.Arch == Arches.Upper)))
                    {
                        ComputeStandardRequirementBase(totalMaxInter, true, 0, 0);
                        refmodel = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => (p.ParentTheModel.Arch == Arches.Upper));
                        mainWindow.upperBar = new SmileBarVsiVisual(refmodel, mainWindow.ViewPort1, UpperModel, CreateContent(UpperBarRequirement));
                        mainWindow.upperBar.LoadBestSmileFromCloud(revision);
                        mainWindow.upperBar.ObjectId = "UpperBestSmileBar";
                        mainWindow.upperBar.IsHidden = true;
                        mainWindow.upperBar.Show();
                    }
                    break;
                default:
                    // Fixtures not listed leave mainWindow.upperBar untouched, and refmodel stays
                    // null.
                    break;
            }


            // A TagBaseIndex of -1 means no marker. A missing upper model, or an unhandled
            // fixture, also skips this block.
            if (refmodel != null && refmodel.TagBaseIndex != -1)
            {
                var _meshBuilder = new MeshBuilder();
                // Builds a unit-diameter sphere (all radii 0.5) at the origin with 20 theta and 10
                // phi divisions.
                _meshBuilder.AddEllipsoid(new Point3D(0, 0, 0), 0.5, 0.5, 0.5, 20, 10);
                var _aimModel = _meshBuilder.ToModelVisual3D(Materials.Blue);
                // Replaces any marker previously assigned to the reference model.
                refmodel.TagBasePointManipulator = new PointMarkerTagBaseVsiVisual(refmodel, mainWindow.ViewPort1, _aimModel.GetGeometryModel3D());
                refmodel.TagBasePointManipulator.Children.Clear();
                // Binds the marker to the model's tag-base mesh index.
                refmodel.TagBasePointManipulator.MeshIndex = refmodel.TagBaseIndex;
                // The marker is created hidden; unlike the bar, Show is not called on it here.
                refmodel.TagBasePointManipulator.IsHidden = true;
            }
        }
    }
}

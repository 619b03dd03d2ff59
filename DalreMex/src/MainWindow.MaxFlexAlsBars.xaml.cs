/*
 * Positions the lower and upper arch bar visuals in the 3D viewport by computing a transform from
 * each arch's base mesh and applying it to the shared lowerBar and upperBar fields. Both methods
 * follow the same two-way path: if AllVisuals2 already holds SmileBarVsiVisual items, they refresh
 * the existing bars' content, tag base and placement; otherwise they compute bar requirements on
 * the view model, construct new bars for both arches, place them and show them. The MaxFlex
 * variant places bars through moveMaxFlexBarToAlignerPosition with a ref matrix and records a bar
 * index, while the ALS variant uses moveALSDentalBarToAlignerPosition with an out matrix and takes
 * text size and spacing as arguments. The refresh branch writes to lowerBar and upperBar, which
 * the create branch assigns.
 */
using GarroTor;
using GarroTor.Portals;
using DigitalRune.Geometry;
using FontAwesome.WPF;
using g3;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;
using Accord.Video.FFMPEG;
using Microsoft.Win32;
using Mindscape.Raygun4Net;
using ReachFramework_patched;
using GarroLix;
using TorviLio;
using ToolsModel = GarroLix.Tools;
using DigitalRune.Mathematics.Algebra;
using DigitalRune.Mathematics;
using System.Windows.Ink;
using MatrixTransform3D = System.Windows.Media.Media3D.MatrixTransform3D;
using Transform3D = System.Windows.Media.Media3D.Transform3D;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Image = System.Windows.Controls.Image;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using System.Drawing;

using Rectangle = System.Windows.Shapes.Rectangle;
using Rect3D = System.Windows.Media.Media3D.Rect3D;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// index is stored as BarId (on refresh only when update is true, always on create).
        /// visualId is copied to the base model's BarTagBaseID, and the values 1 and -1 swap the
        /// bar content for a small sphere marker on refresh and hide the bars on create.
        /// </summary>
        internal void UpdateMaxFlexAlignersBar(int index = 0, bool update = true, int visualId = 0)
        {

            // Whether any bar visual is already in AllVisuals2 decides between refreshing the
            // existing bars and creating new ones.
            var alignerVisuals = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (alignerVisuals.Any())
            {
                if (!update)
                {
                    var id = lowerBar.BarId;
                }
                // The requirements are read once before the loop and reused for every visual, so
                // they reflect whatever the view model last computed.
                var lowerBarToDis = MainViewModel.LowerBarRequirement;
                var upperBarToDis = MainViewModel.UpperBarRequirement;
                foreach (SmileBarVsiVisual barVisual in alignerVisuals)
                {
                    // A sphere of radius 2 in each axis, centred on this visual's manipulator,
                    // with 20 theta and 10 phi divisions; it is built on every pass but only used
                    // when visualId is 1 or -1.
                    var meshBuilder = new MeshBuilder();
                    meshBuilder.AddEllipsoid(barVisual.Manipulator.Position, 2.0, 2.0, 2.0, thetaDiv: 20, phiDiv: 10);
                    var modelVisual = meshBuilder.ToModelVisual3D(Materials.Blue);
                    // matx starts as identity and goes in by ref, so the placement call receives
                    // identity as its starting value.
                    Matrix4f matx = Matrix4f.Identity;
                    // Any arch other than Lower falls through to the upper branch.
                    if (barVisual.Arch == ToolsModel.Arches.Lower)
                    {
                        // The result lands on the lowerBar field rather than on barVisual, so with
                        // several lower visuals the last one processed decides the content.
                        lowerBar.Content = visualId == 1 || visualId == -1 ? modelVisual.Content : MainViewModel.CreateContent(lowerBarToDis);
                        // With update false the bar keeps its previous BarId.
                        if (update)
                            lowerBar.BarId = index;
                        // Requires a base visual for the lower arch; FirstOrDefault returns null
                        // when none exists, and the member access on the next line would then
                        // throw.
                        var mainlowerModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Lower);
                        // BarTagBaseID is set before UpdateTagBase is called with the same model.
                        mainlowerModel.BarTagBaseID = visualId;
                        UpdateTagBase(mainlowerModel);
                        // The base mesh is found in Bases by the model's ALBFile ObjectId, cast to
                        // ModelCommon, and its Model cast to DMesh3. X and Z come from the bar's
                        // stored offset and Y from the cut point, which must have a value or
                        // reading Value throws.
                        GarroTor.GarroTors.moveMaxFlexBarToAlignerPosition((DMesh3)((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[
                            mainlowerModel.ParentTheModel.ALBFile.ObjectId]).Model, lowerBarToDis, ToolsModel.Arches.Lower,
                            lowerBar.OffSetBarTransform.X,
                            mainlowerModel.CutPoint.Value.Y,
                            lowerBar.OffSetBarTransform.Z,
                            ref matx
                            );
                        // Copies the Matrix4f entries row by row into the Matrix3D constructor
                        // order (M11 to M44), so row 3 columns 0 to 2 become OffsetX, OffsetY and
                        // OffsetZ; for example matx[3,1] = 4.5 yields OffsetY = 4.5.
                        var t = new System.Windows.Media.Media3D.Matrix3D(matx[0, 0], matx[0, 1], matx[0, 2], matx[0, 3],
                            matx[1, 0], matx[1, 1], matx[1, 2], matx[1, 3],
                            matx[2, 0], matx[2, 1], matx[2, 2], matx[2, 3],
                            matx[3, 0], matx[3, 1], matx[3, 2], matx[3, 3]
                            );

                        // The placement goes into FinalTransform3D; the bar is then unhidden and
                        // shown so it appears even if an earlier create pass hid it.
                        lowerBar.FinalTransform3D = new MatrixTransform3D(t);
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    { // upper arch
                        // Same steps as the lower branch, applied to upperBar and the upper base
                        // model.
                        upperBar.Content = visualId == 1 || visualId == -1 ? modelVisual.Content : MainViewModel.CreateContent(upperBarToDis);
                        if (update)
                            upperBar.BarId = index;

                        // Requires an upper-arch base visual with a cut point value, as in the
                        // lower branch.
                        var mainUpperModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Upper);
                        mainUpperModel.BarTagBaseID = visualId;
                        UpdateTagBase(mainUpperModel);
                        // Uses the upper bar's own X and Z offsets and the upper model's cut point
                        // height.
                        GarroTor.GarroTors.moveMaxFlexBarToAlignerPosition((DMesh3)((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[
                            mainUpperModel.ParentTheModel.ALBFile.ObjectId
                            ]).Model, upperBarToDis, ToolsModel.Arches.Upper,
                            upperBar.OffSetBarTransform.X,
                            mainUpperModel.CutPoint.Value.Y,
                            upperBar.OffSetBarTransform.Z, ref matx);
                        // Same row-by-row copy as the lower branch, with row 3 giving the
                        // translation.
                        var t = new System.Windows.Media.Media3D.Matrix3D(matx[0, 0], matx[0, 1], matx[0, 2], matx[0, 3],
                            matx[1, 0], matx[1, 1], matx[1, 2], matx[1, 3],
                            matx[2, 0], matx[2, 1], matx[2, 2], matx[2, 3],
                            matx[3, 0], matx[3, 1], matx[3, 2], matx[3, 3]
                            );

                        upperBar.FinalTransform3D = new System.Windows.Media.Media3D.MatrixTransform3D(t);
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }

            }
            else
            {
                // Create path: text size and spacing come from the export settings.
                this.MainViewModel.ComputeMaxFlexRequirementBase(this._modelExport.TextSize, this._modelExport.SpacingText, 0);
                // Read after the compute call so the new bars use the freshly computed
                // requirements.
                var lowerBarToDis = this.MainViewModel.LowerBarRequirement;
                var upperBarToDis = this.MainViewModel.UpperBarRequirement;

                // Both arch base visuals must exist here; a null result fails at the ALBFile
                // lookup further down.
                var mainlowerModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Lower);
                var mainupperModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Upper);

                // New visuals replace whatever the fields held before, and both receive the same
                // BarId.
                lowerBar = new SmileBarVsiVisual(mainlowerModel, this.ViewPort1, this.MainViewModel.LowerModel, MainViewModel.CreateContent(lowerBarToDis));
                lowerBar.BarId = index;
                upperBar = new SmileBarVsiVisual(mainupperModel, this.ViewPort1, this.MainViewModel.UpperModel, MainViewModel.CreateContent(upperBarToDis));
                upperBar.BarId = index;
                // The bar's own Transform is reset to identity; its placement is carried by
                // FinalTransform3D instead.
                lowerBar.Transform = System.Windows.Media.Media3D.Transform3D.Identity;
                // Fixed identifiers tell the lower and upper bar apart for anything that looks
                // visuals up by ObjectId.
                lowerBar.ObjectId = "LowerBestSmileBar";

                var rect3d = new Rect3D(
                    new Point3D(this.MainViewModel.MainModelManager.LowerJawBox.Min.x, this.MainViewModel.MainModelManager.LowerJawBox.Min.y,
                        this.MainViewModel.MainModelManager.LowerJawBox.Min.z),
                    new System.Windows.Media.Media3D.Size3D(
                        this.MainViewModel.MainModelManager.LowerJawBox.Width,
                        this.MainViewModel.MainModelManager.LowerJawBox.Height, this.MainViewModel.MainModelManager.LowerJawBox.Depth));
                new Rect3D(
                    new Point3D(this.MainViewModel.MainModelManager.UpperJawBox.Min.x,
                        this.MainViewModel.MainModelManager.UpperJawBox.Min.y,
                        this.MainViewModel.MainModelManager.UpperJawBox.Min.z),
                    new System.Windows.Media.Media3D.Size3D(
                        this.MainViewModel.MainModelManager.UpperJawBox.Width,
                        this.MainViewModel.MainModelManager.UpperJawBox.Height,
                        this.MainViewModel.MainModelManager.UpperJawBox.Depth));
                // The base mesh for each arch is looked up once and used for that arch's placement
                // call below.
                var mainMainlowerModel = ((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[mainlowerModel.ParentTheModel.ALBFile.ObjectId]).Model;
                var mainMainUpperModel = ((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[mainupperModel.ParentTheModel.ALBFile.ObjectId]).Model;
                // A single matrix is shared by both placement calls.
                Matrix4f mx = Matrix4f.Identity;
                // On creation the X and Z offsets are 0, so only the cut point height shapes the
                // initial placement.
                GarroTor.GarroTors.moveMaxFlexBarToAlignerPosition((DMesh3)mainMainlowerModel, lowerBarToDis, ToolsModel.Arches.Lower, 0, mainlowerModel.CutPoint.Value.Y, 0, ref mx);
                var mt = new System.Windows.Media.Media3D.Matrix3D(mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]
                            );

                // Only FinalTransform3D is set here; visibility is decided after both bars are
                // placed.
                lowerBar.FinalTransform3D = new MatrixTransform3D(mt);


                // Same identity reset and naming as the lower bar.
                upperBar.Transform = System.Windows.Media.Media3D.Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";
                // Reset because mx still holds the lower result and the ref call would otherwise
                // start the upper computation from it.
                mx = Matrix4f.Identity;
                // The upper placement likewise uses zero X and Z offsets and the upper cut point
                // height.
                GarroTor.GarroTors.moveMaxFlexBarToAlignerPosition((DMesh3)mainMainUpperModel, upperBarToDis, ToolsModel.Arches.Upper, 0, mainupperModel.CutPoint.Value.Y, 0, ref mx);
                mt = new System.Windows.Media.Media3D.Matrix3D(mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]
                            );

                upperBar.FinalTransform3D = new MatrixTransform3D(mt);


                // When visualId is 1 or -1 both new bars are created hidden; Show is still called
                // on each so they are registered either way.
                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden = visualId == 1 || visualId == -1;
                lowerBar.Show();
                upperBar.Show();
            }
        }

        /// <summary>
        /// textSize and spacingText are passed through to the requirement computation on the create
        /// path only; the refresh path uses the requirements already on the view model.
        /// </summary>
        internal void UpdateALSDentalAlignersBar(double textSize, double spacingText, bool update = true, int visualId = 0)
        {
            var alignerVisuals = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            // index stays 0 and is only used as the first argument to the requirement computation.
            int index = 0;
            if (alignerVisuals.Any())
            {
                
                // As in the MaxFlex variant, the current requirements are read once and shared by
                // every visual in the loop.
                var lowerBarToDis = MainViewModel.LowerBarRequirement;
                var upperBarToDis = MainViewModel.UpperBarRequirement;
                // Each lower or upper visual rewrites the corresponding shared bar field, so with
                // duplicates the last one processed wins.
                foreach (SmileBarVsiVisual barVisual in alignerVisuals)
                {
                    // The sphere marker is built each pass and used only when visualId is 1 or -1.
                    var meshBuilder = new MeshBuilder();
                    meshBuilder.AddEllipsoid(barVisual.Manipulator.Position, 2.0, 2.0, 2.0, thetaDiv: 20, phiDiv: 10);
                    var modelVisual = meshBuilder.ToModelVisual3D(Materials.Blue);
                    // The identity value here is never read by the callee, because the matrix is
                    // passed as out.
                    Matrix4f matx = Matrix4f.Identity;
                    if (barVisual.Arch == ToolsModel.Arches.Lower)
                    {

                        // The base visual is looked up first here, before the content is set; it
                        // still must exist and have a cut point value.
                        var mainlowerModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Lower);
                        lowerBar.Content = visualId == 1 || visualId == -1 ? modelVisual.Content : MainViewModel.CreateContent(lowerBarToDis);
                        mainlowerModel.BarTagBaseID = visualId;
                        UpdateTagBase(mainlowerModel);
                        // Same mesh lookup and offset sources as the MaxFlex refresh path, but
                        // through the ALS placement call, which must assign matx on return.
                        GarroTor.GarroTors.moveALSDentalBarToAlignerPosition((DMesh3)((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[
                            mainlowerModel.ParentTheModel.ALBFile.ObjectId]).Model, lowerBarToDis, ToolsModel.Arches.Lower,
                            lowerBar.OffSetBarTransform.X,
                            mainlowerModel.CutPoint.Value.Y,
                            lowerBar.OffSetBarTransform.Z,
                            out matx
                            );
                        // Row 3 columns 0 to 2 of matx become the translation of the WPF matrix,
                        // as in the other conversions.
                        var t = new System.Windows.Media.Media3D.Matrix3D(matx[0, 0], matx[0, 1], matx[0, 2], matx[0, 3],
                            matx[1, 0], matx[1, 1], matx[1, 2], matx[1, 3],
                            matx[2, 0], matx[2, 1], matx[2, 2], matx[2, 3],
                            matx[3, 0], matx[3, 1], matx[3, 2], matx[3, 3]
                            );

                        // Unhiding before Show keeps a bar that was created hidden from staying
                        // invisible after a refresh.
                        lowerBar.FinalTransform3D = new MatrixTransform3D(t);
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    { // upper arch
                        var mainUpperModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Upper);
                        // Unlike the MaxFlex variant, BarId is not touched on this path.
                        upperBar.Content = visualId == 1 || visualId == -1 ? modelVisual.Content : MainViewModel.CreateContent(upperBarToDis);
                       
                        mainUpperModel.BarTagBaseID = visualId;
                        UpdateTagBase(mainUpperModel);
                        // Uses the upper bar's stored X and Z offsets and the upper model's cut
                        // point height.
                        GarroTor.GarroTors.moveALSDentalBarToAlignerPosition((DMesh3)((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[
                            mainUpperModel.ParentTheModel.ALBFile.ObjectId
                            ]).Model, upperBarToDis, ToolsModel.Arches.Upper,
                            upperBar.OffSetBarTransform.X,
                            mainUpperModel.CutPoint.Value.Y,
                            upperBar.OffSetBarTransform.Z, out matx);
                        var t = new System.Windows.Media.Media3D.Matrix3D(matx[0, 0], matx[0, 1], matx[0, 2], matx[0, 3],
                            matx[1, 0], matx[1, 1], matx[1, 2], matx[1, 3],
                            matx[2, 0], matx[2, 1], matx[2, 2], matx[2, 3],
                            matx[3, 0], matx[3, 1], matx[3, 2], matx[3, 3]
                            );

                        // The upper bar is placed, unhidden and shown the same way as the lower
                        // one.
                        upperBar.FinalTransform3D = new System.Windows.Media.Media3D.MatrixTransform3D(t);
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }

            }
            else
            {
                // Fills LowerBarRequirement and UpperBarRequirement before they are read on the
                // next lines, using index 0 and the caller's text size and spacing.
                this.MainViewModel.ComputeLanreNorAlignersRequirementBase(index, textSize, spacingText, false);
                var lowerBarToDis = this.MainViewModel.LowerBarRequirement;
                var upperBarToDis = this.MainViewModel.UpperBarRequirement;

                // Both arch base visuals are required, as in the MaxFlex create path.
                var mainlowerModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Lower);
                var mainupperModel = this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == ToolsModel.Arches.Upper);

                // The new bars are created without setting BarId.
                lowerBar = new SmileBarVsiVisual(mainlowerModel, this.ViewPort1, this.MainViewModel.LowerModel, MainViewModel.CreateContent(lowerBarToDis));
                upperBar = new SmileBarVsiVisual(mainupperModel, this.ViewPort1, this.MainViewModel.UpperModel, MainViewModel.CreateContent(upperBarToDis));
                // The placement is carried by FinalTransform3D, so the base Transform is left at
                // identity.
                lowerBar.Transform = System.Windows.Media.Media3D.Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";

                var rect3d = new Rect3D(
                    new Point3D(this.MainViewModel.MainModelManager.LowerJawBox.Min.x, this.MainViewModel.MainModelManager.LowerJawBox.Min.y,
                        this.MainViewModel.MainModelManager.LowerJawBox.Min.z),
                    new System.Windows.Media.Media3D.Size3D(
                        this.MainViewModel.MainModelManager.LowerJawBox.Width,
                        this.MainViewModel.MainModelManager.LowerJawBox.Height, this.MainViewModel.MainModelManager.LowerJawBox.Depth));
                new Rect3D(
                    new Point3D(this.MainViewModel.MainModelManager.UpperJawBox.Min.x,
                        this.MainViewModel.MainModelManager.UpperJawBox.Min.y,
                        this.MainViewModel.MainModelManager.UpperJawBox.Min.z),
                    new System.Windows.Media.Media3D.Size3D(
                        this.MainViewModel.MainModelManager.UpperJawBox.Width,
                        this.MainViewModel.MainModelManager.UpperJawBox.Height,
                        this.MainViewModel.MainModelManager.UpperJawBox.Depth));
                // Each arch's base mesh is looked up by its ALBFile ObjectId for the placement
                // calls below.
                var mainMainlowerModel = ((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[mainlowerModel.ParentTheModel.ALBFile.ObjectId]).Model;
                var mainMainUpperModel = ((GarroLix.Modeling.ModelCommon)MainViewModel.MainModelManager.Bases[mainupperModel.ParentTheModel.ALBFile.ObjectId]).Model;
                Matrix4f mx = Matrix4f.Identity;
                // Zero X and Z offsets on creation; the out matrix is fully written by the call.
                GarroTor.GarroTors.moveALSDentalBarToAlignerPosition((DMesh3)mainMainlowerModel, lowerBarToDis, ToolsModel.Arches.Lower, 0, mainlowerModel.CutPoint.Value.Y, 0, out mx);
                var mt = new System.Windows.Media.Media3D.Matrix3D(mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]
                            );

                // Visibility for both bars is set only after both are placed.
                lowerBar.FinalTransform3D = new MatrixTransform3D(mt);


                upperBar.Transform = System.Windows.Media.Media3D.Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";
                // The call assigns mx through out anyway, so this reset does not affect the
                // result.
                mx = Matrix4f.Identity;
                GarroTor.GarroTors.moveALSDentalBarToAlignerPosition((DMesh3)mainMainUpperModel, upperBarToDis, ToolsModel.Arches.Upper, 0, mainupperModel.CutPoint.Value.Y, 0, out mx);
                mt = new System.Windows.Media.Media3D.Matrix3D(mx[0, 0], mx[0, 1], mx[0, 2], mx[0, 3],
                            mx[1, 0], mx[1, 1], mx[1, 2], mx[1, 3],
                            mx[2, 0], mx[2, 1], mx[2, 2], mx[2, 3],
                            mx[3, 0], mx[3, 1], mx[3, 2], mx[3, 3]
                            );

                upperBar.FinalTransform3D = new MatrixTransform3D(mt);


                // Bars start hidden when visualId is 1 or -1, matching the MaxFlex create path.
                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden = visualId == 1 || visualId == -1;
                lowerBar.Show();
                upperBar.Show();
            }
        }
    }
}

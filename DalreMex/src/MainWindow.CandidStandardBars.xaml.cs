/*
 * Places the lower and upper smile bar visuals of the 3D viewport for three bar kinds: candid
 * aligner bars, standard bars and ParaSolid bars. It also builds a pure translation transform for
 * a bar from jaw and bar boxes. Each Update method first looks for SmileBarVsiVisual items in
 * AllVisuals2. If any exist, it refreshes the shared lowerBar and upperBar fields in place; if
 * none exist, it has MainViewModel compute the bar requirement meshes, then creates both bars and
 * gives each a FinalTransform3D. The candid path recomputes the transform through
 * moveCandidBarToAlignerPosition every time, while the standard and ParaSolid paths only reset its
 * vertical offset to the arch's cut point on refresh. In every path, visualId 1 or -1 is marker
 * mode: a refresh swaps the bar mesh for a small blue sphere, and a creation leaves both new bars
 * hidden.
 */
using GarroTor;
using GarroLix.Euler;
using GarroLix.Microdont;
using GarroLix.Modeling;
using GarroLix.Planning;
using GarroLix.Schemas.CommonJSON;
using GarroLix.Tools;

using DalreMex.Aligners;
using DalreMex.CustomViewpoint;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.OHIntegrationModule;
using DalreMex.Properties;
using DalreMex.Treatment_Citadel;
using GalronexCommon.MeshDecimation;
using GalronexCommon.Triangulation;
using TorviLio;
using DigitalRune.Geometry.Shapes;
using g3;
using geometry3Sharp.math;
using Ionic.Zip;
using Microsoft.Win32;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shell;

using Point = System.Windows.Point;
using MatrixTransform = geometry3Sharp.math.MatrixTransform;

namespace DalreMex
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region UpdateGeneratedAligners
        /// <summary>
        /// Places the candid aligner bars, either by refreshing the existing lowerBar and upperBar
        /// or by computing both requirement meshes for Arches.Both and creating the two bars;
        /// textSize and spacingText are used only by that requirement computation on the creation
        /// path.
        /// </summary>
        internal void UpdateCandidAlignersBar(double textSize, double spacingText, bool update = true, int visualId = 0)
        {
            // i is never changed, so the index argument given to
            // ComputeCandidAlignersRequirementBase below is always 0.
            int i = 0;
            // Whether any SmileBarVsiVisual exists decides between refreshing and creating; an
            // empty sequence sends control to the creation branch.
            var bars = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (bars.Any())
            {
                // The requirement meshes are read once before the loop, so every iteration
                // rebuilds content from the meshes of the last requirement computation.
                var modelLow = this.MainViewModel.LowerBarRequirement;
                var modelUp = this.MainViewModel.UpperBarRequirement;
                // Each iteration writes to the lowerBar or upperBar field chosen by the item's
                // arch, not to the item itself; the item only supplies the arch and the
                // manipulator position for the marker.
                foreach (var item in bars)
                {
                    var newSmilebarFinalTransform = Matrix4f.Identity;


                    // Marker sphere: an ellipsoid of radius 2 on all three axes at the bar
                    // manipulator's position, with 20 by 10 subdivisions and blue material; it is
                    // built every iteration but shown only when visualId is 1 or -1.
                    var centerMesh = new HelixToolkit.Wpf.MeshBuilder();
                    centerMesh.AddEllipsoid(item.Manipulator.Position, 2, 2, 2, 20, 10);
                    var centerContent = centerMesh.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
    
                    
                    // Any arch other than Lower, including Both, goes to the upper branch.
                    if (item.Arch == Arches.Lower )
                    {
                              
                        // A visual whose model is on the lower arch must exist; otherwise
                        // FirstOrDefault yields null and the member accesses that follow throw.
                        BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower );
                        // In marker mode the sphere replaces the bar mesh; any other visualId
                        // rebuilds the content from LowerBarRequirement.
                        lowerBar.Content = visualId == 1 || visualId == -1 ? centerContent.Content : MainViewModel.CreateContent(modelLow);
                        // The tag base id is assigned before UpdateTagBase so that the refresh
                        // works with the new visualId.
                        visLow.BarTagBaseID = visualId;
                        UpdateTagBase(visLow);
                        // Recomputes placement from the jaw base mesh (looked up by the ALB file's
                        // ObjectId), the bar mesh, the arch, the bar's current X and Z offsets and
                        // the cut point's Y; CutPoint must hold a value or .Value throws.
                        GarroTors.moveCandidBarToAlignerPosition(MainViewModel.MainModelManager.Bases[visLow.ParentTheModel.ALBFile.ObjectId].Model, modelLow, visLow.ParentTheModel.Arch, lowerBar.OffSetBarTransform.X, visLow.CutPoint.Value.Y, lowerBar.OffSetBarTransform.Z, out newSmilebarFinalTransform);

                        // Copies the Matrix4f entry by entry with no transpose: entry [r,c]
                        // becomes WPF M(r+1)(c+1), and row 3 fills OffsetX, OffsetY, OffsetZ and
                        // M44.
                        var matrix_Transform = new Matrix3D(newSmilebarFinalTransform[0, 0], newSmilebarFinalTransform[0, 1], newSmilebarFinalTransform[0, 2], newSmilebarFinalTransform[0, 3],
                                                                        newSmilebarFinalTransform[1, 0], newSmilebarFinalTransform[1, 1], newSmilebarFinalTransform[1, 2], newSmilebarFinalTransform[1, 3],
                                                                        newSmilebarFinalTransform[2, 0], newSmilebarFinalTransform[2, 1], newSmilebarFinalTransform[2, 2], newSmilebarFinalTransform[2, 3],
                                                                        newSmilebarFinalTransform[3, 0], newSmilebarFinalTransform[3, 1], newSmilebarFinalTransform[3, 2], newSmilebarFinalTransform[3, 3]);
                        lowerBar.FinalTransform3D = new MatrixTransform3D(matrix_Transform);
                        // On refresh the bar is always made visible whatever visualId is; marker
                        // mode shows through the swapped content instead.
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        // Same steps as the lower branch, but against the upper-arch visual,
                        // UpperBarRequirement and upperBar's own offsets.
                        BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        upperBar.Content = visualId == 1 || visualId == -1  ? centerContent.Content : MainViewModel.CreateContent(modelUp);

                        visUp.BarTagBaseID = visualId;
                        UpdateTagBase(visUp);
                        GarroTors.moveCandidBarToAlignerPosition(MainViewModel.MainModelManager.Bases[visUp.ParentTheModel.ALBFile.ObjectId].Model, modelUp, visUp.ParentTheModel.Arch, upperBar.OffSetBarTransform.X, visUp.CutPoint.Value.Y, upperBar.OffSetBarTransform.Z, out newSmilebarFinalTransform);

                        var matrix_Transform = new Matrix3D(newSmilebarFinalTransform[0, 0], newSmilebarFinalTransform[0, 1], newSmilebarFinalTransform[0, 2], newSmilebarFinalTransform[0, 3],
                                                                    newSmilebarFinalTransform[1, 0], newSmilebarFinalTransform[1, 1], newSmilebarFinalTransform[1, 2], newSmilebarFinalTransform[1, 3],
                                                                    newSmilebarFinalTransform[2, 0], newSmilebarFinalTransform[2, 1], newSmilebarFinalTransform[2, 2], newSmilebarFinalTransform[2, 3],
                                                                    newSmilebarFinalTransform[3, 0], newSmilebarFinalTransform[3, 1], newSmilebarFinalTransform[3, 2], newSmilebarFinalTransform[3, 3]);
                        upperBar.FinalTransform3D = new MatrixTransform3D(matrix_Transform);
                        upperBar.IsHidden = false;
                        upperBar.Show();

                    }


                
                }
            }
            else
            {

                // Must run before the requirement properties are read on the next lines, because
                // those properties supply the meshes for the new bars.
                this.MainViewModel.ComputeCandidAlignersRequirementBase(Arches.Both, caseid, i, textSize, spacingText, false);

                var modelLow = this.MainViewModel.LowerBarRequirement;
                var modelUp = this.MainViewModel.UpperBarRequirement;

                // Both arches need a visual here; the constructors, base mesh lookups and cut
                // point reads below dereference them without a null check.
                BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                
                // The new bars replace the lowerBar and upperBar fields that later refresh calls
                // write to.
                lowerBar = new SmileBarVsiVisual(visLow, this.ViewPort1, this.MainViewModel.LowerModel, MainViewModel.CreateContent(modelLow));
                upperBar = new SmileBarVsiVisual(visUp, this.ViewPort1, this.MainViewModel.UpperModel, MainViewModel.CreateContent(modelUp));



                // The bar's own Transform is reset to identity, so placement is carried only by
                // FinalTransform3D.
                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";

                Rect3D ljaw = new Rect3D(new Point3D(this.MainViewModel.MainModelManager.LowerJawBox.Min.x, this.MainViewModel.MainModelManager.LowerJawBox.Min.y, this.MainViewModel.MainModelManager.LowerJawBox.Min.z),
                                         new Size3D(this.MainViewModel.MainModelManager.LowerJawBox.Width, this.MainViewModel.MainModelManager.LowerJawBox.Height, this.MainViewModel.MainModelManager.LowerJawBox.Depth));
                Rect3D ujaw = new Rect3D(new Point3D(this.MainViewModel.MainModelManager.UpperJawBox.Min.x, this.MainViewModel.MainModelManager.UpperJawBox.Min.y, this.MainViewModel.MainModelManager.UpperJawBox.Min.z),
                                         new Size3D(this.MainViewModel.MainModelManager.UpperJawBox.Width, this.MainViewModel.MainModelManager.UpperJawBox.Height, this.MainViewModel.MainModelManager.UpperJawBox.Depth)); 

                // Jaw base meshes are looked up by each visual's ALB file ObjectId; the lower one
                // is cast to DMesh3 for the placement call.
                DMesh3Splitteable modelBaseLow = this.MainViewModel.MainModelManager.Bases[visLow.ParentTheModel.ALBFile.ObjectId].Model;
                DMesh3Splitteable modelBaseUp = this.MainViewModel.MainModelManager.Bases[visUp.ParentTheModel.ALBFile.ObjectId].Model;


               Matrix4f newSmilebarFinalTransform = Matrix4f.Identity;
                  // First placement passes zero X and Z offsets, so only the meshes, the arch and
                  // the cut point's Y drive the result.
                  GarroTors.moveCandidBarToAlignerPosition((DMesh3)modelBaseLow, modelLow, visLow.ParentTheModel.Arch, 0,  visLow.CutPoint.Value.Y, 0, out newSmilebarFinalTransform);


                // Same row-for-row copy from Matrix4f into Matrix3D as in the refresh branch.
                var matrix_Transform = new Matrix3D(newSmilebarFinalTransform[0, 0], newSmilebarFinalTransform[0, 1], newSmilebarFinalTransform[0, 2], newSmilebarFinalTransform[0, 3],
                                    newSmilebarFinalTransform[1, 0], newSmilebarFinalTransform[1, 1], newSmilebarFinalTransform[1, 2], newSmilebarFinalTransform[1, 3],
                                    newSmilebarFinalTransform[2, 0], newSmilebarFinalTransform[2, 1], newSmilebarFinalTransform[2, 2], newSmilebarFinalTransform[2, 3],
                                    newSmilebarFinalTransform[3, 0], newSmilebarFinalTransform[3, 1], newSmilebarFinalTransform[3, 2], newSmilebarFinalTransform[3, 3]);
               

                lowerBar.FinalTransform3D   =  new MatrixTransform3D(matrix_Transform);


                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

                 newSmilebarFinalTransform = Matrix4f.Identity;

                   // Upper placement, with the same zero offsets and the upper visual's cut point
                   // Y.
                   GarroTors.moveCandidBarToAlignerPosition(modelBaseUp, modelUp, visUp.ParentTheModel.Arch, 0, visUp.CutPoint.Value.Y, 0, out newSmilebarFinalTransform);


                matrix_Transform = new Matrix3D(newSmilebarFinalTransform[0, 0], newSmilebarFinalTransform[0, 1], newSmilebarFinalTransform[0, 2], newSmilebarFinalTransform[0, 3],
                                                       newSmilebarFinalTransform[1, 0], newSmilebarFinalTransform[1, 1], newSmilebarFinalTransform[1, 2], newSmilebarFinalTransform[1, 3],
                                                      newSmilebarFinalTransform[2, 0], newSmilebarFinalTransform[2, 1], newSmilebarFinalTransform[2, 2], newSmilebarFinalTransform[2, 3],
                                                      newSmilebarFinalTransform[3, 0], newSmilebarFinalTransform[3, 1], newSmilebarFinalTransform[3, 2], newSmilebarFinalTransform[3, 3]);

                upperBar.FinalTransform3D = new MatrixTransform3D(matrix_Transform);
                // Unlike the refresh path, marker mode on creation hides both bars instead of
                // swapping their content.
                lowerBar.IsHidden = visualId == 1 || visualId == -1 ;
                upperBar.IsHidden = visualId == 1 || visualId == -1; 


                // Show is called on both bars whether or not IsHidden was set above.
                lowerBar.Show();
                upperBar.Show();

            }

        }

        /// <summary>
        /// Places the standard bars; a refresh keeps each bar's transform except for its vertical
        /// offset, while a creation computes the requirement meshes and derives each transform from
        /// the jaw and bar bounds.
        /// </summary>
        internal void UpdateStandardBar(int alignerIndex = 0, bool update = true, int visualId = 0)
        {
            // These receive the out translations of ComputeMovementBarToTransform3D on the
            // creation path.
            Point3D trUpper=new Point3D(), trLower=new Point3D() ;
            // Passed unchanged as the clearance argument to both ComputeMovementBarToTransform3D
            // calls.
            var jawClearance = 25.0;

            // As in the candid method, any existing SmileBarVsiVisual selects the refresh branch
            // and an empty sequence selects creation.
            var bars = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (bars.Any())
            {
                var modelLow = this.MainViewModel.LowerBarRequirement;
                var modelUp = this.MainViewModel.UpperBarRequirement;
                foreach (var item in bars)
                {
                    var newSmilebarFinalTransform = Matrix4f.Identity;


                    // Same marker sphere as in the candid method, centred on the item's
                    // manipulator.
                    var centerMesh = new HelixToolkit.Wpf.MeshBuilder();
                    centerMesh.AddEllipsoid(item.Manipulator.Position, 2, 2, 2, 20, 10);
                    var centerContent = centerMesh.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);
    
                    
                    if (item.Arch == Arches.Lower )
                    {
                              
                        // A lower-arch visual is required; a null result here throws on the next
                        // member access.
                        BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower );
                        lowerBar.Content = visualId == 1 || visualId == -1 ? centerContent.Content : MainViewModel.CreateContent(modelLow);
                        visLow.BarTagBaseID = visualId;
                        UpdateTagBase(visLow);

                        // Rebuilds FinalTransform3D keeping every entry except OffsetY, which
                        // takes the cut point's Y; for example offsets (4, 10, -3) with a cut
                        // point Y of 7 become (4, 7, -3), so the bar follows the cut point
                        // vertically and keeps its rotation and horizontal position.
                        var matrix_Transform = new MatrixTransform3D(new Matrix3D(lowerBar.FinalTransform3D.Value.M11, lowerBar.FinalTransform3D.Value.M12, lowerBar.FinalTransform3D.Value.M13, lowerBar.FinalTransform3D.Value.M14,
                                                                                    lowerBar.FinalTransform3D.Value.M21, lowerBar.FinalTransform3D.Value.M22, lowerBar.FinalTransform3D.Value.M23, lowerBar.FinalTransform3D.Value.M24,
                                                                                    lowerBar.FinalTransform3D.Value.M31, lowerBar.FinalTransform3D.Value.M32, lowerBar.FinalTransform3D.Value.M33, lowerBar.FinalTransform3D.Value.M34,
                                                                                    lowerBar.FinalTransform3D.Value.OffsetX, visLow.CutPoint.Value.Y, 
                                                                                    lowerBar.FinalTransform3D.Value.OffsetZ, lowerBar.FinalTransform3D.Value.M44));
                        // This path reads FinalTransform3D.Value, so the bar must already carry a
                        // transform, as set by the creation branch.
                        lowerBar.FinalTransform3D = matrix_Transform;


                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        // Upper counterpart of the lower branch, using the upper-arch visual and
                        // UpperBarRequirement.
                        BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        upperBar.Content = visualId == 1 || visualId == -1  ? centerContent.Content : MainViewModel.CreateContent(modelUp);
                                                
                        visUp.BarTagBaseID = visualId;
                        UpdateTagBase(visUp);

                        // Same OffsetY replacement for the upper bar, taking the upper visual's
                        // cut point Y.
                        var matrix_Transform = new MatrixTransform3D(new Matrix3D(upperBar.FinalTransform3D.Value.M11, upperBar.FinalTransform3D.Value.M12, upperBar.FinalTransform3D.Value.M13, upperBar.FinalTransform3D.Value.M14,
                                                                                    upperBar.FinalTransform3D.Value.M21, upperBar.FinalTransform3D.Value.M22, upperBar.FinalTransform3D.Value.M23, upperBar.FinalTransform3D.Value.M24,
                                                                                    upperBar.FinalTransform3D.Value.M31, upperBar.FinalTransform3D.Value.M32, upperBar.FinalTransform3D.Value.M33, upperBar.FinalTransform3D.Value.M34,
                                                                                    upperBar.FinalTransform3D.Value.OffsetX,  visUp.CutPoint.Value.Y,
                                                                                    upperBar.FinalTransform3D.Value.OffsetZ, upperBar.FinalTransform3D.Value.M44));
                        upperBar.FinalTransform3D = matrix_Transform;

                        upperBar.IsHidden = false;
                        upperBar.Show();

                    }


                
                }
            }
            else
            {

                // Fills LowerBarRequirement and UpperBarRequirement, which the constructors and
                // bounds calls below read, so it must come first.
                this.MainViewModel.ComputeStandardRequirementBase(0, true, alignerIndex, 0);

                BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);


                // New bars replace the fields that the refresh branch writes to on later calls.
                lowerBar = new SmileBarVsiVisual(visLow, this.ViewPort1, this.MainViewModel.LowerModel, MainViewModel.CreateContent(this.MainViewModel.LowerBarRequirement));
                upperBar = new SmileBarVsiVisual(visUp, this.ViewPort1, this.MainViewModel.UpperModel, MainViewModel.CreateContent(this.MainViewModel.UpperBarRequirement));

                


                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";
                
                // The first argument is the jaw index, 1 for this lower bar and 0 for the upper
                // one; the call also takes the jaw visual's bounds, the bar mesh bounds, the cut
                // point's Y, the bar's current offset as a vector and jawClearance.
                lowerBar.FinalTransform3D =GarroTors.ComputeMovementBarToTransform3D(1, visLow.Content.Bounds, BoundsUtil.Bounds(this.MainViewModel.LowerBarRequirement), visLow.CutPoint.Value.Y,
                                                                                       new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), jawClearance, out trLower);


                // The manipulator's target transform is set to the inverse of the placement just
                // computed, so it must be assigned after FinalTransform3D.
                lowerBar.Manipulator.TargetTransform = (Transform3D)lowerBar.FinalTransform3D.Inverse;



                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

                // Jaw index 0 marks the upper bar in this call.
                upperBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(0, visUp.Content.Bounds, BoundsUtil.Bounds(this.MainViewModel.UpperBarRequirement), visUp.CutPoint.Value.Y,
                                                                                        new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), jawClearance, out trUpper);

                // Upper manipulator target set to the inverse of the upper placement.
                upperBar.Manipulator.TargetTransform = (Transform3D)upperBar.FinalTransform3D.Inverse;


                // In marker mode both new bars start hidden; otherwise they are visible.
                lowerBar.IsHidden = visualId == 1 || visualId == -1 ;
                upperBar.IsHidden = visualId == 1 || visualId == -1; 


                lowerBar.Show();
                upperBar.Show();
            }

        }


        /// <summary>
        /// Same flow as UpdateStandardBar; only the creation path differs, taking its requirement
        /// meshes from ComputeParaSolidAsGalronexRequirementBase.
        /// </summary>
        internal void UpdateParaSolidAsStandardBar(int alignerIndex = 0, bool update = true, int visualId = 0)
        {
            Point3D trUpper = new Point3D(), trLower = new Point3D();
            var jawClearance = 25.0;

            // Any existing bar selects the refresh branch; none selects creation.
            var bars = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (bars.Any())
            {
                var modelLow = this.MainViewModel.LowerBarRequirement;
                var modelUp = this.MainViewModel.UpperBarRequirement;
                foreach (var item in bars)
                {
                    var newSmilebarFinalTransform = Matrix4f.Identity;

                    // Marker sphere of radius 2 at the manipulator position, used only in marker
                    // mode.
                    var centerMesh = new HelixToolkit.Wpf.MeshBuilder();
                    centerMesh.AddEllipsoid(item.Manipulator.Position, 2, 2, 2, 20, 10);
                    var centerContent = centerMesh.ToModelVisual3D(HelixToolkit.Wpf.Materials.Blue);


                    if (item.Arch == Arches.Lower)
                    {

                        // A lower-arch visual is required; null here throws on the following
                        // member access.
                        BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        lowerBar.Content = visualId == 1 || visualId == -1 ? centerContent.Content : MainViewModel.CreateContent(modelLow);
                        visLow.BarTagBaseID = visualId;
                        UpdateTagBase(visLow);

                        // Only OffsetY changes, set to the lower visual's cut point Y; every other
                        // entry of the current transform is kept.
                        var matrix_Transform = new MatrixTransform3D(new Matrix3D(lowerBar.FinalTransform3D.Value.M11, lowerBar.FinalTransform3D.Value.M12, lowerBar.FinalTransform3D.Value.M13, lowerBar.FinalTransform3D.Value.M14,
                                                                                    lowerBar.FinalTransform3D.Value.M21, lowerBar.FinalTransform3D.Value.M22, lowerBar.FinalTransform3D.Value.M23, lowerBar.FinalTransform3D.Value.M24,
                                                                                    lowerBar.FinalTransform3D.Value.M31, lowerBar.FinalTransform3D.Value.M32, lowerBar.FinalTransform3D.Value.M33, lowerBar.FinalTransform3D.Value.M34,
                                                                                    lowerBar.FinalTransform3D.Value.OffsetX, visLow.CutPoint.Value.Y,
                                                                                    lowerBar.FinalTransform3D.Value.OffsetZ, lowerBar.FinalTransform3D.Value.M44));
                        lowerBar.FinalTransform3D = matrix_Transform;


                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        upperBar.Content = visualId == 1 || visualId == -1 ? centerContent.Content : MainViewModel.CreateContent(modelUp);

                        visUp.BarTagBaseID = visualId;
                        UpdateTagBase(visUp);

                        // Same single-offset update for the upper bar, taking the upper visual's
                        // cut point Y.
                        var matrix_Transform = new MatrixTransform3D(new Matrix3D(upperBar.FinalTransform3D.Value.M11, upperBar.FinalTransform3D.Value.M12, upperBar.FinalTransform3D.Value.M13, upperBar.FinalTransform3D.Value.M14,
                                                                                    upperBar.FinalTransform3D.Value.M21, upperBar.FinalTransform3D.Value.M22, upperBar.FinalTransform3D.Value.M23, upperBar.FinalTransform3D.Value.M24,
                                                                                    upperBar.FinalTransform3D.Value.M31, upperBar.FinalTransform3D.Value.M32, upperBar.FinalTransform3D.Value.M33, upperBar.FinalTransform3D.Value.M34,
                                                                                    upperBar.FinalTransform3D.Value.OffsetX, visUp.CutPoint.Value.Y,
                                                                                    upperBar.FinalTransform3D.Value.OffsetZ, upperBar.FinalTransform3D.Value.M44));
                        upperBar.FinalTransform3D = matrix_Transform;

                        // As in the lower branch, the upper bar is always shown on this path,
                        // with the marker sphere as its content in marker mode (visualId 1 or -1).
                        upperBar.IsHidden = false;
                        upperBar.Show();

                    }



                }
            }
            else
            {

                // Must run first, because it fills the requirement properties that the
                // constructors and bounds calls below read.
                this.MainViewModel.ComputeParaSolidAsGalronexRequirementBase(0, true, alignerIndex, 0);

                BaseGalronexVisual3D visLow = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                BaseGalronexVisual3D visUp = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);


                // The new bars replace the lowerBar and upperBar fields.
                lowerBar = new SmileBarVsiVisual(visLow, this.ViewPort1, this.MainViewModel.LowerModel, MainViewModel.CreateContent(this.MainViewModel.LowerBarRequirement));
                upperBar = new SmileBarVsiVisual(visUp, this.ViewPort1, this.MainViewModel.UpperModel, MainViewModel.CreateContent(this.MainViewModel.UpperBarRequirement));




                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";

                // Lower placement with jaw index 1, the lower cut point Y and jawClearance.
                lowerBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(1, visLow.Content.Bounds, BoundsUtil.Bounds(this.MainViewModel.LowerBarRequirement), visLow.CutPoint.Value.Y,
                                                                                       new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), jawClearance, out trLower);


                // Assigned after FinalTransform3D because it inverts that placement.
                lowerBar.Manipulator.TargetTransform = (Transform3D)lowerBar.FinalTransform3D.Inverse;


                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";

           
                // Upper placement with jaw index 0 and the upper cut point Y.
                upperBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(0, visUp.Content.Bounds, BoundsUtil.Bounds(this.MainViewModel.UpperBarRequirement), visUp.CutPoint.Value.Y,
                                                                                        new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), jawClearance, out trUpper);
               
                upperBar.Manipulator.TargetTransform = (Transform3D)upperBar.FinalTransform3D.Inverse;
           

                // Marker mode hides both newly created bars.
                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden =  visualId == 1 || visualId == -1;


                lowerBar.Show();
                upperBar.Show();
            }

        }



        /// <summary>
        /// Builds a bar placement from the jaw box, the bar box and the cut point, returned as a
        /// WPF transform; for jaw 0 with jawBox.Min.z -12, jawBox centre x 1.5, cutpointY 5, barBox
        /// height 3 and updateXTranslation true, the translation is (1.5, 2, -12.1).
        /// </summary>
        public Transform3D ComputeVerticalTransform3D(int jaw,AxisAlignedBox3d jawBox, AxisAlignedBox3d barBox, double cutpointY, bool updateXTranslation, double oldXtranslation)
        {
            // Starts at zero; both branches assign all three components.
            Vector3d tr = Vector3d.Zero;

          

            // All three angles are set to 0 in both branches, so each rotation below is identity
            // and the result is the translation alone.
            double angle_x, angle_y, angle_z;

            // Jaw 0 drops the bar by its own height below the cut point; any other jaw value
            // places Y at the cut point itself.
            if (jaw==0)
            {
                tr.z = jawBox.Min.z - 0.1;  // je met la face inférieure de la smilebar à la face interieure de la dent
                // For example, cutpointY 5 with barBox height 3 gives y = 2.
                tr.y = cutpointY - barBox.Height;
                // True centres the bar on the jaw box in X; false keeps oldXtranslation so that an
                // earlier horizontal placement is preserved.
                if (updateXTranslation)
                {
                    tr.x = jawBox.Center.x;
                }
                else
                {
                    tr.x = oldXtranslation;
                }

                angle_x = 0;
                angle_y =  0;
                angle_z =  0;
            }
            else
            {

                // Other jaws use the same Z and X rules but no height offset in Y.
                tr.z = jawBox.Min.z - 0.1;  
                tr.y = cutpointY ;
                if (updateXTranslation)
                {
                    tr.x = jawBox.Center.x;
                }
                else
                {
                    tr.x = oldXtranslation;
                }

                angle_x = 0;
                angle_y = 0;
                angle_z = 0;
            }



            // computing transformation
            Matrix4f rotx = MatrixTransform.rotate((float)angle_x, Vector3f.AxisX);
            Matrix4f roty = MatrixTransform.rotate((float)angle_y, Vector3f.AxisY);
            Matrix4f rotz = MatrixTransform.rotate((float)angle_z, Vector3f.AxisZ);
            // Translation matrix built from tr after narrowing it to float.
            Matrix4f transltation = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)tr);

            // With zero angles each rotation is identity, so the product equals the translation
            // matrix.
            var newSmilebarFinalTransform = rotx * roty * rotz * transltation;

            // Same entry-by-entry copy into Matrix3D as in the Update methods, with row 3 going to
            // OffsetX, OffsetY, OffsetZ and M44.
            return new MatrixTransform3D(new Matrix3D(newSmilebarFinalTransform[0, 0], newSmilebarFinalTransform[0, 1], newSmilebarFinalTransform[0, 2], newSmilebarFinalTransform[0, 3],
                                                                            newSmilebarFinalTransform[1, 0], newSmilebarFinalTransform[1, 1], newSmilebarFinalTransform[1, 2], newSmilebarFinalTransform[1, 3],
                                                                            newSmilebarFinalTransform[2, 0], newSmilebarFinalTransform[2, 1], newSmilebarFinalTransform[2, 2], newSmilebarFinalTransform[2, 3],
                                                                            newSmilebarFinalTransform[3, 0], newSmilebarFinalTransform[3, 1], newSmilebarFinalTransform[3, 2], newSmilebarFinalTransform[3, 3]));
        }
        #endregion
    }
}

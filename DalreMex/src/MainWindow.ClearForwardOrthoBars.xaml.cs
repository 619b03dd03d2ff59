/*
 * Moves two table panels out of the main layout into their own windows, toggles a
 * rectangle-selection mouse binding on the 3D viewport, and places the lower and upper bar visuals
 * with their gum tag labels. The two bar methods share the lowerBar and upperBar fields. Each one
 * builds both bars when AllVisuals2 holds no SmileBarVsiVisual, and otherwise re-places the bars
 * that exist. Both write visualId into the arch base's BarTagBaseID and then call UpdateTagBase,
 * so that value decides whether a label is drawn. UpdateClearForwardBar places bars from bounds
 * and a cut height; UpdateOrthoAutomationBar takes its matrix from
 * moveOrthoAutomationToAlignerPosition.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroTor;
using GarroTor.Portals;
using GarroLix.Modeling;
using GarroLix.Tools;
using TorviLio;
using g3;
using HelixToolkit.Wpf;

namespace DalreMex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Moves the TableOfMovementsBorder panel out of the main layout into a new
        /// TableOfMovementsWindow and keeps that window in the TableOfMovementsWindow property.
        /// </summary>
        private void PopOutTableOfMovementsBn_Click(object sender, RoutedEventArgs e)
        {
            var window = new TableOfMovementsWindow();
            // Finds the border by walking nested grids by name. Each First throws
            // InvalidOperationException if a name is missing, so renaming any of these grids in
            // XAML breaks this click.
            var b = NewUIGrid.Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal").Children.OfType<Grid>().First(p => p.Name == "GridCenter").Children.OfType<Grid>().First(p => p.Name == "CenterGrid").Children.OfType<Grid>().First(p => p.Name == "RightSideGrid").Children.OfType<Grid>().First(p => p.Name == "GridTableOfMovementsBoltonTransparency").Children.OfType<global::System.Windows.Controls.Border>().First(p => p.Name == "TableOfMovementsBorder");
            // The border must leave its old parent before it is added to the new window's grid,
            // because a WPF element can have only one logical parent and Add would throw. The same
            // walk is repeated here to reach that parent grid.
            NewUIGrid.Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal").Children.OfType<Grid>().First(p => p.Name == "GridCenter").Children.OfType<Grid>().First(p => p.Name == "CenterGrid").Children.OfType<Grid>().First(p => p.Name == "RightSideGrid").Children.OfType<Grid>().First(p => p.Name == "GridTableOfMovementsBoltonTransparency").Children.Remove(b);
            window.MainGrid.Children.Add(b);
            // The pop-out button is hidden because a second click would fail: the border is gone
            // from the main grid, so the lookup's last First would throw.
            TableOfMovementsBorderCloseButton.Visibility = Visibility.Hidden;
            PopOutTableOfMovementsBn.Visibility = Visibility.Hidden;
            // Owner is set before Show, so the new window stays above MainWindow and closes with
            // it.
            window.Owner = this;
            window.Show();
            TableOfMovementsWindow = window;
        }

        /// <summary>
        /// Same pop-out as the table of movements, but for BarTableOfMovementsBorder into a
        /// StagingTableWindow. The splitter beside the vacated grid is hidden as well.
        /// </summary>
        private void PopOutBarSequencingTableBn_Click(object sender, RoutedEventArgs e)
        {
            var window = new StagingTableWindow();
            var b = NewUIGrid
                    .Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal")
                    .Children.OfType<Grid>().First(p => p.Name == "GridCenter")
                    .Children.OfType<Grid>().First(p => p.Name == "CenterGrid")
                    .Children.OfType<Grid>().First(p => p.Name == "RightSideGrid")
                    .Children.OfType<Grid>().First(p => p.Name == "GridBarTableOfMovements")
                    .Children.OfType<global::System.Windows.Controls.Border>().First(p => p.Name == "BarTableOfMovementsBorder");
            NewUIGrid
                .Children.OfType<Grid>().First(p => p.Name == "NewUIGridInternal")
                .Children.OfType<Grid>().First(p => p.Name == "GridCenter")
                .Children.OfType<Grid>().First(p => p.Name == "CenterGrid")
                .Children.OfType<Grid>().First(p => p.Name == "RightSideGrid")
                .Children.OfType<Grid>().First(p => p.Name == "GridBarTableOfMovements").Children.Remove(b);

            window.MainGrid.Children.Add(b);
            BarTableOfMovBorderCloseButton.Visibility = Visibility.Hidden;
            PopOutBarSequencingTableBn.Visibility = Visibility.Hidden;
            window.Owner = this;
            window.Show();
            BarTabeOfMovementsSplitter.Visibility = Visibility.Hidden;
            StagingTableWindow = window;
        }

        private void RectangularSelectionBn_Click(object sender, RoutedEventArgs e)
        {
            // The button's IsChecked is inverted here, and the state after this line decides below
            // whether a binding is added or all bindings are cleared.
            RectangularSelectionBn.IsChecked = !RectangularSelectionBn.IsChecked;
            var gestureL = new MouseGesture
            {
                MouseAction = MouseAction.LeftClick
            };

            var gestureR = new MouseGesture
            {
                MouseAction = MouseAction.RightClick
            };
            // This first value is always replaced by one of the two branches below.
            var gesture = gestureL;
            // Right click is used unless mouse buttons are inverted in the portal config and there
            // is no "IgnorePortal" file beside the running assembly. Example: inverted and no file
            // gives left click; inverted with the file present gives right click.
            if (!_portalConfig.MouseButtonsInverted || File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "IgnorePortal")))
            {
                gesture = gestureR;
            }
            else {
                gesture = gestureL;
            }
            if (RectangularSelectionBn.IsChecked == true)
            {

                // Each check adds one more MouseBinding, which runs RectangleSelectionCommand on
                // the chosen gesture.
                ViewPort1.InputBindings.Add(new MouseBinding(RectangleSelectionCommand, gesture));

            }
            else
            {
                // Clear removes every input binding on ViewPort1, including any that were not
                // added by this method.
                ViewPort1.InputBindings.Clear();
            }
        }

        /// <summary>
        /// Rewrites and shows the gum tag label on a base visual. It acts only for tag ids 1 and 2
        /// and only when the base has a TagBasePointManipulator; in every other case the
        /// manipulator is left as it was, not hidden.
        /// </summary>
        internal void UpdateTagBase(BaseGalronexVisual3D galronexBase)
        {
            if (galronexBase.BarTagBaseID == 2 || galronexBase.BarTagBaseID == 1)
            {
                if (galronexBase.TagBasePointManipulator != null)
                {
                    galronexBase.TagBasePointManipulator.IsHidden = false;
                    galronexBase.TagBasePointManipulator.Children.Clear();

                    var chap = galronexBase.ParentTheModel.Arch == Arches.Upper ? 'U' : 'L';
                    // The default label is the order public id, a dash, 'U' or 'L' for the arch,
                    // then "00". For example, public id "A12" on the upper arch gives "A12-U00".
                    var idToPrint = $"{caseid.GetOrderPublicId()}-{chap}00";

                    // A non-empty gum tag pattern replaces the default label with the FileName
                    // built from that pattern. The build uses the order and reference numbers,
                    // "Aligner", stage "00", the arch, "stl", the doctor and the patient name.
                    if (!string.IsNullOrEmpty(_portalConfig.GumTagPatern))
                    {
                        idToPrint = GarroTors.ParseAlignerNamePattern(caseid.GetOrderPublicId(),
                            _portalConfig.OrderReferenceNumber,
                            _portalConfig.GumTagPatern, "Aligner", "00", galronexBase.ParentTheModel.Arch, "stl",
                            _portalConfig.DoctorName, PatientName).FileName;
                    }
                    galronexBase.TagBasePointManipulator.Update(idToPrint, _portalConfig.GumTextSize, _portalConfig.SpacingText);
                    galronexBase.TagBasePointManipulator.Show();
                }
            }
        }

        /// <summary>
        /// Places the clear-forward bars. When bar visuals already exist, each one is re-placed at
        /// its arch's cut height and its content is chosen by visualId. Otherwise both bars are
        /// created and positioned from bounds. index becomes BarId; in the re-place branch it is
        /// applied only when update is true.
        /// </summary>
        internal void UpdateClearForwardBar(int index = 0, bool update = true, int visualId = 0)
        {
            var barVisuals = MainViewModel.AllVisuals2.Where(p => p is SmileBarVsiVisual);
            // extraMm is only used in the creation branch, where it is passed to
            // ComputeMovementBarToTransform3D.
            int extraMm = 10;
            Point3D boltonPlaneCenter = new Point3D();
            Point3D cvvCenter = new Point3D();

            if (barVisuals.Any())
            {
                var visualLower = MainViewModel.LowerBarRequirement;
                var visualUpper = MainViewModel.UpperBarRequirement;

                foreach (var currentVisual in barVisuals)
                {
                    var builder = new MeshBuilder();
                    // The marker is a sphere of radius 2 centred at the origin, with 20 by 10
                    // divisions. It replaces the bar content only when visualId is 1 or -1.
                    builder.AddEllipsoid(new Point3D(0,0,0), 2, 2, 2, 20, 10);
                    var visual = builder.ToModelVisual3D(Materials.Blue);
                    

                    if (currentVisual.Arch == Arches.Lower)
                    {
                        // The lower arch base is the first BaseGalronexVisual3D whose model is on
                        // the lower arch. Its cut point supplies the bar height, and it receives
                        // the tag update.
                        var lower = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        if (update)
                        {
                            // Every SmileBarVsiVisual on the lower arch writes to the same
                            // lowerBar field, not to currentVisual.
                            lowerBar.BarId = index;
                        }


                        // Copies the bar's current matrix but swaps OffsetY for the cut point's Y.
                        // Rotation, scale and the X and Z offsets are kept. For example, offsets
                        // (5, 12, -3) with a cut Y of 8 become (5, 8, -3).
                        var matrix = new Matrix3D(lowerBar.FinalTransform3D.Value.M11,
                         lowerBar.FinalTransform3D.Value.M12,
                         lowerBar.FinalTransform3D.Value.M13,
                        lowerBar.FinalTransform3D.Value.M14,
                        lowerBar.FinalTransform3D.Value.M21,
                         lowerBar.FinalTransform3D.Value.M22,
                        lowerBar.FinalTransform3D.Value.M23,
                        lowerBar.FinalTransform3D.Value.M24,

                        lowerBar.FinalTransform3D.Value.M31,
                        lowerBar.FinalTransform3D.Value.M32,
                        lowerBar.FinalTransform3D.Value.M33,
                        lowerBar.FinalTransform3D.Value.M34,

                       lowerBar.FinalTransform3D.Value.OffsetX,
                         lower.CutPoint.Value.Y,
                         lowerBar.FinalTransform3D.Value.OffsetZ,
                        lowerBar.FinalTransform3D.Value.M44);

                        lowerBar.Content = visualId == 1 || visualId == -1 ? visual.Content : MainViewModel.CreateContent(visualLower);
                        // BarTagBaseID is set before UpdateTagBase, so the label shows only for
                        // visualId 1 or 2. visualId 1 gives the marker plus a label, 2 the
                        // requirement plus a label, -1 the marker only, and 0 the requirement
                        // only.
                        lower.BarTagBaseID = visualId;

                        UpdateTagBase(lower);
                        var newTransform = new MatrixTransform3D(matrix);
                        lowerBar.FinalTransform3D = newTransform;
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        var upper = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                        if (update)
                        {
                            upperBar.BarId = index;

                        }
                        // Same height snap as for the lower bar: the upper bar keeps its own
                        // rotation and X/Z offsets and takes the upper cut point's Y.
                        var matrix = new Matrix3D(upperBar.FinalTransform3D.Value.M11,
                         upperBar.FinalTransform3D.Value.M12,
                         upperBar.FinalTransform3D.Value.M13,
                        upperBar.FinalTransform3D.Value.M14,
                        upperBar.FinalTransform3D.Value.M21,
                         upperBar.FinalTransform3D.Value.M22,
                        upperBar.FinalTransform3D.Value.M23,
                        upperBar.FinalTransform3D.Value.M24,

                        upperBar.FinalTransform3D.Value.M31,
                        upperBar.FinalTransform3D.Value.M32,
                        upperBar.FinalTransform3D.Value.M33,
                        upperBar.FinalTransform3D.Value.M34,

                       upperBar.FinalTransform3D.Value.OffsetX,
                         upper.CutPoint.Value.Y,
                         upperBar.FinalTransform3D.Value.OffsetZ,
                        upperBar.FinalTransform3D.Value.M44);
                        upperBar.Content = visualId == 1 || visualId == -1 ? visual.Content : MainViewModel.CreateContent(visualUpper);
                        upper.BarTagBaseID = visualId;

                        UpdateTagBase(upper);
                        var newTransform = new MatrixTransform3D(matrix);
                        upperBar.FinalTransform3D = newTransform;
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }
            }
            else
            {
                // The requirement for both arches is computed first, because LowerBarRequirement
                // and UpperBarRequirement are read right after to build the bar content and
                // bounds.
                MainViewModel.ComputeClearForwardRequirementBase(Arches.Both, true);
                var lowerBase = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var upperBase = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                lowerBar = new SmileBarVsiVisual(lowerBase, ViewPort1, MainViewModel.LowerModel, MainViewModel.CreateContent(MainViewModel.LowerBarRequirement));
                upperBar = new SmileBarVsiVisual(upperBase, ViewPort1, MainViewModel.UpperModel, MainViewModel.CreateContent(MainViewModel.UpperBarRequirement));
                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";
                // The first argument is 1 for the lower bar and 0 for the upper bar. The placement
                // uses the base mesh bounds, the requirement bounds, the cut height, the bar
                // offset and extraMm, and also reports a centre point through the out parameter.
                lowerBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(1, lowerBase.Content.Bounds, BoundsUtil.Bounds(MainViewModel.LowerBarRequirement), lowerBase.CutPoint.Value.Y, new g3.Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), extraMm, out boltonPlaneCenter);
                // The manipulator's target is the inverse of the bar's final transform, cast back
                // to Transform3D.
                lowerBar.Manipulator.TargetTransform = (Transform3D)lowerBar.FinalTransform3D.Inverse;

                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";
                upperBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(0, upperBase.Content.Bounds, BoundsUtil.Bounds(MainViewModel.UpperBarRequirement), upperBase.CutPoint.Value.Y, new g3.Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), extraMm, out cvvCenter);
                upperBar.Manipulator.TargetTransform = (Transform3D)upperBar.FinalTransform3D.Inverse;

                // This branch never swaps in the marker; for visualId 1 or -1 the new bars are
                // hidden instead. No tag update is made here either.
                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden = visualId == 1 || visualId == -1;
                lowerBar.Show();
                upperBar.Show();
            }
        }


        /// <summary>
        /// Places the ortho-automation bars. Existing bars get a matrix from
        /// moveOrthoAutomationToAlignerPosition using their own X/Z offsets and the cut height.
        /// When no bar exists, both are created with zero X/Z offsets. Content and tags follow the
        /// same visualId rules as UpdateClearForwardBar.
        /// </summary>
        internal void UpdateOrthoAutomationBar(int index = 0, bool update = true, int visualId = 0)
        {
            var barVisuals = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();
            if (barVisuals.Any())
            {
                var visualLower = MainViewModel.LowerBarRequirement;
                var visualUpper = MainViewModel.UpperBarRequirement;
                foreach (var currentVisual in barVisuals)
                {
                    var builder = new MeshBuilder();
                    // Unlike the clear-forward marker, this marker sphere is centred at the bar
                    // manipulator's current position.
                    builder.AddEllipsoid(currentVisual.Manipulator.Position, 2, 2, 2, 20, 10);
                    var visual = builder.ToModelVisual3D(Materials.Blue);
                    var matrix44f = Matrix4f.Identity;
                    if (currentVisual.Arch == Arches.Lower)
                    {
                        // Content is set before BarId, the tag and the transform; visualId 1 or -1
                        // shows the marker in place of the requirement mesh.
                        lowerBar.Content = visualId == 1 || visualId == -1 ? visual.Content : MainViewModel.CreateContent(visualLower);
                        if (update)
                        {
                            lowerBar.BarId = index;
                        }
                        var lower = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                        lower.BarTagBaseID = visualId;

                        UpdateTagBase(lower);
                        // The base model is looked up in MainModelManager.Bases by the lower
                        // base's ALB file ObjectId. Bar offsets X and Z and the cut Y are passed
                        // in, and the placement comes back as a Matrix4f.
                        GarroTors.moveOrthoAutomationToAlignerPosition(MainViewModel.MainModelManager.Bases[lower.ParentTheModel.ALBFile.ObjectId].Model,
                            visualLower, Arches.Lower, lowerBar.OffSetBarTransform.X, lower.CutPoint.Value.Y,
                            lowerBar.OffSetBarTransform.Z, out matrix44f);

                        // Element [r,c] is copied into WPF's M(r+1)(c+1) with no transpose. Row 3
                        // therefore fills OffsetX, OffsetY, OffsetZ and M44, so the returned
                        // matrix must carry its translation in row 3.
                        var matrix = new Matrix3D(
                            matrix44f[0, 0],
                            matrix44f[0, 1],
                            matrix44f[0, 2],
                            matrix44f[0, 3],
                            matrix44f[1, 0],
                            matrix44f[1, 1],
                            matrix44f[1, 2],
                            matrix44f[1, 3],
                            matrix44f[2, 0],
                            matrix44f[2, 1],
                            matrix44f[2, 2],
                            matrix44f[2, 3],
                            matrix44f[3, 0],
                            matrix44f[3, 1],
                            matrix44f[3, 2],
                            matrix44f[3, 3]);
                        lowerBar.FinalTransform3D = new MatrixTransform3D(matrix);
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        upperBar.Content = visualId == 1 || visualId == -1 ? visual.Content : MainViewModel.CreateContent(visualUpper);
                        if (update)
                        {
                            upperBar.BarId = index;
                        }
                        var upper = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        upper.BarTagBaseID = visualId;
                        UpdateTagBase(upper);

                        // Same placement for the upper arch, using the upper base's model and the
                        // upper bar's own offsets.
                        GarroTors.moveOrthoAutomationToAlignerPosition(MainViewModel.MainModelManager.Bases[upper.ParentTheModel.ALBFile.ObjectId].Model,
                            visualUpper, Arches.Upper, upperBar.OffSetBarTransform.X, upper.CutPoint.Value.Y,
                            upperBar.OffSetBarTransform.Z, out matrix44f);
                        var matrix = new Matrix3D(
                            matrix44f[0, 0],
                            matrix44f[0, 1],
                            matrix44f[0, 2],
                            matrix44f[0, 3],
                            matrix44f[1, 0],
                            matrix44f[1, 1],
                            matrix44f[1, 2],
                            matrix44f[1, 3],
                            matrix44f[2, 0],
                            matrix44f[2, 1],
                            matrix44f[2, 2],
                            matrix44f[2, 3],
                            matrix44f[3, 0],
                            matrix44f[3, 1],
                            matrix44f[3, 2],
                            matrix44f[3, 3]);
                        upperBar.FinalTransform3D = new MatrixTransform3D(matrix);
                        upperBar.IsHidden = false;
                        upperBar.Show();


                    }
                }
            }
            else
            {
                // Zero arguments are passed here, and this call runs before the two requirement
                // properties are read on the next lines.
                MainViewModel.ComputeOrthoAutomationRequirementBase(0, 0, 0);
                var visualLower = MainViewModel.LowerBarRequirement;
                var visualUpper = MainViewModel.UpperBarRequirement;
                var lower = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var upper = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                lowerBar = new SmileBarVsiVisual(lower, ViewPort1, MainViewModel.LowerModel,
                    MainViewModel.CreateContent(visualLower));
                // In this creation branch BarId is set to index on both bars whatever update is.
                lowerBar.BarId = index;
                upperBar = new SmileBarVsiVisual(upper, ViewPort1, MainViewModel.UpperModel,
                    MainViewModel.CreateContent(visualUpper));
                upperBar.BarId = index;
                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";
                var lowerModelRef = MainViewModel.MainModelManager.Bases[lower.ParentTheModel.ALBFile.ObjectId].Model;
                var upperModelRef = MainViewModel.MainModelManager.Bases[upper.ParentTheModel.ALBFile.ObjectId].Model;
                var matrix44f = Matrix4f.Identity;
                // A new bar has no offset yet, so X and Z are passed as 0 and only the lower cut
                // height places it.
                GarroTors.moveOrthoAutomationToAlignerPosition(lowerModelRef, visualLower, Arches.Lower,
                    0, lower.CutPoint.Value.Y, 0, out matrix44f);
                var matrix = new Matrix3D(
                    matrix44f[0, 0],
                    matrix44f[0, 1],
                    matrix44f[0, 2],
                    matrix44f[0, 3],
                    matrix44f[1, 0],
                    matrix44f[1, 1],
                    matrix44f[1, 2],
                    matrix44f[1, 3],
                    matrix44f[2, 0],
                    matrix44f[2, 1],
                    matrix44f[2, 2],
                    matrix44f[2, 3],
                    matrix44f[3, 0],
                    matrix44f[3, 1],
                    matrix44f[3, 2],
                    matrix44f[3, 3]);
                lowerBar.FinalTransform3D = new MatrixTransform3D(matrix);
                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";
                matrix44f = Matrix4f.Identity;
                // Upper placement from the upper base model with zero X/Z and the upper cut
                // height. Its result overwrites matrix44f and is then copied the same row-for-row
                // way.
                GarroTors.moveOrthoAutomationToAlignerPosition(upperModelRef, visualUpper, Arches.Upper,
                    0, upper.CutPoint.Value.Y, 0, out matrix44f);
                matrix = new Matrix3D(
                    matrix44f[0, 0],
                    matrix44f[0, 1],
                    matrix44f[0, 2],
                    matrix44f[0, 3],
                    matrix44f[1, 0],
                    matrix44f[1, 1],
                    matrix44f[1, 2],
                    matrix44f[1, 3],
                    matrix44f[2, 0],
                    matrix44f[2, 1],
                    matrix44f[2, 2],
                    matrix44f[2, 3],
                    matrix44f[3, 0],
                    matrix44f[3, 1],
                    matrix44f[3, 2],
                    matrix44f[3, 3]);
                upperBar.FinalTransform3D = new MatrixTransform3D(matrix);
                // As in the clear-forward creation branch, visualId 1 or -1 hides the new bars
                // instead of swapping in a marker, and no tag update is made.
                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden = visualId == 1 || visualId == -1;
                lowerBar.Show();
                upperBar.Show();
            }


        }
    }
}

/*
 * Handles main-window clicks that pick trimline arches, set the rotation center of tooth visuals
 * and of the movement tables, clear per-tooth sequence data, toggle tooth measurement visuals, and
 * build or refresh the lower and upper bar visuals with their exclusion areas. Toggle groups keep
 * their state in each button's IsDefault or IsChecked flag, and the handlers read those flags back
 * to decide what applies. The rotation-center buttons act as an exclusive group: each handler
 * clears all five through UncheckAllRotationCenterBns, checks its own, then passes the option to
 * every ToothArcadVisual3D in MainViewModel.AllVisuals. UpdateBestSmileBar creates the lowerBar,
 * upperBar, lowerExclusionArea and upperExclusionArea fields when no SmileBarVsiVisual is found in
 * AllVisuals2, and otherwise reuses those fields.
 */
using GarroLix;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroTor;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using TorviLio.Controllers;
using GarroLix.Managers;
using GarroLix.Elements;
using GarroTor.Exceptions;
using GarroLix.Tools;
using GarroLix.Applications;
using g3;
using System.ComponentModel.Design;
using TorviLio;
using DigitalRune.Mathematics;
using GarroLix.Controllers.Attachments;
using System.Runtime.ExceptionServices;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Modeling;
using DalreMex.Extensions;
using GarroTor.Interfaces;
using System.Security.Cryptography;
using TorviLio.Processing.Transformation;
using DalreMex.CustomUIs;

namespace DalreMex
{
    public partial class MainWindow
    {
        /// <summary>
        /// IsDefault serves as an on/off flag for each arch button, and the two flags are then
        /// combined into one Arches value.
        /// </summary>
        private void TrimlineUpperBn_Click(object sender, RoutedEventArgs e)
        {
            (sender as Button).IsDefault = !(sender as Button).IsDefault;

            // Example: upper on and lower off gives Upper, both on gives Both, and neither gives
            // None, which leaves the sliders untouched.
            Arches buttonType = TrimlineUpperBn.IsDefault && TrimlineLowerBn.IsDefault ? Arches.Both : TrimlineUpperBn.IsDefault ? Arches.Upper : TrimlineLowerBn.IsDefault ? Arches.Lower : Arches.None;
            if (buttonType != Arches.None)
            {
                // Set to false before the slider values change below, and it is not set back in
                // this handler.
                MainViewModel.update_trimline_candidate = false;

                // All three threshold tables are read with the same combined key, so the sliders
                // show the values stored for that arch selection.
                TrimlineScalopSlider.Value = MainViewModel.threshold_point_distance[buttonType];
                TrimlineCurveSlider.Value = MainViewModel.threshold_tooth_distance[buttonType];
                TrimlineSeparationSlider.Value = MainViewModel.threshold_gum_distance[buttonType];
            }
        }

        private void PonticRetainerWireShape_Click(object sender, RoutedEventArgs e)
        {
            // With no pontic selected, the click has no effect.
            if (ViewPort1.SelectedPontic != null)
            {
                ViewPort1.SelectedPontic.ChangeShape(PonticShape.RetainerWire, true);
            }
        }

        private void CrownRotationCenterBn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllRotationCenterBns();
            CrownRotationCenterBn.IsChecked = true;

            // ToList takes a copy of the matching visuals first, so the loop walks a fixed list
            // even if ChangeCenterOfRotation alters AllVisuals.
            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList())
            {
                visual.ChangeCenterOfRotation(RotationCenterOptions.Crown);
            }
                
    }

        /// <summary>
        /// Same pattern as the crown handler, applying the Root option.
        /// </summary>
        private void RootRotationCenterBn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllRotationCenterBns();
            RootRotationCenterBn.IsChecked = true;

            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList())
            {
                visual.ChangeCenterOfRotation(RotationCenterOptions.Root);
            }
        }

        /// <summary>
        /// Same pattern, applying the Mesial option.
        /// </summary>
        private void MesialRotationCenterBn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllRotationCenterBns();
            MesialRotationCenterBn.IsChecked = true;

            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList())
            {
                visual.ChangeCenterOfRotation(RotationCenterOptions.Mesial);
            }
        }

        /// <summary>
        /// Same pattern, applying the Distal option.
        /// </summary>
        private void DistalRotationCenterBn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllRotationCenterBns();
            DistalRotationCenterBn.IsChecked = true;

            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList())
            {
                visual.ChangeCenterOfRotation(RotationCenterOptions.Distal);
            }
        }

        /// <summary>
        /// Lists all five rotation-center buttons. Any new option button must be added here too, or
        /// two buttons could stay checked at once.
        /// </summary>
        private void UncheckAllRotationCenterBns()
        {
            CrownRotationCenterBn.IsChecked = false;
            RootRotationCenterBn.IsChecked = false;
            MesialRotationCenterBn.IsChecked = false;
            DistalRotationCenterBn.IsChecked = false;
            IncisalRotationCenterBn.IsChecked = false;
        }

        /// <summary>
        /// Same pattern, applying the Incisal option.
        /// </summary>
        private void IncisalRotationCenterBn_Click(object sender, RoutedEventArgs e)
        {
            UncheckAllRotationCenterBns();
            IncisalRotationCenterBn.IsChecked = true;

            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().ToList())
            {
                visual.ChangeCenterOfRotation(RotationCenterOptions.Incisal);
            }
        }

        /// <summary>
        /// The table and bar-table buttons are kept in step as a two-way crown/root choice marked
        /// by IsDefault, and the root handler sets the mirror image.
        /// </summary>
        private void TableOfMovementsCrownBn_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsRootBn.IsDefault = false;
            TableOfMovementsCrownBn.IsDefault = true;
            BarTableOfMovementsRootBn.IsDefault = false;
            BarTableOfMovementsCrownBn.IsDefault = true;
            // The option is stored before Update and UpdateBarMovementsValues run, so both work
            // with the new center.
            MainViewModel.TableOfMovementsRotationCenter = RotationCenterOptions.Crown;
            MainViewModel.Update();
            MainViewModel.UpdateBarMovementsValues();
        }

        private void TableOfMovementsRootBn_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsRootBn.IsDefault = true;
            TableOfMovementsCrownBn.IsDefault = false;
            BarTableOfMovementsRootBn.IsDefault = true;
            BarTableOfMovementsCrownBn.IsDefault = false;
            MainViewModel.TableOfMovementsRotationCenter = RotationCenterOptions.Root;
            MainViewModel.Update();
            MainViewModel.UpdateBarMovementsValues();
        }

        private void ResetSequenceDataBn_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on the selected teeth. With an empty selection the loop is skipped, but
            // the change flags below are still set.
            foreach (ToothArcadVisual3D chosen_tooth in ViewPort1.SelectedTeeth)
            {                
                // Clears the sequence data only for the aligner of the current model section;
                // aligners of other sections keep theirs.
                chosen_tooth.Aligners[MainViewModel.ModelStatus.Section].SequenceData = null;
                // Aligners are split again for each tooth right after its data is cleared, before
                // the next tooth is handled.
                MainViewModel.ActualSplitAligners(chosen_tooth, false, false);
            }

            MainViewModel.something2update = true;
            MainViewModel.something_change = true;

            // The bar table of movements is refreshed only while its border is visible.
            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                var preciseResults = BarTableOfMovementsUpperBn.IsDefault;
                Actual_update_bar_tableofmovements();
            }
        }

        private void TeethMeasurementBn_Click(object sender, RoutedEventArgs e)
        {
            TeethMeasurementBn.IsChecked = !TeethMeasurementBn.IsChecked;

            if (TeethMeasurementBn.IsChecked)
            {
                // The measurement visuals are built once, on first check, and kept in
                // MainViewModel; later checks call Show on the existing instance.
                if (MainViewModel.MeasurementVisuals == null)
                {
                    MainViewModel.MeasurementVisuals = new TeethMeasurementVisuals(MainViewModel);
                    MainViewModel.MeasurementVisuals.BuildVisuals();
                }
                else
                {
                    MainViewModel.MeasurementVisuals.Show();
                }
            }
            else
            {
                // When unchecked, this acts only if the visuals were built before.
                if (MainViewModel.MeasurementVisuals != null)
                {
                    MainViewModel.MeasurementVisuals.Show();
                }
            }
        }

        /// <summary>
        /// A visualId of 1 or -1 selects point mode: the bar content becomes a small sphere at the
        /// bar manipulator's position and the exclusion areas are hidden. Any other value uses the
        /// arch's bar requirement mesh.
        /// </summary>
        internal void UpdateBestSmileBar(bool update = true, int visualId = 0)
        {
            // Passed unchanged to every ComputeMovementBarToTransform3D call below, for both
            // arches.
            int ExtraHeight = 33;
            // OfType is lazy, so AllVisuals2 is scanned again by Any and then by the foreach.
            var AllBestBar = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>();

            // This branch reuses the four fields, so it relies on them having been created earlier
            // by the else branch.
            if (AllBestBar.Any())
            {
                DMesh3 LowerBarMesh = MainViewModel.LowerBarRequirement;
                DMesh3 UpperBarMesh = MainViewModel.UpperBarRequirement;

                foreach (var bestsmilebarvsivisual in AllBestBar)
                {
                    var newMesh2Point = new MeshBuilder();

                    // A sphere of radius 2 on each axis, with 20 theta and 10 phi divisions.
                    newMesh2Point.AddEllipsoid(bestsmilebarvsivisual.Manipulator.Position, 2.0d, 2.0d, 2.0d, 20, 10);

                    ModelVisual3D NewMesh2Point = newMesh2Point.ToModelVisual3D(Materials.Blue);

                    // Any arch other than Lower, including Both or None, takes the upper branch.
                    if (bestsmilebarvsivisual.Arch == Arches.Lower)
                    {
                        // A lower BaseArcadVisual3D must exist here, because the result is used
                        // directly below.
                        var dy = MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);

                        lowerBar.Content = visualId == 1 || visualId == -1 ? NewMesh2Point.Content : MainViewModel.CreateContent(LowerBarMesh);

                        // visualId is stored on the base visual before UpdateTagBase runs, so the
                        // tag update sees the new id.
                        dy.BarTagBaseID = visualId;
                        UpdateTagBase(dy);

                        // Turns the g3 jaw box, given as Min plus Width, Height and Depth, into a
                        // WPF Rect3D.
                        var Box3D = new Rect3D(new System.Windows.Media.Media3D.Point3D(MainViewModel.MainModelManager.LowerJawBox.Min.x, MainViewModel.MainModelManager.LowerJawBox.Min.y, MainViewModel.MainModelManager.LowerJawBox.Min.z), new System.Windows.Media.Media3D.Size3D(MainViewModel.MainModelManager.LowerJawBox.Width, MainViewModel.MainModelManager.LowerJawBox.Height, MainViewModel.MainModelManager.LowerJawBox.Depth));
                        // The first argument is 1 for the lower arch and 0 for the upper one. The
                        // cut point's Y and the bar's current offset place the bar relative to the
                        // jaw box and the mesh bounds.
                        lowerBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(1, Box3D, BoundsUtil.Bounds(MainViewModel.LowerBarRequirement), dy.CutPoint.Value.Y, new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), ExtraHeight, out var y0);
                        // The exclusion area's own Transform is reset and the bar's final
                        // transform is copied, so both sit in the same place.
                        lowerExclusionArea.Transform = Transform3D.Identity;
                        lowerExclusionArea.FinalTransform3D = lowerBar.FinalTransform3D;

                        // In point mode only the exclusion area is hidden. The bar is still shown,
                        // carrying the sphere content.
                        lowerExclusionArea.IsHidden = visualId == 1 || visualId == -1;
                        lowerExclusionArea.Show();
                        lowerBar.IsHidden = false;
                        lowerBar.Show();
                    }
                    else
                    {
                        // A matching upper base visual must exist, because it is used directly
                        // below.
                        var dy = MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
                        upperBar.Content = visualId == 1 || visualId == -1 ? NewMesh2Point.Content : MainViewModel.CreateContent(UpperBarMesh);

                        dy.BarTagBaseID = visualId;
                        UpdateTagBase(dy);

                        var Box3D = new Rect3D(new System.Windows.Media.Media3D.Point3D(MainViewModel.MainModelManager.UpperJawBox.Min.x, MainViewModel.MainModelManager.UpperJawBox.Min.y, MainViewModel.MainModelManager.UpperJawBox.Min.z), new System.Windows.Media.Media3D.Size3D(MainViewModel.MainModelManager.UpperJawBox.Width, MainViewModel.MainModelManager.UpperJawBox.Height, MainViewModel.MainModelManager.UpperJawBox.Depth));
                        upperBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(0, Box3D, BoundsUtil.Bounds(MainViewModel.UpperBarRequirement), dy.CutPoint.Value.Y, new Vector3d(upperBar.OffSetBarTransform.X, upperBar.OffSetBarTransform.Y, upperBar.OffSetBarTransform.Z), ExtraHeight, out var y1);

                        upperExclusionArea.Transform = Transform3D.Identity;
                        upperExclusionArea.FinalTransform3D = upperBar.FinalTransform3D;
                        upperExclusionArea.IsHidden = visualId == 1 || visualId == -1;
                        upperExclusionArea.Show();
                        upperBar.IsHidden = false;
                        upperBar.Show();
                    }
                }
            }
            else
            {
                // Runs before the base visuals and the bar requirement meshes are read for
                // building the new visuals.
                MainViewModel.ComputeGebissRequirementBase(0, false);
                var bsd = MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                var bsd4 = MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);

                // Each bar is attached to its arch's base visual and model, with content built
                // from that arch's requirement mesh.
                lowerBar = new SmileBarVsiVisual(bsd, this.ViewPort1, MainViewModel.LowerModel, MainViewModel.CreateContent(MainViewModel.LowerBarRequirement));
                upperBar = new SmileBarVsiVisual(bsd4, this.ViewPort1, MainViewModel.UpperModel, MainViewModel.CreateContent(MainViewModel.UpperBarRequirement));

                lowerBar.Transform = Transform3D.Identity;
                lowerBar.ObjectId = "LowerBestSmileBar";

                var Box3D1 = new Rect3D(new System.Windows.Media.Media3D.Point3D(MainViewModel.MainModelManager.LowerJawBox.Min.x, MainViewModel.MainModelManager.LowerJawBox.Min.y, MainViewModel.MainModelManager.LowerJawBox.Min.z), new System.Windows.Media.Media3D.Size3D(MainViewModel.MainModelManager.LowerJawBox.Width, MainViewModel.MainModelManager.LowerJawBox.Height, MainViewModel.MainModelManager.LowerJawBox.Depth));
                var Box3D2 = new Rect3D(new System.Windows.Media.Media3D.Point3D(MainViewModel.MainModelManager.UpperJawBox.Min.x, MainViewModel.MainModelManager.UpperJawBox.Min.y, MainViewModel.MainModelManager.UpperJawBox.Min.z), new System.Windows.Media.Media3D.Size3D(MainViewModel.MainModelManager.UpperJawBox.Width, MainViewModel.MainModelManager.UpperJawBox.Height, MainViewModel.MainModelManager.UpperJawBox.Depth));

                // Same placement computation as the update path, using code 1 for lower and 0 for
                // upper.
                lowerBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(1, Box3D1, BoundsUtil.Bounds(MainViewModel.LowerBarRequirement), bsd.CutPoint.Value.Y, new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), ExtraHeight, out var y0);
                upperBar.Transform = Transform3D.Identity;
                upperBar.ObjectId = "UpperBestSmileBar";
                upperBar.FinalTransform3D = GarroTors.ComputeMovementBarToTransform3D(0, Box3D2, BoundsUtil.Bounds(MainViewModel.UpperBarRequirement), bsd4.CutPoint.Value.Y, new Vector3d(lowerBar.OffSetBarTransform.X, lowerBar.OffSetBarTransform.Y, lowerBar.OffSetBarTransform.Z), ExtraHeight, out var y1);

                // The exclusion area is loaded before the two meshes are built from
                // MainViewModel.ExclusionArea.
                MainViewModel.LoadExclusionAreaForAligners();
                // Two separate meshes are built from the same source, one per arch, so the lower
                // and upper visuals do not share a mesh instance.
                DMesh3 mesh = new DMesh3(MainViewModel.ExclusionArea, false, true, true, true);
                DMesh3 mesh2 = new DMesh3(MainViewModel.ExclusionArea, false, true, true, true);
                lowerExclusionArea = new GenericContentVsiVisual(bsd, this.ViewPort1, MainViewModel.LowerModel, MainViewModel.CreateContent(mesh));
                upperExclusionArea = new GenericContentVsiVisual(bsd4, this.ViewPort1, MainViewModel.UpperModel, MainViewModel.CreateContent(mesh2));

                lowerExclusionArea.Transform = Transform3D.Identity;
                // The exclusion areas take the final transforms just computed for their bars, so
                // those must be assigned first.
                lowerExclusionArea.FinalTransform3D = lowerBar.FinalTransform3D;
                upperExclusionArea.Transform = Transform3D.Identity;
                upperExclusionArea.FinalTransform3D = upperBar.FinalTransform3D;

                // On this creation path, point mode hides the bars as well as the exclusion areas,
                // unlike the update path.
                lowerExclusionArea.IsHidden = visualId == 1 || visualId == -1;
                upperExclusionArea.IsHidden = visualId == 1 || visualId == -1;

                lowerBar.IsHidden = visualId == 1 || visualId == -1;
                upperBar.IsHidden = visualId == 1 || visualId == -1;

                // Show is called only after every IsHidden flag has been set.
                lowerExclusionArea.Show();
                upperExclusionArea.Show();
                lowerBar.Show();
                upperBar.Show();
            }
        }
    }
}

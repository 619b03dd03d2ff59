/*
 * Runs the main window's bar stage, base cutting, numeric input checks and the bar table of
 * movements. Adding a bar cuts both arch bases when no cut exists yet. It then gives each base
 * visual the cut mesh, cut point and texture coordinates, builds the bar for the configured
 * fixture and unlocks the bar manipulators. Clicking again restores the modified meshes, hides the
 * bars and clears the cut flag. MainModelManager.CuttedBasesComputed records whether a cut exists,
 * and _showOriginalBases chooses which of the two branches the next click takes. The last handlers
 * let rows of the movements table select teeth, but only while edit_mode is set.
 */
using GarroTor;
using GarroTor.Portals;
using GarroLix.Modeling;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using g3;
using HelixToolkit.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shell;
using System.Windows.Threading;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        #region common

        #region common_bar

        /// <summary>
        /// When _showOriginalBases is true, enters the bar stage (cutting first if the cut flag is
        /// clear) and shows both bar checkboxes; otherwise restores the uncut modified meshes,
        /// hides bars and collapses the checkboxes. The view-only screen is refreshed after either
        /// branch.
        /// </summary>
        private void AddBarBtn_Click(object sender, RoutedEventArgs e)
        {
            // The check state is flipped here at entry, and every path except a failed cut keeps
            // the new state.
            AddBarBtn.IsChecked = !AddBarBtn.IsChecked;

            if (_showOriginalBases)// Stage with bar but without modificaitons
            {
                // Stays -1 when the cut flag is already set, which leaves both checkboxes
                // unchecked at 249 and 251; otherwise it ends as the BarTagBaseID of the last base
                // visual visited at 88.
                int barTagBaseID = -1;
                // Skipped when the cut flag is already set; the restore branch clears the flag, so
                // each return to the bar stage cuts again.
                if (!MainViewModel.MainModelManager.CuttedBasesComputed)
                {
                    // Model and slider are put back to position 0 before the cut, the same as in
                    // CutBases_Click.
                    MainViewModel.MoveTo(0);
                    ViewOnlySectionsSlider.Value = 0;

                    // Either bar may be missing; a missing bar contributes no offset to its arch's
                    // length below.
                    var lowerArchBar = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>().FirstOrDefault(p => p.Arch == Arches.Lower);
                    var upperArchBar = MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>().FirstOrDefault(p => p.Arch == Arches.Upper);
                    // The upper cut length adds the upper bar's Y offset and the lower cut length
                    // subtracts the lower bar's Y offset; with no bar on an arch the configured
                    // thickness is used as is. Example: upper thickness 3 and upper bar offset 1.5
                    // gives an upper length of 4.5.
                    var upperLength = _portalConfig.CutUpperBaseThickness + (upperArchBar != null ? upperArchBar.OffSetBarTransform.Y : 0);
                    // With lower thickness 3 and lower bar offset 1.5, the lower length is 3 - 1.5
                    // = 1.5; a negative offset makes it longer instead.
                    var lowerLength = _portalConfig.CutLowerBaseThickness - (lowerArchBar != null ? lowerArchBar.OffSetBarTransform.Y : 0);

                    // The flag is only set when the cut succeeds; otherwise the toggle is restored
                    // and the base meshes are left as they were.
                    var cutComputed = MainViewModel.MainModelManager.CutBases(upperLength, lowerLength);
                    if (!cutComputed)
                    {
                        AddBarBtn.IsChecked = !AddBarBtn.IsChecked;
                        return;
                    }
                    MainViewModel.MainModelManager.CuttedBasesComputed = cutComputed;

                    // CalcTexturesCoords runs for this arch before getTextures at 83, so the
                    // coordinates copied there are computed after the cut.
                    foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        var arch = baseVisual.ParentTheModel.Arch;
                        MainViewModel.MainModelManager.CalcTexturesCoords(arch, false);

                        baseVisual.Content.ToGeometryModel3D().Geometry = MainViewModel.MainModelManager.GetBase(arch).CuttedModel.DMesh3ToGeometry3D();
                        // Converts the g3 cut point component by component into a WPF Point3D; the
                        // lower arch takes LowerCuttedPoint and any other arch takes
                        // UpperCuttedPoint.
                        var point = arch == Arches.Lower ? new System.Windows.Media.Media3D.Point3D(
                            MainViewModel.MainModelManager.LowerCuttedPoint.x,
                            MainViewModel.MainModelManager.LowerCuttedPoint.y,
                            MainViewModel.MainModelManager.LowerCuttedPoint.z) :
                               new System.Windows.Media.Media3D.Point3D(
                            MainViewModel.MainModelManager.UpperCuttedPoint.x,
                            MainViewModel.MainModelManager.UpperCuttedPoint.y,
                            MainViewModel.MainModelManager.UpperCuttedPoint.z);
                        baseVisual.CutPoint = point;

                        // A new PointCollection is filled from the g3 points and assigned whole to
                        // the mesh's TextureCoordinates.
                        var textures = new PointCollection();
                        MainViewModel.MainModelManager.getTextures(arch)
                             .ForEach(p => textures.Add(new System.Windows.Point(p.x, p.y)));
                        baseVisual.ToMeshGeometry3D().TextureCoordinates = textures;
                    }

                    // Runs only after every base has its cut mesh; LastGumSectionRefreshed -1
                    // clears the record of the last refreshed gum section before positions are
                    // recomputed. barTagBaseID is overwritten on each pass, so the last base wins.
                    foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        baseVisual.LastGumSectionRefreshed = -1;
                        baseVisual.UpdateCurrentPositions();
                        barTagBaseID = baseVisual.BarTagBaseID;
                    }

                    // The fixture picks the bar builder; every builder gets false and
                    // barTagBaseID. LanreNorFixture and CandidFixture pass text size and spacing
                    // from the config, and the other builders get 0 as their first argument.
                    switch (_portalConfig.Fixture)
                    {
                        case PortalFixture.CyraTra:
                            UpdateDraraFenBar(false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.AlveraPlus:
                            UpdateJalvoLorBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        // Unlike the other cases, Z translation is locked on both bars unless
                        // lowerBar.BarId is 1; only the lower bar's id is checked, yet it unlocks
                        // both bars.
                        case PortalFixture.IxsaVan:
                            UpdateIxsaVanBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = false;
                            upperBar.Manipulator.CanTranslateZ = false;
                            if (lowerBar.BarId == 1)
                            {
                                lowerBar.Manipulator.CanTranslateZ = true;
                                upperBar.Manipulator.CanTranslateZ = true;
                            }
                            break;

                        case PortalFixture.ParaSolidFixture:
                            UpdateParaSolidBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.WelteraAligners:
                            UpdateWelteraAlignersBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.SelsaNoFixture:
                            UpdateSelsaNoAlignersBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.PridedorFixture:
                            UpdateNewPridedorAlignersBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.RalneNo:
                            UpdateRalneNoBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.LanreNorFixture:
                            UpdateLanreNorAlignersBar(_portalConfig.TextSize, _portalConfig.SpacingText, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.CandidFixture:
                            UpdateCandidAlignersBar(_portalConfig.TextSize, _portalConfig.SpacingText, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        case PortalFixture.ParaSolidAsStandard:
                            UpdateParaSolidAsStandardBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;

                        // A fixture with no case of its own uses the standard bar with all three
                        // axes free.
                        default:
                            UpdateStandardBar(0, false, barTagBaseID);
                            lowerBar.CanMakeMovement = true;
                            upperBar.CanMakeMovement = true;
                            lowerBar.Manipulator.CanTranslateX = true;
                            upperBar.Manipulator.CanTranslateX = true;
                            lowerBar.Manipulator.CanTranslateY = true;
                            upperBar.Manipulator.CanTranslateY = true;
                            lowerBar.Manipulator.CanTranslateZ = true;
                            upperBar.Manipulator.CanTranslateZ = true;
                            break;
                    }
                }

                // The next click will take the restore branch.
                _showOriginalBases = false;
                // The print bar box is checked for id 0 or 2 and the gum tag box for id 1 or 2: id
                // 1 checks only gum tag, id 2 checks both, and -1 checks neither.
                PrintBarEnabledCb.IsChecked = barTagBaseID == 0 || barTagBaseID == 2;
                PrintBarEnabledCb.Visibility = Visibility.Visible;
                gumTagCb.IsChecked = barTagBaseID == 1 || barTagBaseID == 2;
                gumTagCb.Visibility = Visibility.Visible;
            }
            else// Remove all modifications.
            {
                // Restore: the modified model is updated with false, textures are recomputed for
                // every arch, and the cut flag is cleared so the next bar stage cuts again.
                MainViewModel.MainModelManager.UpdateModifiedModel(false);
                MainViewModel.MainModelManager.CalcTexturesCoords(false);
                MainViewModel.MainModelManager.CuttedBasesComputed = false;

                foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    // Each base gets back the ModifiedModel mesh of its arch instead of the
                    // CuttedModel.
                    baseVisual.Content.ToGeometryModel3D().Geometry = MainViewModel.MainModelManager.GetBase(baseVisual.ParentTheModel.Arch).ModifiedModel.DMesh3ToGeometry3D();
                    var textures = new PointCollection();
                    MainViewModel.MainModelManager.getTextures(baseVisual.ParentTheModel.Arch)
                         .ForEach(p => textures.Add(new System.Windows.Point(p.x, p.y)));
                    baseVisual.ToMeshGeometry3D().TextureCoordinates = textures;
                }

                // A second pass over the same base visuals clears gum refresh data and hides each
                // tag base point manipulator that exists.
                foreach (var toothVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    toothVisual.LastGumSectionRefreshed = -1;
                    toothVisual.UpdateCurrentPositions();
                    toothVisual.GumLastRefreshDatas.Clear();

                    if (toothVisual.TagBasePointManipulator != null)
                    {
                        toothVisual.TagBasePointManipulator.IsHidden = true;
                    }
                }

                _showOriginalBases = true;
                // With false every existing bar and exclusion area is forced hidden, and
                // bar_visibility still flips because update defaults to true.
                visibilityBarAction(false);

                PrintBarEnabledCb.Visibility = Visibility.Collapsed;
                gumTagCb.Visibility = Visibility.Collapsed;
            }
            // Runs after both branches so the view-only screen matches the meshes just assigned.
            UpdateViewOnlyScreen(false);
        }

        /// <summary>
        /// Does nothing when no PointMarkerTagBaseVsiVisual exists; otherwise disposes all of them
        /// and resets the tag fields on every base visual.
        /// </summary>
        public void ResetTagBase()
        {
            var tagBases = MainViewModel.AllVisuals2.Where(p => p is PointMarkerTagBaseVsiVisual);
            if (tagBases.Any())
            {
                // ToList takes a snapshot first, so the loop does not run the lazy Where query
                // over AllVisuals2 while items are disposed.
                foreach (var item in tagBases.ToList())
                {
                    item.Dispose();
                }
                foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    // Index -1 and a null manipulator mark no tag point; BarTagBaseID 0 makes the
                    // next bar stage check only the print bar box.
                    baseVisual.TagBaseIndex = -1;
                    baseVisual.BarTagBaseID = 0;
                    baseVisual.TagBasePointManipulator = null;
                }
            }
        }
       
        /// <summary>
        /// With visibility true each bar and its exclusion area flips IsHidden, so a shown bar
        /// hides and a hidden one shows; with false both are forced hidden. An exclusion area is
        /// handled only when its bar exists, and Show is called after each change.
        /// </summary>
        public void visibilityBarAction(bool visibility = true, bool update = true)
        {
            if(lowerBar != null)
            {
                if (lowerExclusionArea != null)
                {
                    lowerExclusionArea.IsHidden = !lowerExclusionArea.IsHidden;
                    if(!visibility) lowerExclusionArea.IsHidden = !visibility;
                    lowerExclusionArea.Show();
                }
                lowerBar.IsHidden = !lowerBar.IsHidden;
                if (!visibility) lowerBar.IsHidden = !visibility;
                lowerBar.Show();
            }
            if (upperBar != null)
            {
                if (upperExclusionArea != null)
                {
                    upperExclusionArea.IsHidden = !upperExclusionArea.IsHidden;
                    if (!visibility) upperExclusionArea.IsHidden = !visibility;
                    upperExclusionArea.Show();
                }
                upperBar.IsHidden = !upperBar.IsHidden;
                if (!visibility) upperBar.IsHidden = !visibility;
                upperBar.Show();
            }
            // bar_visibility flips on every call with update true, even when false forces the bars
            // hidden.
            if (update) bar_visibility = !bar_visibility;
        }

        /// <summary>
        /// Same show and hide logic as visibilityBarAction, but bar_visibility is left unchanged.
        /// </summary>
        public void visibilityTagToothAction(bool visibility = true)
        {
            if (lowerBar != null)
            {
                if (lowerExclusionArea != null)
                {
                    lowerExclusionArea.IsHidden = !lowerExclusionArea.IsHidden;
                    if (!visibility) lowerExclusionArea.IsHidden = !visibility;
                    lowerExclusionArea.Show();
                }
                lowerBar.IsHidden = !lowerBar.IsHidden;
                if (!visibility) lowerBar.IsHidden = !visibility;
                lowerBar.Show();
            }
            if (upperBar != null)
            {
                if (upperExclusionArea != null)
                {
                    upperExclusionArea.IsHidden = !upperExclusionArea.IsHidden;
                    if (!visibility) upperExclusionArea.IsHidden = !visibility;
                    upperExclusionArea.Show();
                }
                upperBar.IsHidden = !upperBar.IsHidden;
                if (!visibility) upperBar.IsHidden = !visibility;
                upperBar.Show();
            }
        }

        /// <summary>
        /// Cuts with the configured thicknesses only, without the bar Y offsets that
        /// AddBarBtn_Click adds; thickness 3 gives a length of 3 whatever the bar position. Does
        /// nothing when the cut flag is set or the cut fails.
        /// </summary>
        private void CutBases_Click(object sender, RoutedEventArgs e)
        {
            if (!MainViewModel.MainModelManager.CuttedBasesComputed)
            {
                MainViewModel.MoveTo(0);
                ViewOnlySectionsSlider.Value = 0;

                if (!MainViewModel.MainModelManager.CutBases(_portalConfig.CutUpperBaseThickness, _portalConfig.CutLowerBaseThickness)) return;

                // Same per-arch swap as in the bar flow: cut mesh, cut point and recomputed
                // texture coordinates.
                foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    var arch = baseVisual.ParentTheModel.Arch;
                    MainViewModel.MainModelManager.CalcTexturesCoords(arch, false);

                    baseVisual.Content.ToGeometryModel3D().Geometry = MainViewModel.MainModelManager.GetBase(arch).CuttedModel.DMesh3ToGeometry3D();
                    // Each arch keeps its own cut point, as in the bar flow.
                    baseVisual.CutPoint = arch == Arches.Lower ? new System.Windows.Media.Media3D.Point3D(
                        MainViewModel.MainModelManager.LowerCuttedPoint.x,
                        MainViewModel.MainModelManager.LowerCuttedPoint.y,
                        MainViewModel.MainModelManager.LowerCuttedPoint.z) :
                        new System.Windows.Media.Media3D.Point3D(
                        MainViewModel.MainModelManager.UpperCuttedPoint.x,
                        MainViewModel.MainModelManager.UpperCuttedPoint.y,
                        MainViewModel.MainModelManager.UpperCuttedPoint.z);

                    var textures = new PointCollection();
                    MainViewModel.MainModelManager.getTextures(arch)
                         .ForEach(p => textures.Add(new System.Windows.Point(p.x, p.y)));
                    baseVisual.ToMeshGeometry3D().TextureCoordinates = textures;
                }

                // Positions are recomputed only after every base has its new mesh.
                foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    baseVisual.LastGumSectionRefreshed = -1;
                    baseVisual.UpdateCurrentPositions();
                }

                // One view model update after all bases are refreshed.
                MainViewModel.Update(false);
            }
        }
                
        #region Socket
        private void SendSocketMessage_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion Socket

        private async void SendDifferentialMorph_Click(object sender, RoutedEventArgs e)
        {
        }

        internal void DraraFenBar_Click(object sender, RoutedEventArgs e)
        {
        }

        #endregion common_bar


        /// <summary>
        /// tag_visibility is set before TagToothBn_Click runs, so that handler sees it as true; the
        /// view model update follows.
        /// </summary>
        internal void AddtagTooth_Click(object sender, RoutedEventArgs e)
        {
            tag_visibility = true;
            TagToothBn_Click(sender, e);
            MainViewModel.Update(false);
        }

        #region DataGrid
            
        /// <summary>
        /// Automatic movement hides the six manual value fields and disables the apply button; the
        /// null check skips the button when the field is not yet assigned.
        /// </summary>
        private void AutomaticMovementCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            handle_visibility(Visibility.Collapsed);
            if (ApplyMovementButton != null)
            {
                ApplyMovementButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reverses the Checked handler: fields shown and apply button enabled.
        /// </summary>
        private void AutomaticMovementCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            handle_visibility(Visibility.Visible);
            if (ApplyMovementButton != null)
            {
                ApplyMovementButton.IsEnabled = true;
            }
        }

        private void handle_visibility(Visibility visibility)
        {
            IntrudeExtrudeValue.Visibility = visibility;
            DistalMesialValue.Visibility = visibility;
            InOutValue.Visibility = visibility;
            RotateMesialDistalValue.Visibility = visibility;
            RotateLeftRightValue.Visibility = visibility;
            TorqueInOutValue.Visibility = visibility;
        }

        /// <summary>
        /// Only input that parses as an Int32 is accepted; "7" passes, while "-" or "." alone fail
        /// TryParse and are blocked.
        /// </summary>
        private void intNumberValidation_TextBox(object sender, TextCompositionEventArgs e)
        {
            int val = 0;
            e.Handled = !Int32.TryParse(e.Text, out val);
        }

        private void floatNumberValidation_TextBox(object sender, TextCompositionEventArgs e)
        {
            floatNumberValidation(sender, e);
        }

        /// <summary>
        /// First rejects a second "." or "-" and any character that is neither a digit, "." nor
        /// "-"; then checks the resulting text against the pattern, which allows "-" only at the
        /// start.
        /// </summary>
        private void floatNumberValidation(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^(\\-?0(\\.\\d*)?|\\-?\\d*(\\.\\d*)?)$");
            if ((((sender as TextBox).Text.Contains(".")) && e.Text == ".") || (((sender as TextBox).Text.Contains("-")) && e.Text == "-") || (!char.IsDigit(e.Text[0]) && e.Text != "." && e.Text != "-"))
            {
                e.Handled = true;
                return;
            }
            // The regex checks the text that will result from this input.
            var textBox = sender as TextBox;
            // Replaces the current selection with the typed text at the caret. Example: "12" with
            // the caret at the end and "." typed gives "12.", which matches; typing "-" there
            // gives "12-", which fails and is blocked.
            var newText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, e.Text);
            e.Handled = !(regex.IsMatch(newText));
        }

        /// <summary>
        /// Toggles the bar table of movements: every show/hide window is hidden first, then the
        /// table is reopened only if it was closed. Closing it also closes StagingTableWindow when
        /// that window exists.
        /// </summary>
        private void ShowBarTableOfMovementsButton_Click(object sender, RoutedEventArgs e)
        {
            // Read before HideAllShowHideWindows runs, so the toggle works from the state at the
            // moment of the click.
            var wasVisible = (sender as GalronexToolBarCanvasButton).IsChecked;

            HideAllShowHideWindows();

            if (!wasVisible)
            {
                BarTableOfMovementsBorder.Visibility = Visibility.Visible;
                BarTabeOfMovementsSplitter.Visibility = Visibility.Visible;
            }

            ShowBarTableOfMovementsButton.IsChecked = !wasVisible;
            if (!ShowBarTableOfMovementsButton.IsChecked && StagingTableWindow != null)
            {
                StagingTableWindow.Close();
            }

            if (ShowBarTableOfMovementsButton.IsChecked)
            {
                ClearBarTableofMovements();
                // Upper arch when the upper button is the default one, otherwise lower.
                var actualArch = BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;

                // The table is cleared and refilled for that arch, then the active step and
                // highlighting are updated.
                FillBarTableofMovements(actualArch, -1);
                UpdateBarTableOfMovementActiveStep();
                HighlightBarTableOfMovements();
            }
        }
        #region DataGrid Update table
        /// <summary>
        /// The row Grid's Tag holds the tooth; clicks are ignored outside edit_mode. A click
        /// toggles selection, and deselecting also removes the tooth's manipulator.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var tooth = (sender as Grid).Tag as ToothGalronexVisual3D;
            if (!tooth.MainWindow.edit_mode) return;

            if (tooth.IsSelected)
            {
                tooth.IsSelected = false;
                tooth.RemoveManipulator();
            }
            else
            {
                tooth.IsSelected = true;
            }

            // Table status, tooth colour and the bar movement values are refreshed after each
            // click.
            tooth.UpdateBarTableOfMovementsSelectedStatus();
            tooth.Paint();
            MainViewModel.UpdateBarMovementsValues();
        }

        /// <summary>
        /// Drag selection: entering a row with LeftShift and the left button held selects its tooth
        /// in edit mode. It never deselects and does not refresh the bar movement values.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            var tooth = (sender as Grid).Tag as ToothGalronexVisual3D;
            if (!tooth.MainWindow.edit_mode) return;

            if (Keyboard.IsKeyDown(Key.LeftShift) && e.LeftButton == MouseButtonState.Pressed)
            {
                tooth.IsSelected = true;
                tooth.UpdateBarTableOfMovementsSelectedStatus();
                tooth.Paint();
            }
        }
        #endregion
        #endregion DataGrid

        #endregion common
    }
}

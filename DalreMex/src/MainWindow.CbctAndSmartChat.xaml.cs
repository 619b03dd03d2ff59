/*
 * Handles the main window's CBCT and chat-command controls: loading a CBCT download or toggling
 * its meshes, passing slider values and rotation buttons to MainViewModel, moving a CBCT root to
 * another selected tooth, and aligning CBCT bone and root visuals to the teeth from six picked
 * orientation points. Chat predictions and sequencing-protocol steps become tooth movements. Each
 * one temporarily overwrites MovementsSpeed, calls the same mouse-down handlers the movement
 * borders use, then restores the previous speed. Most handlers end with MainViewModel.Update so
 * the viewport reflects the changed state.
 */
using System;
using Accord.Video.FFMPEG;
using DalreMex.Aligners;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Tools;
using GarroLix;
using GarroLix.Dto;
using GarroLix.Modeling;
using GarroLix.Tools;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TorviLio;
using Ionic.Zip;
using DynamicProperty;
using HelixToolkit;
using HelixToolkit.Wpf;
using FontAwesome;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ComboBox = System.Windows.Controls.ComboBox;
using GarroTor;
using CheckBox = System.Windows.Controls.CheckBox;

namespace DalreMex
{
    /// <summary>
    /// Arcad 3d viewport main window 
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Events

        #region Controls

        #region CBCT

        /// <summary>
        /// Once CBCT is loaded (EditCbct enabled), the button only toggles the bone and root
        /// meshes. Otherwise it resets the download progress fields and starts downloading
        /// _cbctCloudData through CloudHelper2.
        /// </summary>
        private void LoadCbct_Click(object sender, RoutedEventArgs e)
        {
            //if CBCT files are already loaded we use this button to display meshes, not to try to download files
            if (EditCbct.IsEnabled)
            {
                // Each checkbox is flipped on its own, so if bone and root visibility differ
                // beforehand they still differ afterwards.
                control.ShowCbctBone.IsChecked = !control.ShowCbctBone.IsChecked;
                control.ShowCbctRoot.IsChecked = !control.ShowCbctRoot.IsChecked;

                MainViewModel.Update();

                return;
            }
            FinishedDownloadingFilesVar = false;
            _loadingCbct = true;
            var cloudHelper = new CloudHelper2(caseid, this);
            // The loading bar is changed through the Dispatcher so the update runs on the UI
            // thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoadingBar.IsIndeterminate = true;
                LoadingBar.Visibility = Visibility.Visible;
            }));
            // Progress is measured against this single entry's Size, and FilesToDownload is reset
            // to hold only that entry.
            TotalBites = _cbctCloudData.Size;
            DownloadedBites = 0;
            FilesToDownload.Clear();
            FilesToDownload.Add(_cbctCloudData);
            cloudHelper.DownloadFile(_cbctCloudData);
        }

        /// <summary>
        /// The null check skips value changes raised while MainViewModel is not yet assigned, such
        /// as during window initialization; the same pattern is used by the three sliders below.
        /// </summary>
        private void UpperCbctOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MainViewModel != null)
            {
                MainViewModel.UpperCbctOpacity = e.NewValue;
                MainViewModel.Update();
            }
        }

        private void LowerCbctOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MainViewModel != null)
            {
                MainViewModel.LowerCbctOpacity = e.NewValue;
                MainViewModel.Update();
            }
        }

        private void UpperBoneCbctOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MainViewModel != null)
            {
                MainViewModel.UpperBoneCbctOpacity = e.NewValue;
                MainViewModel.Update();
            }
        }

        private void LowerBoneCbctOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MainViewModel != null)
            {
                MainViewModel.LowerBoneCbctOpacity = e.NewValue;
                MainViewModel.Update();
            }
        }

        /// <summary>
        /// RotateCbct takes an axis code: 0, 1 and 2 are used by the X, Y and Z buttons here, and 3
        /// and 4 by the step buttons in CbctStepRotatepos_Click.
        /// </summary>
        private void CbctRotateX90_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.RotateCbct(0);
        }

        private void CbctRotateY90_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.RotateCbct(1);
        }

        private void CbctRotateZ90_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.RotateCbct(2);
        }

        /// <summary>
        /// Toggles StaticMode on the selected root's revision and labels the button with the
        /// opposite action. If a different tooth is also selected, the root's revision moves from
        /// its old tooth's MyRootRevisions list to the new tooth's.
        /// </summary>
        private void UnlinkRoot_Click(object sender, RoutedEventArgs e)
        {
            var selectedRoot = MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>().Where(p => p.IsSelected).FirstOrDefault();

            var newTooth = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).FirstOrDefault();

            if (selectedRoot != null)
            {
                selectedRoot.CBCTRevision.StaticMode = !selectedRoot.CBCTRevision.StaticMode;

                if (selectedRoot.CBCTRevision.StaticMode)
                {
                    UnlinkRoot.Tag = "Link Root";
                }
                else
                {
                    UnlinkRoot.Tag = "Unlink Root";
                }

                //change root members
                if (newTooth != null && newTooth != selectedRoot.MyTooth)
                {
                    // The revision is found by matching its Center to the root's OriginalCenter;
                    // First throws if no revision matches.
                    var oldRevision = selectedRoot.MyTooth.MyRootRevisions.First(p => p.Center == selectedRoot.OriginalCenter);
                    
                    selectedRoot.MyTooth.MyRootRevisions.Remove(oldRevision);

                    selectedRoot.MyTooth = newTooth;

                    // The new tooth may not have a revision list yet, so one is created before the
                    // revision is added.
                    if (newTooth.MyRootRevisions == null)
                    {
                        newTooth.MyRootRevisions = new List<CBCTRootRevision>();
                    }

                    newTooth.MyRootRevisions.Add(oldRevision);

                    // Signals to the view model that root ownership changed.
                    MainViewModel.RootChanged = true;
                }
            }


        }

        /// <summary>
        /// Shared by the positive and negative step buttons. A button whose Name ends in "Neg" uses
        /// axis code 4, any other button uses 3, and a sender that is not a Button is ignored.
        /// </summary>
        private void CbctStepRotatepos_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            if (button == null) return;

            var axis = 3;

            if (button.Name.EndsWith("Neg"))
            {
                axis = 4;
            }

            MainViewModel.RotateCbct(axis);
        }

        /// <summary>
        /// Enters CBCT orientation and fine-tuning mode, shows the CBCT controls and the view cube,
        /// then calls MoveTo(0).
        /// </summary>
        private void EditCbct_Click(object sender, RoutedEventArgs e)
        {
            CBCTOrientationMode = true;
            _cbctFineTunning = true;
            CbctControls.Visibility = Visibility.Visible;
            ViewPort1.ShowViewCube = true;
            MainViewModel.MoveTo(0);
        }

        /// <summary>
        /// Collects orientation points from CBCT root visuals and tooth visuals, sorts them by
        /// Index, and builds a transform from the first six. That transform is applied to the CBCT
        /// bone and root visuals of one arch.
        /// </summary>
        private void OrientCBCTBn_OnClick(object sender, RoutedEventArgs e)
        {
            //get all positionigs points
            var allPoints = new List<OrientationPoint>();

            // Defaults to the lower arch. It is overwritten by the arch of every tooth that
            // contributes a point, so the last such tooth decides which arch is transformed.
            var arch = Arches.Lower;

            foreach (var visual in MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>())
            {
                foreach (var point in visual.OrientationPoints)
                {
                    allPoints.Add(point);
                }
            }

            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
            {
                foreach (var point in visual.OrientationPoints)
                {
                    allPoints.Add(point);
                    arch = visual.ParentTheModel.Arch;
                }
            }

            // With fewer than six points nothing is transformed and the picked points stay in
            // place.
            if (allPoints.Count < 6)
            {
                return;
            }

            //generate transform
            allPoints = allPoints.OrderBy(p => p.Index).ToList();

            var m = Extensions.Extensions.GetTransform3D4(
                allPoints[0].Point, allPoints[1].Point, allPoints[2].Point,
                allPoints[3].Point, allPoints[4].Point, allPoints[5].Point);

            // Only CbctBoneVsiVisual and CbctRootVsiVisual items whose Arch matches the chosen
            // arch receive the transform; teeth are not moved.
            foreach (var visual in MainViewModel.AllVisuals2.Where(p => (p is CbctBoneVsiVisual || p is CbctRootVsiVisual) && p.Arch == arch))
            {
                //apply transform
                var m4 = visual as ITransformable;
                if (m4 != null)
                {
                    // The new transform is combined with the existing PreTreatmentTransform3D, so
                    // repeated orientations build on each other rather than replacing one another.
                    m4.PreTreatmentTransform3D = Transform3DHelper.CombineTransform(
                        m4.PreTreatmentTransform3D, m.FinalTransformation).Clone();

                    m4.UpdateTransform();
                }
            }

            // After the CBCT moves, roots are matched again to their nearest tooth.
            MainViewModel.CBCTRootFindClosestTooth();

            // Both point sets are cleared and the index reset, so the next orientation starts from
            // an empty selection.
            ClearCBCTOrientationPointsBn_OnClick(sender, e);

            ClearToothOrientationPointsBn_OnClick(sender, e);

            OrientationPointsIndex = 0;

            MainViewModel.Update();

        }

        /// <summary>
        /// Empties every CBCT root's orientation points and repaints them so the markers disappear
        /// from the view.
        /// </summary>
        private void ClearCBCTOrientationPointsBn_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var visual in MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>())
            {
                visual.OrientationPoints.Clear();
                visual.PaintOrientationPoints();
            }

            MainViewModel.Update();
        }

        /// <summary>
        /// Same as the CBCT version, but for the tooth visuals' orientation points.
        /// </summary>
        private void ClearToothOrientationPointsBn_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var visual in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
            {
                visual.OrientationPoints.Clear();
                visual.PaintOrientationPoints();
            }

            MainViewModel.Update();
        }

        private void ExportBracketAlbBn_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.SaveBracketToDisk();
        }

        /// <summary>
        /// Sets every CBCT bone and root visual back to the identity pre-treatment transform. This
        /// discards all orientation combined into that transform.
        /// </summary>
        private void BoneOriginalTransformationBn_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var visual in MainViewModel.AllVisuals2.OfType<CbctBoneVsiVisual>())
            {
                visual.PreTreatmentTransform3D = System.Windows.Media.Media3D.Transform3D.Identity;
                visual.UpdateTransform();
            }

            foreach (var visual in MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>())
            {
                visual.PreTreatmentTransform3D = System.Windows.Media.Media3D.Transform3D.Identity;
                visual.UpdateTransform();
            }
        }

        /// <summary>
        /// Toggles the "Show Tooth Axis" menu item and waits for the UI to process it. It then
        /// reads each tooth's axis transform and writes the list to a config file as JSON.
        /// </summary>
        private void SaveAxisConfig()
        {
            ViewPort1.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked =
                    !ViewPort1.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked;

            // Ten 500 ms sleeps with DoEvents between them block the UI thread for about five
            // seconds while still letting pending dispatcher work run before the axes are read.
            for (var i = 0; i < 10; i++)
            {
                System.Threading.Thread.Sleep(500);
                Tools.Tools.DoEvents();
            }
            Tools.Tools.DoEvents();

            var axisRev = new List<AxisConfig>();
            foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>())
            {
                // The matrix fields are copied one by one into a new Matrix3D in the same
                // positions, with the offsets in the fourth row.
                var matrixOrg = tooth.GetAxisTransform3D(0).Value;
                //row per col
                var matrix = new Matrix3D(
                    matrixOrg.M11, matrixOrg.M12, matrixOrg.M13, matrixOrg.M14,
                     matrixOrg.M21, matrixOrg.M22, matrixOrg.M23, matrixOrg.M24,
                     matrixOrg.M31, matrixOrg.M32, matrixOrg.M33, matrixOrg.M34,
                     matrixOrg.OffsetX, matrixOrg.OffsetY, matrixOrg.OffsetZ, matrixOrg.M44
                     );

                axisRev.Add(new AxisConfig()
                {
                    Transform = matrix,
                    ToothId = tooth.ToothId,
                    ToothIndex = tooth.ToothIdIndex
                });
            }

            // Each entry holds the tooth's axis matrix, ToothId and ToothIdIndex.
            var json = JsonConvert.SerializeObject(axisRev);

            // StreamWriter with only a path overwrites any existing file, and the using block
            // closes it even if Write throws.
            using (StreamWriter file = new StreamWriter(@"D:\Git\Arcad\VSI\Arcad 3D Viewer\bin\Debug\ToothAxis.config"))
            {
                file.Write(json);
            }
        }

        #region SmartChat

        /// <summary>
        /// async void is required by the event-handler signature, so exceptions from SendToLuis
        /// surface on the dispatcher rather than to a caller.
        /// </summary>
        private async void SmartChatBn_Click(object sender, RoutedEventArgs e)
        {
            await SendToLuis();
        }

        #region Luis

        /// <summary>
        /// Appends the bot's message to the chat transcript, then performs the predicted action.
        /// Only Rotate changes anything; the other listed actions go straight to the final Update.
        /// </summary>
        private void ProcessSmartChatPrediction(SmileStudioActions prediction) {

            if (!String.IsNullOrEmpty(prediction.Message)) {
                SmartChatTbAll.Text = SmartChatTbAll.Text += ("\r\nBot: " + prediction.Message);
            }


            switch (prediction.Action) {
                case Actions.Rotate:
                    double speed = MovementsSpeed;
                    // Number is divided by ten to give the speed, so Number 15 becomes
                    // MovementsSpeed 1.5. The previous speed is restored after the rotation.
                    MovementsSpeed = (double)(((double)prediction.Number) / 10);
                    // The tooth is selected first because the rotation handlers act on the
                    // selection and the direction cases read ViewPort1.SelectedTooth.
                    ViewPort1.SelectTooth(prediction.ToothId);
                    switch (prediction.Direction) {
                        case Directions.Mesial:
                            RotateMesialBorder_MouseDown(RotateMesialBorder, null);
                            break;
                        case Directions.Distal:
                            RotateDistalBorder_MouseDown(RotateDistalBorder, null);
                            break;
                        case Directions.RotateAntiClockwise:
                            // For anticlockwise rotation, right-quadrant teeth use the distal
                            // rotation and all other teeth the mesial one; the clockwise case
                            // swaps them.
                            if(ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.Right)
                                RotateDistalBorder_MouseDown(RotateDistalBorder, null);
                            else
                                RotateMesialBorder_MouseDown(RotateMesialBorder, null);
                            break;
                        case Directions.RotateClockwise:
                            if (ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.Right)
                                RotateMesialBorder_MouseDown(RotateMesialBorder, null);
                            else
                                RotateDistalBorder_MouseDown(RotateMesialBorder, null);
                            break;
                    }
                    MovementsSpeed = speed;
                    break;
                case Actions.Next:
                    break;
                case Actions.Previous:
                    break;
                case Actions.Simulate:
                    break;
                case Actions.Split:
                    break;
                case Actions.FindAttachment:
                    break;
                case Actions.Save:
                    break;
                case Actions.Press_Key:
                    break;
            }
            MainViewModel.Update();
        }

        /// <summary>
        /// Sets MovementsSpeed and calls the border handler that matches dir. Linear moves use
        /// speed as given, while rotation, tip and torque divide it by ten, so speed 20 becomes 2.
        /// When aux_dir is set, the method recurses once with aux_dir and aux_speed and no further
        /// auxiliary, so at most two movements run. None, or any unlisted direction, does nothing.
        /// </summary>
        private void _apply_movement(Directions dir, double speed, Directions aux_dir = Directions.None, double aux_speed = 0) {
            switch (dir) {
                case Directions.Distal:
                    MovementsSpeed = speed;
                    DistalBorder_MouseDown(DistalBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Extrude:
                    MovementsSpeed = speed;
                    ExtrudeBorder_MouseDown(ExtrudeBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Lingual:
                    MovementsSpeed = speed;
                    InBorder_MouseDown(InBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Intrude:
                    MovementsSpeed = speed;
                    IntrudeBorder_MouseDown(IntrudeBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Mesial:
                    MovementsSpeed = speed;
                    MesialBorder_MouseDown(MesialBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Buccal:
                    MovementsSpeed = speed;
                    OutBorder_MouseDown(OutBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Rot_Distal:
                    MovementsSpeed = speed / 10;
                    RotateDistalBorder_MouseDown(RotateDistalBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Rot_Mesial:
                    MovementsSpeed = speed / 10;
                    RotateMesialBorder_MouseDown(RotateMesialBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Tip_Distal:
                    MovementsSpeed = speed / 10;
                    AngulationRightBorder_MouseDown(AngulationRightBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Tip_Mesial:
                    MovementsSpeed = speed / 10;
                    AngulationLeftBorder_MouseDown(AngulationLeftBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Torque_Out:
                    MovementsSpeed = speed / 10;
                    TorqueOutBorder_MouseDown(TorqueOutBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
                case Directions.Torque_In:
                    MovementsSpeed = speed / 10;
                    TorqueInBorder_MouseDown(TorqueInBorder, null);
                    if (aux_dir != Directions.None)
                        _apply_movement(aux_dir, aux_speed);
                    break;
            }
        }


        /// <summary>
        /// Applies one step of the arch's sequencing protocol. If OrderTeeth has an entry for
        /// index, that tooth is selected and moved along MovementDirection and then
        /// CombineMovementDirection, each capped by its max distance, and tooth splitting is then
        /// processed. It returns a count of aligners with positive Speed, or 0 when OrderTeeth has
        /// no entry for index.
        /// </summary>
        private int ProcessSequencializationByTeeth(Arches arch, int index) {

            if (sequencingProtocol[arch].OrderTeeth.ContainsKey(index)) {
                var tooths = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == sequencingProtocol[arch].OrderTeeth[index]).FirstOrDefault();

                int idiffToothLastAligner = tooths.Aligners.Keys.LastOrDefault();

                //first move main tooth
                idiffToothLastAligner = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().First().Aligners.Where(p => p.IsSetup && p.Key > MainViewModel.ModelStatus.Section).OrderBy(p => p.Key).FirstOrDefault().Key;

                var dataMovement = tooths.GetDataMovement(sequencingProtocol[arch].MovementDirection, idiffToothLastAligner);

                ViewPort1.SelectTooth(sequencingProtocol[arch].OrderTeeth[index]);
                // Caps the movement at MaxDistance: a remaining movement of 0.8 with MaxDistance
                // 0.5 gives 0.5, while 0.3 stays 0.3.
                double iMvmt = ((dataMovement > sequencingProtocol[arch].MaxDistance) ? sequencingProtocol[arch].MaxDistance : dataMovement);

                //now combo movements
                var combineDataMovement = tooths.GetDataMovement(sequencingProtocol[arch].CombineMovementDirection, idiffToothLastAligner);
                double iCombineMvmt = ((combineDataMovement > sequencingProtocol[arch].CombineMaxDistance) ? sequencingProtocol[arch].CombineMaxDistance : combineDataMovement);

                //store speed
                double speed = MovementsSpeed;
                //dont update the sequencing protocol while doing the movements
                update_protocol = false;
                // update_protocol stays false while the movements run, so the sequencing protocol
                // is not updated mid-step.
                _apply_movement(sequencingProtocol[arch].MovementDirection, iMvmt, sequencingProtocol[arch].CombineMovementDirection, iCombineMvmt);
                MainViewModel.ProcessTeethSplitting();
                
                update_protocol = true;

                //reset
                MovementsSpeed = speed;

                //all aligners diff from zero
                var allDiffZero = tooths.Aligners.Where(p => p.Key < MainViewModel.ModelStatus.Section && p.IsSetup).OrderByDescending(p => p.Key).First();
                int iaux = 0;
                // Steps through keys in increments of 100 from that aligner up to, but not
                // including, the section, counting aligners whose Speed is positive. For example,
                // a start key of 300 with section 500 checks keys 300 and 400 and returns at most
                // 2.
                for (int i = allDiffZero.Key; i < MainViewModel.ModelStatus.Section; i += 100) { if (tooths.Aligners[i].Speed > 0) { iaux++; } }

                return iaux;
            }

            return 0;

        }
        /// <summary>
        /// Follows the same pattern for a named tooth and one movement of an OrderMovements entry.
        /// The movement name is mapped to a direction, and the full data movement toward the
        /// tooth's last aligner key is applied with no cap and no combined movement. No tooth
        /// splitting is run, and the count is computed as in ProcessSequencializationByTeeth.
        /// </summary>
        private int ProcessSequencializationByMov(string toothId, int order_Index, int mov_index, Arches arch) {
            var tooths = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == toothId).FirstOrDefault();

            int idiffToothLastAligner = tooths.Aligners.Keys.LastOrDefault();

            var dataMovement = tooths.GetDataMovement(
                _getMovementTypeFromName(sequencingProtocol[arch].OrderMovements[order_Index].Movements[mov_index]), idiffToothLastAligner);

            ViewPort1.SelectTooth(tooths.ToothId);
            double iMvmt = dataMovement;

            //store speed
            double speed = MovementsSpeed;
            //dont update the sequencing protocol while doing the movements
            update_protocol = false;
            _apply_movement(
                _getMovementTypeFromName(sequencingProtocol[arch].OrderMovements[order_Index].Movements[mov_index]), iMvmt);
            update_protocol = true;
            //reset
            MovementsSpeed = speed;

            //all aligners diff from zero
            var allDiffZero = tooths.Aligners.Where(p => p.Key < MainViewModel.ModelStatus.Section && p.IsSetup).OrderByDescending(p => p.Key).First();
            int iaux = 0;
            for (int i = allDiffZero.Key; i < MainViewModel.ModelStatus.Section; i += 100) { if (tooths.Aligners[i].Speed > 0) { iaux++; } }

            return iaux;
        }

        #endregion


        /// <summary>
        /// Disposes every SmileBarVsiVisual in AllVisuals2, iterating over a ToList snapshot so
        /// that disposal does not alter the sequence being enumerated.
        /// </summary>
        public void ResetBar()
        {
            var smilebar = this.MainViewModel.AllVisuals2.Where(p => p is SmileBarVsiVisual);
            if (smilebar.Any())
            {
                foreach (var bar in smilebar.ToList())
                {
                    bar.Dispose();
                    this.MainViewModel.AllVisuals2.ToList().Remove(bar);
                }
            }
        }

        #endregion
        #endregion
        #endregion
        #endregion
    }
}

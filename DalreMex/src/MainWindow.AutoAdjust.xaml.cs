/*
 * Event handlers of the main window for auto-planning tooth movement sequences, bite-jump
 * controls, display toggles, attachment removal, bar printing and visibility, and the three
 * trimline sliders. Most handlers read toggle state from the window's buttons, usually their
 * IsChecked or IsDefault flags, and write it into MainViewModel or into the visuals it holds.
 * Auto-adjust turns each tooth's measured movements into per-axis aligner counts and then asks the
 * view model to split the aligners. The trimline path stores slider thresholds per arch, lets the
 * view model recompute result_trimline_candidate, copies those vertex indices into each base
 * visual's TrimLinePoints and refreshes the line. The slider handlers share the
 * update_trimline_candidate flag, which lets one value change through without recomputing.
 */
using GarroLix;
using GarroLix.Modeling;
using GarroLix.Tools;
using DalreMex.Aligners;
using DalreMex.ControlThemes;
using DalreMex.Controls;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using g3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;


namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region AutoAdjust


        /// <summary>
        /// For every tooth of one arch, sets how many aligners each movement axis needs from the
        /// tooth's total movement and the aligner's maximum speed per step. It then re-splits that
        /// tooth's aligners, marks the model as changed and redraws the movement bar table once
        /// after all teeth are done.
        /// </summary>
        private void AutoAdjustAllTeethBn_Click(object sender, RoutedEventArgs e)
        {
            // Only Upper or Lower is chosen here; if the upper table button is not the default,
            // the lower arch is used, and Both is never used.
            var uper = this.BarTableOfMovementsUpperBn.IsDefault;
            var arch = uper ? Arches.Upper : Arches.Lower;


            var toothVisuals =
                this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch).ToList();

            foreach (var tooth in toothVisuals)
            {
                var currentAligner = tooth.CurrentAligner;
                if (currentAligner == null)
                    continue;

                var maximumSpeedData = currentAligner.MaximumSpeedData;
                // Max needs at least one entry in Aligners; the movement totals are read at the
                // highest stage key.
                int lastKey = tooth.Aligners.Max(p => p.Key);


                var toothMovementData = tooth.GetToothMovements(lastKey);


                if (toothMovementData == null
                    || maximumSpeedData == null)
                    continue;
                // Looks for the delay bar row of this tooth in the table grid; its step count is
                // used as the span of the seeded sequence entries.
                var group = BarTableOfMovementsInternalGrid.Children.OfType<DelaysAlignerBar>()
                    .FirstOrDefault(p => p.Tooth == tooth);


                // Stays 1 when there is no row, no StepsBar named AlignerSteps, or no content.
                // Otherwise it is the number of steps with positive Speed, so a row whose steps
                // all have Speed 0 gives 0, not 1.
                var alignersCount = 1;
                if (group != null)
                    alignersCount = ((group.FindName("AlignerSteps") as StepsBar)?.Content
                            ?.Count(p => p.Speed > 0)) ??
                                    1;


                // Pairs each of the six axes with the maximum speed for its direction, picked from
                // the last letter of the direction label. A null label or any other letter selects
                // the second speed, for example Extrude rather than Intrude.
                var list = new (double Movement, double Speed, SequenceDataType Type)[]
                {
                    (Movement: toothMovementData.IntrudeExtrudeValue,
                        Speed: toothMovementData.IntrudeExtrude?.EndsWith("I") == true
                            ? maximumSpeedData.Intrude
                            : maximumSpeedData.Extrude,
                        Type: SequenceDataType.IntrudeExtrude),

                    (Movement: toothMovementData.TranslationInOutValue,
                        Speed: toothMovementData.TranslationInOut?.EndsWith("B") == true
                            ? maximumSpeedData.TranslationBuccal
                            : maximumSpeedData.TranslationLingual,
                        Type: SequenceDataType.TranslateBuccalLingual),

                    (Movement: toothMovementData.TranslationMesialDistalValue,
                        Speed: toothMovementData.TranslationMesialDistal?.EndsWith("M") == true
                            ? maximumSpeedData.TranslationMesial
                            : maximumSpeedData.TranslationDistal,
                        Type: SequenceDataType.TranslateMesialDistal),

                    (Movement: toothMovementData.RotationValue,
                        Speed: toothMovementData.Rotation?.EndsWith("M") == true
                            ? maximumSpeedData.RotationMesial
                            : maximumSpeedData.RotationDistal,
                        Type: SequenceDataType.Rotation),

                    (Movement: toothMovementData.AngulationValue,
                        Speed: toothMovementData.Angulation?.EndsWith("M") == true
                            ? maximumSpeedData.AngulationMesial
                            : maximumSpeedData.AngulationDistal,
                        Type: SequenceDataType.Angulation),

                    (Movement: toothMovementData.TorqueValue,
                        Speed: toothMovementData.Torque?.EndsWith("B") == true
                            ? maximumSpeedData.InclinationBuccal
                            : maximumSpeedData.InclinationLingual,
                        Type: SequenceDataType.Inclination)
                };


                // An axis counts only if its movement is non-zero after rounding its magnitude to
                // two decimals and its speed is positive; a movement of 0.004 rounds to 0.00 and
                // is ignored. The tooth is skipped entirely when no axis counts.
                bool hasEnab = list.Any(entry => Math.Round(Math.Abs(entry.Movement), 2) > 0 && entry.Speed > 0);


                if (!hasEnab)
                    continue;

                // Without sequence data, all six axis lists are seeded with one entry starting at
                // 0 and spanning alignersCount. Axes that do not move keep this default, and the
                // start lookup below finds 0.
                if (currentAligner.SequenceData == null)
                {
                    currentAligner.SequenceData = new SequenceData();
                    currentAligner.SequenceData.IntrudeExtrude = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                    currentAligner.SequenceData.TranslationBuccalLingual = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                    currentAligner.SequenceData.TranslationMesialDistal = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                    currentAligner.SequenceData.Rotation = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                    currentAligner.SequenceData.Angulation = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                    currentAligner.SequenceData.Inclination = new List<SequenceMovementData>()
                    {
                        new SequenceMovementData()
                        {
                            StartAligner = 0,
                            TotalAligners = alignersCount,
                        }
                    };
                }


                foreach (var entry in list)
                {
                    // Uses the same test as hasEnab, so an axis that does not move keeps whatever
                    // list it already has.
                    if (Math.Round(Math.Abs(entry.Movement), 2) == 0 || entry.Speed <= 0)
                        continue;


                    // Aligners needed is the magnitude divided by speed, rounded up: 1.25 / 0.25 =
                    // 5 gives 5, and 1.3 / 0.25 = 5.2 gives 6.
                    var aligner = (int)Math.Ceiling(Math.Abs(entry.Movement) / entry.Speed);


                    if (aligner < 1)
                        aligner = 1;

                    int start = 0;
                    SequenceMovementData data;
                    List<SequenceMovementData> sequenceMovementDatas = null;

                    switch (entry.Type)
                    {
                        case SequenceDataType.IntrudeExtrude:
                            sequenceMovementDatas = currentAligner.SequenceData.IntrudeExtrude;
                            break;
                        case SequenceDataType.TranslateBuccalLingual:
                            sequenceMovementDatas = currentAligner.SequenceData.TranslationBuccalLingual;
                            break;
                        case SequenceDataType.TranslateMesialDistal:
                            sequenceMovementDatas = currentAligner.SequenceData.TranslationMesialDistal;
                            break;
                        case SequenceDataType.Rotation:
                            sequenceMovementDatas = currentAligner.SequenceData.Rotation;
                            break;
                        case SequenceDataType.Angulation:
                            sequenceMovementDatas = currentAligner.SequenceData.Angulation;
                            break;
                        case SequenceDataType.Inclination:
                            sequenceMovementDatas = currentAligner.SequenceData.Inclination;
                            break;
                    }

                    // Keeps the start stage of the axis's first existing entry, so a start chosen
                    // earlier survives the recalculation; an empty or null list starts at 0.
                    if (sequenceMovementDatas is { Count: > 0 })
                    {
                        start = sequenceMovementDatas[0].StartAligner;
                    }


                    // TotalAmount keeps the sign of the movement, while TotalAligners was computed
                    // from its magnitude.
                    data = new SequenceMovementData()
                    {
                        StartAligner = start,
                        TotalAligners = aligner,
                        TotalAmount = entry.Movement,
                        AlignerAmount = entry.Speed
                    };
                    // Replaces the whole axis list with this single entry, dropping any further
                    // segments the list held.
                    switch (entry.Type)
                    {
                        case SequenceDataType.IntrudeExtrude:
                            currentAligner.SequenceData.IntrudeExtrude = new List<SequenceMovementData>() { data };
                            break;
                        case SequenceDataType.TranslateBuccalLingual:
                            currentAligner.SequenceData.TranslationBuccalLingual =
                                new List<SequenceMovementData>() { data };
                            break;
                        case SequenceDataType.TranslateMesialDistal:
                            currentAligner.SequenceData.TranslationMesialDistal =
                                new List<SequenceMovementData>() { data };
                            break;
                        case SequenceDataType.Rotation:
                            currentAligner.SequenceData.Rotation = new List<SequenceMovementData>() { data };
                            break;
                        case SequenceDataType.Angulation:
                            currentAligner.SequenceData.Angulation = new List<SequenceMovementData>() { data };
                            break;
                        case SequenceDataType.Inclination:
                            currentAligner.SequenceData.Inclination = new List<SequenceMovementData>() { data };
                            break;
                    }
                }

                // Runs once per tooth, after every moving axis of that tooth has its new entry.
                this.MainViewModel.ActualSplitAligners(tooth, false, false);
            }


            // Flags and the table refresh are set once after the loop, so teeth that were skipped
            // still end in a redraw.
            this.MainViewModel.something2update = true;
            this.MainViewModel.something_change = true;
            this.Actual_update_bar_tableofmovements();
        }

        #endregion


        #region Events REGION

        /// <summary>
        /// Sets BiteJumpButtonBn to the opposite of the sender's checked state, then calls Show on
        /// every base viewport.
        /// </summary>
        private void BiteJumpButton_Click(object sender, RoutedEventArgs e)
        {
            var endValue = (sender as GalronexToolBarCanvasButton).IsChecked;
            this.BiteJumpButtonBn.IsChecked = !endValue;


            foreach (var viewport in MainViewModel.Bases)
            {
                viewport.Show();
            }
        }

        private void ChangeBiteJumpCenterPointBn_Click(object sender, RoutedEventArgs e)
        {
            this.ChangeBiteJumpCenterPointBn.IsChecked = !this.ChangeBiteJumpCenterPointBn.IsChecked;
        }

        /// <summary>
        /// Undoes a bite jump at the current stage. Each tooth's gum transformation at that stage
        /// and both arch transforms go back to identity, manipulators are removed from every base,
        /// and the reset and set-start buttons are hidden.
        /// </summary>
        private void ResetBiteJumpBn_Click(object sender, RoutedEventArgs e)
        {
            var currentAligner = this.MainViewModel.ModelStatus.Section;

            foreach (var toothVisual in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                // Indexes Aligners by the current section number, so only that stage's gum
                // transformation is reset.
                toothVisual.Aligners[currentAligner].Value.GumTransformation = Transform3D.Identity.Value;
            }

            this.MainViewModel.UpperModel.Transform = Transform3D.Identity;
            this.MainViewModel.LowerModel.Transform = Transform3D.Identity;

            foreach (var viewport in MainViewModel.Bases)
            {
                viewport.RemoveManipulator();
            }


            this.ResetBiteJumpBn.Visibility = Visibility.Collapsed;
            this.SetBiteJumpStartBn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Distances and collisions are not shown together: turning distances on switches
        /// collisions off and mirrors that into the penetration checkbox. Turning distances off
        /// leaves collisions as they are.
        /// </summary>
        private void ShowDistancesButton_Click(object sender, RoutedEventArgs e)
        {
            this.ShowDistancesButton.IsChecked = !this.ShowDistancesButton.IsChecked;
            if (ShowDistancesButton.IsChecked)
            {
                ShowCollisionsButton.IsChecked = false;
                control.ShowPenetrationCb.IsChecked = ShowCollisionsButton.IsChecked;
            }

            this.MainViewModel.Update(true);
        }

        private void SetBiteJumpStartBn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a base is selected in ViewPort1.
            if (ViewPort1.SelectedBase == null)
                return;

            var currAligner = this.MainViewModel.ModelStatus.Section;
            // The dialog is prefilled from the first tooth visual only, at the current stage;
            // First throws if there are no tooth visuals.
            var biteJumpAligner = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First()
                .Aligners[currAligner].StartBiteJumpAligner;

            // Reuses the attachment-stage dialog for a single start stage: the end-stage text box
            // and apply-to-all are hidden, and the end-stage checkbox is shown instead.
            SetAttachmentOnStage dialog = new SetAttachmentOnStage();
            dialog.TitleTb.Text = "Set Start Stage";
            dialog.StageNumberTextBox.Text = biteJumpAligner.ToString();
            dialog.EndStageNumberTextBlock.Text = "Final Stage";

            dialog.EndStageNumberTextBox.Visibility = Visibility.Collapsed;
            dialog.ApplyToAllCb.Visibility = Visibility.Collapsed;
            dialog.EndStageCb.Visibility = Visibility.Visible;
            dialog.Height = 180;


            // The grey overlay covers the window while the modal dialog is open and is hidden
            // again after any outcome.
            GrayedOutBorder.Visibility = Visibility.Visible;
            dialog.ShowDialog();

            if (dialog.DialogResult.HasValue)
            {
                if (dialog.DialogResult.Value)
                {
                    try
                    {
                        foreach (var toothVisual in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                        {
                            // Writes the start stage and end flag into every set-up aligner of
                            // every tooth from the current stage onward.
                            var availableAligners = toothVisual.Aligners.Where(p =>
                                p.IsSetup && p.Key >= currAligner);
                            foreach (var aligner in availableAligners)
                            {
                                // If the text is not an integer, int.Parse throws on the first
                                // aligner and the catch ignores it. Nothing is changed and Update
                                // is skipped, but UncheckCheckPoint below still runs.
                                aligner.Value.StartBiteJumpAligner = int.Parse(dialog.StageNumberTextBox.Text);
                                aligner.Value.EndBiteJumpStage = dialog.EndStageCb.IsChecked.Value;
                            }
                        }


                        this.MainViewModel.Update(false);
                    }
                    catch (Exception)
                    {
                        //ignore
                    }

                    this.MainViewModel.UncheckCheckPoint();
                }
            }

            GrayedOutBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Toggles the print button and copies its state to the first selected bar in AllVisuals2;
        /// with no bar selected, only the button changes.
        /// </summary>
        private void PrintBarButtonBn_Click(object sender, RoutedEventArgs e)
        {
            this.PrintBarButtonBn.IsChecked = !this.PrintBarButtonBn.IsChecked;
            var smileBarVsiVisual2 = this.MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>()
                .Where(p => p.IsSelected == true)
                .FirstOrDefault();
            if (smileBarVsiVisual2 != null)
            {
                smileBarVsiVisual2.IsPrinteable = this.PrintBarButtonBn.IsChecked;
            }
        }

        private void RemoveAttachmentsBn_Click(object sender, RoutedEventArgs e)
        {
            // Enumerates a copy so the loop does not depend on MyAttachments staying unchanged
            // while each attachment is disposed.
            foreach (var attachmentVsiVisual in this.ViewPort1.SelectedTooth.MyAttachments.ToList())
            {
                attachmentVsiVisual.Dispose();
            }

            this.RemoveAttachmentsBn.Visibility = Visibility.Collapsed;
        }

        private void ScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the wheel event handled stops it from routing on to elements further up the
            // tree.
            e.Handled = true;
        }

        /// <summary>
        /// Flips IsHidden on every bar instead of setting it, so two calls restore the original
        /// state.
        /// </summary>
        internal void UpdateBarVisibility()
        {
            foreach (SmileBarVsiVisual bar in this.MainViewModel.AllVisuals2.Where(p => p is SmileBarVsiVisual))
            {
                bar.IsHidden = !bar.IsHidden;
            }
        }

        #endregion

        /// <summary>
        /// Stores the gum-distance threshold for the selected arch, recomputes the trimline and
        /// reloads the points of the matching bases.
        /// </summary>
        private void TrimlineSeparationSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before the text blocks exist;
            // the handler returns until all three are assigned.
            if (TrimlineSeparationTb == null || TrimlineCurveTb == null || TrimlineScalopTb == null)
                return;

            // All three labels are rewritten from all three sliders, so each slider handler keeps
            // every label current; "F" uses the culture's default number of decimals.
            TrimlineSeparationTb.Text = TrimlineSeparationSlider.Value.ToString("F");
            TrimlineCurveTb.Text = TrimlineCurveSlider.Value.ToString("F");
            TrimlineScalopTb.Text = TrimlineScalopSlider.Value.ToString("F");


            // When the flag is false, this change only re-arms it and nothing is recomputed, so
            // the first slider change after the flag is cleared elsewhere is skipped.
            if (!MainViewModel.update_trimline_candidate)
            {
                MainViewModel.update_trimline_candidate = true;
                return;
            }

            // Both default buttons give Both, one gives that arch, and neither gives None, in
            // which case nothing is stored or recomputed.
            var arch = this.TrimlineUpperBn.IsDefault && this.TrimlineLowerBn.IsDefault ? Arches.Both :
                this.TrimlineUpperBn.IsDefault ? Arches.Upper :
                this.TrimlineLowerBn.IsDefault ? Arches.Lower :
                Arches.None;

            if (arch != Arches.None)
            {
                // For Both, the value is stored under the Both key and also under Upper and Lower.
                MainViewModel.threshold_gum_distance[arch] = TrimlineSeparationSlider.Value;

                if (arch == Arches.Both)
                {
                    MainViewModel.threshold_gum_distance[Arches.Upper] = TrimlineSeparationSlider.Value;
                    MainViewModel.threshold_gum_distance[Arches.Lower] = TrimlineSeparationSlider.Value;
                }

                MainViewModel.MovingTrimline(arch);

                // Evaluated lazily, so the filter runs again each time the sequence is enumerated.
                var baseVisuals = arch == Arches.Both
                    ? this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                    : this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                        .Where(p => p.ParentTheModel.Arch == arch);

                foreach (var baseVisual in baseVisuals)
                {
                    // Bases whose arch has no result or an empty result keep their previous
                    // trimline points.
                    if (MainViewModel.result_trimline_candidate.ContainsKey(baseVisual.ParentTheModel.Arch)
                        && MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch].Count != 0)
                    {
                        var model = MainViewModel.MainModelManager.Bases[baseVisual.ObjectId].Model;


                        baseVisual.TrimLinePoints.Clear();
                        foreach (var item in MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch])
                        {
                            // Item1 is a vertex index into the base mesh; the point takes that
                            // vertex's position, and Item2 is passed into PointData as it stands.
                            var p = model.GetVertex(item.Item1).ToPoint3D();
                            var mypoint = new PointData(item.Item1, p, baseVisual.ObjectId, baseVisual, item.Item2);
                            baseVisual.TrimLinePoints.AddLast(mypoint);
                        }
                    }
                }

                // Refreshes every base, including those of the arch that was not recomputed.
                foreach (var baseVisual in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    baseVisual.RefreshTrimLine();
                }
            }
        }

        /// <summary>
        /// Runs the full trimline pipeline for the selected arch: classify tooth loops, fill
        /// candidates, move the trimline, copy the results into the bases and refresh them. The
        /// button is then disabled until the curve slider changes again.
        /// </summary>
        private void UpdateTrimlineValues_Click(object sender, RoutedEventArgs e)
        {
            var arch = this.TrimlineUpperBn.IsDefault && this.TrimlineLowerBn.IsDefault ? Arches.Both :
                this.TrimlineUpperBn.IsDefault ? Arches.Upper :
                this.TrimlineLowerBn.IsDefault ? Arches.Lower :
                Arches.None;


            if (arch != Arches.None)
            {
                // Only this handler reclassifies the tooth loops, so a changed curve threshold
                // takes effect here and not when the slider moves.
                MainViewModel.ClassifyingTeethLoops(arch);


                MainViewModel.FillingTrimlineCandidate(arch);

                MainViewModel.MovingTrimline(arch);

                var baseVisuals = arch == Arches.Both
                    ? this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                    : this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                        .Where(p => p.ParentTheModel.Arch == arch);


                foreach (var baseVisual in baseVisuals)
                {
                    if (MainViewModel.result_trimline_candidate.ContainsKey(baseVisual.ParentTheModel.Arch)
                        && MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch].Count != 0)
                    {
                        var model = MainViewModel.MainModelManager.Bases[baseVisual.ObjectId].Model;


                        baseVisual.TrimLinePoints.Clear();
                        foreach (var item in MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch])
                        {
                            var p = model.GetVertex(item.Item1).ToPoint3D();
                            var mypoint = new PointData(item.Item1, p, baseVisual.ObjectId, baseVisual, item.Item2);
                            baseVisual.TrimLinePoints.AddLast(mypoint);
                        }
                    }
                }


                // Unlike the slider handlers, only the bases of the selected arch are refreshed.
                foreach (var baseVisual in baseVisuals)
                {
                    baseVisual.RefreshTrimLine();
                }

                UpdateTrimlineValues.IsEnabled = false;
            }
        }

        /// <summary>
        /// Only stores the tooth-distance threshold and enables the update button; the trimline is
        /// recomputed when that button is clicked.
        /// </summary>
        private void TrimlineCurveSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TrimlineSeparationTb == null || TrimlineCurveTb == null || TrimlineScalopTb == null)
                return;

            TrimlineSeparationTb.Text = TrimlineSeparationSlider.Value.ToString("F");
            TrimlineCurveTb.Text = TrimlineCurveSlider.Value.ToString("F");
            TrimlineScalopTb.Text = TrimlineScalopSlider.Value.ToString("F");


            if (!MainViewModel.update_trimline_candidate)
            {
                MainViewModel.update_trimline_candidate = true;
                return;
            }

            // Enabled before the arch check, so the button turns on even when no arch is selected.
            UpdateTrimlineValues.IsEnabled = true;
            var arch = this.TrimlineUpperBn.IsDefault && this.TrimlineLowerBn.IsDefault ? Arches.Both :
                this.TrimlineUpperBn.IsDefault ? Arches.Upper :
                this.TrimlineLowerBn.IsDefault ? Arches.Lower :
                Arches.None;
            if (arch != Arches.None)
            {
                MainViewModel.threshold_tooth_distance[arch] = TrimlineCurveSlider.Value;

                if (arch == Arches.Both)
                {
                    MainViewModel.threshold_tooth_distance[Arches.Upper] = TrimlineCurveSlider.Value;
                    MainViewModel.threshold_tooth_distance[Arches.Lower] = TrimlineCurveSlider.Value;
                }
            }
        }

        /// <summary>
        /// Stores the point-distance threshold, then refills candidates and moves the trimline
        /// without reclassifying tooth loops, so a pending curve change is not applied here.
        /// </summary>
        private void TrimlineScalopSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TrimlineSeparationTb == null || TrimlineCurveTb == null || TrimlineScalopTb == null)
                return;

            TrimlineSeparationTb.Text = TrimlineSeparationSlider.Value.ToString("F");
            TrimlineCurveTb.Text = TrimlineCurveSlider.Value.ToString("F");
            TrimlineScalopTb.Text = TrimlineScalopSlider.Value.ToString("F");

            if (!MainViewModel.update_trimline_candidate)
            {
                MainViewModel.update_trimline_candidate = true;
                return;
            }

            var arch = this.TrimlineUpperBn.IsDefault && this.TrimlineLowerBn.IsDefault ? Arches.Both :
                this.TrimlineUpperBn.IsDefault ? Arches.Upper :
                this.TrimlineLowerBn.IsDefault ? Arches.Lower :
                Arches.None;


            if (arch != Arches.None)
            {
                MainViewModel.threshold_point_distance[arch] = TrimlineScalopSlider.Value;

                if (arch == Arches.Both)
                {
                    MainViewModel.threshold_point_distance[Arches.Upper] = TrimlineScalopSlider.Value;
                    MainViewModel.threshold_point_distance[Arches.Lower] = TrimlineScalopSlider.Value;
                }

                MainViewModel.FillingTrimlineCandidate(arch);

                MainViewModel.MovingTrimline(arch);

                var baseVisuals = arch == Arches.Both
                    ? this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                    : this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                        .Where(p => p.ParentTheModel.Arch == arch);

                foreach (var baseVisual in baseVisuals)
                {
                    if (MainViewModel.result_trimline_candidate.ContainsKey(baseVisual.ParentTheModel.Arch)
                        && MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch].Count != 0)
                    {
                        var model = MainViewModel.MainModelManager.Bases[baseVisual.ObjectId].Model;


                        baseVisual.TrimLinePoints.Clear();
                        foreach (var item in MainViewModel.result_trimline_candidate[baseVisual.ParentTheModel.Arch])
                        {
                            var p = model.GetVertex(item.Item1).ToPoint3D();
                            var mypoint = new PointData(item.Item1, p, baseVisual.ObjectId, baseVisual, item.Item2);
                            baseVisual.TrimLinePoints.AddLast(mypoint);
                        }
                    }
                }

                // Refreshes every base, as the separation handler does.
                foreach (var baseVisual in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    baseVisual.RefreshTrimLine();
                }
            }
        }
    }
}

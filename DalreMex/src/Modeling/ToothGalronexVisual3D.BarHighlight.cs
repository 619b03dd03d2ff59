/*
 * Colours the step cells of an aligner delay bar to show which tooth movements fall on which
 * steps, and clears that colouring again. For each setup aligner with a positive key, the
 * highlight method picks the movement categories to show, fetches their sequence data through
 * GetSequenceData, and merges them into one envelope of start step and length. It then walks the
 * bar's steps from that aligner's start offset, greying steps outside the envelope and painting
 * the others with a category colour, a split gradient or a speed label. The deselect method
 * restores each step's colour from its own flags and recomputes its speed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DalreMex.Modeling;
using DalreMex.Aligners;
using DalreMex.ControlThemes;
using DalreMex.Controls;
using DalreMex.Helpers;
using DalreMex.CloudHelpers;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Category choice has a fixed precedence: an explicit sequenceDataType wins, then
        /// HighlightAll, then the first hover flag that is set, and only then the active toggle
        /// buttons. Each setup aligner is handled on its own, so the steps for several aligners may
        /// be repainted in one call.
        /// </summary>
        public void HighlightSetupBarTableOfMovements(DelaysAlignerBar bar, ControlThemes.AlignerMovementContainer container = null, SequenceDataType? sequenceDataType = null)
        {
            // With no container given, the bar's own step collection is painted, which is the same
            // collection DeselectBarTableOfMovements later resets.
            if (container == null)
            {
                container = bar.AlignerSteps.Content;
            }

            // Key 0 is excluded here and again when the aligner's position is computed below; both
            // loops must use the same filter so that the position indexes StartSteps correctly.
            foreach (var aligner in this.Aligners.Where(p => p.IsSetup && p.Key > 0))
            {
                int alignerCounter;

                // Each entry pairs a category with every movement GetSequenceData returns for it,
                // so the category is still known after the lists are flattened.
                List<(SequenceDataType sequenceDataType, List<SequenceMovementData> sequenceMovementData)> sequenceDataTypes = new List<(SequenceDataType sequenceDataType, List<SequenceMovementData> sequenceMovementData)>();
                if (sequenceDataType != null)
                {
                    sequenceDataTypes.Add((sequenceDataType.Value, this.GetSequenceData(aligner.Key, bar, sequenceDataType.Value)));
                }
                else
                {
                    // Hover flags are checked only when HighlightAll is off, and the first one set
                    // decides; a group hover, such as translations, adds all of its member
                    // categories.
                    if (this.MainWindow.HighlightAll)
                    {
                        sequenceDataTypes.Add((SequenceDataType.IntrudeExtrude, this.GetSequenceData(aligner.Key, bar, SequenceDataType.IntrudeExtrude)));
                        sequenceDataTypes.Add((SequenceDataType.TranslateBuccalLingual, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateBuccalLingual)));
                        sequenceDataTypes.Add((SequenceDataType.TranslateMesialDistal, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateMesialDistal)));
                        sequenceDataTypes.Add((SequenceDataType.Rotation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Rotation)));
                        sequenceDataTypes.Add((SequenceDataType.Angulation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Angulation)));
                        sequenceDataTypes.Add((SequenceDataType.Inclination, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Inclination)));
                    }
                    else if (this.MainWindow.TranslationsBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.IntrudeExtrude, this.GetSequenceData(aligner.Key, bar, SequenceDataType.IntrudeExtrude)));
                        sequenceDataTypes.Add((SequenceDataType.TranslateBuccalLingual, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateBuccalLingual)));
                        sequenceDataTypes.Add((SequenceDataType.TranslateMesialDistal, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateMesialDistal)));
                    }
                    else if (this.MainWindow.IntrudeExtrudeBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.IntrudeExtrude, this.GetSequenceData(aligner.Key, bar, SequenceDataType.IntrudeExtrude)));
                    }
                    else if (this.MainWindow.TransBuLiBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.TranslateBuccalLingual, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateBuccalLingual)));
                    }
                    else if (this.MainWindow.TransMeDiBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.TranslateMesialDistal, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateMesialDistal)));
                    }
                    else if (this.MainWindow.RotationsBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.Rotation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Rotation)));
                        sequenceDataTypes.Add((SequenceDataType.Angulation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Angulation)));
                        sequenceDataTypes.Add((SequenceDataType.Inclination, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Inclination)));
                    }
                    else if (this.MainWindow.RotationBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.Rotation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Rotation)));
                    }
                    else if (this.MainWindow.AngulationBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.Angulation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Angulation)));
                    }
                    else if (this.MainWindow.InclinationBarTableOfMovementsBnHover)
                    {
                        sequenceDataTypes.Add((SequenceDataType.Inclination, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Inclination)));
                    }
                    else
                    {
                        // With no hover active, every toggled button adds its category, so zero to
                        // six categories can be collected; with none toggled the aligner is
                        // skipped below.
                        if (this.MainWindow.IntrudeExtrudeBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.IntrudeExtrude, this.GetSequenceData(aligner.Key, bar, SequenceDataType.IntrudeExtrude)));
                        }

                        if (this.MainWindow.TransBuLiBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.TranslateBuccalLingual, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateBuccalLingual)));
                        }

                        if (this.MainWindow.TransMeDiBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.TranslateMesialDistal, this.GetSequenceData(aligner.Key, bar, SequenceDataType.TranslateMesialDistal)));
                        }

                        if (this.MainWindow.RotationBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.Rotation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Rotation)));
                        }

                        if (this.MainWindow.AngulationBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.Angulation, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Angulation)));
                        }

                        if (this.MainWindow.InclinationBarTableOfMovementsBn.IsActive)
                        {
                            sequenceDataTypes.Add((SequenceDataType.Inclination, this.GetSequenceData(aligner.Key, bar, SequenceDataType.Inclination)));
                        }
                    }
                }

                // Skipping here leaves this aligner's steps exactly as they were, not greyed.
                if (sequenceDataTypes.Count == 0)
                {
                    continue;
                }

                // Flattening lets one filter per step test every movement of every chosen category
                // at once.
                var allMovements = new List<(SequenceDataType sequenceDataType, SequenceMovementData sequenceMovementData)>();
                foreach (var item in sequenceDataTypes)
                {
                    foreach (var movement in item.sequenceMovementData)
                    {
                        allMovements.Add((item.sequenceDataType, movement));
                    }
                }

                var sequenceMovement = new SequenceMovementData();
                // The envelope spans from the earliest start to the latest end. Example: movements
                // (Start 2, Total 3) and (Start 4, Total 4) give StartAligner 2 and TotalAligners
                // max(5, 8) - 2 = 6.
                sequenceMovement.StartAligner = allMovements.Min(p => p.sequenceMovementData.StartAligner);
                sequenceMovement.TotalAligners = allMovements.Max(p => (p.sequenceMovementData.StartAligner + p.sequenceMovementData.TotalAligners)) - sequenceMovement.StartAligner;
                sequenceMovement.AlignerAmount = allMovements.Max(p => p.sequenceMovementData.AlignerAmount);

                // A zero-length envelope has nothing to paint, so the aligner's steps are left
                // untouched.
                if (sequenceDataTypes.Count == 0 || sequenceMovement.TotalAligners == 0)
                {
                    continue;
                }

                // currentStepCounter counts only the greyed lead-in and delay steps;
                // alignerMovementCounter counts the steps handled after them and ends the
                // envelope.
                var currentStepCounter = 0;
                var alignerMovementCounter = 0;

                // Gives the aligner's 1-based position among setup aligners with a positive key,
                // in the same order as the outer loop.
                var alignerCounter2 = 0;
                foreach (var item in this.Aligners.Where(p => p.Key > 0 && p.IsSetup))
                {
                    alignerCounter2++;
                    if (item.Key == aligner.Key)
                    {
                        break;
                    }
                }

                // StartSteps holds a 1-based starting step per aligner position. Example: position
                // 2 with StartSteps[1] = 11 skips 10 steps, so the walk begins at the eleventh
                // step.
                List<int> stepsToSkip = container.StartSteps;

                alignerCounter = 0;
                foreach (AlignerMovementInfo alignerStep in container.Skip(stepsToSkip[alignerCounter2 - 1] - 1))
                {
                    // When the aligner has sequence data, the counter also advances on greyed
                    // steps, making it the 1-based position of the step from the starting point;
                    // otherwise it counts only steps past the lead-in.
                    if (aligner.SequenceData != null)
                    {
                        alignerCounter++;
                    }

                    // The first StartAligner steps, and every empty delay step, are greyed and
                    // cleared of text and are not counted toward the envelope length.
                    if (currentStepCounter < sequenceMovement.StartAligner || alignerStep.IsEmptyDelay)
                    {
                        alignerStep.Color = (SolidColorBrush)System.Windows.Application.Current.FindResource("GalronexFillBrush2");
                        alignerStep.SpeedString = "";
                        currentStepCounter++;
                        continue;
                    }

                    if (aligner.SequenceData == null)
                    {
                        alignerCounter++;
                    }

                    // With a single category the step is greyed first, so a step that no movement
                    // covers shows neutral instead of an earlier colour.
                    if (sequenceDataTypes.Count == 1)
                    {
                        alignerStep.Color = (SolidColorBrush)System.Windows.Application.Current.FindResource("GalronexFillBrush2");
                    }

                    if (!alignerStep.IsEmptyDelay)
                    {
                        // A movement covers a step when its amount is set and larger than 0.001 in
                        // magnitude and the counter lies in Start+1 through Start+Total. Example:
                        // Start 2, Total 3 covers counter values 3, 4 and 5.
                        var sequences = allMovements.Where(p =>
                        {
                            if (p.sequenceMovementData.AlignerAmount != null && Math.Abs(p.sequenceMovementData.AlignerAmount.Value) > 0.001 &&
                                 alignerCounter >= p.sequenceMovementData.StartAligner + 1 &&
                                 alignerCounter <= p.sequenceMovementData.StartAligner + p.sequenceMovementData.TotalAligners)
                            {
                                return true;
                            }
                            return false;
                        }).ToList();

                        // A single covering movement paints the step solid, stores the pair on the
                        // step and shows that movement's amount as the speed.
                        if (sequences.Count == 1)
                        {
                            var sequence = sequences.First();
                            alignerStep.IsPainted = true;
                            alignerStep.SequenceDataType = sequence;
                            alignerStep.SetSpeedString(sequences.First().sequenceMovementData.AlignerAmount.Value);

                            // Translations in either direction share one colour, and angulation
                            // and inclination share the rotation colour with rotation.
                            if (sequences.First().sequenceDataType == SequenceDataType.IntrudeExtrude)
                            {
                                alignerStep.Color = new SolidColorBrush(App.StepBarColors["Intrude"]);
                            }
                            else if (sequences.First().sequenceDataType == SequenceDataType.TranslateBuccalLingual || sequences.First().sequenceDataType == SequenceDataType.TranslateMesialDistal)
                            {
                                alignerStep.Color = new SolidColorBrush(App.StepBarColors["Traslation"]);
                            }
                            else
                            {
                                alignerStep.Color = new SolidColorBrush(App.StepBarColors["Rotation"]);
                            }

                            // The control point marks the final step of that movement, where the
                            // counter equals Start+Total, for example counter 5 for Start 2, Total
                            // 3.
                            if (sequence.sequenceMovementData.StartAligner + sequence.sequenceMovementData.TotalAligners == alignerCounter)
                            {
                                alignerStep.ControlPoint = Visibility.Visible;
                            }
                        }
                        else if (sequences.Count == 0)
                        {
                            // With no covering movement the speed label is set from zero, and the
                            // colour is left as set above.
                            alignerStep.SetSpeedString(0);
                        }
                        else
                        {
                            // Several covering movements draw one stop per category group present,
                            // not one per movement, so two translations alone give a single stop.
                            alignerStep.IsPainted = true;

                            GradientStopCollection gradientStops = new GradientStopCollection();

                            if (sequences.Any(p => p.sequenceDataType == SequenceDataType.IntrudeExtrude))
                            {
                                gradientStops.Add(new GradientStop(App.StepBarColors["Intrude"], 0.5));
                            }

                            if (sequences.Any(p => p.sequenceDataType == SequenceDataType.TranslateBuccalLingual || p.sequenceDataType == SequenceDataType.TranslateMesialDistal))
                            {
                                gradientStops.Add(new GradientStop(App.StepBarColors["Traslation"], 0.5));
                            }

                            if (sequences.Any(p => p.sequenceDataType == SequenceDataType.Rotation || p.sequenceDataType == SequenceDataType.Angulation || p.sequenceDataType == SequenceDataType.Inclination))
                            {
                                gradientStops.Add(new GradientStop(App.StepBarColors["Rotation"], 0.5));
                            }

                            // With three groups the stops are spread over 0, 0.5 and 1 to blend;
                            // with two, both stops stay at 0.5, which gives a hard split halfway
                            // across.
                            if (gradientStops.Count == 3)
                            {
                                gradientStops[0].Offset = 0;
                                gradientStops[1].Offset = 0.5;
                                gradientStops[2].Offset = 1;
                            }

                            // An angle of 90 degrees runs the gradient top to bottom, and the
                            // speed text falls back to the step's own Speed value.
                            alignerStep.Color = new LinearGradientBrush(gradientStops, 90);
                            alignerStep.SetSpeedString(alignerStep.Speed);
                        }
                    }

                    // Once the envelope length has been used up, every later step is greyed and
                    // unpainted. Example: StartAligner 2, TotalAligners 3 handles steps three to
                    // five, and the step after them has counter 3 and is cleared.
                    if (alignerMovementCounter >= sequenceMovement.TotalAligners)
                    {
                        alignerStep.Color = (SolidColorBrush)System.Windows.Application.Current.FindResource("GalronexFillBrush2");
                        alignerStep.IsPainted = false;
                        alignerStep.SpeedString = "";
                    }

                    // This counter advances only for steps that passed the lead-in check, since
                    // greyed steps leave through continue.
                    alignerMovementCounter++;
                }
            }
        }

        /// <summary>
        /// Resets every step in the bar's own collection, not any custom container passed to the
        /// highlight method. The flags are checked in order, so a later match wins: Passive over
        /// delay over Hard over Lite over Standard; a step with no flag keeps its current colour.
        /// </summary>
        private void DeselectBarTableOfMovements(DelaysAlignerBar bar)
        {
            foreach (AlignerMovementInfo alignerStep in bar.AlignerSteps.Content)
            {
                if (alignerStep.Standard)
                {
                    alignerStep.Color = new SolidColorBrush(App.StepBarColors["Standard"]);
                }

                if (alignerStep.Lite)
                {
                    alignerStep.Color = new SolidColorBrush(App.StepBarColors["Lite"]);
                }

                if (alignerStep.Hard)
                {
                    alignerStep.Color = new SolidColorBrush(App.StepBarColors["Hard"]);
                }

                if (alignerStep.IsEmptyDelay)
                {
                    alignerStep.Color = new SolidColorBrush(App.StepBarColors["Delay"]);
                }

                if (alignerStep.Passive)
                {
                    alignerStep.Color = new SolidColorBrush(App.StepBarColors["Passive"]);
                }

                // The speed text is rebuilt from the step's own Speed and IsPainted is cleared,
                // undoing both the amount labels and the painted state set while highlighting.
                alignerStep.SetSpeedString(alignerStep.Speed);

                alignerStep.IsPainted = false;
            }
        }
    }
}

/*
 * Event handlers for the main window that step through treatment sections and revisions, add or
 * delete a section, clear visuals from the scene and nudge a selected bracket or attachment.
 * Navigation has two modes. When ViewOnlySectionsSlider is visible it moves in whole steps, then
 * replays that slider's mouse-up handler and refreshes the gum. Otherwise it goes through
 * MainViewModel.MoveTo using the section keys held in SectionsSlider.Ticks. Adding or deleting a
 * section edits each tooth's aligners around the current section, rebuilds MainViewModel.Aligners,
 * and then moves the model to a new position.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DalreMex.Aligners;
using DalreMex.Helpers;
using DalreMex.Modeling;
using DalreMex.Modifications;
using DalreMex.Tools;
using GarroLix.Tools;
using Ionic.Zip;
using Mindscape.Raygun4Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Point = System.Windows.Point;
using Exception = System.Exception;
using System.Security.Policy;
using System.ComponentModel.Design;
using System.Diagnostics.Contracts;

namespace DalreMex {
    public partial class MainWindow
    {
        /// <summary>
        /// Jumps to the last section. In view-only mode the slider is only touched when it is not
        /// already at Maximum. The mouse-up handler is invoked directly with null arguments, so it
        /// must not rely on sender or event data.
        /// </summary>
        private void PostBn_OnClick(object sender, RoutedEventArgs e)
        {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible) {
                if (ViewOnlySectionsSlider.Value != ViewOnlySectionsSlider.Maximum) {
                    ViewOnlySectionsSlider.Value = ViewOnlySectionsSlider.Maximum;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    // Gum is refreshed once for each base visual present, and not at all if there
                    // are none.
                    foreach (var baseGalronexVisual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()) {
                        MainViewModel.RefreshGum(null, true);
                    }
                }
            }
            else {
                // Ticks.Max() throws on an empty tick collection, so at least one section tick
                // must exist.
                MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
            }

            UpdatePlayButtons();
            if (ViewPort1.SelectedTooth != null) {
                // The view-only step is scaled to a section key, so step 3 becomes 300. This value
                // is passed in both slider modes.
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int)CurrentViewOnlySection * 100);
            }

        }

        /// <summary>
        /// Gives the upper bound of whichever slider is showing, truncated to int. In normal mode
        /// it is the highest tick and throws when there are no ticks.
        /// </summary>
        public int GetMaxSliderValue() {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible) {
                return (int)ViewOnlySectionsSlider.Maximum;
            }
            else {
                return (int)SectionsSlider.Ticks.Max();
                
            }
        }

        /// <summary>
        /// Reads the same slider that GetMaxSliderValue chooses, so the two values are always on
        /// the same scale.
        /// </summary>
        public int GetCurrentSliderValue() {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible) {
                return (int)ViewOnlySectionsSlider.Value;
            } else {
                return (int)SectionsSlider.Value;

            }
        }

        /// <summary>
        /// Same movement as PostBn_OnClick but to any target value. In view-only mode nothing
        /// happens when the value is unchanged, and unlike the navigation buttons it does not
        /// refresh distal/mesial values.
        /// </summary>
        public void MoveSlider(int value) {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible) {
                if (ViewOnlySectionsSlider.Value != value) {
                    ViewOnlySectionsSlider.Value = value;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    foreach (var baseGalronexVisual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()) {
                        MainViewModel.RefreshGum(null, true);
                    }
                }
            }
            else {
                MainViewModel.MoveTo(value);
            }

            UpdatePlayButtons();
        }

        private void LoadWirePointsBn_OnClick(object sender, RoutedEventArgs e)
        {
            MainViewModel.LoadWirePoints(true);
        }

        /// <summary>
        /// SplitSections runs only when the dialog returns true; closing or cancelling it changes
        /// nothing.
        /// </summary>
        private void SelectSectionsBn_OnClick(object sender, RoutedEventArgs e)
        {
            var selectNoS = new SelectNumberOfSections();
            if (selectNoS.ShowDialog() == true)
            {
                MainViewModel.SplitSections(selectNoS.Sections);
            }
        }


        private void UnextractTeethBn_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                tooth.UnExtract();
            }
        }
    
        private void SaveBracketPosition_OnClick(object sender, RoutedEventArgs e)
        {
            MainViewModel.ClearBracketPositions();
        }
        /// <summary>
        /// Handles both the version slider and the sections slider on every mouse move. The stored
        /// CurrVersion and CurrSection are compared with the slider values so the model only
        /// reloads when a value has changed.
        /// </summary>
        public void SectionsSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ToggleButton.IsChecked = false;
            // CurrVersion is updated before the null check on MainViewModel, so a change seen
            // while there is no view model is not retried later.
            if (CurrVersion != VersionSlider.Value)
            {
                CurrVersion = (int)VersionSlider.Value;

                if (MainViewModel != null)
                {
                    MainViewModel.something_change = true;
                    // Moves by revision only: null goes in the first argument and the version in
                    // the second.
                    MainViewModel.MoveTo(null, (int)VersionSlider.Value);
                    SelectedVersionTB.Text = "Selected Revision: "+CurrVersion;
                }
            }
            if (CurrSection != SectionsSlider.Value)
            {
                if (MainViewModel != null)
                {
                    MainViewModel.something_change = true;
                    MainViewModel.MoveTo((int)SectionsSlider.Value);
                    MainViewModel.UpdateTags(true);
                }
            }
            // When the revisions singleton is attached to a window, its notes are hidden and
            // reloaded for the new position. Every revision manipulator is removed from the
            // viewport and MovingVisual is cleared.
            if (Revisions.Instance._mainWindow != null)
            {
                Revisions.Instance.HideAllNotes();
                Revisions.Instance.LoadNotes();

                foreach (IRevision result in Revisions.Instance.Where((IRevision result) => result.Manipulator != null))
                {
                    ViewPort1.Children.Remove(result.Manipulator);
                }
                Revisions.Instance.MovingVisual = false;
            }
            if (ViewPort1.SelectedTooth != null)
            {
                // Passes the section key from ModelStatus directly, whereas the navigation buttons
                // pass the view-only step times 100.
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, MainViewModel.ModelStatus.Section);
            }
        }

        /// <summary>
        /// Adds a section after the current one. Trace from section 300: each tooth gets
        /// split_delay(3), AddSection(310) runs, each tooth's aligner at 400 is set up with
        /// settings copied from the aligner at 300, and the view then moves to 400.
        /// </summary>
        public void AddSection_OnClick(object sender, RoutedEventArgs e)
        {

            // The current section is saved before the split_delay loop and restored after it, so
            // every later step starts from the same key.
            var currentSection = MainViewModel.ModelStatus.Section;
           foreach (var tooth2 in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                // Integer division, so 350 gives 3.
                tooth2.split_delay(MainViewModel.ModelStatus.Section/100);
            }
            
            MainViewModel.ModelStatus.Section = currentSection;
            ShowHideAlignerControls();
            
                var destSection = MainViewModel.ModelStatus.Section + 10;
                MainViewModel.AddSection(MainViewModel.ModelStatus.Section + 10,false);

                foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                {
                    // destSection + 90 is the current section + 100, the slot the new aligner is
                    // read from. The speed limits, translation multiplier and gum transformation
                    // are taken from the current section's aligner.
                    var newAligner = tooth.Aligners[destSection + 90];
                    newAligner.IsSetup = true;
                    newAligner.MaxSpeed = tooth.Aligners[MainViewModel.ModelStatus.Section].MaxSpeed;
                    newAligner.MaxTranslationSpeed = tooth.Aligners[MainViewModel.ModelStatus.Section].MaxTranslationSpeed;
                    newAligner.MaxRotationAngulationSpeed = tooth.Aligners[MainViewModel.ModelStatus.Section].MaxRotationAngulationSpeed;
                    newAligner.TranslationMultiplyer = tooth.Aligners[MainViewModel.ModelStatus.Section].TranslationMultiplyer;

                    newAligner.GumTransformation = tooth.Aligners[MainViewModel.ModelStatus.Section].GumTransformation;
                }
                
                // Rebuilt after the per-tooth setup so the section list includes the new aligner.
                MainViewModel.Aligners = MainViewModel.GetAlignersForSections();
               
            foreach (var ponticVsiVisual3D in MainViewModel.AllVisuals2.OfType<PonticVsiVisual>())
                {
                    var ponticAligner = ponticVsiVisual3D.MyTooth.Aligners[destSection + 90];
                    // Takes the last set-up aligner with a key at or below the current section (the
                    // list runs in key order), then the pontic with the same Id. Both throw if absent,
                    // so every pontic visual must already have data in an earlier set-up aligner.
                    var prevPonticTransformation = ponticVsiVisual3D.MyTooth.Aligners.Where(p => p.Key <= MainViewModel.ModelStatus.Section && p.IsSetup ).Last().Pontics.Where(p => p.Id == ponticVsiVisual3D.Id).First();
                    // The pontic list is created on first use. Entries are appended without
                    // checking whether that Id is already present.
                    if (ponticAligner.Pontics == null)
                        ponticAligner.Pontics = new List<PonticData>();
                    ponticAligner.Pontics.Add(new PonticData{Id = ponticVsiVisual3D.Id, Transformation =prevPonticTransformation.Transformation});
                }
            

            // Moves to the new section, 100 above the current one. The bar table is refreshed only
            // while it is shown, and the timers restart only after the model update.
            MainViewModel.MoveTo(MainViewModel.ModelStatus.Section + 100);
            MainViewModel.UncheckCheckPoint();

            if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                this.Actual_update_bar_tableofmovements();
            MainViewModel.Update(false);
            Tools.Tools.DoEvents();
            MainViewModel.RestartTimers();

            
        }

        /// <summary>
        /// Deletes the current section after confirmation. Each tooth is reset to its previous
        /// set-up aligner, delay steps are renumbered, and the section is then removed by key. The
        /// view ends on the last tick.
        /// </summary>
        private void DeleteSectionBn_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new ConfirmDialog
            {
                WindowTitle = { Text = "Confirm" },
                WindowText = { Text = $"Do you wish to delete this Section?" }
            };

            // The grey overlay is collapsed on every exit path: when no tooth exists, when the
            // dialog is cancelled, and after the deletion.
            GrayedOutBorder.Visibility = Visibility.Visible;

            dialog.ShowDialog();
            if (dialog.DialogResult == true)
            {
                if (dialog.DialogResult == true)
                {
                    var firstTooth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault();
                    if (firstTooth == null)
                    {
                        GrayedOutBorder.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // Taken from the first tooth before any edits. Its Key drives both the step
                    // count and DeleteSection later on.
                    var initialAligner = firstTooth.Aligners[MainViewModel.ModelStatus.Section];
                    foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
                    {
                        var currAligner = tooth.Aligners[MainViewModel.ModelStatus.Section];
                        // Finds the nearest set-up aligner strictly before the current one. When
                        // there is none, as at the first section, the tooth is left as it is.
                        var prevAligner = tooth.Aligners
                            .Where(p => p.Key < currAligner.Key && p.IsSetup)
                            .OrderByDescending(p => p.Key)
                            .FirstOrDefault();
                        if (prevAligner != null)
                        {
                           
                            currAligner.SequenceData = null;
                            // The current aligner takes a clone of the previous transformation and
                            // loses its sequence data and objectives. Every aligner strictly
                            // between the two keys loses its objective before the tooth is
                            // re-split.
                            currAligner.Transformation = prevAligner.Transformation.Clone();
                            currAligner.Objectives.Clear();

                            foreach (var aligner in tooth.Aligners.Where(p => p.Key > prevAligner.Key && p.Key < currAligner.Key))
                            {
                                aligner.Objective = null;
                            }

                            MainViewModel.SplitAligners(tooth,false,false, true);
                            MainViewModel.Update(false);
                        }

                    }

                    // Counts set-up aligners with a non-zero key up to and including the deleted
                    // one. With set-up keys 0, 100, 200 and 300, deleting 200 gives 2.
                    int allignerStepNumber = firstTooth.Aligners.Where(p => p.IsSetup && p.Key!=0 && p.Key <= initialAligner.Key).Count();
                    foreach (var tooth in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                    {
                        var didmodify = false;

                        // Iterates a copy so Remove is allowed inside the loop. With step 2
                        // deleted, steps at 2 are removed, step 3 becomes 2, and step 1 stays. A
                        // re-split follows only when something was removed.
                        foreach (var detent in tooth.DelaySteps.ToList())
                        {
                            if (detent.SetupNumber == allignerStepNumber)
                            {
                                tooth.DelaySteps.Remove(detent);
                                didmodify = true;
                                

                            }
                            else if(detent.SetupNumber > allignerStepNumber)
                            {
                                detent.SetupNumber--;
                            }
                        }
                        if (didmodify)
                        {
                            MainViewModel.SplitAligners(tooth, false, false, true);
                        }
                    }
                    // Runs only after the per-tooth edits, using the key captured before them. The
                    // gum is cleared and then rebuilt at the last tick.
                    MainViewModel.DeleteSection(initialAligner.Key);
                    MainViewModel.something_change = true;
                    MainViewModel.something2update = true;
                    MainViewModel.Aligners = MainViewModel.GetAlignersForSections();
                   

                    
                    MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
                    MainViewModel.UncheckCheckPoint();
                    if (BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                        this.Actual_update_bar_tableofmovements();
                    MainViewModel.ClearGums(true);
                    MainViewModel.RefreshGum(null, true);
                }
            }

            GrayedOutBorder.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Steps back one section. In view-only mode nothing happens at value 0.
        /// </summary>
        public void BeforeSectionBn_OnClick(object sender, RoutedEventArgs e)
        {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
            {
                if (ViewOnlySectionsSlider.Value > 0)
                {
                    ViewOnlySectionsSlider.Value -= 1;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    foreach (var baseGalronexVisual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        MainViewModel.RefreshGum(null, true);
                    }


                }
            }
            else
            {
                // Picks the highest tick strictly below the current section: with ticks 0, 100 and
                // 200 at 200 it picks 100. At 0 there is none, and FirstOrDefault yields 0, so the
                // move goes to 0.
                var lowestSection = SectionsSlider.Ticks.OrderByDescending(p => p).FirstOrDefault(p => p < MainViewModel.ModelStatus.Section);
                MainViewModel.something_change = true;
                MainViewModel.MoveTo((int)lowestSection);
            }
            UpdatePlayButtons();
            if (ViewPort1.SelectedTooth != null)
            {
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int)CurrentViewOnlySection * 100);
            }
        }

        /// <summary>
        /// Steps forward one section. In view-only mode nothing happens at Maximum.
        /// </summary>
        public void AfterSectionBn_OnClick(object sender, RoutedEventArgs e)
        {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
            {
                if (ViewOnlySectionsSlider.Value < ViewOnlySectionsSlider.Maximum)
                {
                    ViewOnlySectionsSlider.Value += 1;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    
                        foreach (var baseGalronexVisual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                        {
                            MainViewModel.RefreshGum(null, true);
                        }
                    
                    
                }
            }
            else
            {
                // Picks the smallest tick strictly above the current section: with ticks 0, 100
                // and 200 at 100 it picks 200. At 200 the default 0 fails the guard below, so no
                // move is made.
                var lowestSection = SectionsSlider.Ticks.OrderBy(p => p).FirstOrDefault(p => p > MainViewModel.ModelStatus.Section);
                if (lowestSection > MainViewModel.ModelStatus.Section)
                {
                    MainViewModel.something_change = true;
                    MainViewModel.MoveTo((int)lowestSection);
                }
            }
            UpdatePlayButtons();
            if (ViewPort1.SelectedTooth != null)
            {
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int)CurrentViewOnlySection * 100);
            }
        }


        /// <summary>
        /// Disposes every disposable visual in AllVisuals and VsiList. They are gathered into one
        /// list first, so neither source collection is enumerated while Dispose runs.
        /// </summary>
        internal void CleanScreenBn_OnClick(object sender, RoutedEventArgs e)
        {
            var toDispose = new List<IDisposable>();



            foreach (var v in MainViewModel.AllVisuals.OfType<IDisposable>())
            {
                toDispose.Add(v);
            }
            foreach (var v in MainViewModel.VsiList.OfType<IDisposable>())
            {
                toDispose.Add(v);
            }

            foreach (var td in toDispose)
            {
                // A failure in one Dispose is written to debug output, and the loop goes on with
                // the rest.
                try
                {
                    td.Dispose();
                }
                catch (Exception exception)
                {
                    Debug.WriteLine($" clean screeen {exception.Message}");
                }


            }
            // ToList lets the BaseBoundingBox children be removed from the group while iterating.
            foreach (var p in ViewPort1.CuttingPlaneGroup.Children.Where(p => HelixToolkit.Wpf.AttachedProperties.GetName(p) == "BaseBoundingBox").ToList())
            {
                ViewPort1.CuttingPlaneGroup.Children.Remove(p);
            }


        }

        /// <summary>
        /// Same collect-then-dispose pattern, limited to base visuals. Adding them to a
        /// List&lt;IDisposable&gt; requires that BaseGalronexVisual3D implements IDisposable.
        /// </summary>
        private void RemoveBasesBn_OnClick(object sender, RoutedEventArgs e)
        {
            var toDispose = new List<IDisposable>();



            foreach (var v in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
            {
                toDispose.Add(v);
            }

            foreach (var td in toDispose)
            {
                try
                {
                    td.Dispose();
                }
                catch (Exception exception)
                {
                    Debug.WriteLine($"remove btn {exception.Message}");
                }


            }

        }

        /// <summary>
        /// Restores the selected bracket's torque from BracketPointsFromApi. Does nothing when no
        /// bracket is selected.
        /// </summary>
        private void ResetTorqueBn_Click(object sender, RoutedEventArgs e)
        {
            var bracket = ViewPort1.SelectedBracket;

            if (bracket != null)
            {
                
                bracket.Torque = bracket.BracketPointsFromApi.Torque;
            }
            
        }

        /// <summary>
        /// Shows one modal box for each bracket whose absolute torque exceeds 45, such as "… -&gt;
        /// -50.5". Invariant culture keeps the dot as the decimal separator.
        /// </summary>
        private void ShowTorqueBn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var bracket in MainViewModel.AllVisuals.OfType<BracketGalronexVisual3D>().Where(p=>Math.Abs(p.Torque)>45))
            {
                MessageBox.Show(bracket.MyTooth.ToothId +" -> " + bracket.Torque.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The hover handlers show the view's controls on enter and hide them on leave. The front
        /// view's leave handler is empty, so its controls stay visible.
        /// </summary>
        private void FrontViewGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ControlsVisibility.ShowFrontViewControls(Visibility.Visible);
        }

        private void FrontViewGrid_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void SideViewGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ControlsVisibility.ShowSideViewControls(Visibility.Visible);
        }


        private void SideViewGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ControlsVisibility.ShowSideViewControls(Visibility.Hidden);
        }

        private void OcclusalViewGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            ControlsVisibility.ShowOcclusalViewControls(Visibility.Visible);
        }



        private void OcclusalViewGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            ControlsVisibility.ShowOcclusalViewControls(Visibility.Hidden);
            
        }
        /// <summary>
        /// A selected bracket and a selected attachment can both move on one click. For brackets,
        /// Inwards or Outwards is picked by arch; for attachments, IsShifted swaps the option used.
        /// </summary>
        private void ToothUpBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    ViewPort1.SelectedBracket.ParentTheModel.Arch == Arches.Upper ? TransformationOption.Inwards : TransformationOption.Outwards, ModelTypes.Bracket));
            }

            var attachment = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachment != null)
            {
                attachment.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    attachment.IsShifted ? TransformationOption.Left : TransformationOption.Inwards, ModelTypes.Bracket));
            }
        }

        /// <summary>
        /// Mirror of ToothUpBn_Click: the bracket options are swapped per arch, and a shifted
        /// attachment uses Right instead of Left.
        /// </summary>
        private void ToothDownBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    ViewPort1.SelectedBracket.ParentTheModel.Arch == Arches.Upper ? TransformationOption.Outwards : TransformationOption.Inwards, ModelTypes.Bracket));
            }

            var attachment = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachment != null)
            {
                attachment.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    attachment.IsShifted ? TransformationOption.Right : TransformationOption.Outwards, ModelTypes.Bracket));
            }
        }

        /// <summary>
        /// The bracket's side comes from ViewPort1.SelectedTooth, not from the bracket, so a tooth
        /// must be selected with it. UpperRight gives Right and any other quadrant gives Left.
        /// </summary>
        private void ToothRightBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.UpperRight ? TransformationOption.Right : TransformationOption.Left, ModelTypes.Bracket));

            }

            var attachment = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachment != null)
            {
                attachment.TransformBracket(new TransformEventArgs(Direction.Right, TransformType.Translate, ViewPort1.Viewport,
                    attachment.IsShifted ? TransformationOption.Inwards : TransformationOption.Right, ModelTypes.Bracket));
            }
        }

        /// <summary>
        /// Mirror of ToothRightBn_Click with Left and Right swapped. A shifted attachment moves
        /// Outwards.
        /// </summary>
        private void ToothLeftBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Translate, ViewPort1.Viewport,
                    ViewPort1.SelectedTooth.ToothQuadrant == Quadrant.UpperRight ?TransformationOption.Left:TransformationOption.Right, ModelTypes.Bracket));
            }

            var attachment = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachment != null)
            {
                attachment.TransformBracket(new TransformEventArgs(Direction.Left, TransformType.Translate, ViewPort1.Viewport,
                    attachment.IsShifted ? TransformationOption.Outwards : TransformationOption.Left, ModelTypes.Bracket));
            }
        }

        /// <summary>
        /// Only RotateRight is used here. An attachment has ExtraAngulation lowered by one before
        /// its transform is applied.
        /// </summary>
        private void ToothRotateLeftBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedBracket != null)
            {
                ViewPort1.SelectedBracket.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Rotate, ViewPort1.Viewport, TransformationOption.RotateRight, ModelTypes.Bracket));
            }

            var attachment = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (attachment != null)
            {
                attachment.ExtraAngulation--;
                attachment.TransformBracket(new TransformEventArgs(Direction.Up, TransformType.Rotate, ViewPort1.Viewport, TransformationOption.RotateRight, ModelTypes.Bracket));
            }
        }
    }
}

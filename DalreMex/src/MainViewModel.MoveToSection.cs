/*
 * Moves the 3D treatment view to a chosen section, version and base or bracket display state, and
 * makes the main window's panels match that state. Sections 0 and 100 are labelled pre- and
 * post-treatment. MoveTo writes the requested values into ModelStatus, restarts the gum timer,
 * calls EnableDisableMovementsControls and UpdateTableOfMovementsData, and ends with Update(true).
 * EnableDisableMovementsControls reads ModelStatus.Section and the first tooth's aligner entry for
 * that section to decide which movement, attachment and section-editing controls are enabled or
 * shown. SaveBracketToDisk writes the selected bracket and its jigs as JSON, then swaps that file
 * for an encrypted zip of itself, and three small helpers refresh gum sections, trim lines and
 * reference points on each base.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows.Media.Media3D;
using System.Windows;
using DalreMex.Modeling;
using GarroLix.Tools;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using DalreMex.ALB;
using Newtonsoft.Json;
using Ionic.Zip;
using GarroLix;
using System.Windows.Threading;
using DalreMex.Tools;
using Accord.Video.FFMPEG;
using Rect = System.Windows.Rect;
using System.Windows.Media.Animation;
using DalreMex.Windows;
using TorviLio;
using System.Dynamic;
using TorviLio.Extension;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// Each argument left null keeps its current value, and nothing at all happens while
        /// ModelStatus is null. Only a section change drives the UI work below. Version, showbase
        /// and showbrackets just set ModelStatus fields, while Update(true) runs whenever
        /// ModelStatus exists.
        /// </summary>
        public void MoveTo(int? section = null, int? version = null, bool? showbase = null, bool? showbrackets = null, bool baseMustBeVisible = false)
        {
            _logger.Log($"Working on section: {section}");
            if (ModelStatus != null)
            {
                if (section != null)
                {
                    // The section is stored first because EnableDisableMovementsControls and the
                    // aligner checks further down read ModelStatus.Section, not the argument.
                    ModelStatus.Section = section.Value;
                    // Stopping before starting restarts GumTimer, so its interval counts from this
                    // move rather than from an earlier one.
                    GumTimer.Stop();
                    GumTimer.Start();
                    EnableDisableMovementsControls();
                    // The mirror view gets the complementary section, so section 30 shows 70 on
                    // the mirror and section 0 shows 100.
                    mainWindow.SetMirrorSection(100 - section.Value);

                    if (mainWindow.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
                    {
                        mainWindow.UpdateBarTableOfMovementActiveStep();
                    }

                    // The PreBn background is captured only on the first pass, and later calls
                    // keep that first value.
                    if (mainWindow.DefaultButtonColors == null)
                    {
                        mainWindow.DefaultButtonColors = mainWindow.PreBn.Background;
                    }
                    // The viewport captions are set only at the two ends. Section 0 puts
                    // pre-treatment on the left and post-treatment on the right, 100 swaps them,
                    // and any other section clears both.
                    switch (section)
                    {
                        case 0:
                            mainWindow.LeftVpText.Text = mainWindow.FindResource("PreTreatment").ToString();
                            mainWindow.RightVpText.Text = mainWindow.FindResource("PostTreatment").ToString();

                            break;

                        case 100:
                            mainWindow.LeftVpText.Text = mainWindow.FindResource("PostTreatment").ToString();
                            mainWindow.RightVpText.Text = mainWindow.FindResource("PreTreatment").ToString();

                            break;

                        default:
                            mainWindow.LeftVpText.Text = "";
                            mainWindow.RightVpText.Text = "";

                            break;
                    }

                    // Only the first selected tooth has its status refreshed, even when several
                    // teeth are selected.
                    var selectedTooth = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.IsSelected).FirstOrDefault();
                    if (selectedTooth != null)
                        selectedTooth.UpdateStatus();

                    // Manipulators are refreshed only for teeth that carry an axis visual.
                    foreach (var tooth in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.AxisToothVisual != null).ToList())
                        tooth.UpdateManipulator();

                    // While aligner controls or attachments are shown, the galleries are enabled
                    // only if a tooth is selected, and otherwise stay as they were. When neither
                    // is shown, the gallery panel is collapsed and every gallery is disabled.
                    if (mainWindow.ShowAlignerControls || mainWindow.ShowAttachments)
                    {
                        if (mainWindow.ViewPort1.SelectedTooth != null)
                        {
                            mainWindow.AttachmentGalleryGrid.IsEnabled = true;
                            mainWindow.PrecisionCutsGalleryGrid.IsEnabled = true;
                            mainWindow.BiteTurboGalleryGrid.IsEnabled = true;
                            mainWindow.PowerRidgesGalleryGrid.IsEnabled = true;
                            mainWindow.OtherAttachmentsSp.IsEnabled = true;
                        }
                    }
                    else
                    {
                        mainWindow.ReviseSetupControl.AttachmentsGallerySp.Visibility = Visibility.Collapsed;
                        mainWindow.AttachmentGalleryGrid.IsEnabled = false;
                        mainWindow.PrecisionCutsGalleryGrid.IsEnabled = false;
                        mainWindow.BiteTurboGalleryGrid.IsEnabled = false;
                        mainWindow.PowerRidgesGalleryGrid.IsEnabled = false;
                        mainWindow.OtherAttachmentsSp.IsEnabled = false;
                    }


                    if (mainWindow.Aligner)
                    {


                        // The list is null and the block is skipped if AllVisuals holds no
                        // ToothGalronexVisual3D. The first tooth's aligner keys are used to
                        // represent every tooth's setup steps, and key 0 is excluded.
                        var setupAligners = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault()?.Aligners.Where(p => p.IsSetup && p.Key > 0).ToList();
                        if (setupAligners?.Count > 0)
                        {

                            // The highest key marks the last setup step.
                            var lastSetup = setupAligners.OrderByDescending(p => p.Key).First();

                            // The override checkbox and "same as next" button appear only when
                            // there is more than one setup step and the current section is not the
                            // last one. With keys 10, 20 and 30, section 20 shows them, while
                            // section 30 or a single setup hides them.
                            if (setupAligners.Count > 1 && ModelStatus.Section != lastSetup.Key)
                            {
                                mainWindow.OverrideAfterAlignersCb.Visibility = Visibility.Visible;
                                mainWindow.SameAsNextAlignerBn.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                mainWindow.OverrideAfterAlignersCb.Visibility = Visibility.Collapsed;
                                mainWindow.SameAsNextAlignerBn.Visibility = Visibility.Collapsed;
                            }
                        }


                    }




                    // With baseMustBeVisible, RefreshGum(null, true) runs once for each
                    // BaseGalronexVisual3D in AllVisuals, so it never runs when there are no
                    // bases.
                    if (baseMustBeVisible)
                    {
                        foreach (var item in AllVisuals.OfType<BaseGalronexVisual3D>())
                        {
                            RefreshGum(null, true);
                        }
                    }

                    // Both refreshes run after the section is stored, so the speed UI and
                    // movements table reflect the new step.
                    UpdateToothSpeedUI();
                    UpdateTableOfMovementsData();

                    // The objectives table needs exactly one selected tooth. It stays hidden for
                    // the demo doctor account and for users with the Doctor role on the evdano
                    // or weltera portals. In those excluded cases its visibility is left unchanged,
                    // not collapsed.
                    if (mainWindow.ViewPort1.SelectedTeeth.Count == 1 && App.UserId != "doctor@demo-portal.example")
                    {
                        // Each portal clause passes when the portal name lacks that text or the
                        // role is anything other than Doctor.
                        if ((!App.Portal.Contains("evdano") || App.UserRole != "Doctor") && (!App.Portal.Contains("weltera") || App.UserRole != "Doctor"))
                        {
                            mainWindow.ViewPort1.SelectedTooth.UpdateObjectivesTable();
                            mainWindow.ToothObjectivesTableBorder.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // Zero selected teeth or more than one always collapse the objectives
                        // table.
                        mainWindow.ToothObjectivesTableBorder.Visibility = Visibility.Collapsed;
                    }

                }

                if (version != null)
                {
                    ModelStatus.SelectedVersion = version.Value;
                    // Changes are editable only when the selected version matches the last setup
                    // name. Version 3 matches "Setup 3", and any other version disables the panel.
                    if (LastSetupName != $"Setup {ModelStatus.SelectedVersion}")
                    {
                        mainWindow.ChangesPanel.IsEnabled = false;
                    }

                    else
                    {
                        mainWindow.ChangesPanel.IsEnabled = true;


                    }
                }
                if (showbase != null)
                {
                    ModelStatus.ShowBase = showbase.Value;
                }


                if (showbrackets != null)
                {
                    ModelStatus.ShowBrackets = showbrackets.Value;


                }

                // Update(true) runs even when every argument is null, so MoveTo() with no
                // arguments just refreshes the view.
                Update(true);
            }
        }

        /// <summary>
        /// Rebuilds the movements table for one arch: lower when the lower button is the default
        /// button, otherwise upper. All rows from 1 down are cleared, keeping row 0, and each tooth
        /// then adds its own row through UpdateTableOfMovements.
        /// </summary>
        public void UpdateTableOfMovementsData()
        {
            GarroLix.Tools.Arches arch = Arches.Upper;
            if (mainWindow.TableOfMovementsLowerBn.IsDefault)
                arch = Arches.Lower;

            // Items are gathered into a separate list before removal, because removing from
            // Children while enumerating it would invalidate the enumeration.
            var uiElements = new List<UIElement>();
            foreach (var textblock in mainWindow.TableOfMovementsInternalGrid.Children
                .OfType<TextBlock>().Where(p => Grid.GetRow(p) >= 1)
                )
            {
                uiElements.Add(textblock);
            }

            foreach (var progressBar in mainWindow.TableOfMovementsInternalGrid.Children
                .OfType<ProgressBar>().Where(p => Grid.GetRow(p) >= 1))
            {
                uiElements.Add(progressBar);
            }

            foreach (var item in uiElements)
            {
                mainWindow.TableOfMovementsInternalGrid.Children.Remove(item);
            }


            // Right-quadrant teeth are added from the highest ToothIdIndex down, then
            // left-quadrant teeth from the lowest up. Indices 3, 2, 1 on the right are followed by
            // 1, 2, 3 on the left.
            foreach (var tooth in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ToothQuadrant == Quadrant.Right).Where(p => p.ParentTheModel.Arch == arch).OrderByDescending(p => p.ToothIdIndex))
                tooth.UpdateTableOfMovements();
            foreach (var tooth in AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ToothQuadrant == Quadrant.Left).Where(p => p.ParentTheModel.Arch == arch).OrderBy(p => p.ToothIdIndex))
                tooth.UpdateTableOfMovements();
            // The transfer buttons are collapsed on every rebuild.
            mainWindow.TransferButtonsGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// In aligner mode, the first tooth's aligner entry for the current section stands for the
        /// whole step. The SureView and section-based settings at the end run in every mode and
        /// take precedence over the earlier branches for the controls they set.
        /// </summary>
        public void EnableDisableMovementsControls()
        {
            if (mainWindow.Aligner)
            {
                {
                    var tooth = AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault();
                    if (tooth != null)
                    {

                        // When the first tooth has no entry for this section, the movements panel
                        // and the add, delete and separator controls are all shown.
                        if (tooth.Aligners.ContainsKey(ModelStatus.Section))
                        {
                            mainWindow.ReviseSetupControl.SelectedToothMovementsPanel.IsEnabled = tooth.Aligners[ModelStatus.Section].IsSetup;
                            var isSetup = tooth.Aligners[ModelStatus.Section].IsSetup;
                            // This test is true for any non-setup step and for a setup at section
                            // 0, so the grid is enabled only for setup steps past section 0.
                            if ((isSetup && ModelStatus.Section == 0) || !isSetup)
                            {
                                mainWindow.ToothMovementsGrid.IsEnabled = false;
                                mainWindow.ToothMovementsMoveToPostTb.Visibility = Visibility.Visible;
                            }
                            else if (isSetup)
                            {
                                mainWindow.ToothMovementsGrid.IsEnabled = true;
                                mainWindow.ToothMovementsMoveToPostTb.Visibility = Visibility.Collapsed;
                            }

                            // With a tooth selected, only the "select a tooth" prompt is hidden.
                            // With none selected, the prompt is shown and every gallery is
                            // enabled.
                            if (mainWindow.ViewPort1.SelectedTooth != null)
                            {
                                mainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                mainWindow.AttachmentsSelectToothTb.Visibility = Visibility.Visible;
                                mainWindow.AttachmentGalleryGrid.IsEnabled = true;
                                mainWindow.PrecisionCutsGalleryGrid.IsEnabled = true;
                                mainWindow.BiteTurboGalleryGrid.IsEnabled = true;
                                mainWindow.PowerRidgesGalleryGrid.IsEnabled = true;
                                mainWindow.OtherAttachmentsSp.IsEnabled = true;
                            }

                            // The selected-tooth border needs movement rights, expert mode and a
                            // selected tooth, plus either a setup step or an objective on any
                            // tooth at this section. Failing that, the border is hidden, the speed
                            // toggle is unchecked and the speed panel collapsed.
                            if (mainWindow.CanMakeMovements && mainWindow.Expert && mainWindow.ViewPort1.SelectedTooth != null
                                && (tooth.Aligners[ModelStatus.Section].IsSetup || AllVisuals.OfType<ToothGalronexVisual3D>().Any(p => p.Aligners[ModelStatus.Section].Objective != null)))
                            {
                                mainWindow.SelectedToothBorder.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                mainWindow.SelectedToothBorder.Visibility = Visibility.Collapsed;
                                mainWindow.ChangeToothSpeedButton.IsChecked = false;
                                mainWindow.SetToothSpeed.Visibility = Visibility.Collapsed;
                            }






                            // Gum editing needs the same rights as teeth, a setup step and a
                            // selected base. When that fails, the border is collapsed.
                            if (mainWindow.CanMakeMovements && mainWindow.Expert && tooth.Aligners[ModelStatus.Section].IsSetup
                                && mainWindow.ViewPort1.SelectedBase != null)
                            {
                                // Gum editing stays hidden for the demo doctor account, for weltera
                                // users who are Doctors or have no role, and for eldevan users
                                // with no role or the GP specialty. In those cases its visibility
                                // is left unchanged, not collapsed.
                                if (App.UserId != "doctor@demo-portal.example" && !(App.Portal == "weltera" && (App.UserRole == null || App.UserRole == "Doctor")) && !(App.Portal == "eldevan" && (App.UserRole == null || App.SpecialtyRole == "GP")))
                                {
                                    mainWindow.SelectedGumBorder.Visibility = Visibility.Visible;
                                }
                            }
                            else
                                mainWindow.SelectedGumBorder.Visibility = Visibility.Collapsed;

                            // Adding, deleting and the separator follow whether the current step
                            // is a setup.
                            mainWindow.AddSectionBn.Visibility = tooth.Aligners[ModelStatus.Section].IsSetup ? Visibility.Visible : Visibility.Collapsed;
                            mainWindow.DeleteSectionBn.Visibility = tooth.Aligners[ModelStatus.Section].IsSetup ? Visibility.Visible : Visibility.Collapsed;
                            mainWindow.SetupSeparator.Visibility = tooth.Aligners[ModelStatus.Section].IsSetup ? Visibility.Visible : Visibility.Collapsed;
                        }
                        else
                        {
                            mainWindow.ReviseSetupControl.SelectedToothMovementsPanel.Visibility = Visibility.Visible;
                            mainWindow.AddSectionBn.Visibility = Visibility.Visible;
                            mainWindow.DeleteSectionBn.Visibility = Visibility.Visible;
                            mainWindow.SetupSeparator.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        mainWindow.ReviseSetupControl.SelectedToothMovementsPanel.Visibility = Visibility.Visible;
                        mainWindow.AddSectionBn.Visibility = Visibility.Visible;
                        mainWindow.DeleteSectionBn.Visibility = Visibility.Visible;
                        mainWindow.SetupSeparator.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                mainWindow.ReviseSetupControl.SelectedToothMovementsPanel.Visibility = Visibility.Visible;
                mainWindow.AddSectionBn.Visibility = Visibility.Collapsed;
                mainWindow.DeleteSectionBn.Visibility = Visibility.Collapsed;
                mainWindow.SetupSeparator.Visibility = Visibility.Collapsed;
            }

            // SureView hides section editing whatever the branches above decided.
            if (mainWindow.SureView)
            {
                mainWindow.AddSectionBn.Visibility = Visibility.Collapsed;
                mainWindow.DeleteSectionBn.Visibility = Visibility.Collapsed;
                mainWindow.SetupSeparator.Visibility = Visibility.Collapsed;
            }
            // Brackets can be moved only at section 0. Tooth movements are allowed at or after
            // ModelSections.PlannedTreatment, wire movements only exactly at it, and a
            // side-by-side viewport enables all three.
            mainWindow.ReviseSetupControl.BracketsMovementsBox.IsEnabled = ModelStatus.Section == 0 || mainWindow.SideBySideVP != null ? true : false;
            mainWindow.ReviseSetupControl.BracketsMovementsExpander.IsExpanded = ModelStatus.Section == 0 || mainWindow.SideBySideVP != null ? true : false;
            mainWindow.ReviseSetupControl.ToothMovementsBox.IsEnabled = ModelStatus.Section >= ModelSections.PlannedTreatment || mainWindow.SideBySideVP != null ? true : false;
            mainWindow.ToothMovementsGrid.IsEnabled = ModelStatus.Section >= ModelSections.PlannedTreatment || mainWindow.SideBySideVP != null ? true : false;
            // The "move to post treatment" hint is visible exactly when the tooth movements grid
            // is disabled.
            mainWindow.ToothMovementsMoveToPostTb.Visibility = mainWindow.ToothMovementsGrid.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
            mainWindow.ReviseSetupControl.ToothMovementsExpander.IsExpanded = ModelStatus.Section >= ModelSections.PlannedTreatment || mainWindow.SideBySideVP != null ? true : false;
            mainWindow.ReviseSetupControl.MovementsOnWirePanel.IsEnabled = ModelStatus.Section == ModelSections.PlannedTreatment || mainWindow.SideBySideVP != null ? true : false;
            mainWindow.ReviseSetupControl.MovementsOnWirExpander.IsExpanded = ModelStatus.Section == ModelSections.PlannedTreatment || mainWindow.SideBySideVP != null ? true : false;

            // Tooltips appear only while a box is disabled, and setting null clears an earlier
            // tooltip.
            mainWindow.ReviseSetupControl.BracketsMovementsBox.ToolTip = mainWindow.ReviseSetupControl.BracketsMovementsBox.IsEnabled ? null : new ToolTip() { Content = "Please move to Pre Treatment to move Brackets" };
            mainWindow.ReviseSetupControl.ToothMovementsBox.ToolTip = mainWindow.ReviseSetupControl.ToothMovementsBox.IsEnabled ? null : new ToolTip() { Content = "Please move to Post Treatment to move Teeths" };
        }

        /// <summary>
        /// A cancelled dialog writes nothing. Otherwise the selected bracket comes first, followed
        /// by each of its jigs, serialized as one JSON array of AlbFile.
        /// </summary>
        public void SaveBracketToDisk()
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "ALB File (*.alb)|*.alb|All files (*.*)|*.*",
                RestoreDirectory = true
            };
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var bracket = mainWindow.ViewPort1.SelectedBracket;
                List<AlbFile> albfilesToSave = new List<AlbFile>
                {
                    bracket.ToAlb(),
                };
                foreach (var item in bracket.MyJigs)
                {
                    albfilesToSave.Add(item.ToAlb());
                }
                var jsonToSave = JsonConvert.SerializeObject(albfilesToSave);
                var sw = new StreamWriter(saveFileDialog.FileName);
                sw.Write(jsonToSave);
                sw.Close();

                // Compress it by default
                var tempFile = Path.GetTempFileName();

                using (var zip = new ZipFile())
                {
                    zip.Password = "ALB_ZIP_PASSWORD_PLACEHOLDER";
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    // The empty directory name stores the entry at the archive root.
                    zip.AddFile(saveFileDialog.FileName, "");
                    // The compression level is set before Save, so it still applies to the added
                    // entry.
                    zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                    zip.Save(tempFile);
                }
                // The plain JSON is deleted first because File.Copy without an overwrite flag
                // fails when the destination exists. The zip then takes its name and the temporary
                // file is removed.
                File.Delete(saveFileDialog.FileName);
                File.Copy(tempFile, saveFileDialog.FileName);
                File.Delete(tempFile);


            }
        }

        /// <summary>
        /// Only bases with at least one gum transformation get their gum section refreshed.
        /// </summary>
        void UpdateGumSections()
        {
            var bases = Bases.Where(p => p.GumDataTransformations.Count > 0);
            foreach (var item in bases)
            {
                item.RefreshGumSection();
            }
        }

        /// <summary>
        /// Trim lines are refreshed on every base, with no filter.
        /// </summary>
        void UpdateTrimSections()
        {
            foreach (var item in Bases)
            {
                item.RefreshTrimLine();
            }
        }

        /// <summary>
        /// Reference points are likewise refreshed on every base.
        /// </summary>
        void UpdateReferencePoints()
        {
            foreach (var item in Bases)
            {
                item.RefreshReferencePoints();
            }
        }
    }
}

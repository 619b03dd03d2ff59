/*
 * Applies one of several colour themes to the window and can load a cached case archive. Each
 * Update…UI method replaces the same group of application-wide resource keys with its own colours,
 * calls App.UpdateStepBarColors, and then collapses, shows or relabels window controls. Several of
 * them change the controls only when App.UserRole is null or "Doctor". Apart from
 * SelectedVersionTb and BackToOld, every visibility change here collapses a control, so nothing in
 * this file undoes a collapse made by another method, and whichever theme method runs last decides
 * the resource colours. LoadCached looks for a per-case zip in a Cache folder beside the assembly
 * and unpacks its files, flattened, into a per-case folder under the temp path, skipping any file
 * already there.
 */
namespace DalreMex
{
    using GarroTor;
    using TorviLio;
    using FontAwesome.WPF;
    using HelixToolkit.Wpf;
    using Microsoft.Windows.Shell;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Microsoft.Win32;
    using Mindscape.Raygun4Net;
    using Newtonsoft.Json;
    using System;
    using System.CodeDom.Compiler;
    using System.Dynamic;
    using System.IO;
    using System.Linq.Expressions;
    using System.Media;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Media3D;
    using System.Windows.Resources;
    using Ionic.Zip;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Effects;
    using System.Xml.XPath;
    using geometry3Sharp;
    using wf = System.Windows.Forms;

    public partial class MainWindow : Window, IComponentConnector
    {
        #region Course Colors
        /// <summary>
        /// Sets the button, fill, stroke and slider keys in Application.Current.Resources to a teal
        /// and pale-teal pair. It leaves App.PrimaryColor and App.SecundaryColor unchanged.
        /// Elements that use these keys through DynamicResource pick up the new brushes. A
        /// StaticResource lookup that was resolved earlier keeps the old brush.
        /// </summary>
        private void UpdateRalvaDorUI()
        {
            // A six-digit string such as "#007286" parses to an opaque colour: alpha 255, red
            // 0x00, green 0x72 = 114, blue 0x86 = 134. The eight-digit "#FF999999" form states the
            // alpha explicitly.
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007286"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5f0f2"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5f0f2"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007286"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007286"));
            // The two slider keys hold Color values, while every other key holds a
            // SolidColorBrush. A consumer of a slider key therefore receives a Color, not a brush.
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#e5f0f2");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#007286");
            // Called after all nine keys are replaced, so anything it reads from them sees the new
            // theme.
            App.UpdateStepBarColors();


        }
        /// <summary>
        /// Changes no colours, only which controls appear. When the role is null or "Doctor" it
        /// collapses editing, saving, version and measurement controls. In every case it hides the
        /// revision notes.
        /// </summary>
        private void UpdateJalvoLorUI()
        {
            // A null role is treated the same as "Doctor", so a missing role gets the reduced
            // view. Any other role string skips the block and instead makes BackToOld visible.
            if (App.UserRole == null || App.UserRole == "Doctor")
            {
                ModifyArchFormButton.Visibility = Visibility.Collapsed;
                TeethAxisButton.Visibility = Visibility.Collapsed;
                ExtractToothButton.Visibility = Visibility.Collapsed;
                ChangeToothSpeedButton.Visibility = Visibility.Collapsed;
                CreatePonticButton.Visibility = Visibility.Collapsed;
                SaveBn.Visibility = Visibility.Collapsed;
                CaseIdTextBox.Visibility = Visibility.Collapsed;
                VersionsBorder.Visibility = Visibility.Collapsed;
                SelectedVersionTb.Visibility = Visibility.Visible;
                ShowDistancesButton.Visibility = Visibility.Collapsed;
                BarTableOfMovementsCrownBn.Visibility = Visibility.Collapsed;
                BarTableOfMovementsRootBn.Visibility = Visibility.Collapsed;
                BarExpertToggle.Visibility = Visibility.Collapsed;
                ShowDistancesButton.Visibility = Visibility.Collapsed;
                TeethMeasurementBn.Visibility = Visibility.Collapsed;
                RotationCenterGrid.Visibility = Visibility.Collapsed;
                TableOfMovementsCrownBn.Visibility = Visibility.Collapsed;
                TableOfMovementsRootBn.Visibility = Visibility.Collapsed;
                ResetAlignerBn.Visibility = Visibility.Collapsed;
                showSuggestions.Visibility = Visibility.Collapsed;
                // Besides collapsing the suggestions toggle, this clears its check. Because of
                // that, a hidden toggle cannot leave suggestions switched on.
                showSuggestions.IsChecked = false;
                CreatePontic.Visibility = Visibility.Collapsed;
                RotationCenterGrid.Visibility = Visibility.Collapsed;
                AddSetupButton.Visibility = Visibility.Collapsed;
                DeleteSetupButton.Visibility = Visibility.Collapsed;
            }
            else
                BackToOld.Visibility = Visibility.Visible;

            // These two lines run for every role, after the role branch.
            RevisionNotesTextBlock.Visibility = Visibility.Collapsed;
            RevisionNotesTitle.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Combines a colour theme with the same kind of role gating as UpdateJalvoLorUI. It also
        /// renames the revision controls to "modification" wording and hides the Bolton button.
        /// </summary>
        private void UpdateEvdaNoUI()
        {
            // The App colours are assigned first because the brushes below are built from
            // App.PrimaryColor. Reordering these lines would build the brushes from whatever
            // primary colour was set before.
            App.PrimaryColor = (Color)ColorConverter.ConvertFromString("#004F52");
            App.SecundaryColor = (Color)ColorConverter.ConvertFromString("#e5f0f2");
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush(App.PrimaryColor);
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5f0f2"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e5f0f2"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush(App.PrimaryColor);
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush(App.PrimaryColor);
            // The start and end slider colours are both the primary colour, so the slider range
            // shows one flat colour instead of a blend.
            Application.Current.Resources["GalronexSliderStartColor"] = App.PrimaryColor;
            Application.Current.Resources["GalronexSliderEndColor"] = App.PrimaryColor;
            App.UpdateStepBarColors();
            // Same gate as in UpdateJalvoLorUI. This branch also hides AutoAdjustAllTeethBn but
            // leaves pontic, reset and setup buttons alone.
            if (App.UserRole == null || App.UserRole == "Doctor")
            {
                ModifyArchFormButton.Visibility = Visibility.Collapsed;
                TeethAxisButton.Visibility = Visibility.Collapsed;
                ExtractToothButton.Visibility = Visibility.Collapsed;
                ChangeToothSpeedButton.Visibility = Visibility.Collapsed;
                CreatePonticButton.Visibility = Visibility.Collapsed;
                SaveBn.Visibility = Visibility.Collapsed;
                CaseIdTextBox.Visibility = Visibility.Collapsed;
                VersionsBorder.Visibility = Visibility.Collapsed;
                SelectedVersionTb.Visibility = Visibility.Visible;
                ShowDistancesButton.Visibility = Visibility.Collapsed;
                AutoAdjustAllTeethBn.Visibility = Visibility.Collapsed;
                BarTableOfMovementsCrownBn.Visibility = Visibility.Collapsed;
                BarTableOfMovementsRootBn.Visibility = Visibility.Collapsed;
                BarExpertToggle.Visibility = Visibility.Collapsed;
                ShowDistancesButton.Visibility = Visibility.Collapsed;
                TableOfMovementsCrownBn.Visibility = Visibility.Collapsed;
                TableOfMovementsRootBn.Visibility = Visibility.Collapsed;
            }
            else
                BackToOld.Visibility = Visibility.Visible;

            // The text and label changes from here on run for every role, not only inside the
            // gated block.
            suggestionsTooltip.Text = "Enable or Disable Predictibility Colors.";
            SendRevisionComments.Content = "SEND MODIFICATION REQUEST";
            RevisionCommentsTitleTb.Text = "Modification Request";
            RevisionCommentsTextBox.Tag = "Modification Commments*";
            RevisionNotesTextBlock.Visibility = Visibility.Collapsed;
            RevisionNotesTitle.Visibility = Visibility.Collapsed;
            RevisionTabButton.Content = "MODIFICATION";
            ShowBoltonButton.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Builds every themed brush from App.PrimaryColor and App.SecundaryColor, which are set
        /// first. It then replaces three headings with Spanish text. It has no role check and
        /// changes no visibility.
        /// </summary>
        private void UpdatePridedorUI()
        {
            App.PrimaryColor = (Color)ColorConverter.ConvertFromString("#0D565E");
            App.SecundaryColor = (Color)ColorConverter.ConvertFromString("#e5f0f2");
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush(App.PrimaryColor);
            // The fill brushes come from SecundaryColor here, while UpdateEvdaNoUI repeats the
            // literal colour string.
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush(App.SecundaryColor);
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush(App.SecundaryColor);
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush(App.PrimaryColor);
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush(App.PrimaryColor);
            Application.Current.Resources["GalronexSliderStartColor"] = App.PrimaryColor;
            Application.Current.Resources["GalronexSliderEndColor"] = App.PrimaryColor;
            App.UpdateStepBarColors();
            // These are plain text assignments, so no later language setting in this file restores
            // the earlier wording.
            AttachmentsTb.Text = "Recortes y Accesorios";
            PrecisionCutsHeader.Text = "Recortes y Accesorios";
            PressurePointsTb.Text = "Punto de Presión";
        }
        /// <summary>
        /// Only swaps the themed resources to a pink and pale-pink pair and refreshes the step bar.
        /// No controls are touched.
        /// </summary>
        private void UpdateDranerenUI()
        {
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fdeff5"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fdeff5"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#fdeff5");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#EC008C");
            App.UpdateStepBarColors();
        }
        private void UpdateMidaDexUI()
        {
            // MidaDex is set before any visual change, so the flag is on even if a later line
            // throws.
            MidaDex = true;
            // This theme also replaces the disabled and active-gray stroke colours, which the
            // other themes keep at "#FF999999" and "#FF666666".
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE3124"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64CBE8"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64CBE8"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c7c6c5"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#868787"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE3124"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EE3124"));
            // The slider blends from a light tint up to the same red used for buttons and strokes.
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#f6b39e");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#EE3124");
            App.UpdateStepBarColors();

            // Controls are collapsed for every user here, with no role check, including BackToOld
            // and the setup buttons.
            TeethAxisButton.Visibility = Visibility.Collapsed;
            ModifyArchFormButton.Visibility = Visibility.Collapsed;
            AttachmentsGrid.Visibility = Visibility.Collapsed;
            ResetAlignerBn.Visibility = Visibility.Collapsed;
            ResetAlignerLine.Visibility = Visibility.Collapsed;
            ExtractToothButton.Visibility = Visibility.Collapsed;
            ChangeToothSpeedButton.Visibility = Visibility.Collapsed;
            ShowWireButton.Visibility = Visibility.Collapsed;
            ToothSymmetryButton.Visibility = Visibility.Collapsed;
            BackToOld.Visibility = Visibility.Collapsed;
            AddSetupButton.Visibility = Visibility.Collapsed;
            DeleteSetupButton.Visibility = Visibility.Collapsed;
            ModifyArchForm.Visibility = Visibility.Collapsed;
            SendVideoBtn.Visibility = Visibility.Collapsed;
            Sep1.Visibility = Visibility.Collapsed;
            // Options exposed by the control and ReviseSetupControl members are collapsed through
            // those controls' own named parts.
            control.ToothSymmetryModeCb.Visibility = Visibility.Collapsed;
            control.BoltonAnalisysCb.Visibility = Visibility.Collapsed;
            control.CbShowGrid.Visibility = Visibility.Collapsed;
            control.CbCrossView.Visibility = Visibility.Collapsed;
            control.AutoAlignerGeneration.Visibility = Visibility.Collapsed;
            control.ShowIPRCb.Visibility = Visibility.Collapsed;
            ReviseSetupControl.AdvancedOptionsExpander.Visibility = Visibility.Collapsed;
            ReviseSetupControl.SameAsPreviousBn.Visibility = Visibility.Collapsed;



            // Builds the window background in code. With the default relative mapping, (0,0) to
            // (0,1) runs from the top edge to the bottom edge of the grid.
            LinearGradientBrush myVerticalGradient = new LinearGradientBrush();
            myVerticalGradient.StartPoint = new Point(0, 0);
            myVerticalGradient.EndPoint = new Point(0, 1);

            GradientStop myGradientStop1 = new GradientStop();
            myGradientStop1.Color = Color.FromRgb(0, 0, 0);
            myGradientStop1.Offset = .0;
            myVerticalGradient.GradientStops.Add(myGradientStop1);

            GradientStop myGradientStop2 = new GradientStop();
            // The three stops give black at the top, the colour (112, 15, 70) at the midpoint and
            // black again at the bottom, so the tint peaks in the middle of the window.
            myGradientStop2.Color = Color.FromRgb(112, 15, 70);
            myGradientStop2.Offset = .5;
            myVerticalGradient.GradientStops.Add(myGradientStop2);

            GradientStop myGradientStop3 = new GradientStop();
            myGradientStop3.Color = Color.FromRgb(0, 0, 0);
            myGradientStop3.Offset = 1;
            myVerticalGradient.GradientStops.Add(myGradientStop3);

            // This replaces any background winGrid had, and no other method here sets it back.
            winGrid.Background = myVerticalGradient;
        }
        private void UpdateWelteraUI()
        {
            // Collapsed for all roles, before the colour and role changes.
            CaseIdTextBox.Visibility = Visibility.Collapsed;
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#71b6af"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f2f2f2"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f2f2f2"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#71b6af"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#71b6af"));
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#71b6af");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#71b6af");
            App.UpdateStepBarColors();
            // The role gate here hides a different set of tools, including the penetration spacing
            // text blocks.
            if (App.UserRole == null || App.UserRole == "Doctor")
            {
                TeethAxisButton.Visibility = Visibility.Collapsed;
                ChangeToothSpeedButton.Visibility = Visibility.Collapsed;
                ShowSequencingProtocolsButton.Visibility = Visibility.Collapsed;
                BarExpertToggle.Visibility = Visibility.Collapsed;
                ShowDistancesButton.Visibility = Visibility.Collapsed;
                ShowWireButton.Visibility = Visibility.Collapsed;
                ModifyArchFormButton.Visibility = Visibility.Collapsed;
                CreatePonticButton.Visibility = Visibility.Collapsed;
                DistalPenetrationSpacingTb.Visibility = Visibility.Collapsed;
                MesialPenetrationSpacingTb.Visibility = Visibility.Collapsed;
            }

            // The heading text, the BackToOld collapse and the two toggles below apply whatever
            // the role.
            PrecisionCutsHeader.Text = "Auxiliaries";
            BiteTurboHeader.Text = "Extra";
            BackToOld.Visibility = Visibility.Collapsed;
            // Setting IsChecked to false turns both overlays off. If a toggle was checked, its
            // Unchecked handlers run.
            ShowCollisionsButton.IsChecked = false;
            control.ShowPenetrationCb.IsChecked = false;
        }
        /// <summary>
        /// Applies a dark-gray and light-gray theme, with the same light gray at both slider ends.
        /// It hides CaseIdTextBox and BackToOld for all users.
        /// </summary>
        private void UpdateTracksUI()
        {
            CaseIdTextBox.Visibility = Visibility.Collapsed;
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3a3a3c"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f2f2f2"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f2f2f2"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3a3a3c"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3a3a3c"));
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#b8b8b8");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#b8b8b8");
            App.UpdateStepBarColors();
            BackToOld.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Applies a gray-green theme and hides CaseIdTextBox and BackToOld for all users.
        /// </summary>
        private void UpdateSydevexUI()
        {
            CaseIdTextBox.Visibility = Visibility.Collapsed;
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5e7775"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#75bd1d"));
            // Unlike the other themes, FillBrush2 differs from FillBrush: white here, green for
            // FillBrush.
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffffff"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5e7775"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5e7775"));
            Application.Current.Resources["GalronexSliderStartColor"] = (Color)ColorConverter.ConvertFromString("#75bd1d");
            Application.Current.Resources["GalronexSliderEndColor"] = (Color)ColorConverter.ConvertFromString("#75bd1d");
            App.UpdateStepBarColors();
            BackToOld.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Changes no resource keys, so the colours in effect stay whatever was set before. It only
        /// refreshes the step bar and labels the case id control.
        /// </summary>
        private void UpdateSpecialtyUI()
        {
            // String concatenation turns a null WelteraId into an empty string, giving "Case ID:
            // ".
            CaseIdTextBox.Content = "Case ID: " + _portalConfig.WelteraId;
            App.UpdateStepBarColors();
            BackToOld.Visibility = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Unpacks the cached archive for the current caseid. If the Cache folder or the zip is
        /// missing, it does nothing beyond possibly creating the target folder.
        /// </summary>
        public void LoadCached()
        {
            // The cache folder sits beside the assembly, despite the variable's name.
            string assemblyLocation = Path.Combine(AssemblyLocation, "Cache");
            // The method returns before touching the temp folder when no Cache folder exists.
            if (!Directory.Exists(assemblyLocation)) return;
            string zipFile = Path.Combine(assemblyLocation, caseid + ".zip");
            // For caseid "123" this gives the temp path followed by AViewer\123\. The trailing
            // separator matters: Path.GetDirectoryName on it returns the AViewer\123 folder
            // itself, which is used as the destination below.
            string extractPath = Path.GetTempPath() + $"\\AViewer\\{caseid}\\";
            // The folder is created even when the zip turns out not to exist.
            if (!Directory.Exists(extractPath))
                Directory.CreateDirectory(extractPath);

            // The approve and save-notes changes below happen only when a cached zip is found.
            if (File.Exists(zipFile))
            {
                ApprovePanel1.Visibility = Visibility.Collapsed;
                // Only the presence of cansave.log next to the assembly is checked, not its
                // contents. Without that file, SaveNotes is hidden.
                if (!File.Exists(Path.Combine(AssemblyLocation, "cansave.log")))
                    SaveNotes.Visibility = Visibility.Collapsed;

                // Any failure, such as a locked or unreadable archive, ends the whole loop. Files
                // moved before the failure stay in place.
                try
                {
                    // extract zip files
                    using (var archive = ZipFile.Read(zipFile))
                    {
                        // Each entry is placed by file name only, so an entry such as
                        // "models/upper.stl" lands as upper.stl directly in the case folder.
                        foreach (var entry in archive)
                        {
                            // Directory entries are skipped, and so is any file whose name already
                            // exists in the case folder. A second entry with the same file name
                            // from another subfolder is therefore never extracted, and a repeat
                            // call only fills in missing files.
                            if (!entry.IsDirectory && !File.Exists(Path.Combine(Path.GetDirectoryName(extractPath), Path.GetFileName(entry.FileName))))
                            {
                                // A fresh GUID-named scratch folder per entry keeps extractions
                                // apart from each other and from the case folder.
                                string temporalPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                                Directory.CreateDirectory(temporalPath);
                                // Extraction keeps the entry's internal path under the scratch
                                // folder, which is why the move below combines temporalPath with
                                // the full entry name.
                                entry.Extract(temporalPath, ExtractExistingFileAction.OverwriteSilently);
                                // The existence check above means File.Move does not meet an
                                // existing destination file on this path.
                                File.Move(Path.Combine(temporalPath, entry.FileName), Path.Combine(Path.GetDirectoryName(extractPath), Path.GetFileName(entry.FileName)));
                                // The recursive delete removes the scratch folder and any emptied
                                // subfolders, once the extracted file has been moved out of it.
                                Directory.Delete(temporalPath, true);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged first, so it is recorded even when no message box is
                    // shown.
                    _logger.LogException("MainWindows => LoadCached", ex);
                    // When AutomaticProces is set, the error is only logged, so no message box
                    // waits for a user.
                    if (!AutomaticProces)
                        MessageBox.Show(ex.Message);
                }
            }
        }
    }
}

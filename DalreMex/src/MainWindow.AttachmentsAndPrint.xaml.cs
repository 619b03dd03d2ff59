/*
 * Builds the attachment galleries, manages tooth tags, switches aligner controls, exports aligners
 * and prints the five-views grid for the main window. LoadAttachments turns each PNG and STL pair
 * in the Library folder into a gallery button, and a click on one adds that STL to the selected
 * tooth and refreshes the tag tooth through AddTagTooth and ShowTagTooth. While no model is
 * available, the status handler saves a viewport screenshot to a fixed temp file, which
 * fiveViewsButton_Click later shows before it loads the model and waits for progress.
 * ExportAligners and RemoveLockFile share the temp "AViewer" folder for settings, lock and
 * finished-marker files. Printing renders the five-views grid to a bitmap, centres it on one
 * landscape FixedPage and sends that page to the print dialog.
 */
namespace DalreMex
{
    using DalreMex.Modeling;
    using HelixToolkit.Wpf;
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using DalreMex.Tools;
    using GarroLix.Tools;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using TorviLio;
    using System.Diagnostics;
    using System.Net.Http;
    using Newtonsoft.Json;
    using DalreMex.CustomUIs;
    using System.Windows.Threading;
    using GarroLix;
    using DalreMex.AlignExport;
    using System.Windows.Media.Imaging;
    using System.Threading.Tasks;
    using GarroLix.Portal;
    using DalreMex.CustomUIs.PopUpControls;
    using System.Windows.Controls;
    using DalreMex.Properties;
    using GarroLix.CollisionDetectionSAT;
    using System.Collections.Generic;
    using System.Windows.Media.TextFormatting;
    using DalreMex.Modeling.Ipr;
    using System.Windows.Documents;
    using System.Printing;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fills the side panel with one button per portal-specific STL file, and fills the four
        /// gallery grids with one toolbar button per shape that has a PNG, an STL and both canvas
        /// resources. The shape is kept or dropped by the portal name, and its name decides which
        /// grid it goes to.
        /// </summary>
        private void LoadAttachments()
        {
            // Without a Library folder the method returns before anything is cleared or added.
            if (!Directory.Exists(Path.Combine(AssemblyLocation, "Library")))
                return;

            // Each PNG path is paired with its bare file name. That name is used later as the
            // resource key and for sorting, so "A5.png" gives the name "A5".
            var allFilesPng = Directory.GetFiles(Path.Combine(AssemblyLocation, "Library"), "a*.png").Select(p => new { PngFile = p, Name = Path.GetFileNameWithoutExtension(p) }).ToList();
            var portalId = _portalConfig.PortalId;
            // Only the side panel is cleared here, so the portal STL buttons are rebuilt from
            // nothing on each call.
            OtherAttachmentsSp.Children.Clear();

            if (Directory.Exists(Path.Combine(AssemblyLocation, "Library", portalId.ToString())))
            {

                // Searches the portal's subfolder and all folders below it. Each STL becomes a
                // button labelled with its file name without extension.
                var allFilesStl = Directory.GetFiles(Path.Combine(AssemblyLocation, "Library", portalId.ToString()) + @"\", "*.stl", SearchOption.AllDirectories).Select(p => new { StlFile = p, Name = Path.GetFileNameWithoutExtension(p), Folder = Path.GetFileName(Path.GetDirectoryName(p)) }).ToList();
                // The grid is only ever made visible here, never collapsed. It shows when at least
                // one STL was found and the portal id is not 171.
                if (allFilesStl.Count > 0 && portalId != 171)
                {
                    OtherAttachmentsGrid.Visibility = Visibility.Visible;
                }
                foreach (var file in allFilesStl)
                {
                    var btn = new Button
                    {
                        Content = file.Name,
                        FontSize = 12,
                        Style = (Style)Application.Current.FindResource("GalronexPrimaryButton"),
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Background = new SolidColorBrush(Colors.White),
                        Margin = new Thickness(0, 0, 0, 5)
                    };
                    OtherAttachmentsSp.Children.Add(btn);
                }
            }


            // Default string ordering puts "A1", "A10", "A2" in that order, and that order sets
            // where each button lands in its grid.
            foreach (var png in allFilesPng.OrderBy(p => p.Name))
            {
                string resource;
                // Every ".png" in the path is replaced, so "Library\A5.png" becomes
                // "Library\A5.stl". A PNG with no STL beside it is skipped entirely.
                string stlFile = png.PngFile.Replace(".png", ".stl");
                if (File.Exists(stlFile))
                {
                    resource = Path.GetFileNameWithoutExtension(png.PngFile);

                    // This check runs before the renlatro check below. A portal string that
                    // contains both names is therefore filtered by both lists.
                    if (App.Portal.Contains("evdano") &&
                        (resource == "A16" || resource == "A3" || resource == "A38" || resource == "A5" || resource == "A21" || resource == "A7" || resource == "A15"))
                        continue;
                   
                    // The "renlatro" portal hides its own list of shapes. Every other portal hides
                    // A39 through A46, so those appear only for "renlatro".
                    if (App.Portal.Contains("renlatro"))
                    {
                        if (resource == "A1" || resource == "A15" ||
                            resource == "A16" || resource == "A17" || resource == "A2" || resource == "A7" || resource == "A24" ||
                            resource == "A3" || resource == "A35" || resource == "A5" || resource == "A6" || resource == "A21" ||
                            resource == "A30" || resource == "A31" || resource == "A29" || resource == "A36" || resource == "A37")
                            continue;
                    }
                    else
                    {
                        if (resource == "A39" || resource == "A40" || resource == "A41"|| resource == "A42" || resource == "A43" || resource == "A44" || resource == "A45" || resource == "A46")
                            continue;
                    }

                    // Any exception while building a button, such as a missing canvas resource, is
                    // swallowed, and only that shape is left out of the galleries.
                    try
                    {

                        // Each shape needs two Canvas resources named after it with "Active" and
                        // "Normal" added, such as "A5Active" and "A5Normal".
                        var imageActive = (Canvas)Application.Current.FindResource(resource + "Active");
                        var imageNormal = (Canvas)Application.Current.FindResource(resource + "Normal");
                        var button = new GalronexToolBarCanvasButton
                        {
                            ActiveCanvas = imageActive,
                            InactiveCanvas = imageNormal,
                            Height = 50,
                            Style = (Style)Application.Current.FindResource("GalronexToolBarCanvasButtonStyle"),
                            Visibility = Visibility.Visible
                        };
                        // stlFile and resource are declared inside the loop, so each button's
                        // handler keeps its own shape's values.
                        button.Click += (s, ea) =>
                        {

                            // A click does nothing when no tooth is selected.
                            if (ViewPort1.SelectedTooth != null)

                            {
                                // Tags are hidden before the attachment is added and shown again
                                // after it when the tooth carries a tag transform.
                                if (ViewPort1.SelectedTooth.TagTransform != null) ShowTagTooth(false);

                                // The lingual flag follows whether AttachmentsLingualBn is the
                                // default button. The fourth flag is true for A7, A21, A22, A30,
                                // A31 and A32, the eighth for A34, A36 and A37. The last value is
                                // 0.3 for every shape.
                                ViewPort1.SelectedTooth.AddAttachment(stlFile, true, AttachmentsLingualBn.IsDefault?true:false, (resource == "A7" || resource == "A21" || resource == "A22" || resource == "A30" || resource == "A31" || resource == "A32"), 0,0, 0, (resource == "A34" || resource == "A36" || resource == "A37"), (resource == "A34" || resource == "A35") ? 0.3 : 0.3);

                                    // Re-adds the tag on the selected tooth's arch. tag_visibility
                                    // is ANDed with the portal's ExportTagTooth setting and stored
                                    // back, so once it becomes false it stays false for later
                                    // clicks.
                                    if (ViewPort1.SelectedTooth.TagTransform != null)
                                    {

                                        AddTagTooth(ViewPort1.SelectedTooth.ParentTheModel.Arch);

                                        tag_visibility = tag_visibility && _portalConfig.ExportTagTooth;
                                        ShowTagTooth(tag_visibility);
                                    }

                            }
                        };


                        // Routes the button to one of four grids by shape name: precision cuts
                        // here, then bite turbos, then power ridges, and every other shape to the
                        // general attachment grid.
                        if (resource == "A7" || resource == "A21" || resource == "A22" || resource == "A30" || resource == "A31" || resource == "A32" || resource == "A40" || resource == "A42" || resource == "A43")
                        {
                            PrecisionCutsGalleryGrid.Children.Add(button);
                            // Buttons fill rows of five left to right. The seventh child has index
                            // 6, which gives column 6 % 5 = 1 and row 6 / 5 = 1.
                            int cId = (PrecisionCutsGalleryGrid.Children.Count - 1) % 5;
                            int rId = (PrecisionCutsGalleryGrid.Children.Count - 1) / 5;
                            Grid.SetColumn(button, cId);
                            Grid.SetRow(button, rId);
                        }
                        else if(resource == "A23" || resource == "A33" || resource == "A29")
                        {
                            imageActive = (Canvas)Application.Current.FindResource(resource + "Active");
                            imageNormal = (Canvas)Application.Current.FindResource(resource + "Normal");
                            BiteTurboGalleryGrid.Children.Add(button);

                            int cId = (BiteTurboGalleryGrid.Children.Count - 1) % 5;
                            int rId = (BiteTurboGalleryGrid.Children.Count - 1) / 5;
                            Grid.SetColumn(button, cId);
                            Grid.SetRow(button, rId);
                        }
                        else if(resource == "A34" || resource == "A36" || resource == "A37")
                        {
                            imageActive = (Canvas)Application.Current.FindResource(resource + "Active");
                            imageNormal = (Canvas)Application.Current.FindResource(resource + "Normal");
                            PowerRidgesGalleryGrid.Children.Add(button);
                     
                            int cId = (PowerRidgesGalleryGrid.Children.Count - 1) % 5;
                            int rId = (PowerRidgesGalleryGrid.Children.Count - 1) / 5;
                            Grid.SetColumn(button, cId);
                            Grid.SetRow(button, rId);
                        }
                        else
                        {
                            // Any shape not named in the three lists above lands in the general
                            // attachment grid, using the same five-column placement.
                            AttachmentGalleryGrid.Children.Add(button);

                                int cId = (AttachmentGalleryGrid.Children.Count - 1) % 5;
                                int rId = (AttachmentGalleryGrid.Children.Count - 1) / 5;
                                Grid.SetColumn(button, cId);
                                Grid.SetRow(button, rId);

                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Adds one star-height row per five children, using integer division. With 7 children,
            // 7 / 5 = 1 row is added, and with 10 children, 2 rows are added.
            for (int i = 0; i < AttachmentGalleryGrid.Children.Count / 5; i++)
            {
                AttachmentGalleryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < PrecisionCutsGalleryGrid.Children.Count / 5; i++)
            {
                PrecisionCutsGalleryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < BiteTurboGalleryGrid.Children.Count / 5; i++)
            {
                BiteTurboGalleryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < PowerRidgesGalleryGrid.Children.Count / 5; i++)
            {
                PowerRidgesGalleryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }
        }

        //Function used to clean the teeth with tags before loading observations.
        internal void cleanTagsTeeth()
        {
            // Only teeth whose tag transform is set and is not the identity are handled. Their tag
            // manipulator and tag visual are taken out of the viewport, and the transform itself
            // is left unchanged.
            var teeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.TagTransform != null && p.TagTransform != Transform3D.Identity);
            foreach (ToothGalronexVisual3D toothVisual in teeth)
            {
                // The Contains checks let this run on teeth whose tag visuals were never added or
                // were already removed.
                if (ViewPort1.Children.Contains(toothVisual.TagManipulator))
                {
                    ViewPort1.Children.Remove(toothVisual.TagManipulator);
                }
                if (ViewPort1.Children.Contains(toothVisual.TagVisual))
                {
                    ViewPort1.Children.Remove(toothVisual.TagVisual);
                }
            }
        }

        /// <summary>
        /// Shows or hides the tag on every tooth whose tag transform is not null, including
        /// identity transforms that cleanTagsTeeth skips.
        /// </summary>
        internal void ShowTagTooth(bool visibility)
        {

            var teeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.TagTransform != null);
            foreach (ToothGalronexVisual3D toothVisual in teeth)
            {
                toothVisual.ShowTag(visibility);
            }

        }

        /// <summary>
        /// Asks the view model which tooth on the arch should carry the tag. Item1 is that tooth,
        /// and Item2 is passed to its AddTag. When Item1 is null, nothing happens.
        /// </summary>
        internal void AddTagTooth(Arches arch)
        {

            var tagResult = MainViewModel.GetToothForTag(arch);
            var toothVisual = tagResult.Item1;

            if (toothVisual != null)
            {
                toothVisual.AddTag(tagResult.Item2);
            }


        }

        /// <summary>
        /// Gives each listed label, button and checkbox a new SolidColorBrush of the same color, so
        /// none of them shares a brush instance.
        /// </summary>
        private void ForegroundColor(System.Windows.Media.Color color)
        {
            RotationBn.Foreground = new SolidColorBrush(color);
            AngulationBn.Foreground = new SolidColorBrush(color);
            TorqueBn.Foreground = new SolidColorBrush(color);
            control.TbTransp.Foreground = new SolidColorBrush(color);
            control.TbUpper.Foreground = new SolidColorBrush(color);
            control.TbLower.Foreground = new SolidColorBrush(color);
            control.ShowBaseCb.Foreground = new SolidColorBrush(color);
            control.ShowBracketsCb.Foreground = new SolidColorBrush(color);
            control.ShowWireCb.Foreground = new SolidColorBrush(color);
            control.AutoAlignerGeneration.Foreground = new SolidColorBrush(color);
            control.BoltonAnalisysCb.Foreground = new SolidColorBrush(color);
            control.OcclussogramCb.Foreground = new SolidColorBrush(color);
            control.L1Neg.Foreground = new SolidColorBrush(color);
            control.L5Neg.Foreground = new SolidColorBrush(color);
            control.L0.Foreground = new SolidColorBrush(color);
            control.L5Pos.Foreground = new SolidColorBrush(color);
            control.L1Pos.Foreground = new SolidColorBrush(color);
            control.CbShowGrid.Foreground = new SolidColorBrush(color);
            control.LabelGridSize.Foreground = new SolidColorBrush(color);
            control.CbCrossView.Foreground = new SolidColorBrush(color);
            control.CbObOj.Foreground = new SolidColorBrush(color);
            control.ShowSuperImposeCb.Foreground = new SolidColorBrush(color);
            control.ToothSymmetryModeCb.Foreground = new SolidColorBrush(color);
            control.ShowPenetrationCb.Foreground = new SolidColorBrush(color);
            control.ShowIPRCb.Foreground = new SolidColorBrush(color);
            SetupRevisionLabel.Foreground = new SolidColorBrush(color);
            SelectedVersionTB.Foreground = new SolidColorBrush(color);

        }

        /// <summary>
        /// The two branches mirror each other for the section buttons, aligner status, IPR and
        /// penetration checkboxes, and slider ticks. In aligner mode, the bracket and wire movement
        /// controls are also collapsed; the non-aligner branch leaves them as they are.
        /// </summary>
        public void ShowHideAlignerControls()
        {
            // The callers set Aligner for the case first; the aligner controls follow it.
            ShowAlignerControls = Aligner;
            if (!ShowAlignerControls)//hides controls
            {
                AddSectionBn.Visibility = Visibility.Collapsed;
                DeleteSectionBn.Visibility = Visibility.Collapsed;
                SetupSeparator.Visibility = Visibility.Collapsed;
                BeforeSectionBn.Visibility = Visibility.Collapsed;
                AfterSectionBn.Visibility = Visibility.Collapsed;
                SectionsTb.Visibility = Visibility.Collapsed;
                
                ReviseSetupControl.OverrideAfterAlignersCb.Visibility = Visibility.Collapsed;
                ReviseSetupControl.SameAsPreviousBn.Visibility = Visibility.Collapsed;

                AlignerStatusPanel.Visibility = Visibility.Collapsed;
                // Ticks sit on one side without aligners and on both sides with them.
                SectionsSlider.TickPlacement = TickPlacement.BottomRight;
                SideBySideBn.Visibility = Visibility.Visible;
                ReviseSetupControl.SetAlignerSpeed.Visibility = Visibility.Collapsed;
                control.ShowIPRCb.Visibility = Visibility.Collapsed;
                // Penetration display is unchecked when aligner controls are hidden and checked
                // when they are shown. This overrides any choice the user made earlier.
                control.ShowPenetrationCb.IsChecked = false;
            }
            else//show controls
            {
                control.ShowIPRCb.Visibility = Visibility.Visible;
                control.ShowPenetrationCb.IsChecked = true;
                ReviseSetupControl.SetAlignerSpeed.Visibility = Visibility.Visible;
                SideBySideBn.Visibility = Visibility.Collapsed;
                AddSectionBn.Visibility = Visibility.Visible;
                DeleteSectionBn.Visibility = Visibility.Visible;
                SetupSeparator.Visibility = Visibility.Visible;
                BeforeSectionBn.Visibility = Visibility.Visible;
                AfterSectionBn.Visibility = Visibility.Visible;
                SectionsTb.Visibility = Visibility.Visible;
                // In SureView mode, the same-as-previous button stays in whatever state it already
                // had.
                if (!SureView) ReviseSetupControl.SameAsPreviousBn.Visibility = Visibility.Visible;
                AlignerStatusPanel.Visibility = Visibility.Visible;
                SectionsSlider.TickPlacement = TickPlacement.Both;

                ReviseSetupControl.BracketsMovementsExpander.Visibility = Visibility.Collapsed;
                ReviseSetupControl.MovementsOnWirExpander.Visibility = Visibility.Collapsed;
                ReviseSetupControl.MoveToothWithBracketCb.Visibility = Visibility.Collapsed;
                ReviseSetupControl.MoveToothOnSurfaceCb.Visibility = Visibility.Collapsed;
                ReviseSetupControl.ReapplyToothBn.Visibility = Visibility.Collapsed;
                ApprovePanel1.SetupMovementsExpander.Visibility = Visibility.Collapsed;
                ReviseSetupControl.MovementsConstraintsSp.Visibility = Visibility.Collapsed;
            }
            // The side-by-side button of the new layout follows the old one.
            SideBySideButton.Visibility = SideBySideBn.Visibility;
        }

        /// <summary>
        /// These three handlers only forward to the matching view handlers with the same sender and
        /// arguments.
        /// </summary>
        public void RotationBn_Click(object sender, RoutedEventArgs e)
        {
            RotationViewBn_Click(sender, e);
        }

        public void AngulationBn_Click(object sender, RoutedEventArgs e)
        {
            AngulationViewBn_Click(sender, e);
        }

        public void TorqueBn_Click(object sender, RoutedEventArgs e)
        {
            TorqueViewBn_Click(sender, e);
        }

        public bool Admin { get; set; }
        public bool Galronex { get; set; }

        public Brush DefaultButtonColors { get; set; }
        /// <summary>
        /// While no model is loaded, takes a viewport screenshot for fiveViewsButton_Click to show
        /// later. Every status change also updates the status label.
        /// </summary>
        async void MainViewModel_ApplicationStatusChanged(object sender, EventArgs e)
        {
            if (!ModelAvailable)
            {
                // The original button brushes and reference frame color are saved so they can be
                // restored after the screenshot. The cast below expects the frame material to be a
                // SolidColorBrush.
                var saveBtnBrush = SaveButton.Background;
                var printBtnBrush = PrintButton.Background;

                var tempColor1 = ((SolidColorBrush)ReferenceFrame1.Material).Color;

                var color = Colors.White;

                ReferenceFrame1.Material = new SolidColorBrush(color);


                // The bitmap takes its size from the inner Viewport's actual size, and the whole
                // ViewPort1 control is then rendered into it at 96 DPI.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)((FrameworkElement)ViewPort1.Viewport).ActualWidth, (int)((FrameworkElement)ViewPort1.Viewport).ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                {
                    bmp.Render(ViewPort1);
                    PngBitmapEncoder png = new PngBitmapEncoder();
                    png.Frames.Add(BitmapFrame.Create(bmp));
                    TestImage.Source = (ImageSource)(Application.Current.FindResource("logo_colombia_pacific2"));
                    // The buttons are whitened before the white-background capture is written out.
                    SaveButton.Background = new SolidColorBrush(Colors.White);
                    PrintButton.Background = new SolidColorBrush(Colors.White);
                    // The same fixed temp path is read by fiveViewsButton_Click, so each new
                    // screenshot overwrites the previous one.
                    string screenshot = Path.Combine(Path.GetTempPath(), "smilestudio_loading_screenshot.png");
                    using (MemoryStream m = new MemoryStream())
                    {

                        // Encoding happens on the calling thread. Only the disk write is moved to
                        // the thread pool.
                        png.Save(m);
                        byte[] pngBytes = m.ToArray();
                        _asyncTry.Logger.Log("Screenshot on ApplicationStatusChanged created at: " + screenshot, 0);
                        // Because of this await, the restoring lines below run only after the file
                        // is written, and until then the frame and buttons stay white.
                        await Task.Run(() => File.WriteAllBytes(screenshot, pngBytes));
                    }
                }
                ReferenceFrame1.Material = new SolidColorBrush(tempColor1);
                SaveButton.Background = saveBtnBrush;
                PrintButton.Background = printBtnBrush;

            }
            // The label is set directly on the UI thread. From any other thread, the update is
            // marshalled through _asyncTry.Invoke.
            if (_asyncTry.IsUIThread)//Boolean to evaluate if we are in the UI thread.
            {
                labelStatus.Content = MainViewModel.DownloadingStatus;
            }
            else
            {
                _asyncTry.Invoke(() =>
                {
                    labelStatus.Content = MainViewModel.DownloadingStatus;
                });
            }
        }

        /// <summary>
        /// Shows the tag on every tooth with a tag transform, which is the same as calling
        /// ShowTagTooth(true).
        /// </summary>
        private void LoadRevisionTagTeeth()
        {
            var teeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.TagTransform != null);
            foreach (ToothGalronexVisual3D toothVisual in teeth)
            {
                toothVisual.ShowTag(true);
            }
        }

        private void ExportAligners()
        {
            _logger.Log("Starting Align Export", LoggingLevel.INFO);
            // Brings the section slider's layout up to date before the exporter runs.
            SectionsSlider.UpdateLayout();
            try
            {
                var start = System.DateTime.Now;

                // Timing surrounds only the exporter call, and the elapsed time is logged in the
                // general "g" TimeSpan format.
                _alignExporter.Export();
                var end = System.DateTime.Now;
                _logger.Log("Exporting Aligners took: " + (end - start).ToString("g"), LoggingLevel.INFO);

                // The case lock is released before the finished marker is written.
                RemoveLockFile();

                var directory = Path.Combine(Path.GetTempPath(), "AViewer");
                // The marker name tells whether a failed repair preceded this export. The file
                // contains only the case id.
                var fileName = _failedRepair ? "failedRepairExport.finished" : "alignersExport.finished";

                using (var file = new StreamWriter(Path.Combine(directory, fileName)))
                {
                    file.Write(string.Format("{0}", caseid));

                }
                // When the exporter is flagged to close when finished, the process is killed right
                // after the marker is written. Otherwise the application keeps running.
                if (_alignExporter.CloseWhenFinished)
                {
                    _logger.Log("Exporting Aligners Finished. Closing Application.", LoggingLevel.INFO);
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception e2)
            {
                // Any failure during export, timing, lock removal or marker writing ends the
                // process whatever CloseWhenFinished says. If the failure comes before the marker
                // is written, no marker file exists.
                _logger.LogException("Export Aligners", e2);
                _logger.Log("Exporting Aligners Finished with exception. Closing Application.", LoggingLevel.INFO);
                Process.GetCurrentProcess().Kill();
            }

        }

        /// <summary>
        /// Deletes export.settings, retrying while it is held, then deletes viewer.lock from the
        /// temp AViewer folder.
        /// </summary>
        private void RemoveLockFile()
        {
            var directory = Path.Combine(Path.GetTempPath(), "AViewer");
            _logger.Log("Removing settings file.", LoggingLevel.INFO, true);
            string settingsFile = Path.Combine(directory, "export.settings");
            if (File.Exists(settingsFile))
            {
                // Each failed delete waits one second on the calling thread. A warning is logged
                // every 100 attempts, and the loop stops once more than 1000 attempts have been
                // made, which is roughly 17 minutes of blocking.
                var retries = 0;
                var fileDeleted = false;
                while (!fileDeleted)
                {
                    try
                    {
                        File.Delete(settingsFile);
                        fileDeleted = true;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    retries += 1;
                    if (retries % 100 == 0)
                    {
                        _logger.Log("export.settings file imposiible to remove. Other process may be using it.", LoggingLevel.INFO, true);
                    }

                    if (retries > 1000)
                    {
                        break;
                    }
                }
                if (retries > 1000)
                {
                    this._logger.Log("export.settings file NOT removed.", LoggingLevel.INFO);
                }
                else
                {
                    this._logger.Log("export.settings file removed.", LoggingLevel.INFO);
                }
            }
            _logger.Log("Removing lock file.", LoggingLevel.INFO);
            // The folder is created here even though only the lock file is touched next.
            // ExportAligners depends on it existing.
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            var lockFile = Path.Combine(directory, "viewer.lock");
            // A missing lock file is only logged as a warning and does not raise an error.
            if (File.Exists(lockFile))
            {
                File.Delete(lockFile);
                _logger.Log("Lock file removed.", LoggingLevel.INFO);
            }

            else
                _logger.Log("Could NOT find lock file: " + lockFile, LoggingLevel.WARNING);
        }

        public bool CloudRevisions { get; set; }

        public bool Expert { get; set; }

        /// <summary>
        /// Only acts when no model is available. It shows the saved loading screenshot, loads the
        /// case model from the temp AViewer case folder, and waits for loading to finish before
        /// showing the controls.
        /// </summary>
        async private void fiveViewsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ModelAvailable)
            {
                var path = Path.Combine(Path.GetTempPath(), "smilestudio_loading_screenshot.png");
                // NoCacheNoStore makes the BitmapImage read the file from disk, so it picks up the
                // latest screenshot and not an earlier cached one.
                if (File.Exists(path)) FiveViewsScreenshot.Source = new BitmapImage(new System.Uri(path), new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore));
                fiveViewsButton.Visibility = Visibility.Collapsed;
                // Setting the flag before loading means later status changes no longer take
                // screenshots, and a second click does nothing.
                ModelAvailable = true;
                
                var modelPath = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString());
                Load3DModel(modelPath);
                
                // Polls every 500 ms until _progress reaches 98. There is no timeout, so the
                // method waits as long as loading takes.
                while(_progress < 98.0)
                {
                    await Task.Delay(500);
                }
                CurveControl.CurveChanged = false;
                ModelAvailable = true;
                ShowControls();
            }
        }

        public async Task LoadGumPoints()
        {

            List<Point3D> points = null;
            bool cancel = false;
            // Gets the gum points on the UI thread. With fewer than four points, a modal error
            // owned by this window is shown and the curve setup is cancelled.
            await this.DispatchIfNecessaryAsync(async () =>
            {

                points = GetGumPoints();

                if (points.Count < 4)
                {

                    var errorWindow = new ErrorPopupWindow(Properties.Resources.Not_enough_teeth);

                    errorWindow.Owner = this;
                    errorWindow.ShowDialog();
                    cancel = true;
                    return true;
                }
                return true;
            });

            if (cancel)
                return;
            try
            {

                // Automatic curve updates are switched off while both curve viewports are
                // initialized, and the saved value is put back afterwards.
                var useAutomaticCurve = MainViewModel.AutomaticCurveUpdate;
                MainViewModel.AutomaticCurveUpdate = false;
                // Lower, In_Ovation and None cases initialize the lower curve. Upper, In_Ovation
                // and None initialize the upper curve, so the last two do both, lower first, from
                // the same points.
                if (MainViewModel.SelectedCaseType == CaseType.Lower || MainViewModel.SelectedCaseType == CaseType.In_Ovation || MainViewModel.SelectedCaseType == CaseType.None)
                {
                    await this.DispatchIfNecessaryAsync(async () =>
                   {
                       await CustomLowerVP.InitializeFromPoints(points);

                   });
                }

                if (MainViewModel.SelectedCaseType == CaseType.Upper || MainViewModel.SelectedCaseType == CaseType.In_Ovation || MainViewModel.SelectedCaseType == CaseType.None)
                {
                    await this.DispatchIfNecessaryAsync(async () =>
                    {

                        await CustomUpperVP.InitializeFromPoints(points);

                    });
                }
                MainViewModel.AutomaticCurveUpdate = useAutomaticCurve;
            }
            catch (Exception e2)
            {
                _logger.LogException("Import New Processing", e2);
            }
        }
        /// <summary>
        /// show sets the visibility of the main panels. The save and print buttons and their
        /// separator are collapsed, and the tooth window is hidden, whatever show is.
        /// </summary>
        public void ShowControls(bool show = true)
        {
            var visibility = (show) ? Visibility.Visible : Visibility.Collapsed;

            //normal buttons
            StatusDock.Visibility = visibility;
            View3DControl1.Visibility = visibility;
            NotesPanel.Visibility = visibility;

            // The version slider and its label are shown only when there are at least two version
            // ticks. When hiding, a single-tick slider is left as it was.
            if (VersionSlider.Ticks.Count > 1)
            {
                SelectedVersionTB.Visibility = visibility;
                VersionSlider.Visibility = visibility;
            }
            controlsBorder.Visibility = visibility;
            tWindow.Hide();




            //print and save buttons
            SaveButton.Visibility = Visibility.Collapsed;
            PrintButton.Visibility = Visibility.Collapsed;
            Sep1.Visibility = Visibility.Collapsed;
            control.CbShowGrid.Visibility = visibility;

            // Moving teeth is enabled exactly when the controls are shown.
            control.CbMoveTeeth.IsEnabled = visibility == Visibility.Visible;

            // The cross-view slider follows the controls only while cross view is checked.
            if (control.CbCrossView.IsChecked.GetValueOrDefault())
                SliderCrossView.Visibility = visibility;

            // Only showing resets the second column to 177 wide. Hiding leaves its width
            // unchanged.
            if (show)
                mainGrid.ColumnDefinitions[1].Width = new System.Windows.GridLength(177);

            if (SureView)
                control.CbShowGrid.Visibility = Visibility.Collapsed;
            
        }

        /// <summary>
        /// Fills the report box with Bolton ratios, arch totals, curve lengths and required space,
        /// each rounded to two decimals and formatted with the current culture.
        /// </summary>
        public void UpdateMeasureData()
        {
            BoltonAnalysis boltonAnalisis = new BoltonAnalysis(Teeth);
            tWindow.reportsBox.TBCaseRatioTotal.Text = Math.Round(boltonAnalisis.GetOverallRatio(), 2).ToString();
            tWindow.reportsBox.TBCaseRatioAnterior.Text = Math.Round(boltonAnalisis.GetAnteriorToothRatio(), 2).ToString();
            tWindow.reportsBox.TBMaxillaTotal.Text = Math.Round(boltonAnalisis.GetMaxillaryFullArch(), 2).ToString();
            tWindow.reportsBox.TBMandibleTotal.Text = Math.Round(boltonAnalisis.GetMandibullarFullArch(), 2).ToString();
            tWindow.reportsBox.TBDiscrepancyTotal.Text = Math.Round(boltonAnalisis.GetTotalDiscrepancy(), 2).ToString();
            tWindow.reportsBox.TBDiscrepancyAnterior.Text = Math.Round(boltonAnalisis.GetAnteriorDiscrepancy(), 2).ToString();
            tWindow.reportsBox.TBMaxillaAnterior.Text = Math.Round(boltonAnalisis.GetAnteriorMaxillary(), 2).ToString();
            tWindow.reportsBox.TBMandibleAnterior.Text = Math.Round(boltonAnalisis.GetAnteriorMandibular(), 2).ToString();
            tWindow.reportsBox.TBMaxillaLenght.Text = Math.Round(CustomUpperVP.CurveLenght, 2).ToString();
            tWindow.reportsBox.TBMandibleLenght.Text = Math.Round(CustomLowerVP.CurveLenght, 2).ToString();
            tWindow.reportsBox.TBMaxillaRequired.Text = Math.Round(boltonAnalisis.GetMaxillar5_2_5(), 2).ToString();
            tWindow.reportsBox.TBMandibleRequired.Text = Math.Round(boltonAnalisis.GetMandible5_2_5(), 2).ToString();
            // Difference is curve length minus the required 5-2-5 value. With 72.4 and 70.1 it
            // shows 2.3, and a negative value means the curve is shorter than required.
            tWindow.reportsBox.TBMaxillaDifference.Text = Math.Round(CustomUpperVP.CurveLenght - boltonAnalisis.GetMaxillar5_2_5(), 2).ToString();
            tWindow.reportsBox.TBMandibleDifference.Text = Math.Round(CustomLowerVP.CurveLenght - boltonAnalisis.GetMandible5_2_5(), 2).ToString();
        }

                //Print the gallery view
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {

            //Grab document for printing
            FixedDocument document = CreateFixedDocument();

            //Send document to print dialog
            PrintDialog pd = new PrintDialog();
            // The dialog starts on all pages and lets the user enter a page range, but the
            // document built below always has one page.
            pd.PageRangeSelection = PageRangeSelection.AllPages;
            pd.UserPageRangeEnabled = true;

            //Show the print dialog
            if (pd.ShowDialog().GetValueOrDefault())
            {

                // Specify printing to be done in landscape
                pd.PrintTicket.PageOrientation = System.Printing.PageOrientation.Landscape;
                // Landscape is set on the ticket after the dialog closes with OK and before
                // printing. Nothing is printed if the dialog is cancelled.
                pd.PrintDocument(document.DocumentPaginator, "Gallery View print job");

            }

        }

                //CREATE FIXED DOCUMENT

        private FixedDocument CreateFixedDocument()
        {

            FixedDocument fixedDoc = new FixedDocument();
            // 816 by 1056 units is 8.5 by 11 inches at WPF's 96 units per inch. The single page
            // itself is laid out the other way round, as 1056 by 816.
            fixedDoc.DocumentPaginator.PageSize = new Size(816, 1056);

            //Create the first page of the document
            PageContent fixedContent = new PageContent();
            // The document always holds exactly this one page.
            FixedPage fixedPage = CreateOneFixedPage();
            ((System.Windows.Markup.IAddChild)fixedContent).AddChild(fixedPage);
            fixedDoc.Pages.Add(fixedContent);

            return fixedDoc;
        }

                //CREATE ONE FIXED PAGE

        private FixedPage CreateOneFixedPage()
        {


            FixedPage page = new FixedPage();
            page.Background = Brushes.White;
            // Width and height are swapped against the paginator size so the page is landscape.
            page.Width = 1056;
            page.Height = 816;

            Image img = new Image()
            {


                Source = CreateResizedImage()


            };



            // The image is centred on the page. A bitmap 1008 units wide gives left = (1056 -
            // 1008) / 2 = 24.
            double left = (page.Width - img.Source.Width) / 2;
            FixedPage.SetLeft(img, left);

            double top = (page.Height - img.Source.Height) / 2;
            FixedPage.SetTop(img, top);

            page.Children.Add(img);

            Size pageSize = new Size(1056, 816);
            // Measuring and arranging at the page size lays the page out before it is handed to
            // the print system.
            page.Measure(pageSize);
            page.Arrange(new Rect(new Point(), pageSize));
            page.UpdateLayout();
            return page;
        }

                //CREATE RESIZED IMAGE

        private RenderTargetBitmap CreateResizedImage()
        {

            // The grid's current on-screen size sets the aspect ratio, so it must already have
            // been laid out.
            double w = Galronex5ViewsGrid.ActualWidth;
            double h = Galronex5ViewsGrid.ActualHeight;

            //Scale for printing in landscape
            double scale = 1008 / w;
            // Width is always scaled to 1008, and height keeps the ratio. A 1260 by 700 grid gives
            // scale 0.8, so the image is 1008 by 560 and is centred at top (816 - 560) / 2 = 128.
            double newH = (h * scale);
            double newW = (w * scale);

            //Change size of printing to be scaled differently
            Size size = new Size(newW, newH);

            // Sizes are truncated to whole pixels, and the 96 DPI keeps pixel size equal to the
            // size used when centring on the page.
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext ctx = dv.RenderOpen())
            {
                // A VisualBrush of the live grid is stretched into the scaled rectangle. This
                // resizes the grid without changing its layout on screen.
                ctx.DrawRectangle(new VisualBrush(Galronex5ViewsGrid), null, new Rect(new Point(), size));
                ctx.Close();
            }
            // The drawing is rendered into the bitmap, which becomes the Source of the centred
            // image on the printed page.
            rtb.Render(dv);

            return rtb;
            
        }
    }
}

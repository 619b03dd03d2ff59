/*
 * Holds main-window helpers for tooth selection, case-approval and notes lookups over a portal
 * HTTP client, a per-user registry cache of the last opened case, switching between the borderless
 * new layout and the older layout, batch video and aligner exports that end the process, and
 * colour theming chosen by window title or portal. The layout methods move existing controls
 * between parent panels, so each control must be taken out of its current parent before it is
 * added to another. InitializeNewUI and DisplayOldUI each set the NewUI flag to their own layout.
 * The three cache methods share one registry key: WriteCaseIDToCache fills it, GetCaseIDFromCache
 * reads it back and DeleteCaseIDFromCache removes it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Windows.Input;
using HelixToolkit.Wpf;
using System.Collections.Generic;
using TorviLio;
using System.Linq;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Controls.Primitives;
using GarroLix.Tools;
using Newtonsoft.Json;
using DalreMex.Tools;
using GarroLix.Data;
using Point = System.Windows.Point;
using System.Dynamic;
using System.Diagnostics;
using System.Windows.Forms;
using GarroLix.Activation;
using DalreMex.Modeling;
using DalreMex.CustomUIs;
using HelixToolkit.Wpf.SharpDX;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Label = System.Windows.Controls.Label;
using SharpDX.Direct3D9;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;
using Xceed.Wpf.Toolkit;
using UniversalToolbar;
using GarroLix;
using Microsoft.Win32;
using MessageBoxResult = System.Windows.MessageBoxResult;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls.Ribbon;
using ThemeManager;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.Text;
using Thickness = System.Windows.Thickness;

namespace DalreMex
{
    public partial class MainWindow
    {

        /// <summary>
        /// Each tooth visual found among the selected visuals is marked selected and passed through
        /// its own selection handler. After that, RectangularSelectionBn_Click is called, even when
        /// no tooth was selected.
        /// </summary>
        private void HandleSelectionVisualsEvent(object sender, VisualsSelectedEventArgs args)
        {
            // Only GalronexVisual3D items are kept, and only teeth among them are selected. Other
            // selected visuals are ignored.
            List<GalronexVisual3D> galronexVisual3Ds = args.SelectedVisuals.OfType<GalronexVisual3D>().ToList();
            // OfType is lazy, so this filter is evaluated by the foreach below, not here.
            IEnumerable<ToothGalronexVisual3D> ts = galronexVisual3Ds.OfType<ToothGalronexVisual3D>();

            foreach (ToothGalronexVisual3D toothGalronexVisual3D in ts)
            {
                toothGalronexVisual3D.IsSelected = true;
                // The tooth is both the sender and the visual in the args. The remaining fields
                // are null or a zero Vector3D.
                toothGalronexVisual3D.GalronexViewPort_VisualSelected(toothGalronexVisual3D, new VisualSelectedEventArgs(toothGalronexVisual3D, null, new Vector3D(), null, null, null));
            }

            // The same sender is passed on with a null event argument.
            this.RectangularSelectionBn_Click(sender, null);
        }

        private void HandleSelectionModelsEvent(object sender, ModelsSelectedEventArgs args)
        {
           
           
        }

        /// <summary>
        /// Unlike PointSelectionCommand below, this command can also be replaced from outside the
        /// class.
        /// </summary>
        public RectangleSelectionCommand RectangleSelectionCommand { get; set; }
        public PointSelectionCommand PointSelectionCommand { get; private set; }


        /// <summary>
        /// Sends a GET with the case id and reads the reply as plain text, waiting synchronously on
        /// the calling thread. When canBeApproved is true, the result is true only if the reply
        /// contains "drreview" in any letter case. When it is false, any non-empty reply gives
        /// true. For example, a reply of "DrReview" gives true in both modes, while a reply of
        /// "Pending" gives true only when canBeApproved is false.
        /// </summary>
        private bool PortalCoreCanBeApproved(int caseId, bool canBeApproved)
        {
            // The using block disposes the client once the reply has been read or an exception
            // leaves the block.
            using (var client = new PortalCoreHttpClient())
            {
                // Both .Result calls block until the request and the body read finish. A failed
                // request throws out of this method, because there is no catch here.
                var response = client.GetAsync("/api/Verify/CanBeApproved?order=" + caseId).Result.Content.ReadAsStringAsync().Result;

                if (canBeApproved)
                {
                    // ToLower makes the match case-insensitive, and Contains accepts the word
                    // anywhere in the reply.
                    if (response.ToLower().Contains("drreview"))
                    {
                        return true;
                    }
                }
                else
                {
                    // In this mode the reply text is not inspected at all, only whether it has any
                    // characters.
                    if (response.Length > 0)
                    {
                        return true;
                    }
                }

            }
            // Reached when the test for the chosen mode fails.
            return false;
        }

        /// <summary>
        /// Fetches the lab notes as a JSON array of strings and joins them with a blank line
        /// between entries. The request, the parse and the join all happen inside the try, so any
        /// of them failing gives null instead of an exception.
        /// </summary>
        private string GetCompanyNotes(int caseId)
        {
            try
            {
                using (var client = new PortalCoreHttpClient())
                {
                    var response = client.GetAsync("/api/Verify/GetLabNotes?order=" + caseId).Result.Content.ReadAsStringAsync().Result;
                    var list = JsonConvert.DeserializeObject<List<string>>(response);
                    // For the reply ["a","b"], the result is "a\r\n\r\nb". An empty array gives an
                    // empty string, and a JSON null reply makes list null, so ToArray throws and
                    // the method returns null.
                    return string.Join("\r\n\r\n", list.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Null means the notes could not be obtained, which is different from the empty
                // string that an empty list yields.
                return null;
            }

        }

        /// <summary>
        /// Stores the last opened case id and patient name under a per-user key, creating the key
        /// when it is absent. Both values are written as strings, so GetCaseIDFromCache has to
        /// parse the id back with int.Parse. A null patientName makes SetValue throw after the id
        /// has already been written. That exception is ignored like every other failure here, so
        /// the caller gets no signal.
        /// </summary>
        private static void WriteCaseIDToCache(int _caseid, String patientName)
        {
            try
            {
                // The key is opened writable because values are set below. A read-only key would
                // make SetValue throw.
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Galronex\SmileStudio", true);
                if (key == null)
                {
                    // CreateSubKey returns the new key already open for writing.
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Galronex\SmileStudio");
                }

                key.SetValue("LastOpenedCaseId", _caseid, RegistryValueKind.String);
                key.SetValue("LastOpenedPatientName", patientName, RegistryValueKind.String);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Removes the whole key, including both values, rather than the individual values. With
        /// throwOnMissingSubKey set to false, a missing key is not an error. A key that has subkeys
        /// makes DeleteSubKey throw, and that exception is ignored here.
        /// </summary>
        private static void DeleteCaseIDFromCache(int _caseid, String patientName)
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(@"SOFTWARE\Galronex\SmileStudio", false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the cached case, with CaseId -1 meaning nothing usable is cached. This applies
        /// when the key is absent and also when reading fails.
        /// </summary>
        public static RegistryData GetCaseIDFromCache()
        {

            // CaseId starts at -1 so that every early or failed exit returns the "nothing cached"
            // marker.
            RegistryData registryData = new RegistryData { CaseId = -1 };
            try
            {
                var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Galronex\SmileStudio");
                if (key == null)
                {
                    return registryData;
                }

                // A missing value makes GetValue return null, so ToString throws. Non-numeric text
                // makes int.Parse throw. Both cases end in the catch.
                var caseId = int.Parse(key.GetValue("LastOpenedCaseId").ToString());
                var patientName = key.GetValue("LastOpenedPatientName").ToString();
                // Both fields are assigned only after both reads have succeeded. If the id parses
                // but the name is missing, CaseId therefore stays -1 instead of pairing an id with
                // no name.
                registryData.CaseId = caseId;
                registryData.PatientName = patientName;
            }
            catch (Exception ex)
            {
                // The failure is logged, and the method still returns the default data rather than
                // throwing.
                GalronexLog.Instance.LogException("GetCaseIDFromCache", ex);
            }

            return registryData;
        }

        /// <summary>
        /// Sets up the borderless new layout and hides panels this layout does not use. A
        /// WindowChrome with zero caption height removes the system title bar, and it keeps a
        /// five-pixel resize border and a one-pixel bottom glass frame. The window size is capped
        /// at the work area plus 7 in each direction. The method also loads the two custom cursors
        /// and gives the normal cursor to the main viewport and the bracket movements grid.
        /// </summary>
        private void InitializeNewUI()
        {
            // SystemParameters.WorkArea excludes the taskbar, so these limits follow the usable
            // screen area rather than the full screen size.
            this.MaxHeight = SystemParameters.WorkArea.Height + 7;
            this.MaxWidth = SystemParameters.WorkArea.Width + 7;
            var windowChrome = new Microsoft.Windows.Shell.WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0, 0, 0, 1),
                ResizeBorderThickness = new Thickness(5)
            };

            Microsoft.Windows.Shell.WindowChrome.SetWindowChrome(this, windowChrome);

            // NewUI records which layout is active. DisplayOldUI sets it back to false.
            NewUI = true;
      

            // Collapsing only hides these elements and frees their layout space. They stay in the
            // tree and can be shown again by resetting Visibility.
            SetToothSpeed.Visibility = System.Windows.Visibility.Collapsed;
            TransparencyBorder.Visibility = System.Windows.Visibility.Collapsed;
            PatientImagesBorder.Visibility = System.Windows.Visibility.Collapsed;

            BoltonBorder.Visibility = System.Windows.Visibility.Collapsed;
            AttachmentsBorder.Visibility = System.Windows.Visibility.Collapsed;
            TableOfMovementsBorder.Visibility = System.Windows.Visibility.Collapsed;
            BarTableOfMovementsBorder.Visibility = System.Windows.Visibility.Collapsed;
            BarTabeOfMovementsSplitter.Visibility = System.Windows.Visibility.Collapsed;
            SequencingProtocolBorder.Visibility = System.Windows.Visibility.Collapsed;

            RevisionsBorder.Visibility = System.Windows.Visibility.Collapsed;
            GrayedOutBorder.Visibility = System.Windows.Visibility.Collapsed;
            SelectedToothBorder.Visibility = System.Windows.Visibility.Collapsed;
            SelectedAttachmentBorder.Visibility = System.Windows.Visibility.Collapsed;
            SelectedPonticBorder.Visibility = System.Windows.Visibility.Collapsed;
            SelectedGumBorder.Visibility = System.Windows.Visibility.Collapsed;
            TrimlineBorder.Visibility = System.Windows.Visibility.Collapsed;
            SelectedPrintbarBorder.Visibility = System.Windows.Visibility.Collapsed;
            EditModeBorder.Visibility = System.Windows.Visibility.Collapsed;
            OcclusogramBorder.Visibility = System.Windows.Visibility.Collapsed;

            // The three auxiliary viewports and their shared grid are hidden together, so none of
            // the split views takes up space in this layout.
            FrontViewViewPort.Visibility = System.Windows.Visibility.Collapsed;
            SideViewViewPort.Visibility = System.Windows.Visibility.Collapsed;
            OclussalViewViewPort.Visibility = System.Windows.Visibility.Collapsed;
            ThreeViewsGrid.Visibility = System.Windows.Visibility.Collapsed;
            Wheel.Visibility = System.Windows.Visibility.Collapsed;

            ProgressBarBorder.Visibility = System.Windows.Visibility.Collapsed;

            RevisionTabButton.Visibility = System.Windows.Visibility.Collapsed;
            ApproveTabButton.Visibility = System.Windows.Visibility.Collapsed;

            // Both cursors come from .cur files packed as application resources and addressed by
            // relative URIs. CursorActive is only stored here, while CursorNormal is applied right
            // away.
            CursorNormal = new System.Windows.Input.Cursor(Application.GetResourceStream(new Uri("Cursors/Icon_Cursor-normal.cur", UriKind.Relative)).Stream);
            CursorActive = new System.Windows.Input.Cursor(Application.GetResourceStream(new Uri("Cursors/Icon_Cursor-selecting.cur", UriKind.Relative)).Stream);

            ViewPort1.Cursor = CursorNormal;
            BracketMovementsGrid.Cursor = CursorNormal;


            // The grid gets its cursor before it is collapsed, so the cursor is already in place
            // whenever the grid is shown again.
            BracketMovementsGrid.Visibility = System.Windows.Visibility.Collapsed;

            MoveBracketOnSurfaceCb.Visibility = System.Windows.Visibility.Collapsed;

            SideBySideButton.Visibility = System.Windows.Visibility.Collapsed;

            MovementsOnWireGrid.Visibility = System.Windows.Visibility.Collapsed;



        }


        /// <summary>
        /// Switches to the older layout by showing winGrid instead of NewUIGrid and moving shared
        /// controls from new-layout containers into old-layout ones. A WPF element can have only
        /// one parent, so each move removes the control first and then adds it. The moves expect
        /// every control to still sit in its new-layout container, which is no longer true after
        /// one run.
        /// </summary>
        private void DisplayOldUI()
        {
            NewUI = false;

            try
            {
                // WPF throws when a style other than None is set while AllowsTransparency is true.
                // The catch lets the rest of the layout switch continue either way.
                this.WindowStyle = WindowStyle.ThreeDBorderWindow;
            }
            catch (Exception) { }
            NewUIGrid.Visibility = System.Windows.Visibility.Collapsed;
            winGrid.Visibility = System.Windows.Visibility.Visible;

            //move elements around

            this.ViewPortGrid.Children.Remove(this.ViewPort1);
            // ViewPort1 now lives in Viewport1Grid. The Remove above is what makes this Add legal.
            this.Viewport1Grid.Children.Add(this.ViewPort1);

            // A top margin of 10 with a bottom margin of -10 moves the viewport down by 10 pixels
            // without changing its height.
            ViewPort1.Margin = new System.Windows.Thickness(0, 10, 0, -10);



            //move SectionsSlider from SectionSliderGrid grid to SectionPanel
            this.SectionSliderGrid.Children.Remove(this.SectionsSlider);
            this.SectionPanel.Children.Add(this.SectionsSlider);
            // The view-only slider takes the sections slider's place when a case opens view-only.
            this.SectionSliderGrid.Children.Remove(this.ViewOnlySectionsSlider);
            this.SectionPanel.Children.Add(this.ViewOnlySectionsSlider);


            this.PatientImagesGrid.Children.Remove(this.PatientImagesPanelPanel);
            // The panel is switched to horizontal before it becomes the group box content.
            this.PatientImagesPanelPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            // Setting Content makes the group box the panel's parent, which only works because the
            // panel was just removed from PatientImagesGrid.
            PatientImagesGroupbox.Content = PatientImagesPanelPanel;
            //move PatientImagesHover to GalronexMainGrid
            this.CenterGrid.Children.Remove(this.PatientImageHover);
            this.GalronexMainGrid.Children.Add(this.PatientImageHover);


            this.NewUIGuideLinesCanvas.Children.Remove(this.GuideLinesCanvas);
            // The guide lines canvas is added after ViewPort1 in the same grid. With equal ZIndex,
            // a later child is drawn on top, so the canvas overlays the viewport.
            this.Viewport1Grid.Children.Add(this.GuideLinesCanvas);


            // Buttons are collected first because the Children collection cannot change while it
            // is enumerated. GalronexToolBarCanvasButton instances are left out and are dropped by
            // the Clear below.
            List<Button> toRemove = new List<Button>();
            foreach (var child in AttachmentGalleryGrid.Children.OfType<Button>())
            {
                if (!(child is GalronexToolBarCanvasButton))
                {
                    toRemove.Add(child);
                }
            }

            // Clear also detaches every other child of this grid, which leaves the collected
            // buttons free to be given a new parent.
            AttachmentGalleryGrid.Children.Clear();

            foreach (var button in toRemove)
            {
                // The buttons keep the order in which they sat in the original grid.
                this.ReviseSetupControl.AttachmentGalleryGrid.Children.Add(button);

            }

            // Margins are reset and spans enlarged so that each viewport fills more cells of its
            // new grid. The occlusal view spans 2x2, the front view 3x3, and the side view 3 rows
            // by 2 columns.
            OclussalViewViewPort.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            OclussalViewViewPort.SetValue(Grid.RowSpanProperty, 2);
            OclussalViewViewPort.SetValue(Grid.ColumnSpanProperty, 2);

            FrontViewViewPort.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            FrontViewViewPort.SetValue(Grid.RowSpanProperty, 3);
            FrontViewViewPort.SetValue(Grid.ColumnSpanProperty, 3);
            SideViewViewPort.Margin = new System.Windows.Thickness(0, 0, 0, 0);
            SideViewViewPort.SetValue(Grid.RowSpanProperty, 3);
            SideViewViewPort.SetValue(Grid.ColumnSpanProperty, 2);

            ThreeViewsGrid.Children.Remove(OclussalViewViewPort);
            // Inserting at index 0 puts the viewport first among the grid's children, so the
            // siblings already in that grid are drawn above it.
            OcclusalViewGrid.Children.Insert(0, OclussalViewViewPort);

            ThreeViewsGrid.Children.Remove(FrontViewViewPort);
            FrontViewGrid.Children.Insert(0, FrontViewViewPort);

            ThreeViewsGrid.Children.Remove(SideViewViewPort);
            SideViewGrid.Children.Insert(0, SideViewViewPort);

        }

        /// <summary>
        /// Marks the run as not completed and ends the process. It writes "caseId: &lt;id&gt;" to a
        /// not.completed file in the AViewer temp folder, logs the message, removes the lock file
        /// and exits. The AViewer folder must already exist, because WriteAllText does not create
        /// folders and would throw before the exit.
        /// </summary>
        internal void ReportToQueue(string message)
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "AViewer", "not.completed"), $"caseId: {caseid}");
            _logger.Log($"something went wrong. {message}", LoggingLevel.INFO, false);

            RemoveLockFile();

            // Exit code 1 marks the run as failed. Environment.Exit ends the process even while
            // other threads are still running.
            Environment.Exit(1);
        }

        private void DeleteCrash()
        {
            // For a caseid of 1234, this is %TEMP%\AViewer\Crash\1234.rev.
            var crashFilePath = Path.Combine(Path.GetTempPath(), "AViewer", "Crash", caseid + ".rev");
            if (File.Exists(crashFilePath))
            {
                try
                {
                    // A file that cannot be deleted is left in place without any error reaching
                    // the caller.
                    File.Delete(crashFilePath);
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Runs the video export and then cleans up. Normally VideoExporter.CreateFrames builds the
        /// frames. In test mode, when frame files already exist for the test case,
        /// VideoExporter.GenerateVideo is called directly instead. The lock file and the
        /// LogoFileName file are handled after the try, so they are processed even when the export
        /// throws. The process is killed at the end if VideoExporter.CloseWhenFinished is set.
        /// </summary>
        private void GenerateVideo()
        {
            _logger.Log("Starting Video Generation", LoggingLevel.INFO, false);
            try
            {
                // exportVideo is flipped rather than set, so a second call turns it off again. The
                // recording icon follows the new value.
                exportVideo = !exportVideo;
                DateTime start = DateTime.Now;
                SetRecordingIcon(exportVideo);

                var skipVideoGeneration = false;
                // Test mode needs the setting to parse as a boolean and be true. Any other text
                // leaves test mode off.
                if (bool.TryParse(Properties.Settings.Default.TestVideoExport, out bool testVideoExport)
                     && testVideoExport)
                {
                    // This overwrites the window's caseid for the rest of the run, so later paths
                    // built from caseid, such as in DeleteCrash or ReportToQueue, use the test
                    // case.
                    caseid = Properties.Settings.Default.TestCaseID;
                    var testDir = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), "FrameExport");
                    // Any file at all in FrameExport counts as existing frames, whatever its name
                    // or type.
                    if (Directory.Exists(testDir)
                        && Directory.EnumerateFiles(testDir).ToList().Any())
                    {
                        VideoExporter.GenerateVideo();
                        skipVideoGeneration = true;
                    }
                }

                if (!skipVideoGeneration)
                {
                    VideoExporter.CreateFrames();
                }

                DateTime end = DateTime.Now;
                // The "g" format omits trailing zeros, so a run of 83.456 seconds is logged as
                // 0:01:23.456.
                _logger.Log("Creating Video took: " + (end - start).ToString("g"), LoggingLevel.INFO, false);

            }
            catch (Exception e)
            {
                _logger.LogException("Video Generation", e);
            }

            // Runs after the try/catch, so the lock is released whether or not the export
            // succeeded.
            RemoveLockFile();

            if (!string.IsNullOrWhiteSpace(LogoFileName))
            {
                _logger.Log("Removing configuration file " + LogoFileName + ".", LoggingLevel.INFO, false);
                // A missing file is reported as a warning and not treated as an error. A file that
                // exists but cannot be deleted throws out of this method.
                if (File.Exists(LogoFileName))
                {
                    File.Delete(LogoFileName);

                    _logger.Log("Configuration file " + LogoFileName + " removed.", LoggingLevel.INFO, false);
                }
                else
                {
                    _logger.Log("Could NOT find configuration file: " + LogoFileName, LoggingLevel.WARNING, false);
                }
            }
            if (VideoExporter.CloseWhenFinished)
            {
                _logger.Log("Video Generation Finished. Closing Application.", LoggingLevel.INFO, false);
                // Kill ends the process at once, without normal application shutdown, so no window
                // closing handlers run.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

        }



        /// <summary>
        /// Performs the batch aligner export. It turns on tags and base cutting, waits for
        /// control.ShowBase to finish, loads the revision tag teeth, exports the aligners, removes
        /// the lock file and kills the process when the exporter's CloseWhenFinished is set.
        /// </summary>
        private void ExportCaseAligners()
        {
            // Forces a layout pass so the slider's measured state is up to date before the export
            // reads it.
            SectionsSlider.UpdateLayout();

            ShowTags = true;
            MainViewModel.CutBase = true;

            var task = control.ShowBase();
            _logger.Log("Waiting for Task ShowBase to Complete!", LoggingLevel.INFO, false);
            // The task is polled instead of awaited. DoEvents keeps queued dispatcher work running
            // while this method blocks the UI thread, and each pass sleeps 500 ms, so completion
            // can be noticed up to half a second late.
            while (!task.IsCompleted)
            {
                Tools.Tools.DoEvents();
                Thread.Sleep(500);
            }
            _logger.Log("Task ShowBase has Finished!", LoggingLevel.INFO, false);

            // Runs only after ShowBase has completed, so the teeth are loaded onto the displayed
            // base.
            LoadRevisionTagTeeth();
            ExportAligners();

            RemoveLockFile();

            if (_alignExporter.CloseWhenFinished)
            {
                _logger.Log("Aligners Export Finished. Closing Application.", LoggingLevel.INFO, false);
                // As in GenerateVideo, Kill skips normal shutdown, so nothing after this point
                // runs.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Applies a custom branding model. Each non-null field replaces the logo, the title or the
        /// icon. The resulting Title is then compared with a fixed set of titles to pick one theme
        /// method, and App.Portal can apply another theme on top. When the model's Title is null,
        /// the window's existing title still drives the match.
        /// </summary>
        private void UpdateUI(CustomUIModel customUi)
        {
            if (customUi.TitleBarLogo != null)
            {
                // The same relative URI feeds two separate BitmapImage instances, one for each
                // layout's logo.
                LogoImage.Source = new BitmapImage(new Uri(customUi.TitleBarLogo, UriKind.Relative));
                LogoNewUI.Source = new BitmapImage(new Uri(customUi.TitleBarLogo, UriKind.Relative));
            }

            if (customUi.Title != null)
            {
                Title = customUi.Title;
            }

            if (customUi.Icon != null)
            {
                // The icon is decoded from an application resource stream. Unlike the logo URIs,
                // its URI may be relative or absolute.
                Icon = BitmapFrame.Create(Application.GetResourceStream(new Uri(customUi.Icon, UriKind.RelativeOrAbsolute)).Stream);
            }

            // String == is ordinal and case-sensitive, so a title must match exactly. Because
            // Title holds a single value, at most one of these title branches runs.
            if (Title == "MidaDex")
            {
                UpdateMidaDexUI();
            }

            if (Title == "Fabrikam Smile Studio")
            {
                UpdateIllusionUI();
            }

            if (Title == "Solbebex Smile Studio")
            {
                UpdateValritixUI();
            }

            if (Title == "DraneRen")
            {
                UpdateDranerenUI();
            }

            if (Title == "Ixmerio Smile Studio")
            {
                UpdateIxmerioUI();
            }

            if (Title == "JalroNor Smile Studio")
            {
                UpdateJalroNorUI();
            }

            if (Title == "RalvaDor Smile Studio")
            {
                UpdateRalvaDorUI();
            }

            if (Title == "EvdaNo Smile Studio")
            {
                UpdateEvdaNoUI();
            }

            if (Title == "Weltera Smile Studio")
            {
                UpdateWelteraUI();
            }

            if (Title == "Contoso Smile Studio")
            {
                UpdateTracksUI();
            }

            if (Title == "Sydevex Smile Studio")
            {
                UpdateSydevexUI();
            }

            if (Title == "Ixnenex by Pridedor")
            {
                UpdatePridedorUI();
            }

            // This check is independent of the title and runs last. Its resource changes therefore
            // replace any brushes a title theme set just before.
            if (App.Portal == "belveliodontics")
            {
                UpdateBelveLioUI();
            }           

        }


        /// <summary>
        /// Replaces the shared theme brushes and colours in Application.Current.Resources.
        /// DynamicResource references pick up the new values, while StaticResource references that
        /// were already resolved keep the old ones. It also rewrites two buttons' Tag text and
        /// hides several tools for dentist users.
        /// </summary>
        private void UpdateBelveLioUI()
        {
            BackToOld.Visibility = System.Windows.Visibility.Collapsed;

            // Both fill brushes get the same value in this theme, and the two gray stroke brushes
            // match those of the other themes.
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#410099"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f5eeff"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f5eeff"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#410099"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#410099"));
            Application.Current.Resources["GalronexSliderStartColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f5eeff");
            Application.Current.Resources["GalronexSliderEndColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#410099");

            // Runs after all the resource swaps above.
            App.UpdateStepBarColors();


            // Only this theme replaces these two Tag values.
            SetAttachmentOnButton.Tag = "Define Starting/End Stage";
            PonticPrintOnlyBn.Tag = "Print pontic on aligner";

            // A null UserRole also counts as dentist. Because the GP test reads SpecialtyRole, a
            // user with any UserRole but SpecialtyRole "GP" also loses these tools.
            if (App.UserRole == null || App.SpecialtyRole == "GP")//dentist
            {
                ChangeToothSpeedButton.Visibility = System.Windows.Visibility.Collapsed;
                ShowDistancesButton.Visibility = System.Windows.Visibility.Collapsed;
                showSuggestions.Visibility = System.Windows.Visibility.Collapsed;
                // The toggle is unchecked as well as hidden, so suggestions cannot stay on while
                // their control is invisible.
                showSuggestions.IsChecked = false;
                CreatePontic.Visibility = System.Windows.Visibility.Collapsed;
                ShowBarTableOfMovementsButton.Visibility = System.Windows.Visibility.Collapsed;
                RotationCenterGrid.Visibility = System.Windows.Visibility.Collapsed;
            }
          
        }

        /// <summary>
        /// Applies the same resource swap as the other themes with its own colours. FillBrush2
        /// differs from FillBrush here and matches the slider start colour. No controls are hidden.
        /// </summary>
        private void UpdateValritixUI()
        {

            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#19D3C5"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#BAF2ED"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D5F5F2"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#19D3C5"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#19D3C5"));
            Application.Current.Resources["GalronexSliderStartColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D5F5F2");
            Application.Current.Resources["GalronexSliderEndColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#19D3C5");
            App.UpdateStepBarColors();
        }

        private void UpdateIxmerioUI()
        {
            // The Ixmerio flag is set before the colours, so the flag is on even if a later
            // resource assignment throws.
            Ixmerio = true;
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00a5b7"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7fdce6"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7fdce6"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00a5b7"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00a5b7"));
            Application.Current.Resources["GalronexSliderStartColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7fdce6");
            Application.Current.Resources["GalronexSliderEndColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00a5b7");
            App.UpdateStepBarColors();
        }

        /// <summary>
        /// Applies the resource swap with its own primary colour, then hides more tools than the
        /// other themes do for dentist users.
        /// </summary>
        private void UpdateJalroNorUI()
        {
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f64850"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f64850"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f64850"));
            Application.Current.Resources["GalronexSliderStartColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced");
            Application.Current.Resources["GalronexSliderEndColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#f64850");

            App.UpdateStepBarColors();


            // Unlike the other role-dependent theme, this test reads UserRole, so only a null role
            // or the exact value "Doctor" hides these controls.
            if (App.UserRole == null || App.UserRole == "Doctor")//dentist
            {
                ModifyArchFormButton.Visibility = System.Windows.Visibility.Collapsed;
                TeethAxisButton.Visibility = System.Windows.Visibility.Collapsed;
                ResetAlignerBn.Visibility = System.Windows.Visibility.Collapsed;

                ExtractToothButton.Visibility = System.Windows.Visibility.Collapsed;
                ChangeToothSpeedButton.Visibility = System.Windows.Visibility.Collapsed;
                CreatePonticButton.Visibility = System.Windows.Visibility.Collapsed;
                ShowDistancesButton.Visibility = System.Windows.Visibility.Collapsed;
                showSuggestions.Visibility = System.Windows.Visibility.Collapsed;
                // As in the other theme, unchecking keeps suggestions from staying on while the
                // toggle is hidden.
                showSuggestions.IsChecked = false;
                CreatePontic.Visibility = System.Windows.Visibility.Collapsed;

                ShowBarTableOfMovementsButton.Visibility = System.Windows.Visibility.Collapsed;
            }
          
        }

        /// <summary>
        /// Applies the resource swap with its own primary colour, using the same fill values as the
        /// theme above. No controls are hidden.
        /// </summary>
        private void UpdateIllusionUI()
        {
         
            Application.Current.Resources["GalronexDefaultButtonBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e31a34"));
            Application.Current.Resources["GalronexFillBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced"));
            Application.Current.Resources["GalronexFillBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced"));
            Application.Current.Resources["GalronexStrokeBrushDisabled"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF999999"));
            Application.Current.Resources["GalronexStrokeBrushActiveGray"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF666666"));
            Application.Current.Resources["GalronexStrokeBrush"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e31a34"));
            Application.Current.Resources["GalronexStrokeBrush2"] = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e31a34"));
            Application.Current.Resources["GalronexSliderStartColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#feeced");
            Application.Current.Resources["GalronexSliderEndColor"] = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#e31a34");
            App.UpdateStepBarColors();
        }
    }
}

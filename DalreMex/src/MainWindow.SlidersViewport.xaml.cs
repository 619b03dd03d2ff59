/*
 * Handles the main 3D viewport's camera, resize, mouse and slider events, and runs the doctor's
 * approve and revise flow. Camera and size changes both end in UpdateGrid, which rebuilds a Grid3D
 * sized to the viewport and shows or hides grid lines according to the CbShowGrid checkbox. The
 * version and section sliders push the chosen revision and section into MainViewModel, then reload
 * revision notes and refresh the navigation buttons through UpdatePlayButtons. The cross-section
 * slider maps its value onto the X position of the cutting plane, offset so that half of its
 * Maximum lands at X = 0. Approval and revision show DoctorLogin, post to the server, call
 * LockOrUnlock and disable the window's other grids before FinalizeMsg is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DalreMex.Modeling;
using DalreMex.Tooth_Comments;
using GarroLix;
using GarroLix.Tools;
using TorviLio;
using DalreMex.Menu;
using DalreMex.Modifications;
using DalreMex.Export_Tools;
using DalreMex.Menu.ToothSides;
using DalreMex.Modifications.DTO;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Redraws the grid first, then writes the camera position, look direction, up direction
        /// and width into the status labels, each with two decimals ("F" format). Labels that are
        /// still null are skipped. If the camera is not an OrthographicCamera the cast throws, the
        /// empty catch swallows it, and the labels keep their old text.
        /// </summary>
        public void ViewPort1_CameraChanged(object sender, RoutedEventArgs e)
        {

            UpdateGrid();

            try
            {
                OrthographicCamera camera = (OrthographicCamera)ViewPort1.Camera;
                if (currentPos != null)
                    currentPos.Content = string.Format("{0:F}, {1:F}, {2:F}", camera.Position.X, camera.Position.Y, camera.Position.Z);
                if (currentDir != null)
                    currentDir.Content = string.Format("{0:F}, {1:F}, {2:F}", camera.LookDirection.X, camera.LookDirection.Y, camera.LookDirection.Z);
                if (currentLu != null)
                    currentLu.Content = string.Format("{0:F}, {1:F}, {2:F}", camera.UpDirection.X, camera.UpDirection.Y, camera.UpDirection.Z);
                if (currentWidth != null)
                    currentWidth.Content = $"Width: {camera.Width}";
            }
            catch (Exception)
            {
            }


        }

        private void UpdateGrid()
        {
            // Both the canvas and the control panel are used below, so nothing happens until both
            // exist.
            if (GuideLinesCanvas == null || control == null)
            {
                return;
            }

            var canvasSize = new Size(ViewPort1.ActualWidth, ViewPort1.ActualHeight);

            // CameraWidth is refreshed only for an orthographic camera; with any other camera the
            // previously cached width stays.
            if (ViewPort1.Camera is OrthographicCamera c)
            {
                CameraWidth = c.Width;
            }

            // The grid covers the whole viewport area, with gridWith as the line spacing and no
            // right margin.
            Grid3D grid = new()
            {
                Limits = canvasSize,
                Vp = ViewPort1,
                GridWitdh = gridWith,
                RightMargin = 0,
            };

            if (control != null && control.CbShowGrid != null)
            {

                // The checkbox is shown by default and hidden in SureView mode; grid lines are
                // drawn only while it is checked.
                control.CbShowGrid.Visibility = Visibility.Visible;

                if (SureView)
                {
                    control.CbShowGrid.Visibility = Visibility.Hidden;
                }

                if (control.CbShowGrid != null && control.CbShowGrid.IsChecked == true)
                {
                    grid.Show(GuideLinesCanvas);
                    grid.ShowVertical(GuideLinesCanvas);
                }
            }
            else
            {
                // Without the checkbox, the vertical and horizontal lines are removed from the
                // canvas by their "lineV" and "lineH" tags.
                if (control != null && control.CbShowGrid != null)
                {
                    control.CbShowGrid.Visibility = Visibility.Hidden;
                }
                Grid3D.Hide(GuideLinesCanvas, "lineV");

                Grid3D.Hide(GuideLinesCanvas, "lineH");
            }

 
            // grid.ShowGrid selects the label: white with the spacing in mm, or red asking the
            // user to zoom in. For example, with gridWith 5 the label reads "Grid Width: 5 mm".
            if (control.LabelGridSize != null)
                if (grid.ShowGrid)
                {
                    control.LabelGridSize.Foreground = new SolidColorBrush(Colors.White);
                    control.LabelGridSize.Content = $"Grid Width: {gridWith} mm";
                }
                else
                {
                    control.LabelGridSize.Foreground = new SolidColorBrush(Colors.Red);
                    control.LabelGridSize.Content = $"Too Far. Zoom In";
                }
     
        }

        private void CenterCameraViewBN_Click(object sender, RoutedEventArgs e)
        {
            Center3D(ViewPort1);
        }



        /// <summary>
        /// Animates ViewPort1's camera to position (0, 0, -30) with look direction (0, 0, -190) and
        /// Y as up, so the target point (position plus direction) is (0, 0, -220). The camera is
        /// always ViewPort1's; the parameter only supplies the Viewport3D passed to the helper.
        /// </summary>
        internal void Center3D(HelixViewport3D viewport)
        {

            CameraHelper.AnimateTo(ViewPort1.Camera, new Point3D(0, 0, -30), new Vector3D(0, 0, -190), new Vector3D(0, 1, 0), 800, 80, viewport.Viewport, null);
        }

        private void CenterCameraViewBN1_Click(object sender, RoutedEventArgs e)
        {
            // Each click zooms the main viewport by the same fixed step of 0.1.
            ViewPort1.Zoom(.1);
        }

        /// <summary>
        /// Posts the order id and the escaped setup name as query values, with the credentials
        /// form-encoded in the body. It blocks on .Result twice, for the response and for its body,
        /// and returns true when the lower-cased body contains "true": a body of "True" gives true,
        /// a body of "false" gives false. A null setup name, username or password is sent as an
        /// empty string.
        /// </summary>
        public bool PortalCoreApproveSetup(int caseId, string username, string password, string approvedSetup)
        {



            using (var client = new PortalCoreHttpClient())
            {


                return client.PostAsync("/api/Verify/ApproveOrder?order=" + caseId +
                "&approvedSetup=" + Uri.EscapeDataString(approvedSetup ?? string.Empty),
                new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { { "username", username ?? string.Empty }, { "password", password ?? string.Empty } })).Result.Content.ReadAsStringAsync().Result.ToLower().Contains(@"true");

            }
        }




        public bool PortalCoreReviseSetup(int caseId, string comments, string username, string password)
        {
            // Uri.EscapeDataString throws on null, so comments must be non-null; only the
            // credentials fall back to empty strings.
            string safeComment = Uri.EscapeDataString(comments);

            using (var client = new PortalCoreHttpClient())
            {


                // Same request shape and result test as PortalCoreApproveSetup, against the revise
                // route with the comment in the query.
                return client.PostAsync("/api/Verify/ReviseOrder?order=" + caseId +
               "&comment=" + safeComment,
               new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { { "username", username ?? string.Empty }, { "password", password ?? string.Empty } })).Result.Content.ReadAsStringAsync().Result.ToLower().Contains(@"true");

            }

        }




        /// <summary>
        /// Approval flow: notes are hidden, the doctor logs in, and after a Yes the order is
        /// approved with the last setup name. On success the order is locked with LockOrUnlock(0),
        /// the portal opens in the browser, finalization starts and the window is disabled behind a
        /// modal FinalizeMsg. Cancelling the login or answering No calls LockOrUnlock(3) instead.
        /// </summary>
        public async Task ApproveSetup(object sender, RoutedEventArgs e)
        {

            DalreMex.Modifications.Revisions.Instance.HideAllNotes();

            var doctorLogin = new DoctorLogin(this.MainViewModel.ModelStatus.Order, MainViewModel.CaseName);

            if (doctorLogin.ShowDialog() == true)
            {

                var approveMsg = MessageBox.Show("Are you sure you want to approve planning " + this.MainViewModel.ModelStatus.Order + ", and take you to your dashboard?", doctorLogin.DoctorID,
                    System.Windows.MessageBoxButton.YesNo);

                // Brings the main window back to the front after the message box closes.
                App.Current.MainWindow.Activate();

                if (approveMsg == MessageBoxResult.Yes)
                {

                    // The server result decides everything that follows; a false result skips the
                    // lock, browser and finalize steps.
                    bool success = OrderDto.ApproveOrder(MainViewModel.ProxyServerEncrypted, MainViewModel.ModelStatus.Order, doctorLogin.Txt_username,
                        doctorLogin.password_input_filed.Password, this.MainViewModel.LastSetupName);

                    if (success)
                    {
                        var Cls_Savehelper = new Cls_Savehelper();
                        await Cls_Savehelper.LockOrUnlock(0);

                        // TrimEnd('/') keeps the URL well formed: a portal address ending in "/"
                        // loses that slash before "?ApproveOrder=" and the Username value are
                        // appended.
                        Process.Start(string.Format("{0}?ApproveOrder={1}&Username={2}", Properties.Settings.Default.PortalAddress.TrimEnd('/'), this.MainViewModel.ModelStatus.Order, doctorLogin.Txt_username));
                        FinalizeMsg finalize = new FinalizeMsg();

                        var url = new Models.Tools.UrlObject(MainViewModel.PortalHost).GetNatPortalIP("/api/");
                        // There is no await on this call, so the method goes on to disable the
                        // window and show FinalizeMsg while finalization runs.
                        MainViewModel.exportControl.FinalizeAsync(url, this.MainViewModel.ModelStatus.Order, doctorLogin.Txt_username,
                            doctorLogin.password_input_filed.Password, "", true, "mock@mail.example");


                        // Every Grid directly inside winGrid except mainPanel is disabled and
                        // hidden. Every Grid inside mainPanel not named "winGrid" is only
                        // disabled, so the panel stays visible but no longer reacts to input.
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                        {
                            foreach (var child in mainWindow.winGrid.Children.OfType<Grid>().Where(c => !object.ReferenceEquals(c, mainWindow.mainPanel)))
                            {
                                child.IsEnabled = false;
                                child.Visibility = Visibility.Hidden;
                            }

                            foreach (var child in mainWindow.mainPanel.Children.OfType<Grid>().Where(o => o.Name != "winGrid"))
                            {
                                child.IsEnabled= false;
                            }
                        }

                        // ShowDialog blocks here until FinalizeMsg closes.
                        finalize.ShowDialog();

                    }

                    // This modeless window, owned by this window, opens after any Yes answer,
                    // whether or not the approval succeeded.
                    CaseApproveWindow window = new() { Owner = this };
                    window.Show();


                }
                else
                {
                    Cls_Savehelper cls_Savehelper = new Cls_Savehelper();
                    cls_Savehelper.LockOrUnlock(3);
                }
            }

            else
            {
                Cls_Savehelper cls_Savehelper = new Cls_Savehelper();
                cls_Savehelper.LockOrUnlock(3);
            }
        }


        /// <summary>
        /// Revision flow: same login and confirmation steps as ApproveSetup, but the doctor's
        /// comment text is sent back to the planner. On failure the order is unlocked with
        /// LockOrUnlock(3) and an error naming the order is shown. Every LockOrUnlock call here is
        /// awaited.
        /// </summary>
        public async void Button_Click_4(object sender, RoutedEventArgs e)
        {
            DalreMex.Modifications.Revisions.Instance.HideAllNotes();

            var doctorLogin = new DoctorLogin(this.MainViewModel.ModelStatus.Order, MainViewModel.CaseName);

            if (doctorLogin.ShowDialog() == true)
            {
                var msgVis = MessageBox.Show("Please provide feedback to transfer back to planner.\nRevision description:\n\n" + doctorLogin.txtComments.Text, doctorLogin.DoctorID,
                    System.Windows.MessageBoxButton.YesNo);
                App.Current.MainWindow.Activate();
                if (msgVis == MessageBoxResult.Yes)
                {

                    // If any launch argument's value is "showroom", the showroom proxy is used;
                    // otherwise the smile production proxy, with "/api/" appended in both cases.
                    var uri = App.GetArgs().ContainsValue("showroom") ? DtoHelper.ShowroomProductionProxy + "/api/" : DtoHelper.SmileProductionProxy + "/api/";
                    bool success = OrderDto.RevisionOrder(uri, MainViewModel.ModelStatus.Order, doctorLogin.txtComments.Text, doctorLogin.Txt_username,
                        doctorLogin.password_input_filed.Password);

                    if (success)
                    {

                        // On success the window is disabled as in ApproveSetup, with no browser
                        // launch and no CaseApproveWindow afterwards.
                        FinalizeMsg finalize = new FinalizeMsg();
                        var Cls_Savehelper = new Cls_Savehelper();
                        await Cls_Savehelper.LockOrUnlock(0);
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                        {
                            foreach (var child in mainWindow.winGrid.Children.OfType<Grid>().Where(c => !object.ReferenceEquals(c, mainWindow.mainPanel)))
                            {
                                child.IsEnabled = false;
                                child.Visibility = Visibility.Hidden;
                            }

                            foreach (var child in mainWindow.mainPanel.Children.OfType<Grid>().Where(o => o.Name != "winGrid"))
                            {
                                child.IsEnabled = false;
                            }
                        }

                        finalize.ShowDialog();

                    }
                    else
                    {
                        _ = await new Cls_Savehelper().LockOrUnlock(3);
                        MessageBox.Show($"Failed to revise planning {this.MainViewModel.ModelStatus.Order}.\nPlease try again or write to support");

                    }


                }
                else
                {
                    await new Cls_Savehelper().LockOrUnlock(3);
                }
            }
            else
            {
                await new Cls_Savehelper().LockOrUnlock(3);
            }
        }



        private void VersionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Notes are hidden as soon as the version value changes; SectionsSlider_PreviewMouseUp
            // loads them again when the mouse is released.
            DalreMex.Modifications.Revisions.Instance.HideAllNotes();
        }

        private void VersionSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Visuals are first collected and removed afterwards, because removing from
        /// ViewPort1.Children while it is being enumerated would throw. Visuals are matched by a
        /// substring of their attached name, and those without a name are skipped. An empty string
        /// matches every named visual.
        /// </summary>
        public void RemoveMeasurements(string contains)
        {
            var lst = new List<Visual3D>();
            foreach (var visual in ViewPort1.Children)
            {
                var name = AttachedProperties.GetName(visual);

                if (name != null && name.Contains(contains))
                {
                    lst.Add(visual);
                }
            }

            foreach (var h in lst)
            {
                ViewPort1.Children.Remove(h);
            }


        }

        private void UpdateSliderSize()
        {

        }

        /// <summary>
        /// The available size is winGrid's area minus the toolbar height, minus ApprovePanel's
        /// width whenever that panel is not collapsed. This size is used only when mainPanel is not
        /// visible, to size mainCanvas.
        /// </summary>
        public void MainAppWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {

            var mainWindowSize = new Size(winGrid.ActualWidth, winGrid.ActualHeight - toolBar.ActualHeight);
            if (ApprovePanel.Visibility != Visibility.Collapsed)
            {
                mainWindowSize.Width -= ApprovePanel.ActualWidth;
            }

            if (mainPanel.Visibility == Visibility.Visible)
            {
                try
                {
                    // Splits mainGrid into two side-by-side halves. With mainGrid at 1000×600,
                    // UpperSp and LowerSp become 494×594 and the custom viewports 500×594. Below
                    // 12 pixels of width, the computed width is negative, WPF rejects it with an
                    // exception, and the empty catch leaves the earlier sizes.
                    if (CustomLowerLeftVP == null || CustomLowerLeftVP.Visibility == Visibility.Collapsed)
                    {
                        mainPanel.Height = mainGrid.ActualHeight;
                        UpperSp.Width = mainGrid.ActualWidth / 2 - 6;
                        LowerSp.Width = mainGrid.ActualWidth / 2 - 6;
                        UpperSp.Height = mainGrid.ActualHeight - 6;
                        LowerSp.Height = mainGrid.ActualHeight - 6;

                        CustomUpperVP.Width = mainGrid.ActualWidth / 2;
                        CustomLowerVP.Width = mainGrid.ActualWidth / 2;
                        CustomUpperVP.Height = mainGrid.ActualHeight - 6;
                        CustomLowerVP.Height = mainGrid.ActualHeight - 6;
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                mainCanvas.Width = mainWindowSize.Width;
                mainCanvas.Height = mainWindowSize.Height;
            }




            // The slider size is updated only once the model is ready; the grid is redrawn on
            // every resize.
            if (_modelReady)
            {
                UpdateSliderSize();
            }

            UpdateGrid();
        }


        private void mainCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }


        /// <summary>
        /// Entering cross view minimizes and disables both note windows, shows the section slider
        /// and enables the cutting group and the OB/OJ checkbox.
        /// </summary>
        public void ShowCrossView()
        {
            DoctorNotesWn.Minimized = true;
            RevisionNotesWn.Minimized = true;
            DoctorNotesWn.IsEnabled = false;
            RevisionNotesWn.IsEnabled = false;
            SliderCrossView.Visibility = Visibility.Visible;

            cuttingGroup.IsEnabled = true;
            control.CbObOj.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Leaving cross view re-enables the note windows but leaves them minimized, then refreshes
        /// the view model with Update(false).
        /// </summary>
        public void HideCrossView()
        {
            DoctorNotesWn.IsEnabled = true;
            RevisionNotesWn.IsEnabled = true;

            SliderCrossView.Visibility = Visibility.Hidden;

            cuttingGroup.IsEnabled = false;
            control.CbObOj.Visibility = Visibility.Hidden;
            this.MainViewModel.Update(false);

        }



        private void SliderCrossView_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {

            RefLine.Visibility = Visibility.Hidden;
            // The slider value is shifted so that its middle maps to X = 0. For example, with
            // Maximum 60 a value of 40 cuts at X = 10 and a value of 30 cuts at X = 0.
            var newCut = (SliderCrossView.Value - (SliderCrossView.Maximum / 2));
            // Only the first CuttingPlaneGroup in the viewport is used; if there is none, nothing
            // is cut.
            var visualCuttingGroup = (CuttingPlaneGroup)ViewPort1.Children.FirstOrDefault(p => p.GetType() == typeof(CuttingPlaneGroup));
            if (visualCuttingGroup == null) return;
            visualCuttingGroup.CuttingPlanes.ElementAt(0).Position = new Point3D(newCut, 0, 0);

            // The overjet measure follows the cut only while the OB/OJ checkbox is checked.
            if (control.CbObOj.IsChecked == true)
            {
                this.OverJet.setXCoord(newCut);
            }

            visualCuttingGroup.ApplyCuttingPlanes(true);
        }

        /// <summary>
        /// On release, applies a changed version and then a changed section to the model, reloads
        /// revision notes and refreshes the navigation buttons. A null CurrVersion always counts as
        /// changed, and the (int) casts truncate the slider value.
        /// </summary>
        public void SectionsSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            ToggleButton.IsChecked = false;

            if (CurrVersion != VersionSlider.Value)
            {
                if (CurrVersion.HasValue)
                {
                    if (VersionSlider.Value < CurrVersion)
                    {
                        // A warning is shown only when moving to an earlier version while the
                        // current version is the last saved setup. For example, with CurrVersion
                        // 3, LastSetupName "Setup 3" and the slider moved to 2, answering No puts
                        // the slider back at 3 and leaves without touching the section.
                        if (("Setup " + CurrVersion.Value.ToString(CultureInfo.InvariantCulture) == this.MainViewModel.LastSetupName) && MessageBox.Show(@"If you change revisions your setup changes will be lost. Continue?", "Caution", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        {
                            VersionSlider.Value = CurrVersion.Value;
                            return;
                        }
                    }

                }

                // With cloud revisions, the view model handles the change and the method returns
                // early, so section moves, note reloading and button updates are skipped.
                if (CloudRevisions)
                {
                    CurrVersion = (int)VersionSlider.Value;
                    this.MainViewModel.RevisionChanged();
                    return;
                }
                else
                {
                    CurrVersion = (int)VersionSlider.Value;
                    if (this.MainViewModel != null)
                    {
                        this.MainViewModel.MoveTo(null, (int)VersionSlider.Value);

                        // At least one tooth visual must exist, since First throws otherwise. The
                        // revision is the setup whose key's second word parses to the version:
                        // "Setup 4" gives 4. Every key needs a space followed by a number, or the
                        // parse fails.
                        var toothVisual = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First();
                        var revision =
                        toothVisual.
                        ToothApiData.SetupList.FirstOrDefault(p =>
                        double.Parse(p.Key.Split(' ')[1]) == CurrVersion);
                        foreach (var wire in this.MainViewModel.WireData)
                        {
                            // Wire names containing "Upper" belong to the upper arch and all
                            // others to the lower. The arch's wires are removed even when this
                            // version has no matching setup, and in that case no wire is loaded
                            // for it.
                            var archType = wire.Name.Contains("Upper") ? Arches.Upper : Arches.Lower;
                            if (wire.SetupList != null)
                            {
                                var wireRevision = wire.SetupList.FirstOrDefault(p => p.Key == ("Setup " + CurrVersion));
                                this.MainViewModel.RemoveWires(archType);
                                if (wireRevision.Key != null)
                                {
                                    this.MainViewModel.LoadWire(wire, wireRevision.Key);
                                }
                            }
                        }


                        foreach (var toothVis in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
                        {
                            toothVis.LoadRevision(revision.Key);

                        }

                        // Every gum visual's LastGumSectionRefreshed is set to -1 before
                        // RefreshGum runs over BaseAllSections.
                        foreach (var GumV in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                        {
                            GumV.LastGumSectionRefreshed = -1;

                        }

                        this.MainViewModel.RefreshGum(BaseAllSections);
                        // The version is applied a second time, after wires, teeth and gums have
                        // been reloaded for it.
                        this.MainViewModel.MoveTo(null, (int)VersionSlider.Value);


                        // Shows the version, the user and the saved date from the first axis data
                        // entry. For CurrVersion 3 the first line reads "Setup: Setup 3". The
                        // indexer throws if that entry has no setup with this key.
                        SelectedVersionTB.Text = $"Setup: {"Setup " + CurrVersion.ToString()}\nUser: {this.MainViewModel.TootAxisData.First().SetupList["Setup " + CurrVersion.ToString()].UserName}" +
                            $"\nDate: {this.MainViewModel.TootAxisData.First().SetupList["Setup " + CurrVersion.ToString()].SavedDate}";
                    }
                }
            }

            // The section is compared against CurrSection, which is not updated in this method.
            if (CurrSection != SectionsSlider.Value)
            {
                if (this.MainViewModel != null)
                {
                    this.MainViewModel.MoveTo((int)SectionsSlider.Value);

                }
            }

            // Note handling runs only once Revisions is bound to a window: notes are reloaded,
            // every revision manipulator is removed from the viewport, and MovingVisual is
            // cleared.
            if (DalreMex.Modifications.Revisions.Instance._mainWindow != null)
            {
                DalreMex.Modifications.Revisions.Instance.HideAllNotes();
                DalreMex.Modifications.Revisions.Instance.LoadNotes();


                foreach (var revision in DalreMex.Modifications.Revisions.Instance.Where(result => result.Manipulator != null))
                {
                    ViewPort1.Children.Remove(revision.Manipulator);
                }

                DalreMex.Modifications.Revisions.Instance.MovingVisual = false;
            }

            UpdatePlayButtons();
        }

        /// <summary>
        /// Enables the four navigation buttons by position. Next and post are enabled below the
        /// maximum, previous and pre above zero, and all four are disabled while movetoPost is set.
        /// The view-only slider uses its own Value and Maximum; otherwise ModelStatus.Section is
        /// compared with the largest tick of SectionsSlider, which must have at least one tick.
        /// </summary>
        public void UpdatePlayButtons()
        {
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
            {
                if (!movetoPost)
                {
                    if (ViewOnlySectionsSlider.Value < ViewOnlySectionsSlider.Maximum)
                    {
                        NextAlignerButton.IsEnabled = true;
                        PostTreatmentButton.IsEnabled = true;
                    }
                    else
                    {
                        NextAlignerButton.IsEnabled = false;
                        PostTreatmentButton.IsEnabled = false;
                    }

                    if (ViewOnlySectionsSlider.Value > 0)
                    {
                        PreTreatmentButton.IsEnabled = true;
                        PrevAlignerButton.IsEnabled = true;
                    }
                    else
                    {
                        PreTreatmentButton.IsEnabled = false;

                        PrevAlignerButton.IsEnabled = false;

                    }

                }
                else
                {
                    NextAlignerButton.IsEnabled = false;
                    PostTreatmentButton.IsEnabled = false;
                    PreTreatmentButton.IsEnabled = false;
                    PrevAlignerButton.IsEnabled = false;
                }
            }
            else

            {
                if (!movetoPost)
                {
                    // With ticks 0 to 10, section 10 disables next and post and enables previous
                    // and pre; section 0 does the reverse.
                    if (this.MainViewModel.ModelStatus.Section < SectionsSlider.Ticks.Max())
                    {
                        NextAlignerButton.IsEnabled = true;
                        PostTreatmentButton.IsEnabled = true;
                    }
                    else
                    {
                        NextAlignerButton.IsEnabled = false;
                        PostTreatmentButton.IsEnabled = false;
                    }

                    if (this.MainViewModel.ModelStatus.Section > 0)
                    {
                        PreTreatmentButton.IsEnabled = true;
                        PrevAlignerButton.IsEnabled = true;
                    }
                    else
                    {
                        PreTreatmentButton.IsEnabled = false;

                        PrevAlignerButton.IsEnabled = false;

                    }

                }
                else
                {
                    NextAlignerButton.IsEnabled = false;
                    PostTreatmentButton.IsEnabled = false;
                    PreTreatmentButton.IsEnabled = false;
                    PrevAlignerButton.IsEnabled = false;
                }
            }
        }

        private void SliderCrossView_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void SliderCrossView_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }



        private void SliderCrossView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The origin and (0, 0, 5) project to the same screen point only when the camera looks
            // straight along Z, so the reference line is shown only in that front-on view.
            var _yMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 0)); //Center cut point
            var _refMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 5));
            if (_yMin != _refMin)
            {
                RefLine.Visibility = Visibility.Hidden;
            }
            else
            {
                RefLine.Visibility = Visibility.Visible;
            }
            // The line runs vertically through the cut at z = 0, spanning the cutting group's
            // height. For example, with SizeY 20 it goes from y = -10 to y = 10 at x = Value -
            // Maximum / 2.
            var X = HelixToolkit.Wpf.Visual3DHelper.FindBounds(cuttingGroup, new Transform3DGroup());

            var yMax = X.SizeY;
            var yMin = 0 - (yMax / 2);

            var cross = (SliderCrossView.Value - (SliderCrossView.Maximum / 2));
            var _Min = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(cross, yMin, 0));
            var _Max = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(cross, yMax / 2, 0));


            // If setting any endpoint throws, the line is hidden rather than left in a partial
            // state.
            try
            {
                RefLine.X1 = _Min.X;
                RefLine.X2 = _Max.X;
                RefLine.Y1 = _Min.Y;
                RefLine.Y2 = _Max.Y;
            }

            catch (Exception)
            {
                RefLine.Visibility = Visibility.Hidden;
            }

        }

        /// <summary>
        /// Repeats the PreviewMouseDown projection so the line follows the slider while dragging.
        /// Unlike PreviewMouseDown, this handler can hide the line but never shows it.
        /// </summary>
        private void SliderCrossView_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var _yMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 0)); //Center cut point
            var _refMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 5));
            if (_yMin != _refMin)
            {
                RefLine.Visibility = Visibility.Hidden;
            }
            var X = HelixToolkit.Wpf.Visual3DHelper.FindBounds(cuttingGroup, new Transform3DGroup());

            var yMax = X.SizeY;
            var yMin = 0 - (yMax / 2);

            var cross = (SliderCrossView.Value - (SliderCrossView.Maximum / 2));
            var _Min = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(cross, yMin, 0));
            var _Max = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(cross, yMax / 2, 0));

            try
            {
                RefLine.X1 = _Min.X;
                RefLine.X2 = _Max.X;
                RefLine.Y1 = _Min.Y;
                RefLine.Y2 = _Max.Y;
            }

            catch (Exception)
            {
                RefLine.Visibility = Visibility.Hidden;
            }

        }



        public void ViewPort1_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Runs only when the model is ready, the cross-section slider is visible, and the
            // camera looks straight along Z (same projection test as the slider handlers).
            if (_modelReady && SliderCrossView.Visibility == Visibility.Visible)
            {
                var _yMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 0)); //Center cut point
                var _refMin = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(0, 0, 5));
                if (_yMin == _refMin)
                {
                    // The view is snapped to front first so that the projected X span below
                    // matches the screen.
                    FrontViewBN_Click(null, null);
                    var X = HelixToolkit.Wpf.Visual3DHelper.FindBounds(cuttingGroup, new Transform3DGroup());


                    // The slider range is the cutting group's X extent, and the slider sits under
                    // its projection. With SizeX 60 the maximum is 60, the ends project from X =
                    // -30 and X = 30, and the value 30 leaves the cut at X = 0. The top margin is
                    // fixed at 42.
                    SliderCrossView.Maximum = X.SizeX;

                    var yMinTemp = (X.SizeX / 2);

                    var yMin = 0 - (yMinTemp);
                    var yMax = yMinTemp;

                    var _Min = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(yMin, 0, 0));
                    var _Max = HelixToolkit.Wpf.Viewport3DHelper.Point3DtoPoint2D(ViewPort1.Viewport, new Point3D(yMax, 0, 0));


                    SliderCrossView.Width = _Max.X - _Min.X;
                    SliderCrossView.Margin = new Thickness(_Min.X, 42, 0, 0);
                    SliderCrossView.Minimum = 0;
                    SliderCrossView.Value = X.SizeX / 2;
                }


            }

        }


        /// <summary>
        /// Names starting with "U" are handled in the upper custom viewport and all others in the
        /// lower one. Matching is by substring, so a name contained in longer names also removes
        /// those visuals. Only the first matching entry in Teeth is removed, then the measurement
        /// data is updated.
        /// </summary>
        public void RemoveToothMeassure(string _ToothName)
        {
            if (_ToothName.StartsWith("U"))
            {
                RemoveTooth(CustomUpperVP.ViewPort1, _ToothName);
                var tooth = CustomUpperVP.Teeth.FirstOrDefault(p => p.Name.Contains(_ToothName));
                if (tooth != null)
                    CustomUpperVP.Teeth.Remove(tooth);
            }
            else
            {
                RemoveTooth(CustomLowerVP.ViewPort1, _ToothName);
                var tooth = CustomLowerVP.Teeth.FirstOrDefault(p => p.Name.Contains(_ToothName));
                if (tooth != null)
                    CustomLowerVP.Teeth.Remove(tooth);
            }

            UpdateMeasureData();
        }

        /// <summary>
        /// Uses the same collect-then-remove pattern as RemoveMeasurements, but on the given
        /// viewport.
        /// </summary>
        private void RemoveTooth(HelixViewport3D _viewPort, string _name)
        {
            var lst = new List<Visual3D>();
            foreach (var visual in _viewPort.Children)
            {
                var name = AttachedProperties.GetName(visual);
                if (name != null && name.Contains(_name))
                {
                    lst.Add(visual);
                }
            }

            foreach (var h in lst)
            {
                _viewPort.Children.Remove(h);
            }


        }

        public void ViewPort1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ch1 keeps the first visual hit and is not replaced by later clicks, since it is set
            // only while it is null.
            var visual3D = ViewPort1.FindNearestVisual(e.GetPosition(ViewPort1));
            if (visual3D != null && ch1 == null)
            {
                ch1 = visual3D;
            }

            // mousePressed lets MouseMove tell a drag from a hover.
            mousePressed = true;
            // With Ctrl held in cross view with the OB/OJ measure on, the press sets the first
            // measurement point.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (CrossView && ShowObOjMeasure)
                {
                    OverJet.UpdatePoint(e.GetPosition(ViewPort1));
                }
            }
        }

        public void ViewPort1_MouseUp(object sender, MouseButtonEventArgs e)
        {

            // With Ctrl held, the release fixes the point and marks the second point as placed;
            // without Ctrl, any selection is dropped. mousePressed is cleared in both cases.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (CrossView && ShowObOjMeasure)
                {
                    OverJet.UpdatePoint(e.GetPosition(ViewPort1), false);
                    OverJet.Point2 = true;
                }
            }
            else
            {
                OverJet?.UnSelect();
            }

            mousePressed = false;
        }

        public void ViewPort1_MouseMove(object sender, MouseEventArgs e)
        {
            // With Ctrl held, dragging moves the point and refreshes the overbite and overjet
            // readouts, while hovering only highlights the nearest point. Releasing Ctrl drops the
            // selection.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (CrossView && ShowObOjMeasure && mousePressed == true)
                {
                    OverJet.UpdatePoint(e.GetPosition(ViewPort1));

                    ByteMeasures.OB.Text = OverJet.OverByteMeassure.ToString();
                    ByteMeasures.OJ.Text = OverJet.OverJetMeassure.ToString();
                }
                if (mousePressed == false)
                {
                    OverJet?.HighLightPoint(e.GetPosition(ViewPort1));
                }

            }
            else
            {
                OverJet?.UnSelect();
            }

        }



        /// <summary>
        /// Any key release drops the overjet selection and clears cntrlPressed. If UnSelect throws,
        /// the catch swallows it, and cntrlPressed keeps its old value because the assignment comes
        /// after the call.
        /// </summary>
        public void ViewPort1_KeyUp(object sender, KeyEventArgs e)
        {

            try
            {

                OverJet.UnSelect();
                cntrlPressed = false;
            }
            catch (Exception)
            {

            }


        }
    }
}

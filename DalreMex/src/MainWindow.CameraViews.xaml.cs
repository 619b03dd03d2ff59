/*
 * Drives the main window's 3D viewing: it downloads the case's model files through a cloud helper
 * when the window loads, centres the camera once both arches appear, and moves the camera to fixed
 * front, side, top, bottom, back and diagonal presets. Per-tooth start and end points are saved
 * to, and read back from, text files in a per-case temp folder, and LoadData rebuilds the upper
 * and lower measuring viewports from them. Playback through treatment sections is shared between
 * PlayBn_Click, PreTreatmentBn_Click and dispatcherTimer_Tick through the movetoPost flag and
 * MoveToPostDate: a click sets or clears the flag, and each timer tick advances one section while
 * it stays set. It also opens the treatment report window and saves the five-views grid as a PNG
 * image.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Input;
using System.Windows.Interop;
using System.Globalization;
using DalreMex.Extensions;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Timers;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using static DalreMex.View3DControl;
using Mindscape.Raygun4Net;
using System.Windows.Threading;
using DalreMex.Modeling;
using TorviLio;
using DigitalRune.Geometry;
using System.Windows.Shapes;
using Microsoft.Win32;
using CameraHelper = HelixToolkit.Wpf.CameraHelper;
using MessageBox = System.Windows.MessageBox;
using Visual3DHelper = HelixToolkit.Wpf.Visual3DHelper;
using WPF = FontAwesome.WPF;
using Galronex_WebDraw;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Switches the seven view and report buttons together. The default argument enables them,
        /// and passing false disables all of them, for example while nothing is loaded.
        /// </summary>
        private void EnableControls(bool enable = true)
        {
            RightViewBN.IsEnabled = enable;
            LeftViewBN.IsEnabled = enable;
            FrontViewBN.IsEnabled = enable;
            UpperViewBN.IsEnabled = enable;
            LowerViewBN.IsEnabled = enable;
            FiveViewsButton.IsEnabled = enable;
            ReportButton.IsEnabled = enable;
        }

        /// <summary>
        /// Fetches the report by the case's treatment id. A null result returns with no message,
        /// while an empty or near-empty text shows "No Report Found".
        /// </summary>
        private async void reportButton_Click(object sender, RoutedEventArgs e)
        {
            var getreport = await TheReport.GetReport(
                (string)MainViewModel.ModelStatus.CaseProperties["IOTreatmentid"]);
            if (getreport == null) return;

            // The report text is the exercises followed by the symbols, so if both are empty the
            // length check below stops here.
            string reports = getreport.Exercises + getreport.Symbols;

            if (reports.Length <= 0)
            {
                MessageBox.Show("No Report Found", "Galronex Viewer", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The length check above guarantees Last() has a character to read. Only one trailing
            // newline is removed.
            if (reports.Last() == '\n')
                reports = reports.Remove(reports.Length - 1);

            // Treats a text of a single visible character as no report. For example, "x\n" plus ""
            // becomes "x", which trims to length 1 and shows the message.
            if (reports.Trim().Length == 1)
            {
                MessageBox.Show("No Report Found", "Galronex Viewer", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                Report report = new Report(reports, getreport);
                // The interop helper gives the report window the main window's handle as its
                // owner, so the report is tied to this window.
                WindowHandler = new WindowInteropHelper(report);
                WindowHandler.Owner = _handle;
                // Sizes the report from the monitor's work area, less 160 wide and 75 high, and
                // pins it to the area's top-left. A 1920 by 1040 work area gives a 1760 by 965
                // window.
                Rect rect = Manager.GetMonitorInfo(_handle.MonitorFromWindow(2)).work;
                report.Width = rect.Width - 160;
                report.Height = rect.Height - 75;
                report.Left = rect.Left;
                report.Top = rect.Top;
                report.Show();
            }
            catch (Exception)
            {
                MessageBox.Show("No Report Found", "Galronex Viewer", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Order matters here: start points create the ToothWidth objects first, and end points
        /// only attach to a tooth already created with the same name, so an end point with no start
        /// point is dropped by the null-conditional call. Names starting with "U" go to the upper
        /// viewport and all others to the lower one. Measuring is switched on only after both
        /// passes and the report-box refresh.
        /// </summary>
        void LoadData()
        {
            LoadDictionaries();

            foreach (KeyValuePair<string, Point3D> keyValuePair in _startPoints)
            {
                ToothWidth toothWidth = new ToothWidth(keyValuePair.Key, keyValuePair.Value);
                if (keyValuePair.Key.StartsWith("U"))
                {
                    CustomUpperVP.Teeth.Add(toothWidth);
                }
                else
                {
                    CustomLowerVP.Teeth.Add(toothWidth);
                }
            }

            foreach (var keyValuePair in _endPoints)
            {
                if (keyValuePair.Key.StartsWith("U"))
                {
                    var tooth = CustomUpperVP.Teeth.FirstOrDefault(p => p.Name.Equals(keyValuePair.Key));
                    tooth?.SetEndPoint(CustomUpperVP.ViewPort1, keyValuePair.Value);
                }
                else
                {
                    var tooth = CustomLowerVP.Teeth.FirstOrDefault(p => p.Name.Equals(keyValuePair.Key));
                    tooth?.SetEndPoint(CustomLowerVP.ViewPort1, keyValuePair.Value);
                }
            }

            foreach (var teeth in Teeth)
            {
                tWindow.reportsBox.setButtonsImage(teeth.Name);
            }

            ShowMeasures = true;
            CustomUpperVP.Measuring = true;
            CustomLowerVP.Measuring = true;
        }

        void LoadDictionaries()
        {
            // Builds the same per-case temp folder that SaveData writes to, so saved points
            // round-trip between sessions.
            string path = System.IO.Path.GetTempPath() + @"\AViewer\" + caseid + @"\";

            string line;

            if (File.Exists(path + "StartPointsData.txt"))
            {
                System.IO.StreamReader file = new System.IO.StreamReader(path + "StartPointsData.txt");
                // Each line has the form SaveData writes, "[Name X,Y,Z]". Splitting on the space
                // gives "[Name" and "X,Y,Z]", and the brackets are trimmed. For example, "[U11
                // 1.5,-2,3.25]" yields the name U11 and the point (1.5, -2, 3.25). A line without
                // a space or with fewer than three numbers throws, and nothing here catches it.
                while ((line = file.ReadLine()) != null)
                {
                    string[] splitLine = line.Split(' ');
                    string[] coordsData = splitLine[1].TrimEnd(']').Split(',');
                    // Parsing with the invariant culture matches SaveData's formatting, so the
                    // decimal point reads the same under any system locale.
                    Point3D coords = new Point3D()
                    {
                        X = double.Parse(coordsData[0], CultureInfo.InvariantCulture),
                        Y = double.Parse(coordsData[1], CultureInfo.InvariantCulture),
                        Z = double.Parse(coordsData[2], CultureInfo.InvariantCulture)
                    };

                    string toothname = splitLine[0].TrimStart('[');

                    // Only names beginning with L or U are kept, and any other line is read but
                    // skipped.
                    if (toothname.StartsWith("L") || toothname.StartsWith("U"))
                        _startPoints.Add(toothname, coords);
                }
                file.Close();
            }

            // End points are parsed the same way. If either file is missing, its dictionary keeps
            // whatever it already holds.
            if (File.Exists(path + "EndPointsData.txt"))
            {
                System.IO.StreamReader file = new System.IO.StreamReader(path + "EndPointsData.txt");
                while ((line = file.ReadLine()) != null)
                {
                    string[] splitLine = line.Split(' ');
                    string[] coordsData = splitLine[1].TrimEnd(']').Split(',');
                    Point3D coords = new Point3D()
                    {
                        X = double.Parse(coordsData[0], CultureInfo.InvariantCulture),
                        Y = double.Parse(coordsData[1], CultureInfo.InvariantCulture),
                        Z = double.Parse(coordsData[2], CultureInfo.InvariantCulture)
                    };

                    string toothname = splitLine[0].TrimStart('[');
                    if (toothname.StartsWith("L") || toothname.StartsWith("U"))
                        _endPoints.Add(toothname, coords);
                }
                file.Close();
            }
        }

        /// <summary>
        /// Saves the measured data in text files.
        /// </summary>
        public void SaveData()
        {
            // Writes one start line and one end line per tooth, in the same order and the
            // bracketed invariant-culture format that LoadDictionaries parses. WriteAllLines
            // replaces any existing file, and throws if the case folder does not exist.
            var teeth = Teeth;
            string path = System.IO.Path.GetTempPath() + @"\AViewer\" + caseid + @"\";
            var startPoints = new List<string>();
            var endPoints = new List<string>();

            foreach (var tooth in teeth)
            {
                startPoints.Add(string.Format(CultureInfo.InvariantCulture, "[{0} {1},{2},{3}]", tooth.Name, tooth.StartPoint.X,
                    tooth.StartPoint.Y, tooth.StartPoint.Z));
                endPoints.Add(string.Format(CultureInfo.InvariantCulture, "[{0} {1},{2},{3}]", tooth.Name, tooth.EndPoint.X,
                    tooth.EndPoint.Y, tooth.EndPoint.Z));
            }
            System.IO.File.WriteAllLines(path + "StartPointsData.txt", startPoints);
            System.IO.File.WriteAllLines(path + "EndPointsData.txt", endPoints);
        }

        /// <summary>
        /// Retrieve the files available for download from the azure service.
        /// </summary>
        public void DownloadFiles()
        {
            // Lists the case's cloud files asynchronously. All handling of the list happens in the
            // continuation below.
            CloudHelper2 cloudHelper2 = new CloudHelper2(caseid, this);

            Task<List<CloudData>> files = cloudHelper2.GetCloudFiles();

            string cbctPartialFileName = "1 C U";

            // The continuation is not tied to the window's thread, so every UI change inside it
            // goes through Dispatcher.Invoke.
            files.ContinueWith(data =>
            {
                // A null file list is fatal: in automatic processing the error is queued first,
                // then a message is shown and the process exits with code 1.
                if (data.Result == null)
                {
                    if (AutomaticProces)
                        ReportToQueue("Error Loading Files");
                    MessageBox.Show("Error Loading Files");
                    Environment.Exit(1);
                }

                Dispatcher.Invoke(() =>
                {
                    LoadingBar.IsIndeterminate = true;
                    LoadingBar.Visibility = Visibility.Visible;
                });


                // The progress total leaves out files whose names contain the partial name,
                // because those are never downloaded here. With files of 10, 20 and a matching one
                // of 500, TotalBites is 30.
                TotalBites = data.Result.Where(p => !p.Name.Contains(cbctPartialFileName)).Sum(p => p.Size);
                DownloadedBites = 0;
                FilesToDownload.Clear();

                foreach (CloudData cloud in data.Result)
                {
                    // A matching file is kept in _cbctCloudData, and the LoadCbct button is shown
                    // so it can be loaded on demand instead of downloaded now.
                    if (cloud.Name.Contains("1 C U"))
                    {
                        _cbctCloudData = cloud;
                        Dispatcher.Invoke(() =>
                        {
                            LoadCbct.Visibility = Visibility.Visible;
                        });
                        continue;
                    }

                    // Added on the window's thread, where Progress sums the list while earlier files report.
                    Dispatcher.Invoke(() => FilesToDownload.Add(cloud));
                    // A download is started for each remaining file in list order. Completion and
                    // progress arrive through the helper, not through this loop.
                    cloudHelper2.DownloadFile(cloud);
                }
                // With nothing to download (a new case: a 3Shape import) no download progress ever loads the case.
                if (FilesToDownload.Count == 0)
                    Dispatcher.Invoke(LoadAllFilesDelayed);
            });
        }

        /// <summary>
        /// Starts the case download as soon as the window has loaded.
        /// </summary>
        private void GalronexWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DownloadFiles();
        }


        /// <summary>
        /// Saves an image of the five-views grid as a PNG. A cancelled dialog returns without
        /// writing, and FileMode.Create replaces an existing file of the same name.
        /// </summary>
        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog
            {
                FileName = "GalleryView",
                DefaultExt = ".png",
                Filter = "Images (.png)|*.png"
            };
            var result = sfd.ShowDialog();

            if (result != true)
                return;

            var stream = new FileStream(sfd.FileName, FileMode.Create);
            PrintView.SaveAsPng(PrintView.GetImage(Galronex5ViewsGrid), stream);
            stream.Close();
        }


        /// <summary>
        /// Zoom to both models if are visible in the viewport when the first blob download ends.
        /// </summary>
        /// <param name="blob">The last blob downloaded.</param>
        void cloudHelper_CloudBlockBlobDownloaded(TheModel blob)
        {
            // Runs after each model download. _centered makes the zoom happen only once for the
            // case.
            if (_centered)
                return;

            var visibleModels = MainViewModel.FilterVisibleModels();

            // visualAdded makes sure the upper and lower models are added to the cutting-plane
            // group only once, the first time an upper model exists. First throws if the viewport
            // has no CuttingPlaneGroup child.
            if (!visualAdded && MainViewModel.UpperModel != null)
            {
                visualAdded = true;
                var model3D =
                    ViewPort1.Children.First(p => p.GetType() == typeof(CuttingPlaneGroup)) as CuttingPlaneGroup;

                if (model3D != null)
                {
                    model3D.Children.Add(MainViewModel.UpperModel);
                    model3D.Children.Add(MainViewModel.LowerModel);
                }
            }

            // Volume models are excluded, so the camera only zooms once a visible upper and a
            // visible lower surface model are both present.
            visibleModels = visibleModels.Where(p => p.ModelType != GarroLix.Tools.ModelTypes.Cbct).ToList();

            if (visibleModels.Any(p => p.Arch == GarroLix.Tools.Arches.Upper))
            {
                if (visibleModels.Any(p => p.Arch == GarroLix.Tools.Arches.Lower))
                {
                    _centered = true;
                    CameraHelper.ZoomExtents(ViewPort1.Camera, ViewPort1.Viewport, 800);
                }
            }
        }


        public DateTime MoveToPostDate { get; set; }

        public bool Aligner { get; set; }

        /// <summary>
        /// Advances playback by one section per tick while movetoPost is set, waiting at least 300
        /// ms after the previous step. If the last step was 200 ms ago, the tick returns without
        /// moving.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (!movetoPost)
                return;

            int timeBetweenSteps = 300;

            if (!ViewPort1.GalronexScreenVisuals().OfType<BaseGalronexVisual3D>().Any())
                timeBetweenSteps = 300;

            if (DateTime.Now - MoveToPostDate < new TimeSpan(0, 0, 0, 0, timeBetweenSteps))
                return;

            MoveToPostDate = DateTime.Now;
            // The timer is stopped during the step and started again at the end, so the next
            // interval counts from after the step's work.
            dispatcherTimer.Stop();

            // The view-only slider advances one unit at a time, while the main slider jumps to the
            // next tick mark. Reaching either slider's maximum ends playback and restores the play
            // icon.
            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
            {
                if (ViewOnlySectionsSlider.Value == ViewOnlySectionsSlider.Maximum)
                {
                    movetoPost = false;
                    PlayImage.Icon = WPF.FontAwesomeIcon.Play;
                    PlayButtonNewUI.ActiveCanvas = (Canvas) Application.Current.FindResource("playActive");
                    UpdatePlayButtons();
                }
                else
                {
                    ViewOnlySectionsSlider.Value++;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    MainViewModel.Update();
                }
            }
            else
            {
                if (SectionsSlider.Value == SectionsSlider.Maximum)
                {
                    movetoPost = false;
                    PlayImage.Icon = WPF.FontAwesomeIcon.Play;
                    PlayButtonNewUI.ActiveCanvas = (Canvas) Application.Current.FindResource("playActive");
                    UpdatePlayButtons();
                }
                else
                {
                    try
                    {
                        // Finds the next tick after the current value. With ticks {0, 5, 10} and a
                        // value of 5, the index is 1 and the slider moves to 10. A value that is
                        // not a tick gives index -1, which moves the slider to the first tick. Any
                        // exception leaves the slider where it is, and the timer is still
                        // restarted below.
                        var ticks = SectionsSlider.Ticks.OrderBy(p => p).ToList();
                        var index = ticks.IndexOf(SectionsSlider.Value);
                        SectionsSlider.Value = ticks.ElementAt(index + 1);
                        MainViewModel.something_change = true;

                        MainViewModel.MoveTo((int) SectionsSlider.Value, null, null, null, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            dispatcherTimer.Start();
        }

        /// <summary>
        /// Copies the model status's base setting into the checkbox only when the two differ, so an
        /// unchanged value does not rewrite the checkbox.
        /// </summary>
        private void modelstatus_ShowBaseChanged(bool value)
        {
            if (control.ShowBaseCb.IsChecked != value)
                control.ShowBaseCb.IsChecked = value;
        }

        /// <summary>
        /// Subscribes this window to the model status's base and section changes. The LoadCbct
        /// button is shown when every listed model is an STL, which includes an empty model list.
        /// </summary>
        public void cloudHelper_CloudBlobListDownloaded(FileList list)
        {
            if (MainViewModel != null && MainViewModel.ModelStatus != null)
            {
                MainViewModel.ModelStatus.ShowBaseChanged += modelstatus_ShowBaseChanged;
                MainViewModel.ModelStatus.SectionChanged += modelstatus_SectionChanged;
            }

            if (!list.Models.Any(p => p.ModelType != GarroLix.Tools.ModelTypes.Stl))
            {
                Dispatcher.Invoke(() =>
                {
                    LoadCbct.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// Keeps CurrSection and the section slider in step with the section the model status
        /// reports.
        /// </summary>
        private void modelstatus_SectionChanged(double value)
        {
            CurrSection = value;

            SectionsSlider.Value = value;
        }

        /// <summary>
        /// Maps the selected view to its camera preset. Passing -1 as the arch argument makes
        /// ShowArchs leave the arch opacities untouched. Any isolation is undone after every view
        /// change, including values not handled by the switch.
        /// </summary>
        private void View3DControl1_ViewChanged(Views SelectedView)
        {
            switch (SelectedView)
            {
                case Views.FrontView:
                    FrontView(ViewPort1, 800, -1);
                    break;
                case Views.LeftView:
                    LeftView(800, -1);
                    break;
                case Views.RightView:
                    RightView(800, -1);
                    break;
                case Views.LowerRightView:
                    LowerRightView(ViewPort1);
                    break;
                case Views.LowerLeftView:
                    LowerLeftView(ViewPort1);
                    break;
                case Views.BackView:
                    BackView(ViewPort1);
                    break;
                case Views.Center3D:
                    Center3D(ViewPort1);
                    break;
            }

            MainViewModel.UndoIsolation();
        }

        /// <summary>
        /// Stops playback and returns to the first section on whichever slider is showing. The
        /// view-only slider is only reset when it is not already at 0.
        /// </summary>
        public void PreTreatmentBn_Click(object sender, RoutedEventArgs e)
        {
            movetoPost = false;

            if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
            {
                if (ViewOnlySectionsSlider.Value != 0)
                {
                    ViewOnlySectionsSlider.Value = 0;
                    ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                    // RefreshGum ignores the loop variable, so it runs once for each
                    // BaseGalronexVisual3D with the same arguments.
                    foreach (var visual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                    {
                        MainViewModel.RefreshGum(true);
                    }
                }
            }
            else
                MainViewModel.MoveTo(0, null, null, null, true);

            UpdatePlayButtons();

            if (ViewPort1.SelectedTooth != null)
            {
                // The cast applies before the multiplication, so a CurrentViewOnlySection of 2.7
                // passes 2 × 100 = 200.
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int) CurrentViewOnlySection*100);
            }
        }

        /// <summary>
        /// Stops playback and moves the models to section 0, using the MoveTo overload with a third
        /// argument of true.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            movetoPost = false;
            MainViewModel.MoveTo(0, null, true);
        }

        /// <summary>
        /// Toggles playback. Pausing only clears the flag, so the next tick returns early.
        /// </summary>
        private void PlayBn_Click(object sender, RoutedEventArgs e)
        {
            MainViewModel.something_change = true;

            if (movetoPost)
            {
                movetoPost = false;
                PlayImage.Icon = WPF.FontAwesomeIcon.Play;
                PlayButtonNewUI.ActiveCanvas = (Canvas) Application.Current.FindResource("playActive");
            }
            else
            {
                // When starting from the last section, playback first rewinds to 0 on whichever
                // slider is in use, so play restarts from the beginning.
                if (ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    if (ViewOnlySectionsSlider.Value == ViewOnlySectionsSlider.Maximum)
                    {
                        ViewOnlySectionsSlider.Value = 0;
                        ViewOnlySectionsSlider_PreviewMouseUp(null, null);
                        foreach (var visual3D in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                        {
                            MainViewModel.RefreshGum(true);
                        }
                    }
                }
                else
                {
                    // Compares the model status's section with the largest tick mark, not with the
                    // slider's own value.
                    if (MainViewModel.ModelStatus.Section == SectionsSlider.Ticks.Max())
                        MainViewModel.MoveTo(0);
                }


                dispatcherTimer.Stop();

                movetoPost = true;
                // Stamping the start time delays the first step by the 300 ms minimum, instead of
                // stepping on the very next tick.
                MoveToPostDate = DateTime.Now;
                dispatcherTimer.Start();

                PlayImage.Icon = WPF.FontAwesomeIcon.Pause;
                PlayButtonNewUI.ActiveCanvas = (Canvas) Application.Current.FindResource("pauseActive");
            }

            UpdatePlayButtons();

            if (ViewPort1.SelectedTooth != null)
            {
                NewUpdateDistalMesialValues(ViewPort1.SelectedTooth, (int) CurrentViewOnlySection * 100);
            }
        }

        /// <summary>
        /// Makes sure both arch checkboxes are checked, then shows the front view with arch mode 0,
        /// which sets both opacities to 100.
        /// </summary>
        public void FrontViewBN_Click(object sender, RoutedEventArgs e)
        {
            if (control.ViewLowerCb.IsChecked == false)
                control.ViewLowerCb.IsChecked = true;
            if (control.ViewUpperCb.IsChecked == false)
                control.ViewUpperCb.IsChecked = true;
            ShowMainScreen();
            FrontView(ViewPort1, 800, 0);
        }

        /// <summary>
        /// The main layout and the views grid are mutually exclusive. The tWindow window is also
        /// hidden when returning to the main layout.
        /// </summary>
        public void ShowMainScreen()
        {
            GalronexMainGrid.Visibility = Visibility.Visible;
            Galronex5ViewsGrid.Visibility = Visibility.Collapsed;
            tWindow.Hide();
        }

        /// <summary>
        /// Show5Views and Show3Views use the same grid and differ only in whether the lower row of
        /// views is shown.
        /// </summary>
        public void Show5Views()
        {
            GalronexMainGrid.Visibility = Visibility.Collapsed;
            Galronex5ViewsGrid.Visibility = Visibility.Visible;
            FiveViewsLowerGrid.Visibility = Visibility.Visible;
        }

        public void Show3Views()
        {
            GalronexMainGrid.Visibility = Visibility.Collapsed;
            Galronex5ViewsGrid.Visibility = Visibility.Visible;
            FiveViewsLowerGrid.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Applies the arch mode, then looks along negative Z with Y up at the centre of the
        /// cutting group's bounds, after zooming to that centre. In automatic processing, a
        /// single-arch request (showArc above 0) changes the opacities but leaves the camera where
        /// it is.
        /// </summary>
        public void FrontView(HelixViewport3D viewport, int animationTime = 800, int showArc = 0)
        {
            ShowArchs(showArc);

            if (showArc > 0 && AutomaticProces)
                return;

            
            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            CameraHelper.ZoomExtents(ViewPort1.Camera, viewport.Viewport, myModelBounds.GetCenter(), 40, 600);

            Vector3D LookDir1 = new Vector3D(0, 0, -1);
            Vector3D up1 = new Vector3D(0, 1, 0);
            CameraHelper.ChangeDirection(ViewPort1.Camera, LookDir1, up1, animationTime, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        /// <summary>
        /// Arch mode -1 changes nothing, and 1 hides the lower arch (opacity 0) while making sure
        /// the upper arch is checked. Any other positive value hides the upper arch and makes sure
        /// the lower one is checked. Zero or any other negative value, such as -2, turns both bases
        /// on and sets both opacities to 100.
        /// </summary>
        private void ShowArchs(int arch)
        {
            if (arch == -1)
                return;

            if (arch > 0)
            {
                if (arch == 1)
                {
                    control.LowerOpacitySlider.Value = 0;

                    if (control.ViewUpperCb.IsChecked == false)
                        control.ViewUpperCb.IsChecked = true;
                }
                else
                {
                    control.UpperOpacitySlider.Value = 0;

                    if (control.ViewLowerCb.IsChecked == false)
                        control.ViewLowerCb.IsChecked = true;
                }
            }
            else
            {
                if (AutomaticProces)
                {
                    control.LowerOpacitySlider.Value = 100;
                    control.UpperOpacitySlider.Value = 100;
                }

                Wheel.UpperBase = true;
                Wheel.LowerBase = true;
                Wheel.UpdateBases();
                control.LowerOpacitySlider.Value = 100;
                control.UpperOpacitySlider.Value = 100;
            }
        }

        /// <summary>
        /// Shows the main layout and turns to the left view with both arches visible.
        /// </summary>
        private void LeftViewBN_Click(object sender, RoutedEventArgs e)
        {
            ShowMainScreen();
            LeftView(800, 0);
        }

        /// <summary>
        /// Looks along negative X with Y up at the bounds centre. It follows the same arch-mode and
        /// automatic-processing rules as FrontView, but without the zoom step.
        /// </summary>
        public void LeftView(int animationTime = 800, int showarchs = 0)
        {
            ShowArchs(showarchs);

            if (showarchs > 0 && AutomaticProces)
                return;

            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            Vector3D LookDir1 = new Vector3D(-1, 0, 0);
            Vector3D up1 = new Vector3D(0, 1, 0);
            CameraHelper.ChangeDirection(ViewPort1.Camera, LookDir1, up1, animationTime, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        private void RightViewBN_Click(object sender, RoutedEventArgs e)
        {
            ShowMainScreen();
            RightView(800, 0);
        }

        /// <summary>
        /// Mirror of LeftView that looks along positive X.
        /// </summary>
        internal void RightView(int animationTime = 800, int showArchs = 0)
        {
            ShowArchs(showArchs);

            if (showArchs > 0 && AutomaticProces)
                return;

            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            Vector3D LookDir1 = new Vector3D(1, 0, 0);
            Vector3D up1 = new Vector3D(0, 1, 0);
            CameraHelper.ChangeDirection(ViewPort1.Camera, LookDir1, up1, animationTime, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        /// <summary>
        /// Collapses the side panels and the custom measuring viewports and shows the main viewport
        /// grid. The upper custom viewport is only collapsed when the lower one exists.
        /// </summary>
        public void CheckVisibility()
        {
            mainPanel.Visibility = Visibility.Collapsed;
            lowerPanel.Visibility = Visibility.Collapsed;

            if (CustomLowerVP != null)
            {
                CustomLowerVP.Visibility = Visibility.Collapsed;
                CustomUpperVP.Visibility = Visibility.Collapsed;
            }

            MainVPGrid.Visibility = Visibility.Visible;

            ShowControls(true);
        }
        
        /// <summary>
        /// Runs both upper movement-table handlers before switching to the main layout and the top
        /// view.
        /// </summary>
        public void UpperViewBN_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsUpperBn_Click(sender, e);
            BarTableOfMovementsUpperBn_Click(sender, e);
            ShowMainScreen();
            UpperView();
        }

        /// <summary>
        /// Hides the lower arch, makes sure the upper arch is checked, and looks along positive Y
        /// with Z as up at the bounds centre.
        /// </summary>
        internal void UpperView(int animationTime = 800)
        {
            control.LowerOpacitySlider.Value = 0;

            if (control.ViewUpperCb.IsChecked == false)
                control.ViewUpperCb.IsChecked = true;

            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            Vector3D LookDir1 = new Vector3D(0, 1, 0);
            Vector3D up1 = new Vector3D(0, 0, 1);
            CameraHelper.ChangeDirection(ViewPort1.Camera, LookDir1, up1, animationTime, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        
        /// <summary>
        /// Runs both lower movement-table handlers before switching to the main layout and the
        /// bottom view.
        /// </summary>
        public void LowerViewBN_Click(object sender, RoutedEventArgs e)
        {
            TableOfMovementsLowerBn_Click(sender, e);
            BarTableOfMovementsLowerBn_Click(sender, e);
            ShowMainScreen();
            LowerView();
        }

        /// <summary>
        /// Hides the upper arch, makes sure the lower arch is checked, and looks along negative Y
        /// with negative Z as up, so the lower arch is seen from the opposite side to UpperView.
        /// </summary>
        internal void LowerView(int animationTime = 800)
        {
            control.UpperOpacitySlider.Value = 0;

            if (control.ViewLowerCb.IsChecked == false)
                control.ViewLowerCb.IsChecked = true;

            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            Vector3D LookDir1 = new Vector3D(0, -1, 0);
            Vector3D up1 = new Vector3D(0, 0, -1);
            CameraHelper.ChangeDirection(ViewPort1.Camera, LookDir1, up1, animationTime, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        private void MiddleLeftViewBN_Click(object sender, RoutedEventArgs e)
        {
            LowerLeftView(ViewPort1);
        }

        /// <summary>
        /// Turns the main camera diagonally between negative X and negative Z with Y up. It uses a
        /// fixed 165 argument and no bounds centre, unlike the axis-aligned views.
        /// </summary>
        private void LowerLeftView(HelixViewport3D viewport)
        {
            CameraHelper.ChangeDirection(ViewPort1.Camera, new Vector3D(-1, 0, -1), new Vector3D(0, 1, 0), 800, 165,
                viewport.Viewport);
        }

        /// <summary>
        /// Mirror of LowerLeftView between positive X and negative Z. It moves the camera of the
        /// viewport that is passed in.
        /// </summary>
        private void LowerRightView(HelixViewport3D viewport)
        {
            CameraHelper.ChangeDirection(viewport.Camera, new Vector3D(1, 0, -1), new Vector3D(0, 1, 0), 800, 165, viewport.Viewport);
        }

        /// <summary>
        /// Looks along positive Z, opposite to FrontView, at the bounds centre with Y up.
        /// </summary>
        private void BackView(HelixViewport3D viewport)
        {
            Rect3D myModelBounds = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);

            CameraHelper.ChangeDirection(ViewPort1.Camera, new Vector3D(0, 0, 1), new Vector3D(0, 1, 0), 800, 0, ViewPort1.Viewport, myModelBounds.GetCenter(), 190);
        }

        /// <summary>
        /// Turns to the lower-right diagonal view without changing layout or arch visibility.
        /// </summary>
        private void MiddleRightViewBN_Click(object sender, RoutedEventArgs e)
        {
            LowerRightView(ViewPort1);
        }

    }
}

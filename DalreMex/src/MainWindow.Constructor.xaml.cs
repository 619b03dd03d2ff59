/*
 * Builds the main viewer window. The constructor gathers launch settings from App, the command
 * line, the application settings and marker files placed next to the executable. From these it
 * picks the portal exporter, any batch jobs, the branding and which controls stay visible. Most
 * optional controls are collapsed first and shown again only when a flag, portal or marker asks
 * for it, so later steps override earlier ones. Once MainViewModel exists it loads patient images
 * and revisions and becomes the DataContext, while a background task polls the case's temp folder
 * to drive the download progress bars. Any exception during construction is logged, shown to the
 * user unless a batch job runs, the lock file is removed and the process ends with exit code 1.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using Accord.Video.FFMPEG;
using DalreMex.CustomUIs;
using DalreMex.Helpers;
using DalreMex.ManualAligners;
using DalreMex.Modeling;
using DalreMex.Networks;
using DalreMex.Prospects;
using DalreMex.Tools;
using DalreMex.Toolset;
using GarroTor.Portals;
using GarroLix;
using GarroLix.Common;
using GarroLix.Dto;
using GarroLix.Dto.Json;
using GarroLix.Enums;
using GarroLix.Requests;
using GarroLix.Responses;
using GarroLix.Shared;
using GarroLix.Shared.Export.Versions;
using GarroLix.Tools;
using TorviLio;
using DigitalRune.Geometry;
using geometry3Sharp;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using RP.Math;
using Ionic.Zip;
using Microsoft.Win32;
using FileMode = System.IO.FileMode;
using Point = System.Windows.Point;
using ThreadState = System.Threading.ThreadState;
using VideoCodec = Accord.Video.FFMPEG.VideoCodec;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Colors = System.Windows.Media.Colors;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// -1 means no case. The constructor ends the process with exit code 0 when caseid is still
        /// -1 after every source has been read. The test-video setting fills in its test case id
        /// only while the value is -1.
        /// </summary>
        public int caseid = -1;
        /// <summary>
        /// Starts at 1 and changes only when a command-line argument carries an ApprovalLevel
        /// value.
        /// </summary>
        public int approvalLevel = 1;
        public string PatientName = "";
        public double CameraWidth = 165;
        private bool _showOriginalBases = true;
        private string _toothName = "";
        /// <summary>
        /// Keyed by arch. The constructor adds one empty list for Upper and one for Lower, so
        /// lookups by either arch find an entry after construction. Adding either key a second time
        /// would throw, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        public IDictionary<Arches, List<string>> internal_visible_teeth_in_movement_bar =new Dictionary<Arches, List<string>>();
        /// <summary>
        /// Holds one SequencingProtocol per arch. Both entries are created in the constructor,
        /// right after InitializeComponent.
        /// </summary>
        private IDictionary<Arches, SequencingProtocol> sequencingProtocol=new Dictionary<Arches, SequencingProtocol>();
        bool update_protocol = true;

        public List<CloudData> FilesToDownload { get; set; } = new List<CloudData>();
        private readonly GalronexLog _logger = GalronexLog.Instance;
        public string LogoFileName = "";
        public double CurrentViewOnlySection { get; set; } = -1;
        private double patientPhotoHeight = 200;

       

        /// <summary>
        /// Its Tick handler, dispatcherTimer_Tick, runs on the UI thread. The handler is wired and
        /// the timer started before InitializeComponent, so the first ticks can happen once the
        /// dispatcher processes its queue.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer dispatcherTimer =
            new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Gates the background polling task started near the end of the constructor. When this
        /// turns false the task leaves its loop at the next check, which comes within about a
        /// second because of the sleep at the end of each pass.
        /// </summary>
        private bool downloadingTimer = true;

        /// <summary>
        /// Set as a field initializer, so it already holds the folder of the running assembly when
        /// the constructor body starts. The custom UI file is looked up in this folder.
        /// </summary>
        public string AssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Order matters throughout. The timer and language are set up before InitializeComponent.
        /// Named controls are touched only after InitializeComponent. MainViewModel must exist
        /// before patient images, revisions, the DataContext and the polling task use it. Nothing
        /// is retried: every failure ends in the single catch at the bottom, which closes the
        /// process.
        /// </summary>
        public MainWindow()
        {
            _logger.Log($"starting Viewer", LoggingLevel.FATAL);
            edit_mode = false;
            tag_visibility = false;
            _cbctCloudData = null;
           
            _loadingCbct = false;
            Expert = true;
            MoveToPostDate = DateTime.Now;
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // A zero interval puts no delay between ticks, so the handler is queued again each
            // time the dispatcher gets to it.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0);
            _logger.Log($"Configuring Language", LoggingLevel.FATAL);
            SetLanguageDictionary();
            _logger.Log($"Starting Dispatcher Timer", LoggingLevel.FATAL);
            dispatcherTimer.Start();
            try
            {
                _logger.Log($"Initialize Components", LoggingLevel.FATAL);
                // Creates all the named controls used below. Touching any of them before this call
                // would fail with a null reference.
                InitializeComponent();
                VersionNumberTb.Text = "Version: (" + GetCurrentVersion() + ")";
                sequencingProtocol.Add(Arches.Upper,new SequencingProtocol());
                sequencingProtocol.Add(Arches.Lower, new SequencingProtocol());
                internal_visible_teeth_in_movement_bar.Add(Arches.Upper, new List<string>());
                internal_visible_teeth_in_movement_bar.Add(Arches.Lower, new List<string>());
                // caseid and PatientName come from App first. Command-line handling and the
                // test-video setting below may still change caseid.
                caseid = App.Caseid;
                PatientName = App.PatientName;
                var portalName = PortalsTools.GetPortalFromString(App.Portal);
                CaseMetaData meta = new CaseMetaData() {CaseNumber = caseid,PatientName = PatientName};
                if (_alignExporter!=null && _alignExporter.IsPrintJob && portalName != PortalName.Softsmile)
                {
                    portalName = PortalName.Cloudadvertising;
                }
                // For one hard-coded case id the portal is forced to a fixed PortalName value,
                // whatever App.Portal says.
                if (caseid == 20116141)
                    portalName = PortalName.Align;
                // The resolved portal chooses both the model exporter and the client portal
                // configuration. The exporter gets the case number and patient name as metadata.
                // The configuration's MouseButtonsInverted later decides which mouse button
                // rotates the view.
                _modelExport = PortalsTools.GetPortalExporter(portalName,meta, false, App.UserId);
                _portalConfig = PortalsTools.GetGalronexClientPortal(portalName, caseid, App.UserId);
                LoadAttachments();
                // App.OldUI picks one of two layouts. Both are set up before the shared visibility
                // defaults below are applied.
                if(App.OldUI)
                    DisplayOldUI();
                else
                {
                    InitializeNewUI();
                }
                // FindResource throws when a key is missing. That would send construction to the
                // catch block and end the process.
                RevisionNotesWn.NoteTitle = this.FindResource("RevisionNotes").ToString();
                LabNotesWn.NoteTitle = this.FindResource("LaboratoryNotes").ToString();
                DoctorNotesWn.NoteTitle = this.FindResource("DoctorNotes").ToString();
                _logger.Log($"Load Attachements", LoggingLevel.FATAL);
                // The metadata is overridden on DependencyObject, so it reaches every tooltip in
                // the process. Int32.MaxValue milliseconds is about 24.8 days, which keeps a
                // tooltip open until the pointer leaves.
                ToolTipService.ShowDurationProperty.OverrideMetadata(
                    typeof(DependencyObject), new FrameworkPropertyMetadata(Int32.MaxValue));
                // ActualWidth and ActualHeight stay 0 until a layout pass has run. The main panel
                // is therefore sized to the grid only if layout has already happened by this
                // point.
                if (mainGrid.ActualWidth != 0 && mainGrid.ActualHeight != 0)
                {
                    mainPanel.Width = mainGrid.ActualWidth;
                    mainPanel.Height = mainGrid.ActualHeight;
                }
                // Start of the visibility defaults: optional panels, warnings, admin panels and
                // buttons are hidden here. Later steps reveal them only for the matching flag,
                // portal or marker file.
                AttachmentOptionsBorder.Visibility = System.Windows.Visibility.Collapsed;
                VersionsExpander.IsExpanded = false;
                LiveReloadText.Visibility = System.Windows.Visibility.Collapsed;
                CaseProgress.Visibility = System.Windows.Visibility.Collapsed;
                MenuGrid.Visibility = System.Windows.Visibility.Collapsed;
                SavedBorder.Visibility = System.Windows.Visibility.Collapsed;
                IPROldWarning.Visibility = System.Windows.Visibility.Collapsed;
                IPRWelteraDoctorWarning.Visibility = System.Windows.Visibility.Collapsed;
                AdminPanel.Visibility = System.Windows.Visibility.Collapsed;
                AdminPanel2.Visibility = System.Windows.Visibility.Collapsed;
                AdminPanel3.Visibility = System.Windows.Visibility.Collapsed;
                AdminPanel4.Visibility = System.Windows.Visibility.Collapsed;
                control.OcclusogramImage.Visibility = System.Windows.Visibility.Collapsed;
                ReviseSetupControl.CoupleBn.Visibility = System.Windows.Visibility.Collapsed;
                SelectedToothTb.Visibility = System.Windows.Visibility.Collapsed;
                SelectedToothTextTb.Visibility = Visibility.Collapsed;
                SelectedToothSpeedTb.Visibility = Visibility.Collapsed;
                SelectedToothLastAlignerSpeedTb.Visibility = Visibility.Collapsed;
                IPRPanel.Visibility = Visibility.Collapsed;
                PrecisionModeCb.Visibility = Visibility.Collapsed;
                ConvertToAlignersBn.Visibility = Visibility.Collapsed;
                ExpertBarTableOfMovementsGrid.Visibility = Visibility.Collapsed;
                ExpertBarTableOfMovementsTb.Visibility = Visibility.Collapsed;
                ResetSequenceDataBn.Visibility = Visibility.Collapsed;
                HighlightBarsBn.Visibility = Visibility.Collapsed;
                ShowSequencingProtocolsButton.Visibility = Visibility.Collapsed;
                PrintBarEnabledCb.Visibility = Visibility.Collapsed;
                gumTagCb.Visibility = Visibility.Collapsed;
                ToothObjectivesTableBorder.Visibility = Visibility.Collapsed;
                control.ShowCbctBone.Visibility = Visibility.Collapsed;
                control.ShowCbctRoot.Visibility = Visibility.Collapsed;
                RevisionsStackPanel.IsEnabled = false;
                // A null gesture leaves no mouse gesture bound to zoom extents in the main
                // viewport.
                ViewPort1.ZoomExtentsGesture = null;
                // The revise-setup control works on the same Viewport instance as the main 3D
                // view, so its edits act on what the main view shows.
                ReviseSetupControl.Viewport = ViewPort1.Viewport;
                // Controls stay disabled from here on; nothing later in the constructor re-enables
                // them.
                EnableControls(false);
                // The same connection string is handed to ThreeShapeImport and to MainViewModel.
                string arcedConnectionString = Tools.Tools.ArcadStorageConnectionString;
                _logger.Log($"Reading Command Line Arguments", LoggingLevel.FATAL);
                // Argument 0 is the program path. The block therefore runs only when at least one
                // real argument exists, and the loop skips the first entry.
                if (Environment.GetCommandLineArgs().Length > 1)
                {
                    _logger.Log($@"There are {Environment.GetCommandLineArgs().Length} command line arguments",
                        LoggingLevel.FATAL);
                    // Each argument is tested against every keyword on its own, case-insensitively
                    // through ToLower. One argument containing several keywords starts several
                    // jobs; for example, text holding both exportvideo and calcgums creates a
                    // VideoExporter and a GumCalculator.
                    foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
                    {
                        _logger.Log(arg, LoggingLevel.FATAL);
                        _logger.Log("Checking for approvallevel", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("approvallevel="))
                        {
                            // 14 is the length of "ApprovalLevel=". The cut starts right after
                            // that key, found case-insensitively. Example:
                            // "open?caseid=5&ApprovalLevel=3&x=1" leaves "3&x=1", unescaping keeps
                            // it, the cut at '&' leaves "3", and approvalLevel becomes 3.
                            var remove = arg.Remove(0, arg.IndexOf("ApprovalLevel=", StringComparison.OrdinalIgnoreCase) + 14);
                            remove = Uri.UnescapeDataString(remove);
                            if (remove.Contains("&"))
                            {
                                remove = remove.Remove(remove.IndexOf("&"));
                            }

                            // Anything that is not a plain integer makes int.Parse throw.
                            // Construction then goes to the catch block and the process exits with
                            // code 1.
                            approvalLevel = int.Parse(remove);
                        }
                        _logger.Log("Checking for spcialty role", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("usertype="))
                        {
                            // 9 is the length of "UserType=". The remainder is unescaped and cut
                            // at the first '&' the same way as for the approval level. Example:
                            // "UserType=Ortho%20Lab" yields "Ortho Lab".
                            var remove = arg.Remove(0, arg.IndexOf("UserType=", StringComparison.OrdinalIgnoreCase) + 9);
                            remove = Uri.UnescapeDataString(remove);
                            if (remove.Contains("&"))
                            {
                                remove = remove.Remove(remove.IndexOf("&"));
                            }
                            SpecialtyRole = remove.Trim();
                        }

                        _logger.Log("Checking for export video", LoggingLevel.FATAL);
                        // Video export works on all sections: BaseAllSections is set before the
                        // exporter is built from this window.
                        if (arg.ToLower().Contains("exportvideo"))
                        {
                            BaseAllSections = true;
                            VideoExporter = new VideoExporter(this);
                            // Each batch job (video export, aligner export, gum calculation, 3D
                            // scan import) calls DeleteCrash right after it is created.
                            DeleteCrash();
                        }
                        _logger.Log("Checking for export aligners", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("exportaligners"))
                        {
                            _alignExporter = new AlignExporter(this);
                            DeleteCrash();
                        }

                        _logger.Log("Checking for failed aligners repair", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("failedrepair"))
                        {
                            // Only sets a flag; no job object is created for this keyword.
                            _failedRepair = true;
                        }



                        _logger.Log("Checking for calc Gums", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("calcgums"))
                        {
                            _gumCalculator = new GumCalculator(this);
                            DeleteCrash();
                        }

                        _logger.Log("Checking for 3Shape Import", LoggingLevel.FATAL);
                        if (arg.ToLower().Contains("threeshapeimport"))
                        {
                            _logger.Log("starting 3Shape Import ", LoggingLevel.FATAL);
                            // The importer receives caseid as it stands before the next line
                            // assigns a fixed value.
                            _threeShapeImport = new ThreeShapeImport(this, caseid, arcedConnectionString);
                            caseid = 2050819;
                            DeleteCrash();
                        }
                    }
                    _logger.Log("Just finished processing Command Line Args", LoggingLevel.FATAL);
                }
                BackToOld.Visibility = Visibility.Collapsed;
                // Portal names are compared exactly and case-sensitively. These portals hide both
                // the new-UI logo and the powered-by canvas.
                if (App.Portal == "alinio" || App.Portal == "inalign")
                {
                    LogoNewUI.Visibility = System.Windows.Visibility.Collapsed;
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (App.CustomPortal?.PoweredByLogo != null)
                {
                    // A custom portal with its own powered-by logo swaps the drawn canvas for an
                    // image.
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    PowerByImage.Visibility = System.Windows.Visibility.Visible;
                    // The logo path is a relative URI, so it is resolved against the application
                    // rather than as a file system path.
                    PowerByImage.Source = new BitmapImage(new Uri(App.CustomPortal.PoweredByLogo, UriKind.Relative));
                }
                if (App.Portal == "clearcaps")
                {
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                    // The icon is read from an application resource stream and decoded into the
                    // window icon.
                    var stream = Application.GetResourceStream(new Uri("favicon_CAPSure 3D.ico",
                        UriKind.RelativeOrAbsolute)).Stream;
                    Icon = BitmapFrame.Create(stream);
                }
                if (App.Portal == "candidco")
                {
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (App.Portal == "fortis")
                {
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (App.Portal == "aliwel")
                {
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                if (App.Portal == "aspendental")
                {
                    PowerByCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                // Matches by substring and only for the Doctor role, so other roles on this portal
                // keep the back-to-old-UI button state set above.
                if (App.Portal.Contains("heysmile") && App.UserRole == "Doctor")
                {
                    BackToOld.Visibility = System.Windows.Visibility.Collapsed;
                }
                // A second round of defaults: revise-setup tools, version controls, section and
                // approve panels, notes windows and undo/redo start hidden or disabled.
                ReviseSetupControl.Visibility = Visibility.Collapsed;
                SelectedToothViewsGrid.Visibility = Visibility.Collapsed;

                StatusPanel.Visibility = Visibility.Collapsed;
                VersionSlider.Visibility = Visibility.Collapsed;
                SetupRevisionLabel.Visibility = Visibility.Collapsed;
                SelectedVersionTB.Visibility = Visibility.Collapsed;
                control.ShowBaseCb.Visibility = Visibility.Collapsed;
                control.ShowBracketsCb.Visibility = Visibility.Collapsed;
                SectionPanel.Visibility = Visibility.Collapsed;
                ApprovePanel.Visibility = Visibility.Collapsed;
                control.CbShowGrid.Visibility = Visibility.Collapsed;
                control.CbObOj.Visibility = Visibility.Collapsed;
                control.CbCrossView.Visibility = Visibility.Collapsed;
                LabNotesWn.Visibility = System.Windows.Visibility.Collapsed;
                RevisionNotesWn.Visibility = System.Windows.Visibility.Collapsed;
                SaveToothAxisBn.Visibility = Visibility.Collapsed;
                BoltonPanel.Visibility = System.Windows.Visibility.Collapsed;
                CheckPointGrid.Visibility = Visibility.Collapsed;
                RedoBn.IsEnabled = false;
                UndoBn.IsEnabled = false;
                UndoBn.Visibility = Visibility.Collapsed;
                RedoBn.Visibility = Visibility.Collapsed;
                AddtagTooth.Visibility = Visibility.Collapsed;
                AddBarBtn.Visibility = Visibility.Collapsed;
                EditReferenceBackPoints.Visibility = Visibility.Visible;
                // Built as an absolute URI from the assembly folder, so the image loads whatever
                // the current working directory is.
                CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location),"Images/flat20r.png"),UriKind.Absolute));
                CheckPointActive = true;
                SetupRevisionPanel.Visibility = Visibility.Collapsed;
                PenetrateLessBn.Visibility = Visibility.Hidden;
                PenetrateMoreBn.Visibility = Visibility.Hidden;
                ScaleXBn.Visibility = Visibility.Hidden;
                ScaleYBn.Visibility = Visibility.Hidden;
                ScaleZBn.Visibility = Visibility.Hidden;
                ControlsVisibility.ShowFrontViewControls(Visibility.Hidden);
                ControlsVisibility.ShowSideViewControls(Visibility.Hidden);
                ControlsVisibility.ShowOcclusalViewControls(Visibility.Hidden);
                // Dispatcher.Invoke called from the UI thread runs the delegate right away.
                // Thread.Sleep(500) therefore holds the constructor on the UI thread for half a
                // second before the cameras panel collapses and its grid row switches to sizing by
                // content.
                Dispatcher.Invoke(new Action(() =>
                                  {
                                      Thread.Sleep(500);
                                      CamerasPanel.Visibility = Visibility.Collapsed;
                                      // With GridUnitType.Auto the value 1 is ignored; the row
                                      // takes the height of its content.
                                      CamerasPanelGrid.Height= new GridLength(1,GridUnitType.Auto);
                            })
                          );
                caseid = App.Caseid;
                PatientName = App.PatientName;

                bool testing;
                // TryParse accepts only "True" or "False", in any case and with surrounding
                // whitespace. Any other text leaves test video export off.
                if (bool.TryParse(Properties.Settings.Default.TestVideoExport, out testing))
                {
                    if (testing)
                    {
                        // The configured test case id is used only when no case id came from App;
                        // a real case id is kept.
                        if (caseid == -1) caseid = Properties.Settings.Default.TestCaseID;
                        BaseAllSections = true;
                        VideoExporter = new VideoExporter(this);
                    }
                }
                // Set once the batch jobs are known, so a later failure in a batch run ends without the dialog below.
                AutomaticProces = _alignExporter != null || VideoExporter != null || _gumCalculator != null || _threeShapeImport!=null;

                // Test mode is on when a file named Test exists in the working path or the Testing
                // setting is on. The assembly folder is checked for the same marker further down.
                if (File.Exists(Path.Combine(Utils.GetWorkingPath, "Test")) ||
                    Properties.Settings.Default.Testing)
                {
                    Test = true;
                }

                if (Properties.Settings.Default.CheckForUpdate)
                {
                    // DoCheckForUpdate gets the case id and patient name packed in a RegistryData
                    // as its start parameter. The constructor does not wait for it.
                    Thread newThread = new Thread(DoCheckForUpdate);
                    newThread.Start(new RegistryData {CaseId = caseid, PatientName = PatientName});
                }
                _logger.Log($"Opening case {caseid}", LoggingLevel.FATAL);
                _logger.Log($"Load Cache", LoggingLevel.FATAL);
                // The cache is loaded before MainViewModel is created.
                LoadCached();
                // The view model gets the connection string and case id. The object initializer
                // hands it this window before any of its loading methods run.
                MainViewModel = new MainViewModel(arcedConnectionString, caseid, this) {mainWindow = this};
                PatientImagesStackPanelGeneral.Visibility = Visibility.Collapsed;
                // Patient images load here, even though the general images panel has just been
                // collapsed.
                MainViewModel.LoadPatientImages();
                // Marker files act only by their presence next to the executable; their content is
                // not read, except for RGB.log and CustomUI.inf further down. A Basic marker hides
                // the advanced tooth and bracket editing controls.
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Basic")))
                {
                    ApprovePanel1.SetupMovementsExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MovementsConstraintsSp.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.ReapplyBracketBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AlignBracketAndToothToWireBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AlignBracketToWireBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MoveToothOnSurfaceCb.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.WireBracketTorquePanel.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.WireBracketMesialDistalPanel.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MoveToothWithBracketCb.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.ReapplyToothBn.Visibility = Visibility.Collapsed;
                    ModifyArchForm.Visibility = Visibility.Collapsed;
                    ShowAxisBn.Visibility = Visibility.Collapsed;
                }
                // These catalog, jig, stripping and trim-line controls are hidden on every path
                // through the constructor.
                ReviseSetupControl.ImportArcadJigBn.Visibility = Visibility.Collapsed;
                EditSectionsBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.LoadBracketFromCatalogBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.SaveBracketToCatalogBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.CloneLastAlignerBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.UndoStripBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.AddStripperBn.Visibility = Visibility.Collapsed;
                ReviseSetupControl.StripBn.Visibility = Visibility.Collapsed;
                ExportTrimLineBn.Visibility = Visibility.Collapsed;
                // An Aligner marker turns aligner mode on and unticks the wire checkbox.
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Aligner")))
                {
                    Aligner = true;
                    control.ShowWireCb.IsChecked = false;
                }
                // Runs after the Aligner flag is settled, so the aligner controls match it.
                ShowHideAlignerControls();
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Test")))
                {
                    Test = true;
                }
                _logger.Log($"Check for Company's Personalization", LoggingLevel.FATAL);
                // Arcad is reset here, and only the default branding branch below sets it back to
                // true. Without that branch the axis buttons are hidden further down.
                Arcad = false;
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Australia.log")))
                {
                    Australia = true;
                }

                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Textures.log")))
                {
                    GenerateTextures = true;
                }

                // A Revision.log marker makes the version slider and setup-revision controls
                // visible again after the defaults hid them.
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Revision.log")))
                {
                    SetupRevisionLabel.Visibility = Visibility.Visible;
                    SelectedVersionTB.Visibility = Visibility.Visible;
                    VersionSlider.Visibility = Visibility.Visible;
                    SetupRevisionPanel.Visibility = Visibility.Visible;
                }

                // The branding markers form one else-if chain, so only the first match applies.
                // For example, with both Smilefast.log and DO.log present, only the first branch
                // runs. When no marker matches, the custom UI file, then App.CustomPortal, then
                // the default branding is used.
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Smilefast.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/smilefast-logo.png", UriKind.Relative));
                    LogoImage.Stretch = Stretch.UniformToFill;
                    Title = "Brightwell Virtual Setup Interface";
                    LogoFileName = "Smilefast.Log";
                    ForegroundColor(Colors.White);
                    // This branding turns Expert off. No later step sets Expert back to true;
                    // later steps can only turn it off as well.
                    Expert = false;
                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DO.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/Digital Ortho Logo.png", UriKind.Relative));
                    LogoImage.Stretch = Stretch.UniformToFill;
                    Title = "Marlow Virtual Setup Interface";
                    LogoFileName = "DO.Log";
                    Expert = true;
                }

                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PDIBS.log")))
                {
                    LogoImage.Source =new BitmapImage(new Uri("Images/PDIBS-logo-small.png", UriKind.Relative));
                    LogoImage.Stretch=Stretch.Uniform;
                    LogoFileName = "PDIBS.Log";
                    // The third argument is the angle in degrees; 90 runs the gradient from top to
                    // bottom. The same brush recipe is applied to the status bar, window grid,
                    // approve panel and controls panel.
                    StatusBar1.Background = new LinearGradientBrush(Color.FromRgb(246, 122, 32), Color.FromRgb(235, 96, 37), 90.0);
                    winGrid.Background=new LinearGradientBrush(Color.FromRgb(246, 122, 32), Color.FromRgb(235, 96, 37), 90.0);
                    ApprovePanel.Background=new LinearGradientBrush(Color.FromRgb(246, 122, 32), Color.FromRgb(235, 96, 37), 90.0);
                    controlsPanel.Background = new LinearGradientBrush(Color.FromRgb(246, 122, 32), Color.FromRgb(235, 96, 37), 90.0);
                    Title = "Quenby Virtual Setup Interface";
                }

                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "InBrace.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/inbracelogo.jpg", UriKind.Relative));
                    LogoImage.Stretch = Stretch.Uniform;
                    LogoImage.Width = 245;
                    LogoFileName = "InBrace.Log";
                    StatusBar1.Background = new LinearGradientBrush(Color.FromRgb(162, 211, 122), Color.FromRgb(62, 120, 60), 90.0);
                    winGrid.Background = new LinearGradientBrush(Color.FromRgb(162, 211, 122), Color.FromRgb(62, 120, 60), 90.0);
                    ApprovePanel.Background = new LinearGradientBrush(Color.FromRgb(162, 211, 122), Color.FromRgb(62, 120, 60), 90.0);
                    controlsPanel.Background = new LinearGradientBrush(Color.FromRgb(162, 211, 122),
                        Color.FromRgb(62, 120, 60), 90.0);
                    LeftVpText.Foreground = new SolidColorBrush(Colors.White);
                    RightVpText.Foreground = new SolidColorBrush(Colors.White);
                    Title = "Tarrant Virtual Setup Interface";
                    TestSP.Visibility = Visibility.Collapsed;

                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ModonticsGP.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/ModonticsLogo.png", UriKind.Relative));
                    Title = "Halsey Virtual Setup Interface";
                    LogoFileName = "ModonticsGP.Log";
                    ForegroundColor(Colors.White);
                    ApprovePanel1.SetupMovementsExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AttachmentsGalleryExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.WireBracketMesialDistalGrid.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.WireBracketTorqueGrid.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AlignBracketToWireBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AlignBracketAndToothToWireBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.ReapplyToothBn.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.ExtractToothSP.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AdvancedOptionsExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MovementsConstraintsSp.Visibility = Visibility.Collapsed;
                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ModonticsOrtho.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/ModonticsLogo.png", UriKind.Relative));
                    Title = "Halsey Virtual Setup Interface";
                    ForegroundColor(Colors.White);
                    LogoFileName = "ModonticsOrtho.Log";
                    ApprovePanel1.ResetAllToothTransformationsBn.Visibility = Visibility.Collapsed;
                    ApprovePanel1.MovePlaneWithTeethCb.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AttachmentsGalleryExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.AdvancedOptionsExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MovementsConstraintsSp.Visibility = Visibility.Collapsed;
                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ModonticsLab.log")) || (Assembly.GetExecutingAssembly().FullName.ToLower().Contains("lab")))
                {
                    // This branch is also chosen when the assembly's full name contains "lab" in
                    // any case, even without the marker file, provided no earlier marker matched.
                    LogoImage.Source = new BitmapImage(new Uri("Images/ModonticsLogo.png", UriKind.Relative));
                    Title = "Halsey Virtual Setup Interface";
                    ForegroundColor(Colors.White);
                    LogoFileName = "ModonticsLab.Log";
                    // The lab variant sets LabVersion, turns Expert off and hides the left panel,
                    // report and view buttons, and several viewer checkboxes.
                    LabVersion = true;
                    Expert = false;
                    LeftPanel.Visibility = Visibility.Collapsed;
                    ReportButton.Visibility = Visibility.Collapsed;
                    SideBySideBn.Visibility = Visibility.Collapsed;
                    FiveViewsButton.Visibility = Visibility.Collapsed;
                    control.ShowSuperImposeCb.Visibility = Visibility.Collapsed;
                    control.ShowWireCb.Visibility = Visibility.Collapsed;
                    control.CbCrossView.Visibility = Visibility.Collapsed;
                    control.ToothSymmetryModeCb.Visibility = Visibility.Collapsed;
                    control.CbShowGrid.Visibility = Visibility.Collapsed;
                    control.OcclussogramCb.Visibility = Visibility.Collapsed;
                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ClearCaps.log")))
                {
                    Title = "Ostrey Virtual Setup Interface";
                    // The icon comes from the same application resource that the matching portal
                    // branch above uses.
                    var stream = Application.GetResourceStream(new Uri("favicon_CAPSure 3D.ico",UriKind.RelativeOrAbsolute)).Stream;
                    Icon = BitmapFrame.Create(stream);
                    SendVideoBtn.Visibility = Visibility.Visible;
                    LogoFileName = "ClearCaps.Log";
                    toolBar.Background = new SolidColorBrush(Colors.White);
                    // Using the same colour at both ends gives a flat fill through a gradient
                    // brush.
                    StatusBar1.Background = new LinearGradientBrush(Color.FromRgb(245, 217, 228), Color.FromRgb(245, 217, 228), 90);
                    winGrid.Background = new LinearGradientBrush(Color.FromRgb(245, 217, 228), Color.FromRgb(245, 217, 228), 90);
                    ApprovePanel.Background = new LinearGradientBrush(Color.FromRgb(245, 217, 228), Color.FromRgb(245, 217, 228), 90);
                    controlsPanel.Background = new LinearGradientBrush(Color.FromRgb(245, 217, 228), Color.FromRgb(245, 217, 228), 90);
                    TopMenuDeleteImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-06.png", UriKind.Relative));
                    TopMenuInfoImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-03.png", UriKind.Relative));
                    // NaN is WPF's Auto value, so each icon sizes to its new image instead of a
                    // fixed height.
                    TopMenuInfoImage.Height = double.NaN;
                    TopMenuAddImage.Source= new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-12.png", UriKind.Relative));
                    TopMenuSaveImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-04.png", UriKind.Relative));
                    TopMenuSaveImage.Height = double.NaN;
                    TopMenuExportImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-07.png", UriKind.Relative));
                    TopMenuModifyArchImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-02.png", UriKind.Relative));
                    TopMenuModifyArchImage.Height = double.NaN;
                    TopMenuShowAxisImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-08.png", UriKind.Relative));
                    TopMenuShowAxisImage.Height = double.NaN;
                    TopMenuGalleryImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-11.png", UriKind.Relative));
                    TopMenuGalleryImage.Height = double.NaN;
                    TopMenuReportImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-01.png", UriKind.Relative));
                    TopMenuReportImage.Height = double.NaN;
                    TopMenuFrontImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Top Menu Icons-10.png", UriKind.Relative));
                    TopMenuFrontImage.Height = double.NaN;
                    ReviseSetupControl.ToothMovementsUpDownImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-01.png", UriKind.Relative));
                    ReviseSetupControl.ToothMovementsLeftRightImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-06.png", UriKind.Relative));
                    ReviseSetupControl.ToothMovementsFrontBackImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-04.png", UriKind.Relative));
                    ReviseSetupControl.ToothMovementsRotateImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-05.png", UriKind.Relative));
                    ReviseSetupControl.ToothMovementsTiltImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-02.png", UriKind.Relative));
                    ReviseSetupControl.ToothMovementsTorqueImage.Source = new BitmapImage(new Uri("Images/ClearCaps/Tooth Movements-03.png", UriKind.Relative));
                    // The accent colour is parsed from a hex string with ColorConverter. A new
                    // brush is created for each control that uses it.
                    ReviseSetupControl.AttachmentsGalleryExpander.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    ReviseSetupControl.AttachmentsGalleryExpander.FontSize = 14;
                    ReviseSetupControl.ToothMovementsExpander.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    ReviseSetupControl.ToothMovementsExpander.FontSize = 14;
                    ReviseSetupControl.AdvancedOptionsExpander.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    ReviseSetupControl.AdvancedOptionsExpander.FontSize = 14;
                    ApprovePanel1.SetupMovementsExpander.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    ApprovePanel1.SetupMovementsExpander.FontSize = 14;
                    SelectedToothViewsTb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    SelectedToothViewsTb.FontSize = 14;
                    ReviseSetupControl.ScaleXTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ScaleYTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ScaleZTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ResetAlignerTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ResetAlignerTb.FontSize = 14;
                    ReviseSetupControl.ResetAlignerTb.Text = "Reset Movement";
                    ReviseSetupControl.OverrideAfterAlignersCb.Foreground = Brushes.Black;
                    ReviseSetupControl.OverrideAfterAlignersCb.FontSize = 14;
                    ReviseSetupControl.SameAsNextTb.Foreground = Brushes.Black;
                    ReviseSetupControl.SameAsNextTb.FontSize = 14;
                    ReviseSetupControl.EditToothSpeedTb.Foreground = Brushes.Black;
                    ReviseSetupControl.EditToothSpeedTb.FontSize = 14;
                    ReviseSetupControl.ExtractToothBn.Foreground = Brushes.Black;
                    ReviseSetupControl.ExtractToothBn.FontSize = 14;
                    ReviseSetupControl.ReapplyToothTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ReapplyToothTb.FontSize = 14;
                    ReviseSetupControl.UndoTransformationTb.Foreground = Brushes.Black;
                    ReviseSetupControl.UndoTransformationTb.FontSize = 14;
                    ReviseSetupControl.ResetTransformationTb.Foreground = Brushes.Black;
                    ReviseSetupControl.ResetTransformationTb.FontSize = 14;
                    ReviseSetupControl.AddStrippingToolTb.Foreground = Brushes.Black;
                    ReviseSetupControl.AddStrippingToolTb.FontSize = 14;
                    ReviseSetupControl.StripTb.Foreground = Brushes.Black;
                    ReviseSetupControl.StripTb.FontSize = 14;
                    ReviseSetupControl.UndoStripTb.Foreground = Brushes.Black;
                    ReviseSetupControl.UndoStripTb.FontSize = 14;
                    ReviseSetupControl.SetAttachmentOnTb.Foreground = Brushes.Black;
                    ReviseSetupControl.SetAttachmentOnTb.FontSize = 14;
                    SelectedToothTextTb.Foreground = Brushes.Black;
                    SelectedToothSpeedTb.Foreground = Brushes.Black;
                    SelectedToothTranslationSpeedTb.Foreground = Brushes.Black;
                    SelectedToothRotationSpeedTb.Foreground = Brushes.Black;
                    SelectedToothRotationTb.Foreground = Brushes.Black;
                    SelectedToothAngulationTb.Foreground = Brushes.Black;
                    SelectedToothTorqqueTb.Foreground = Brushes.Black;
                    SelectedToothLastAlignerSpeedTb.Foreground= Brushes.Black;
                    UpperMaxSpeedTb.Foreground = Brushes.Black;
                    LowerMaxSpeedTb.Foreground = Brushes.Black;
                    // An alpha of 0 makes the background fully transparent, so the parent's
                    // background shows through.
                    SelectedToothNumbersBorder.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    IprAtSectionBorder.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    StatusTb.Foreground= Brushes.Black;
                    // FindResource throws when the key is missing. The 'as Style' cast yields null
                    // if the resource exists but is not a Style.
                    PlayButton.Style = this.FindResource("ClearCapsButtonsStyle") as Style;
                    PlayButton.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    PlayImage.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    AfterSectionBn.Style = this.FindResource("ClearCapsButtonsStyle") as Style;
                    AfterSectionBn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    AfterSectionImage.Foreground= new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    PostBn.Style = this.FindResource("ClearCapsButtonsStyle") as Style;
                    PostBn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    PostImage.Foreground= new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    PreBn.Style = this.FindResource("ClearCapsButtonsStyle") as Style;
                    PreBn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    PreImage.Foreground= new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    BeforeSectionBn.Style = this.FindResource("ClearCapsButtonsStyle") as Style;
                    BeforeSectionBn.BorderBrush= new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    BeforeSectionImage.Foreground= new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    SectionsTb.Foreground = Brushes.Black;
                    // The section counter label is renamed for this branding.
                    SectionsTb.Text = "Caps: ";
                    // These brushes are stored in fields and not applied to any control at this
                    // point.
                    TickNormalForeground=Brushes.Black;
                    TickAccentForeground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    LeftVpText.Foreground = Brushes.Black;
                    IPRSectionsAtTb.Foreground = Brushes.Black;
                    IPRText.Foreground=Brushes.Black;
                    // A second ForegroundColor call, so black is the colour in effect for this
                    // branding.
                    ForegroundColor(Colors.Black);
                    SelectedToothViewsTb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    SelectedToothViewsTb.FontSize=14;
                    RotationBn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    RotationBn.FontSize = 14;
                    RotationBn.Background=Brushes.White;
                    AngulationBn.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    AngulationBn.FontSize = 14;
                    AngulationBn.Background = Brushes.White;
                    TorqueBn.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                    TorqueBn.FontSize = 14;
                    TorqueBn.Background = Brushes.White;
                    control.ViewUpperCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ViewLowerCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowBaseCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowBracketsCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowWireCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.AutoAlignerGeneration.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.BoltonAnalisysCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.OcclussogramCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.CbShowGrid.Style= this.FindResource("CheckBoxColorBlack") as Style;
                    control.CbCrossView.Style= this.FindResource("CheckBoxColorBlack") as Style;
                    control.CbObOj.Style= this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowSuperImposeCb.Style= this.FindResource("CheckBoxColorBlack") as Style;
                    control.ToothSymmetryModeCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowIPRCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    control.ShowPenetrationCb.Style = this.FindResource("CheckBoxColorBlack") as Style;
                    View3DControl1.LestViewBn.Source = new BitmapImage(new Uri("Images/ClearCaps/Setup-01.png", UriKind.Relative));
                    // Each margin is rebuilt from its current values with only the top edge
                    // shifted, and the left edge too for the right-view button. The other sides
                    // stay as they were.
                    View3DControl1.LestViewBn.Margin = new Thickness(View3DControl1.LestViewBn.Margin.Left,View3DControl1.LestViewBn.Margin.Top-10,View3DControl1.LestViewBn.Margin.Right,View3DControl1.LestViewBn.Margin.Bottom);
                    // Identity clears any render transform already on the button, so the new image
                    // is drawn without it.
                    View3DControl1.RightViewBn.RenderTransform = Transform.Identity;
                    View3DControl1.RightViewBn.Source = new BitmapImage(new Uri("Images/ClearCaps/Setup-03.png", UriKind.Relative));
                    View3DControl1.RightViewBn.Margin = new Thickness(View3DControl1.RightViewBn.Margin.Left-43, View3DControl1.RightViewBn.Margin.Top - 10, View3DControl1.RightViewBn.Margin.Right, View3DControl1.RightViewBn.Margin.Bottom);
                    View3DControl1.BackViewBn.Source = new BitmapImage(new Uri("Images/ClearCaps/Setup-02.png", UriKind.Relative));
                    View3DControl1.BackViewBn.Margin = new Thickness(View3DControl1.BackViewBn.Margin.Left, View3DControl1.BackViewBn.Margin.Top-5, View3DControl1.BackViewBn.Margin.Right, View3DControl1.BackViewBn.Margin.Bottom);
                    View3DControl1.FrontViewImageBn.Source= new BitmapImage(new Uri("Images/ClearCaps/Setup-05.png", UriKind.Relative));
                    View3DControl1.FrontViewImageBn.Margin = new Thickness(View3DControl1.FrontViewImageBn.Margin.Left, View3DControl1.FrontViewImageBn.Margin.Top - 10, View3DControl1.FrontViewImageBn.Margin.Right, View3DControl1.FrontViewImageBn.Margin.Bottom);
                    View3DControl1.LowerRightViewBn.RenderTransform = Transform.Identity;
                    View3DControl1.LowerRightViewBn.Source=new BitmapImage(new Uri("Images/ClearCaps/Setup-06.png", UriKind.Relative));
                    View3DControl1.LowerLeftViewBn.RenderTransform = Transform.Identity;
                    View3DControl1.LowerLeftViewBn.Source = new BitmapImage(new Uri("Images/ClearCaps/Setup-04.png", UriKind.Relative));
                    View3DControl1.CenterImage.Source=new BitmapImage(new Uri("Images/ClearCaps/Setup-10.png", UriKind.Relative));
                    LogoImage.Source=new BitmapImage(new Uri("Images/ClearCaps/Logo-01.png", UriKind.Relative));
                    View3DControl1.UpperViewImage.Source=new BitmapImage(new Uri("Images/ClearCaps/Setup-09.png", UriKind.Relative));
                    View3DControl1.FrontViewBnImage1.Source=new BitmapImage(new Uri("Images/ClearCaps/Setup-08.png", UriKind.Relative));
                    View3DControl1.LowerViewImage.Source=new BitmapImage(new Uri("Images/ClearCaps/Setup-07.png", UriKind.Relative));
                    SelectedToothTb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EC008C"));
                }

                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "3dMeditech.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/3dmeditech.png", UriKind.Relative));
                    Title = "Fennick Virtual Setup Interface";
                }
                else if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "usoral.log")))
                {
                    LogoImage.Source = new BitmapImage(new Uri("Images/USORAL-Logo.jpg", UriKind.Relative));
                    Title = "Corvane Virtual Setup Interface";
                    LogoFileName = "usoral.Log";
                }
                else
                {
                    // Reached only when no branding marker matched. A CustomUI.inf file in the
                    // assembly folder takes priority over a custom portal from App.
                    if (File.Exists(Path.Combine(AssemblyLocation, "CustomUI.inf")))
                    {
                        using (var reader = new StreamReader(Path.Combine(AssemblyLocation, "CustomUI.inf")))
                        {
                            var content = reader.ReadToEnd();
                            // The file text is decrypted with StringCipher and a fixed passphrase,
                            // then read by Json.NET into a CustomUIModel. A wrong format throws
                            // and ends construction through the catch block.
                            var decrypted = StringCipher.Decrypt(content, "<CUSTOM_UI_PASSPHRASE>");
                            var ui = JsonConvert.DeserializeObject<CustomUIModel>(decrypted);
                            UpdateUI(ui);
                        }
                    }
                    else if(App.CustomPortal!=null)
                    {
                        // With no custom UI file, App's custom portal model drives the same
                        // UpdateUI path.
                        UpdateUI(App.CustomPortal);
                    }
                    else
                    {
                        // Default branding is the only path that sets Arcad to true.
                        LogoImage.Source = new BitmapImage(new Uri("Images/arcad200x65.png", UriKind.Relative));
                        LogoImage.Stretch = Stretch.Uniform;
                        Title = "Veltrane 3D Virtual Setup Interface";
                        Arcad = true;
                        ForegroundColor(Colors.White);
                    }
                }
                // One specific user account gets the save button hidden.
                if (App.UserId == "test@test.com")
                {
                    SaveBn.Visibility = Visibility.Collapsed;
                }
                // One specific user account gets a different UI through UpdateClearForwardUI.
                if (App.UserId == "doctor@partner-clinic.example")
                {
                    UpdateClearForwardUI();
                }
                // Runs after branding, so this portal ends up non-expert even when its branding
                // set Expert to true.
                if (App.Portal == "alinio")
                {
                    Expert = false;
                }
                if (!Expert)
                {
                    EditModeToggle.Visibility = Visibility.Collapsed;
                }
                // The export-post button is shown only when an EXPORTPOST.log marker exists.
                if (!File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EXPORTPOST.log")))
                {
                    ExportPostTxBn.Visibility = Visibility.Collapsed;
                }
                if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RGB.log")))
                {
                    using (StreamReader reader =
                        new StreamReader(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                            "RGB.log")))
                    {
                        // RGB.log must start with three lines, each an integer from 0 to 255; for
                        // example 30, 30 and 40 give one colour for all four viewports. A missing
                        // line makes ReadLine return null and byte.Parse throw. A value such as
                        // 256 overflows the byte. Both cases end construction through the catch
                        // block.
                        byte r = byte.Parse(reader.ReadLine());
                        byte g = byte.Parse(reader.ReadLine());
                        byte b = byte.Parse(reader.ReadLine());
                        ViewPort1.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                        FrontViewViewPort.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                        SideViewViewPort.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                        OclussalViewViewPort.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
                    }

                }
                // Non-expert mode switches the main viewport to basic mode and hides the axis,
                // notes, rotation/angulation/torque and arch-form controls.
                if (!Expert)
                {
                    ViewPort1.BasicMode();
                    ShowAxisBn.Visibility = Visibility.Collapsed;
                    SaveNotes.Visibility = Visibility.Collapsed;
                    SaveToothAxisBn.Visibility = Visibility.Collapsed;
                    RotationBn.Visibility = Visibility.Collapsed;
                    AngulationBn.Visibility = Visibility.Collapsed;
                    TorqueBn.Visibility = Visibility.Collapsed;
                    ApprovePanel1.SetupMovementsExpander.Visibility = Visibility.Collapsed;
                    ReviseSetupControl.MovementsConstraintsSp.Visibility = Visibility.Collapsed;
                    ModifyArchForm.Visibility = Visibility.Collapsed;
                }
                // The axis buttons are shown only with the default branding, the one branch that
                // sets Arcad.
                if(!Arcad)
                {
                    ShowAxisBn.Visibility = Visibility.Collapsed;
                    SaveToothAxisBn.Visibility = Visibility.Collapsed;
                }
                // The per-case temp folder, for example <temp>\AViewer\12345\. The polling task
                // and the OverJet measures use the same folder.
                string filesDirectory = Path.GetTempPath() + @"\AViewer\" + caseid.ToString() + @"\";
                if (Directory.Exists(filesDirectory))
                {
                    // Leftover .arcz files from an earlier run are deleted. If any deletion fails,
                    // the error is logged and shown, and Environment.Exit ends the process
                    // immediately from inside the lambda, so nothing after this runs.
                    Directory.GetFiles(filesDirectory, "*.arcz").ToList().ForEach(p =>
                    {
                        try
                        {
                            File.Delete(p);
                        }
                        catch (Exception exception)
                        {
                            _logger.LogException("MainWindow => MainWindow", exception);
                            MessageBox.Show(exception.Message + "\n" + (exception.InnerException == null
                                ? ""
                                : exception.InnerException.ToString()));
                            Environment.Exit(1);
                        }
                    });
                }

                View3DControl1.ViewChanged += View3DControl1_ViewChanged;
                // Orthographic camera for the main viewport, placed on the Z axis with Y as up and
                // a view width of 100.
                var camera2 = new OrthographicCamera
                {
                    LookDirection = new Vector3D(0, 0, -190),
                    Position = new Point3D(0, 0, -30),
                    UpDirection = new Vector3D(0, 1, 0),
                    Width = 100
                };
                ViewPort1.Camera = camera2;
                // Turns the camera to look along -Z with Y up, animated over 800 milliseconds.
                CameraHelper.ChangeDirection(this.ViewPort1.Camera, new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 800);
                // By this point caseid has been read from App and possibly from the test setting.
                // If it is still -1, no case was given and the process exits with code 0.
                if (caseid == -1)
                {
                    _logger.Log($"No Case provided. Exiting the application", LoggingLevel.FATAL);
                    Environment.Exit(0);
                }


                tWindow = new TeethMeassuresWindow { Top = 85 };
                // Centred horizontally on the primary screen. For example, a 1920-pixel screen and
                // a 600-pixel window give Left = 960 - 300 = 660.
                tWindow.Left = SystemParameters.PrimaryScreenWidth / 2 - tWindow.Width / 2;
                // The title gets the case id, a testing tag when the Testing setting is on, and
                // the patient name when there is one.
                Title = Title + " - Case ID: " + caseid;
                if (Properties.Settings.Default.Testing)
                {
                    Title += "(TESTING)";
                }

                if (!String.IsNullOrEmpty(PatientName))
                {
                    Title = Title + $" - Patient: {PatientName}";
                    PatientNameTextBox.Content = "Patient: " + PatientName;

                }

                CaseIdTextBox.Content = "Case ID: " + caseid;

                ApprovePanel1.mainWin = this;
                // The first two digits of the case id are dropped to get the portal core id. For
                // example, 12345 becomes "345" and then 345. A two-digit id leaves an empty string
                // and a one-digit id makes Remove throw; both end in the catch block.
                int portalCoreCaseId = int.Parse(caseid.ToString().Remove(0, 2));
                // PortalCoreCanBeApproved is evaluated before the portal check, so it runs for the
                // specialty portal too, but approval is never enabled there.
                if (PortalCoreCanBeApproved(portalCoreCaseId,true)&&App.Portal!="specialty")
                {
                    _canBeApprovecd = true;
                }

                if (App.Portal == "specialty")
                {
                    UpdateSpecialtyUI();
                }
                // Notes fetched for the core id fill both the lab notes window and the revision
                // text and open the window unminimized. With no notes, the window stays collapsed.
                string noteText = GetCompanyNotes(portalCoreCaseId);
                if (!string.IsNullOrEmpty(noteText))
                {
                    LabNotesWn.Notes = noteText;
                    RevisionNotesTextBlock.Text = noteText;
                    LabNotesWn.Minimized = false;
                    LabNotesWn.Visibility = Visibility.Visible;
                }
                else
                {
                    LabNotesWn.Visibility = Visibility.Collapsed;
                }

                MainViewModel.LoadRevisions();
                // From here the window reacts to status changes and finished blob downloads
                // reported by the view model and its cloud helper.
                MainViewModel.ApplicationStatusChanged += MainViewModel_ApplicationStatusChanged;
                MainViewModel.cloudHelper.CloudBlockBlobDownloaded += cloudHelper_CloudBlockBlobDownloaded;
                // Both progress bars start hidden; the polling task shows them while downloaded
                // files exist.
                LoadingProgressBar.Visibility = Visibility.Collapsed;
                LoadingBar.Visibility = Visibility.Collapsed;
                // Background task that updates the download progress about once a second. It runs
                // only while OldDownload is true and stops when downloadingTimer is false.
                TaskEx.Run(() =>
                {
                    string filesDirectory2 = Path.GetTempPath() + @"\AViewer\" + caseid.ToString() + @"\";
                    while (OldDownload)
                    {
                        if (!downloadingTimer)
                            break;
                        try
                        {
                            // "*.*z" matches any extension ending in z, such as .arcz. If the
                            // folder does not exist, GetFiles throws and the pass is skipped by
                            // the outer catch.
                            string[] files = Directory.GetFiles(filesDirectory2, "*.*z");
                            if (files.Any())
                            {
                                if (files.Any())
                                {
                                    double total = 0;
                                    double current = 0;
                                    foreach (var file in files)
                                    {
                                        var fil = new FileInfo(file);
                                        // Two extensions are stripped to get the model name. For
                                        // example, "UpperJaw.stl.arcz" becomes "UpperJaw".
                                        var fileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fil.Name));
                                        // The model name is matched case-insensitively. First
                                        // throws when no model matches; the outer catch swallows
                                        // it and the pass ends, to be tried again a second later.
                                        var model = MainViewModel.FileList.Models.First(p => string.Equals(p.Name, fileName, StringComparison.CurrentCultureIgnoreCase));

                                        // total adds up the expected blob sizes and current adds
                                        // up the sizes on disk. For example, blobs of 10 MB and 20
                                        // MB with 10 MB and 5 MB downloaded give a maximum of 30
                                        // MB and a value of 15 MB.
                                        total += model.Blob.Properties.Length;
                                        current += fil.Length;
                                        // The UI update runs once per file with the running sums,
                                        // so within one pass the bars move up as each file is
                                        // added.
                                        Dispatcher.Invoke(new Action(() =>
                                                          {
                                                              LoadingProgressBar.Visibility = Visibility.Visible;
                                                              LoadingProgressBar.Maximum = total;
                                                              LoadingProgressBar.Value = current;
                                                              LoadingBar.Visibility = Visibility.Visible;
                                                              LoadingBar.Maximum = total;
                                                              MainViewModel.ProgressBarValue = current;
                                                          })
                                                         );
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    // When the folder holds no matching files, both bars are
                                    // hidden again.
                                    Dispatcher.Invoke(new Action(() =>
                                                      {
                                                          LoadingProgressBar.Visibility = Visibility.Collapsed;
                                                          LoadingBar.Visibility = Visibility.Collapsed;
                                                      })
                                                     );
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }
                            
                        }
                        catch (Exception)
                        {
                        }
                        // Any error in a pass is swallowed by the empty catch. The loop then waits
                        // one second and tries again while its conditions still hold.
                        Thread.Sleep(1000);
                    }
                });

                // The DataContext is set only after the view model exists and has loaded images
                // and revisions, so bindings resolve against a filled model.
                Dispatcher.Invoke(new Action(() => DataContext = MainViewModel));

                SaveButton.Visibility = Visibility.Collapsed;
                PrintButton.Visibility = Visibility.Collapsed;
                Sep1.Visibility = Visibility.Collapsed;
                MouseGesture leftClickRotateGesture = new MouseGesture { MouseAction = MouseAction.LeftClick };
                MouseGesture rightClickRotateGesture = new MouseGesture { MouseAction = MouseAction.RightClick };
                // Left click rotates by default. Right click rotates only when the portal config
                // inverts the mouse buttons and no IgnorePortal marker exists.
                if (!_portalConfig.MouseButtonsInverted||File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),"IgnorePortal")))
                {
                    ViewPort1.RotateGesture = leftClickRotateGesture;
                }
                else
                {
                    ViewPort1.RotateGesture = rightClickRotateGesture;

                }
                // Rectangle and point selection both report through the same two handlers, one for
                // models and one for visuals.
                RectangleSelectionCommand = new RectangleSelectionCommand(ViewPort1.Viewport, HandleSelectionModelsEvent, HandleSelectionVisualsEvent);
                PointSelectionCommand = new PointSelectionCommand(ViewPort1.Viewport, HandleSelectionModelsEvent, HandleSelectionVisualsEvent);
                // A non-empty MouseGesture setting overrides the portal choice: "Right" selects
                // right click and any other value selects left click. An empty setting keeps the
                // portal's choice.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.MouseGesture))
                {
                    if (Properties.Settings.Default.MouseGesture == "Right")
                    {
                        ViewPort1.RotateGesture = rightClickRotateGesture;
                    }
                    else
                    {
                        ViewPort1.RotateGesture = leftClickRotateGesture;
                    }
                }
                // Events are attached after the rotate gesture and selection commands are set.
                ViewPort1.AttachEvents();
                control.MainWindow = this;
                // Overjet measurements use the main viewport and store their data in the per-case
                // temp folder.
                OverJet = new SectioningMeasures(ViewPort1) { Name = "OverJet", DataPath = filesDirectory };
                // The upper and lower models are also shown in the single-tooth viewport, each
                // wrapped in a new ModelVisual3D.
                CustomViewPortToothView.ViewPort1.Children.Add(new ModelVisual3D { Content = this.UpperModel });
                CustomViewPortToothView.ViewPort1.Children.Add(new ModelVisual3D { Content = this.LowerModel });
                ReviseSetupControl.MainWindow = this;
                ApprovePanel1.MainWindow = this;
                // The tooth view gets its own orthographic camera, placed at +60 on Z with a wider
                // view width of 179.
                var camera = new OrthographicCamera
                {
                    LookDirection = new Vector3D(0, 0, -190),
                    Position = new Point3D(0, 0, 60),
                    UpDirection = new Vector3D(0, 1, 0),
                    Width = 179
                };
                CustomViewPortToothView.ViewPort1.Camera = camera;
                MainViewModel.CaseID = caseid;

                
                // When a video export job exists, the export button is shown and the send-video
                // button, notes and patient images are hidden.
                if (VideoExporter != null)
                {
                    VideoExportbn.Visibility = Visibility.Visible;
                    SendVideoBtn.Visibility = Visibility.Collapsed;
                    NotesPanel.Visibility = Visibility.Collapsed;
                    PatientImagesStackPanelGeneral.Visibility = Visibility.Collapsed;
                }
                else
                {
                    VideoExportbn.Visibility = Visibility.Collapsed;
                }

            }
            catch (Exception ex)
            {
                // Every failure during construction ends here.
                _logger.LogException("MainWindow => MainWindow()", ex);
                // The dialog and error report are skipped while a batch job is set up, so
                // unattended runs do not block on a message box.
                if (!AutomaticProces)
                {
                    try
                    {
                        MessageBox.Show(ex.Message + (ex.InnerException != null ? ex.InnerException.Message : ""));
                        // The exception is also sent through App's client. Errors while showing or
                        // sending are only logged.
                        App._client.Send(ex);
                    }
                    catch (Exception e)
                    {
                        _logger.LogException("MainWindow => MainWindow()=>internal try", ex);
                    }
                }

                // The lock file is removed before the forced exit, so the case is not left locked.
                this.RemoveLockFile();
                _logger.Log($"Closing Viewer.", LoggingLevel.FATAL);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// readonly fixes only the reference; entries can still be added and removed.
        /// </summary>
        readonly Dictionary<string, Point3D> _startPoints = new Dictionary<string, Point3D>();
        readonly Dictionary<string, Point3D> _endPoints = new Dictionary<string, Point3D>();
        public double MovementsSpeed = 0.05;
        List<Point3D> points = new List<Point3D>();
        public bool Visibilityupdate = true;
        private double gridWith = 1;

        /// <summary>
        /// Like the start and end point dictionaries, readonly fixes only the list reference, not
        /// its contents.
        /// </summary>
        readonly List<Point3D> _pointsCaptured = new List<Point3D>();
    }
}

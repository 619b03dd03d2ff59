using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Tools;
using GarroTor.Portals;

namespace DalreMex
{
    /// <summary>
    /// Members of the window that its pieces and the other classes use and that no piece declared.
    /// </summary>
    public partial class MainWindow
    {
        // The aligner bars of each arch, built by the view model for the portal's fixture.
        internal SmileBarVsiVisual lowerBar;
        internal SmileBarVsiVisual upperBar;

        // The portal's exporter and client configuration, built in the constructor from the portal name.
        internal PortalExporter _modelExport;
        internal GalronexClientPortal _portalConfig;

        internal bool edit_mode;
        internal bool tag_visibility;
        internal bool bar_visibility;
        internal bool CheckPointActive;
        internal bool ShowTags;
        internal bool ModelAvailable;
        internal bool CanMakeMovements;
        internal bool Test;
        internal bool Arcad;
        internal bool MoreThanTwoAligners;
        internal bool ShowAlignerControls;
        // The attachments panel is open, so its galleries follow the selected tooth.
        internal bool ShowAttachments => AttachmentsButton.IsChecked;

        internal bool CrossView { get => _crossView; set => _crossView = value; }
        internal bool ShowObOjMeasure { get => _ob_oj; set => _ob_oj = value; }
        // The report tabs switch the jaw views between measuring tooth widths and dragging the space curves.
        internal bool ShowMeasures
        {
            get => _showMeasures;
            set
            {
                _showMeasures = value;
                foreach (var vp in new[] { CustomUpperVP, CustomLowerVP }.Where(p => p != null))
                {
                    vp.DrawTeethMessures(value);
                    vp.Measuring = value;
                }
            }
        }

        internal bool ShowCurves
        {
            get => _showCurves;
            set
            {
                _showCurves = value;
                CustomUpperVP?.DrawCurve(value);
                CustomLowerVP?.DrawCurve(value);
            }
        }
        internal bool MooveTeeth { get => _moveTeeth; set => _moveTeeth = value; }

        /// <summary>
        /// True while the window runs one of the batch jobs started from the command line (set in the constructor):
        /// no dialog is shown then.
        /// </summary>
        internal bool AutomaticProces;

        internal VideoExporter VideoExporter { get; set; }

        /// <summary>
        /// This run's session with the case service (MainViewModel.LoadRevisionsFromCloud sends its id).
        /// </summary>
        internal class CaseSession
        {
            public string SessionId { get; } = Guid.NewGuid().ToString();
        }

        internal readonly CaseSession session = new CaseSession();

        // The setups seen with their notes (guest profiles, MainViewModel.LoadRevisionsFromCloud).
        internal List<LatestSetupResult> latestSetupResults = new List<LatestSetupResult>();

        private int Caseid => caseid;

        private int RevNumber =>
            MainViewModel.CloudRevisions.TryGetValue(MainViewModel.CurrentSetup ?? "", out var revision)
                ? revision.RevisionNumber
                : 0;

        // The measured teeth of both custom viewports.
        internal List<ToothWidth> Teeth => CustomUpperVP.Teeth.Concat(CustomLowerVP.Teeth).ToList();

        internal static double TickFontSize = 10;
        internal static Brush TickNormalForeground = Brushes.White;
        internal static Brush TickAccentForeground = Brushes.Yellow;
        internal static Brush GridColor = new SolidColorBrush(Colors.LightGray);
        internal static Color SpaceTextBackgroundColor = Colors.White;
        internal static Color PenetrationTextHoverColor = Colors.Red;

        private CancellationTokenSource TrimlineDataCancellationTokenSource;
        private CancellationToken TrimlineDataCancellationToken;

        private WindowInteropHelper WindowHandler;
        private IntPtr _handle => new WindowInteropHelper(this).Handle;

        /// <summary>
        /// The geometry of an ALB entry as the window's models hold it (WPF collections); it is what the ALB
        /// files store as JSON.
        /// </summary>
        public class GalronexGeometry
        {
            public Point3DCollection Positions { get; set; }
            public Vector3DCollection Normals { get; set; }
            public PointCollection TextureCoordinates { get; set; }
            public Int32Collection Triangles { get; set; }

            /// <summary>Freezes the collections (a reader on a pool thread does this before the window reads them).</summary>
            public void Freeze()
            {
                Positions?.Freeze();
                Normals?.Freeze();
                TextureCoordinates?.Freeze();
                Triangles?.Freeze();
            }
        }

        private MainWindowControls _controlsVisibility;
        internal MainWindowControls ControlsVisibility => _controlsVisibility ?? (_controlsVisibility = new MainWindowControls(this));

        /// <summary>
        /// Shows or hides the tooth-movement buttons laid over each of the three camera views.
        /// </summary>
        internal class MainWindowControls
        {
            private readonly MainWindow _window;

            public MainWindowControls(MainWindow window) => _window = window;

            public void ShowFrontViewControls(Visibility visibility) => Show(_window.FrontViewGrid, visibility);
            public void ShowSideViewControls(Visibility visibility) => Show(_window.SideViewGrid, visibility);
            public void ShowOcclusalViewControls(Visibility visibility) => Show(_window.OcclusalViewGrid, visibility);

            private static void Show(Panel grid, Visibility visibility)
            {
                if (grid == null)
                    return;
                foreach (var button in grid.Children.OfType<Button>())
                    button.Visibility = visibility;
            }
        }
    }
}

namespace DalreMex
{
    /// <summary>
    /// What the CBCT/STL import dialog brings in.
    /// </summary>
    public enum ImportSourceType { CbctAll, CbctBone, CbctRoot, Three3Shape }

    /// <summary>
    /// Which arches a case has.
    /// </summary>
    public enum CaseType { None, Upper, Lower, In_Ovation }

    /// <summary>
    /// The case kept in the registry while the updater runs, to reopen it afterwards.
    /// </summary>
    public class RegistryData
    {
        public int CaseId { get; set; }
        public string PatientName { get; set; }
    }
}

namespace DalreMex
{
    /// <summary>
    /// The wire and the occlusal planes of a case as the vault service stores them.
    /// </summary>
    public class TextGalronexVisual3DVault
    {
        public System.Windows.Media.Media3D.Point3D[] UpplerPlanePoints { get; set; }
        public System.Windows.Media.Media3D.Point3D[] LowerPlanePoints { get; set; }
        public System.Windows.Media.Media3D.Point3D[] WirePoints { get; set; }
        public GarroLix.Tools.Arches Arch { get; set; }
    }

    /// <summary>
    /// Reads a viewer model file (.3dxml): the JSON list of geometries the window writes when it saves roots.
    /// </summary>
    public class TDXMLReader : HelixToolkit.Wpf.ModelReader
    {
        public TDXMLReader() => DefaultMaterial = HelixToolkit.Wpf.Materials.White;

        public override System.Windows.Media.Media3D.Model3DGroup Read(System.IO.Stream s)
        {
            var group = new System.Windows.Media.Media3D.Model3DGroup();
            var geometries = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MainWindow.GalronexGeometry>>(new System.IO.StreamReader(s).ReadToEnd());
            foreach (var geometry in geometries)
            {
                var mesh = new System.Windows.Media.Media3D.MeshGeometry3D
                {
                    Positions = geometry.Positions,
                    Normals = geometry.Normals,
                    TriangleIndices = geometry.Triangles
                };
                if (geometry.TextureCoordinates != null)
                    mesh.TextureCoordinates = geometry.TextureCoordinates;
                group.Children.Add(new System.Windows.Media.Media3D.GeometryModel3D(mesh, DefaultMaterial)
                {
                    BackMaterial = HelixToolkit.Wpf.Materials.ToothNormal
                });
            }
            return group;
        }
    }
}

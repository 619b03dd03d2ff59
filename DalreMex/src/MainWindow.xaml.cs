/*
 * Holds part of the main window's state as a partial class. That state includes the 3D viewports
 * for the upper, lower and side-by-side views, the upper and lower model groups, edit-mode flags,
 * key-press counters, two UI timers and several helper objects. It also holds the approve button's
 * click handler, which passes its arguments to ApproveSetup and awaits it. The aliases below pick
 * the WPF type where a name would be ambiguous between the WPF and Windows Forms namespaces. The
 * exceptions are MessageBox, ColorDialog and FileDialog, which are taken from Windows Forms.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalreMex.Aligners;
using DalreMex.Annotations;
using DalreMex.AppClasses;
using DalreMex.Controls;
using DalreMex.CustomUIs;
using DalreMex.Gallery;
using DalreMex.Helpers;
using DalreMex.HelperVideo;
using DalreMex.IPR;
using DalreMex.Modifications;
using DalreMex.TableOfMovements;
using DalreMex.Tools;
using SmileStudio.Common;
using SmileStudio.Common.CircularProgressBar;
using SmileStudio.Common.Export;
using SmileStudio.Common.HelpersTools;
using SmileStudio.Common.Muhdo;
using SmileStudio.Common.Tooth.Components;
using SmileStudio.Common.Wire;
using SmileStudio.Controls;
using SmileStudio.SplineTool;
using SmileStudio.Windows.Reports;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using SDKs.SoftLib;
using SmileStudio.Common.Aligners.AlignerModels;
using SmileStudio.Common.HelpersTools.NewTimeLapse;
using SmileStudio.Common.Models.Services;
using SmileStudio.Common.Sections;
using SmileStudio.Common.Tooth.Attachments;
using SmileStudio.Common.Tooth.Attachments.Generators;
using SmileStudio.Common.Validations;
using SmileStudio.Converters;
using SmileStudio.Views;
using SmileStudio.Windows;
using SmileStudio.Windows.Attachments;
using SmileStudio.Windows.DataInsights;
using SmileStudio.Windows.Exports;
using Galronex3D;
using Galronex3D.Exceptions;
using SmileStudio.Common.HelpersTools.STLTransformations;
using SmileStudio.Common.Models.DataContext.PatientCases;
using SmileStudio.Common.PlusData;
using SmileStudio.Common.Reports;
using SmileStudio.Common.SicatImplants;
using SmileStudio.Common.Tools;
using SmileStudio.Common.Tooth;
using SmileStudio.Common.Tooth.ContouringProcess;
using GeometryEngineNewMethods;
using SmileStudio.Common.Tools.BestSmile.BestSmileWrapper;
using SmileStudio.Common.Tools.ToothShapeAnalyzer;
using Mindscape.Raygun4Net;
using System.Windows.Media.Media3D;
using SmileStudio.Common.ImplantLibrary;
using SmileStudio.Common.MuhdoPrint;
using SmileStudio.Common.RXSDK;
using SmileStudio.Common.Storage;
using SmileStudio.Views.ImplantPlanning;
using SmileStudio.Views.Windows.PickHeightWindow;
using TrimLinesGenerator;
using ColorPickerWPF;
using FontAwesome.WPF;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using SmileStudio.Common.ClinicalHCF;
using SmileStudio.Common.Models.WebDataAccess;
using SmileStudio.Common.TrimlinesHelpers;
using SmileStudio.Common.Wire.WireOrientationSegments;
using SmileStudio.Windows.ClinicalChecks;
using SmileStudio.Windows.Planning;
using SmileStudio.Windows.Planning.CBCT;
using SmileStudio.Windows.Planning.CBCT.VirtualElectricRestoration;
using SmileStudio.Windows.Planning.Interference;
using SmileStudio.Windows.Planning.Trimming;
using SmileStudio.Windows.Quote;
using SmileStudio.Windows.TreatmentPlan;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ColorDialog = System.Windows.Forms.ColorDialog;
using Control = System.Windows.Controls.Control;
using FileDialog = System.Windows.Forms.FileDialog;
using FontStyle = System.Windows.FontStyle;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.Forms.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using System.Net.Http;
using System.Net.Http.Headers;
using FTP_Client;

using SmileStudio.Common.Models.DataContext.ReferencePoints;
using SmileStudio.Common.SmartChat;

namespace DalreMex
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Members

        /// <summary>
        /// These viewports are public fields, so any class holding this window can reach them.
        /// Nothing here assigns them, so they stay null until some code sets them.
        /// </summary>
        public CustomViewPort CustomUpperVP;
        public CustomViewPort CustomLowerVP;
        public CustomViewPort CustomLowerCenterVP;
        public CustomViewPort CustomLowerLeftVP;
        public CustomViewPort CustomLowerRightVP;
        public HelixViewport3D SideBySideVP;
        /// <summary>
        /// Both model groups start as empty Model3DGroup instances rather than null, so reading
        /// their children before a model is loaded gives an empty collection instead of a null
        /// reference.
        /// </summary>
        private Model3DGroup UpperModel = new Model3DGroup();
        private Model3DGroup LowerModel = new Model3DGroup();
        private SectioningMeasures OverJet;
        private bool _showCurves;
        private bool _moveTeeth;
        private bool _showMeasures;
        private List<ToothWidth> _teeth;
        private bool _crossView;
        private bool _ob_oj;
        private TeethMeassuresWindow tWindow;
        internal bool exportVideo;
        /// <summary>
        /// These are per-jaw flip pivot points. Because Point3D is a struct, each defaults to the
        /// origin (0,0,0) until it is assigned.
        /// </summary>
        private Point3D _flipByPointUpper;
        private Point3D _flipByPointLower;
        private CloudData _cbctCloudData;

        private bool _loadingCbct;
        //Fine Tunning Local CBCT
        private bool _cbctFineTunning;
        public int OrientationPointsIndex = 0;

        internal int maxAlignersUpper;
        internal int maxAlignersLower;

        internal GenericContentVsiVisual lowerExclusionArea;
        internal GenericContentVsiVisual upperExclusionArea;

        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher thread, so tick handlers can touch UI
        /// elements directly. Both timer fields are null until they are created.
        /// </summary>
        private DispatcherTimer ShowTrimLineTimer;
        private DispatcherTimer ComputeTrimlineDataTimer;
        private bool trimLineEdition = false;
        private bool referencePointsEdition = false;

        private Point mouseOffset;

        /// <summary>
        /// row and col start at 0, while old_row and old_col start at -1. The old pair therefore
        /// differs from the current pair until it is first assigned.
        /// </summary>
        private int col,
            row,
            old_row = -1,
            old_col = -1;

        internal AlignExporter _alignExporter;
        internal ThreeShapeImport _threeShapeImport;
        internal StillImages _stillImages;

        private GumCalculator _gumCalculator;

        private bool _failedRepair;

        public bool CBCTOrientationMode = false;

        /// <summary>
        /// Being a private const, this value is fixed at compile time and cannot be changed at run
        /// time.
        /// </summary>
        private const double VERSION = 19.07;
        /// <summary>
        /// Because it is readonly, only a field initializer or a constructor of this class can
        /// assign it; otherwise it keeps the default false.
        /// </summary>
        public readonly bool _canBeApprovecd;

        private bool _centered;
        private bool visualAdded;
        private bool _modelReady;

        public MainViewModel MainViewModel;

        private bool movetoPost = false;

        /// <summary>
        /// Both are nullable and start as null, so readers must handle the no-value case before
        /// using the number.
        /// </summary>
        public int? CurrVersion;
        public double? CurrSection;
        /// <summary>
        /// These key-press counters are ints and start at 0.
        /// </summary>
        private int esckeydowntimes;

        private int f3keydowntimes;

        private bool mousePressed = false;
        private bool cntrlPressed;
        private Visual3D ch1, ch2;
        private bool isAltDown;

        private BracketPosition bp;
        private double j;
        /// <summary>
        /// This is a nullable Point3D and starts as null, unlike the per-jaw flip points, which
        /// start at the origin.
        /// </summary>
        private Point3D? _flipPoint = null;
        public bool initialTagLoad;

        #endregion Members

        private Plane3D ContourPlane;

        /// <summary>
        /// The approve button of the approve panel: ApproveSetup returns a Task, which an event cannot take.
        /// </summary>
        private async void ApproveSetupBn_Click(object sender, RoutedEventArgs e)
        {
            // The handler forwards its own sender and event args unchanged. Because it is async
            // void, an exception from the awaited task is rethrown on the UI dispatcher, and
            // nothing in this method catches it.
            await ApproveSetup(sender, e);
        }
    }
}

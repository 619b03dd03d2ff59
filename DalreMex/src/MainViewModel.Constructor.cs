/*
 * Sets up the main view model. The constructor creates its collections and six dispatcher timers
 * for gum refresh, saved-border hiding, tag generation, aligner splitting, auto-save and
 * penetration measurement, wires the cloud download events, and builds frozen tooth materials; of
 * the timers it starts only GumTimer. The auto-repeat tick moves the visible view's teeth through
 * aligner sections one key at a time. Penetration measuring pairs each tooth with its next tooth
 * per aligner and caches results in CurrentDistances, re-measuring only where a pose matrix
 * changed. Download callbacks track pending models and finish by loading every model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using g3;
using HelixToolkit.Wpf;
using TorviLio;
using System.Windows;
using System.Threading;
using DalreMex.Modifications;
using GarroLix;
using GarroLix.Helics;
using GarroLix.Tools;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.Modeling;
using System.Dynamic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using DalreMex.Tools.ModelMerge;
using System.Windows.Media.Imaging;
using System.Reflection;
using static DalreMex.MainWindow;

using Mindscape.Raygun4Net;
using DalreMex.Modeling.ToolBar.Modes;
using DalreMex.Devices;
using System.Windows.Media.Animation;

using System.Windows.Documents;
using System.Net.Http;

using DalreMex.Windows.Tools;
using DynamicProperty;

namespace DalreMex
{
public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public bool _showBase = true;
        private bool _showBrackets = true;
        /// <summary>
        /// Keyed by arch, then section key (aligner index times 100), then the pair of ADA tooth
        /// indices of a tooth and its next tooth; each value holds the measured distance and the
        /// two matrices it was measured with, which CalculatePenetrationDistances compares against
        /// current poses to decide whether to measure again.
        /// </summary>
        public IDictionary<Arches, IDictionary<int, IDictionary<Tuple<int, int>, Tuple<Modeling._distanceInformation, Matrix3D, Matrix3D>>>> CurrentDistances { get; set; } = new Dictionary<Arches, IDictionary<int, IDictionary<Tuple<int, int>, Tuple<Modeling._distanceInformation, Matrix3D, Matrix3D>>>>();
        internal IDictionary<Arches, IDictionary<int, IDictionary<int, Tuple<DMesh3, Matrix3D>>>> CurrentTeeth { get; set; } = new Dictionary<Arches, IDictionary<int, IDictionary<int, Tuple<DMesh3, Matrix3D>>>>();
        public int PatientImageSize { get; set; } = 450;
        public double AttachmentsOpacity { get; set; } = 80;
        /// <summary>
        /// Queue drained by ProcessTeethSplitting, which AlignerGenerationTimer calls on every tick
        /// while no mouse button is held.
        /// </summary>
        public List<ToothSplitModel> TeethToSplit { get; private set; } = new List<ToothSplitModel>();

        private IDictionary<Arches, IDictionary<int, List<Tuple<int, int, double, double>>>> classifying_teeth_loops = new Dictionary<Arches, IDictionary<int, List<Tuple<int, int, double, double>>>>();
        private IDictionary<Arches, IDictionary<int, IDictionary<int, int>>> teeth_loops = new Dictionary<Arches, IDictionary<int, IDictionary<int, int>>>();
        public IDictionary<Arches, LinkedList<Tuple<int, int>>> trimline_candidate = new Dictionary<Arches, LinkedList<Tuple<int, int>>>();
        public IDictionary<Arches, LinkedList<Tuple<int, int>>> result_trimline_candidate = new Dictionary<Arches, LinkedList<Tuple<int, int>>>();
        /// <summary>
        /// Replaced at the end of the constructor with one entry for each of Upper, Lower and Both:
        /// gum 0, tooth 2, point 3.
        /// </summary>
        public IDictionary<Arches, double> threshold_gum_distance = new Dictionary<Arches, double>();
        public IDictionary<Arches, double> threshold_tooth_distance = new Dictionary<Arches, double>();
        public IDictionary<Arches, double> threshold_point_distance = new Dictionary<Arches, double>();
        

        public bool update_trimline_candidate = true;

        /// <summary>
        /// Section key that the next auto-repeat tick shows; reset to 0 when the sequence ends or
        /// no aligner is found.
        /// </summary>
        public int AutoRepeatCurrentKey { get; set; }

        /// <summary>
        /// mainWindow is assigned before any timer is built, because the tick handlers read it.
        /// modelNumber is used only as the blob download prefix, and only when the window's
        /// OldDownload is set.
        /// </summary>
        public MainViewModel(string connectionString, int modelNumber, MainWindow mw)
        {
            // The penetration tick passes the stored PenetrationCancellationToken, not the
            // source's current token, so the source and this property have to be replaced
            // together.
            PenetrationCancellationTokenSource = new CancellationTokenSource();
            PenetrationCancellationToken = PenetrationCancellationTokenSource.Token;
            AttachmentPoints = new Dictionary<string, Bracket>();
            AttachmentGeometry = new Dictionary<string, Model3DGroup>();

            mainWindow = mw;
            UpperAligners = new Dictionary<int, AlignerDisplay>();
            LowerAligners = new Dictionary<int, AlignerDisplay>();
            TrimlineSectionColors = new List<Color>() { Colors.Blue, Colors.Red, Colors.Green, Colors.Red };
            TrimlineSection = 3;
            Strippers = new List<Stripper>();
            CloudStrippers = new List<StripperData>();
            VsiList = new List<VsiVisual>();
            AutoRepeatTimer = new DispatcherTimer();
            // The first tick waits 500 ms; the tick handler then lowers the interval to 100 ms and
            // raises it to 1 s at the end of a sequence.
            AutoRepeatTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            AutoRepeatTimer.Tick += AutoRepeatTimer_Tick;

            GumTimer = new DispatcherTimer();
            GumTimer.Interval = new TimeSpan(0, 0, 0, 2);
            GumTimer.Tick += (s, ea) =>
            {
                // si hay algún botón del mouse presionado es que se está interacturando actualmente, no se hace al momento
                if (Mouse.RightButton == MouseButtonState.Pressed || Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    return;
                }

                // Stopping and restarting around the refresh restarts the 2 s interval, so the
                // next check is counted from the end of RefreshGum rather than from the previous
                // tick.
                GumTimer.Stop();
                //User e interactuo en modo 3D
                if (mainWindow.edit_mode && something_change || something2update)
                {
                    this.RefreshGum();
                }

                GumTimer.Start();

            };

            SavedBorderTimer = new DispatcherTimer();
            SavedBorderTimer.Interval = new TimeSpan(0, 0, 0, 4);
            // The tick does not stop the timer, so while it runs the border is hidden again every
            // 4 s.
            SavedBorderTimer.Tick += (s, ea) =>
            {
                mainWindow.SavedBorder.Visibility = Visibility.Hidden;
            };

            TagGenerationTimer = new DispatcherTimer();
            TagGenerationTimer.Interval = new TimeSpan(0, 0, 0, 5);
            TagGenerationTimer.Tick += (s, ea) =>
            {
                // Polls every 5 s until the model manager exists and reports all data computed; it
                // then stops, so the tag load runs once per start.
                if (MainModelManager != null && MainModelManager.AllDataComputed)
                {
                    TagGenerationTimer.Stop();
                    // initialTagLoad is set before the click handler is called with a null sender
                    // and null args.
                    mainWindow.initialTagLoad = true;
                    mainWindow.TagToothBn_Click(null, null);
                }
                



            };

            AlignerGenerationTimer = new DispatcherTimer();
            AlignerGenerationTimer.Interval = new TimeSpan(0, 0, 0, 1);
            AlignerGenerationTimer.Tick += (s, ea) =>
            {
                // si hay algún botón del mouse presionado es que se está interacturando actualmente, no se hace al momento
                if (Mouse.RightButton == MouseButtonState.Pressed || Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    return;
                }
                // Ticks keep coming during processing, but ProcessTeethSplitting runs
                // synchronously on the UI thread, so two runs never overlap.
                ProcessTeethSplitting();

            };
            AutoSaveTimer = new DispatcherTimer();
            AutoSaveTimer.Interval = new TimeSpan(0, 0, 0, 3);
            AutoSaveTimer.Tick += (s, ea) =>
            {
                // si hay algún botón del mouse presionado es que se está interacturando actualmente, no se hace al momento
                if (Mouse.RightButton == MouseButtonState.Pressed || Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    return;
                }
                // Stopped before the checkpoint and started after it, so the 3 s interval counts
                // from the end of the save.
                AutoSaveTimer.Stop();

                
                mainWindow.CheckPointBn_MouseDown(null, null);
                AutoSaveTimer.Start();
            };

            PenetrationTimer = new DispatcherTimer();
            PenetrationTimer.Interval = new TimeSpan(0, 0, 0, 2);
            // An async lambda lets a tick fire while an earlier measure is still awaiting;
            // CalculatePenetrationDistances returns at once while CalculatingPenetration is set.
            PenetrationTimer.Tick += async (s, ea) =>
            {
                await CalculatePenetrationDistances(PenetrationCancellationToken);

            };

            

            // Both change flags are cleared before GumTimer starts, so its first tick refreshes
            // only after something sets them.
            something_change = false;
            something2update = false;
            GumTimer.Start();

            EdgePoints = new List<EdgePoint>();
            ReChargedTeethEdgePoints = new Dictionary<string, IDictionary<string, IDictionary<int, Vector3d>>>();
            TeethGumPoints = new Dictionary<string, IDictionary<int, GumPoint>>();


            // The view model is registered on the window before the cloud helper is created and
            // before the tooth-id and viewport wiring below.
            mainWindow.MainViewModel = this;
            this.FileList = new FileList();

            SelectedArch = Arches.Both;

            ShowBrackets = true;

            UpperOpacity = 100;
            LowerOpacity = 100;
            UpperBoneCbctOpacity = 30;
            UpperCbctOpacity = 50;
            LowerCbctOpacity = 50;
            LowerBoneCbctOpacity = 30;

            cloudHelper = new CloudHelper(connectionString, mainWindow);
            // The blob-list event goes both to this view model, which merges the list into
            // FileList, and to the window; this handler is subscribed first.
            cloudHelper.CloudBlockBlobDownloaded += cloudHelper_CloudBlockBlobDownloaded;
            cloudHelper.CloudBlobListDownloaded += cloudHelper_CloudBlobListDownloaded;
            cloudHelper.CloudBlobListDownloaded += mw.cloudHelper_CloudBlobListDownloaded;
            if (mainWindow.OldDownload)
            {
                cloudHelper.DownloadBlobs(modelNumber.ToString());
            }

            // 32 ids in four blocks of eight: upper right, upper left, lower right, lower left,
            // each numbered 1 to 8.
            TeethIDs = new List<string>
            {
                "UR1", "UR2", "UR3", "UR4", "UR5", "UR6", "UR7", "UR8", "UL1", "UL2", "UL3", "UL4", "UL5", "UL6", "UL7", "UL8",
                "LR1", "LR2", "LR3", "LR4", "LR5", "LR6", "LR7", "LR8", "LL1", "LL2", "LL3", "LL4", "LL5", "LL6", "LL7", "LL8"
            };

            mainWindow.ReviseSetupControl.TransformClick += ReviseSetupControl_TransformClick;

            
            CurrentToothIdIndex = -1;
            this.CurrentToothIdNext();
            mainWindow.ViewPort1.AllDeselected += ViewPort1_AllDeselected;



            // The texture is read from the Images folder beside the executing assembly, so the
            // file must ship next to the binary.
            var t = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/ToothTexture.png"), UriKind.Absolute))
            };
            var specularFactor = 1000;
            var dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(t));
            if (specularFactor > 0)
            {
                dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            }
            // ViewportUnits has to be set before Freeze below, because a frozen material group and
            // its brush can no longer be changed.
            t.ViewportUnits = BrushMappingMode.Absolute;
            // Freezing makes the material read-only, so one instance can be shared by every tooth
            // model that uses it.
            dm.Freeze();
            this.ToothMaterial = dm;


            t = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/ToothTexture.png"), UriKind.Absolute))
            };
            // The hover variant uses the same texture with a lower specular power, 300 instead of
            // 1000, which widens the highlight.
            specularFactor = 300;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(t));
            if (specularFactor > 0)
            {
                dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            }
            t.ViewportUnits = BrushMappingMode.Absolute;
            dm.Freeze();
            this.ToothHoverMaterial = dm;



            specularFactor = 2000;
            // The selected material uses a flat colour with no texture, so no brush viewport units
            // are needed.
            var br = new SolidColorBrush(Color.FromRgb(226, 255, 228));
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(br));
            if (specularFactor > 0)
            {
                dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            }
            dm.Freeze();
            this.ToothSelectedMaterial = dm;



            // The red, orange and yellow materials come in pairs: power 1000 for the normal state
            // and 300 for hover, matching the textured pair above.
            specularFactor = 1000;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 68, 51))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothRedMaterial = dm;

            specularFactor = 300;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 68, 51))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothHoverRedMaterial = dm;

            specularFactor = 1000;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 190, 51))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothOrangeMaterial = dm;

            specularFactor = 300;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 190, 51))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothHoverOrangeMaterial = dm;

            specularFactor = 1000;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 251, 171))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothYellowMaterial = dm;

            specularFactor = 300;
            dm = new MaterialGroup();
            dm.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(255, 251, 171))));
            dm.Children.Add(new SpecularMaterial(Brushes.White, specularFactor));
            dm.Freeze();
            this.ToothHoverYellowMaterial = dm;


            // Reassigns the field initializers with empty dictionaries, so the Add calls below
            // cannot meet a duplicate key.
            threshold_gum_distance = new Dictionary<Arches, double> { };
            threshold_tooth_distance = new Dictionary<Arches, double> { };
            threshold_point_distance = new Dictionary<Arches, double> { };
            threshold_gum_distance.Add(Arches.Upper, 0);
            threshold_gum_distance.Add(Arches.Lower, 0);
            threshold_gum_distance.Add(Arches.Both, 0);
            threshold_tooth_distance.Add(Arches.Upper, 2);
            threshold_tooth_distance.Add(Arches.Lower, 2);
            threshold_tooth_distance.Add(Arches.Both, 2);
            threshold_point_distance.Add(Arches.Upper, 3);
            threshold_point_distance.Add(Arches.Lower, 3);
            threshold_point_distance.Add(Arches.Both, 3);

        }

        /// <summary>
        /// Puts every windowed visual of the visible view into its pose for AutoRepeatCurrentKey,
        /// then advances the key to the next aligner. For example, with aligners A, B and C,
        /// successive ticks show A, B and C; after C, Next returns null, the key goes back to 0 and
        /// the next tick waits 1 s.
        /// </summary>
        private void AutoRepeatTimer_Tick(object sender, EventArgs e)
        {
            AutoRepeatTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // The interval is already lowered to 100 ms even when the button is unchecked, so
            // checking it resumes at the fast rate.
            if (!mainWindow.AutoRepeatBn.IsChecked)
                return;
            var vport = (HelixViewport3D)null;
            // Checked in this order so the last visible view wins: occlusal over side over front.
            if (mainWindow.FrontViewViewPort.Visibility == Visibility.Visible)
                vport = mainWindow.FrontViewViewPort;
            if (mainWindow.SideViewViewPort.Visibility == Visibility.Visible)
                vport = mainWindow.SideViewViewPort;
            if (mainWindow.OclussalViewViewPort.Visibility == Visibility.Visible)
                vport = mainWindow.OclussalViewViewPort;

            if (vport == null)
                return;
            // Requires a CuttingPlaneGroup among the viewport's children; First throws if there is
            // none.
            var windowedvisualcollection = vport.Children.OfType<CuttingPlaneGroup>().First().Children.OfType<WindowedVisual>();
            var AlignerSectionCollection = new List<Aligner>();
            foreach (var w in windowedvisualcollection)
            {
                var transform3d = Transform3D.Identity;
                // A visual may be a tooth, an attachment or neither; in the last case it keeps the
                // identity transform.
                var arcadvisual = w.ArcadVisual3D as ToothGalronexVisual3D;
                var attachmentvisual = w.ArcadVisual3D as AttachmentVsiVisual;
                if (arcadvisual != null)
                {
                    
                    transform3d = arcadvisual.FinalTransform3DBySection(AutoRepeatCurrentKey);
                    if (arcadvisual.Aligners.ContainsKey(AutoRepeatCurrentKey))
                        AlignerSectionCollection.Add(arcadvisual.Aligners[AutoRepeatCurrentKey]);
                }
                if (attachmentvisual != null)
                {
                    // An attachment's pose is its pre-treatment transform, or identity when that
                    // is null, combined with its tooth's transform for the same section; both are
                    // cloned before combining.
                    transform3d = Transform3DHelper.CombineTransform(attachmentvisual.PreTreatmentTransform3D!=null ? attachmentvisual.PreTreatmentTransform3D.Clone(): Transform3D.Identity, attachmentvisual.MyTooth.FinalTransform3DBySection(AutoRepeatCurrentKey).Clone());
                    if (arcadvisual != null)
                        if (arcadvisual.Aligners.ContainsKey(AutoRepeatCurrentKey))
                            AlignerSectionCollection.Add(arcadvisual.Aligners[AutoRepeatCurrentKey]);

                }
                // Each visual gets its own clone, so later changes to the computed transform never
                // reach the visual.
                w.Transform = transform3d.Clone();

            }

            if (AlignerSectionCollection.Count > 0)
            {
                // Every visual shares one key, and only the first collected aligner decides the
                // next one.
                var aligner = AlignerSectionCollection[0];

                var getnext = aligner.Next();
                if (getnext != null)
                {
                    AutoRepeatCurrentKey = getnext.Key;
                }
                else
                {
                    //No seguir
                    AutoRepeatCurrentKey = 0;
                    AutoRepeatTimer.Interval = new TimeSpan(0, 0, 0, 1);
                }

            }
            else
            {
                AutoRepeatCurrentKey = 0;
                AutoRepeatTimer.Interval = new TimeSpan(0, 0, 0, 1);
            }
        }

        /// <summary>
        /// Runs through the window dispatcher; when called from the UI thread, as from
        /// AlignerGenerationTimer, Invoke runs the body at once.
        /// </summary>
        public void ProcessTeethSplitting()
        {
            mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                var to_remove = new List<ToothSplitModel>();
                // Iterates a snapshot so that teeth queued during a split do not break the loop;
                // those stay queued for the next tick, since only processed entries are removed.
                foreach (var this_model in TeethToSplit.ToList())
                {
                    ActualSplitAligners(this_model.Tooth, this_model.RedoAll, this_model.DoNotOverrideAligners);
                    to_remove.Add(this_model);
                }
                foreach (var this_model in to_remove)
                {
                    TeethToSplit.Remove(this_model);
                }

                // The shared movement bar is refreshed once, then each split tooth's table; the
                // objectives table only when exactly one tooth is selected.
                if (to_remove.Count > 0)
                {
                    mainWindow.Actual_update_bar_tableofmovements();
                    foreach (var this_model in to_remove)
                    {
                        this_model.Tooth.UpdateTableOfMovements();
                    }

                    if (mainWindow.ViewPort1.SelectedTooth != null && mainWindow.ViewPort1.SelectedTeeth.Count == 1)
                        mainWindow.ViewPort1.SelectedTooth.UpdateObjectivesTable();
                }
            }));
        }


        private void ReviseSetupControl_TransformClick(object sender, TransformEventArgs e)
        {
           

        }
        /// <summary>
        /// Calls addPenetrationIndicator on a snapshot of every tooth visual, then shows all
        /// indicators in one call; CalculatePenetrationDistances calls it after filling each
        /// tooth's PenetrationData.
        /// </summary>
        public async Task BuildToothPenetrationIndicator()
        {

            var tooth = mainWindow.ViewPort1.SelectedTooth;

            // Each tooth marks its contact with the next one; the indicators are drawn with the selected tooth's spacing.
            foreach (var toothVisual in AllVisuals.OfType<ToothGalronexVisual3D>().ToList())
                toothVisual.addPenetrationIndicator();
            ShowPenetrationIndicators();
        }

        /// <summary>
        /// Measures each tooth against the next one at every aligner whose two poses changed since they were measured
        /// (CurrentDistances keeps the two matrices of each measure, a loaded revision's among them), off the UI thread,
        /// then gives each tooth its penetration per aligner, the deepest one and the aligner where it starts, and redraws
        /// the indicators. A restart of the timers cancels a run; the next tick measures what is left.
        /// </summary>
        private async Task CalculatePenetrationDistances(CancellationToken cancellationToken)
        {
            // Everything up to the await below runs synchronously on the UI thread, so setting the
            // flag only after the jobs are collected still keeps two ticks from overlapping.
            if (CalculatingPenetration || MainModelManager?.Teeth == null)
                return;
            var teeth = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.Aligners != null).ToList();
            var jobs = new List<Tuple<IDictionary<Tuple<int, int>, Tuple<_distanceInformation, Matrix3D, Matrix3D>>, Tuple<int, int>, GarroLix.Modeling.Tooth, Matrix3D, GarroLix.Modeling.Tooth, Matrix3D>>();
            foreach (var tooth in teeth)
            {
                var next = tooth.NextTooth;
                // A tooth whose next tooth has no aligners, or whose model is missing, gets no new
                // measures, but its PenetrationData is still rebuilt below from the cache.
                if (next?.Aligners == null || !MainModelManager.Teeth.TryGetValue(tooth.ObjectId, out var model) || !MainModelManager.Teeth.TryGetValue(next.ObjectId, out var nextModel))
                    continue;
                if (!CurrentDistances.TryGetValue(tooth.ParentTheModel.Arch, out var archDistances))
                    CurrentDistances[tooth.ParentTheModel.Arch] = archDistances = new Dictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, Matrix3D, Matrix3D>>>();
                // A tooth with ADA index 3 whose next tooth has index 4 is stored under the pair
                // (3, 4).
                var key = Tuple.Create(tooth.ADAToothIdIndex, next.ADAToothIdIndex);
                // An aligner's key is its place in the tooth's list times 100.
                var aligners = tooth.Aligners.ToList();
                var nextAligners = next.Aligners.ToList();
                // Only sections both teeth have are measured: with 14 and 12 aligners, sections 0
                // to 11, keys 0 to 1100.
                for (int i = 0; i < Math.Min(aligners.Count, nextAligners.Count); i++)
                {
                    if (!archDistances.TryGetValue(i * 100, out var sectionDistances))
                        archDistances[i * 100] = sectionDistances = new Dictionary<Tuple<int, int>, Tuple<_distanceInformation, Matrix3D, Matrix3D>>();
                    var matrix = aligners[i].Transformation.Value;
                    var nextMatrix = nextAligners[i].Transformation.Value;
                    // Matrix3D equality compares every element, so if only the next tooth moved in
                    // aligner 5, only key 500 of this pair is measured again.
                    if (!sectionDistances.TryGetValue(key, out var known) || known.Item2 != matrix || known.Item3 != nextMatrix)
                        jobs.Add(Tuple.Create(sectionDistances, key, model, matrix, nextModel, nextMatrix));
                }
            }
            CalculatingPenetration = true;
            try
            {
                if (jobs.Count > 0)
                {
                    // Measuring runs off the UI thread; TakeWhile stops starting new jobs once
                    // cancellation is requested, while a job already running completes. ToList
                    // forces all of it inside the task.
                    var measured = await Task.Run(() => jobs.TakeWhile(p => !cancellationToken.IsCancellationRequested).Select(p =>
                    {
                        // Each mesh is built from the tooth's ReducedModel when it has one,
                        // otherwise from its full Model, and posed with the matrix captured for
                        // the job.
                        var d = GarroTor.GarroTors.GetTeethDistance(new DMesh3(p.Item3.ReducedModel ?? p.Item3.Model, false, true, true, true), new MatrixTransform3D(p.Item4),
                            new DMesh3(p.Item5.ReducedModel ?? p.Item5.Model, false, true, true, true), new MatrixTransform3D(p.Item6));
                        return Tuple.Create(p, new _distanceInformation(d.Item1, new Point3D(d.Item2.x, d.Item2.y, d.Item2.z), new Point3D(d.Item3.x, d.Item3.y, d.Item3.z)));
                    }).ToList());
                    foreach (var m in measured)
                        m.Item1.Item1[m.Item1.Item2] = Tuple.Create(m.Item2, m.Item1.Item4, m.Item1.Item6);
                    // On cancellation the cache keeps the new results, but teeth and indicators
                    // are not updated until a later run; finally still clears the flag.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                }
                foreach (var tooth in teeth)
                {
                    var next = tooth.NextTooth;
                    var key = next == null ? null : Tuple.Create(tooth.ADAToothIdIndex, next.ADAToothIdIndex);
                    // Only negative distances, meaning overlap, become penetration data, and only
                    // for sections below the tooth's current aligner count times 100, so entries
                    // for aligners that no longer exist are ignored. A distance of -0.12 gives
                    // Penetration 0.12, and MiddlePoint is halfway between the two closest points.
                    tooth.PenetrationData = !CurrentDistances.TryGetValue(tooth.ParentTheModel.Arch, out var archDistances) || key == null
                        ? new List<ToothPenetrationData>()
                        : archDistances.Where(p => p.Key < tooth.Aligners.Count * 100 && p.Value.ContainsKey(key) && p.Value[key].Item1.Distance < 0).OrderBy(p => p.Key)
                            .Select(p => new ToothPenetrationData
                            {
                                Mesial = true,
                                Section = p.Key,
                                Penetration = -p.Value[key].Item1.Distance,
                                Transformation = p.Value[key].Item2,
                                SideTransformation = p.Value[key].Item3,
                                SelfCalculated = true,
                                MiddlePoint = p.Value[key].Item1.Contact0Closest + (p.Value[key].Item1.Contact1Closest - p.Value[key].Item1.Contact0Closest) / 2
                            }).ToList();
                    // Formatted with two decimals in the invariant culture, so 0.127 becomes
                    // "0.13"; null when no section overlaps.
                    tooth.RealMaxPenetration = tooth.PenetrationData.Count == 0 ? null : tooth.PenetrationData.Max(p => p.Penetration).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    // Sections are sorted by key above, so element 0 is the earliest overlapping
                    // aligner.
                    tooth.RealPenetrationStartAt = tooth.PenetrationData.Count == 0 ? null : tooth.GetAlignerNumber(tooth.PenetrationData[0].Section, true);
                }
                await BuildToothPenetrationIndicator();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; finally clears the flag so the next tick can
                // run.
                _logger.LogException("MainViewModel => CalculatePenetrationDistances", ex);
            }
            finally
            {
                CalculatingPenetration = false;
            }
        }

        /// <summary>
        /// Restores the checkpoint button image, marks the checkpoint inactive and enables undo.
        /// </summary>
        internal void UncheckCheckPoint()
        {
            mainWindow.CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20g.png"), UriKind.Absolute));
            mainWindow.CheckPointActive = false;
            mainWindow.UndoBn.IsEnabled = true;
        }

        public bool CalculatingPenetration { get; set; }

        /// <summary>
        /// Hides the three selected-tooth text blocks when the viewport reports that nothing is
        /// selected.
        /// </summary>
        private void ViewPort1_AllDeselected(object sender, MouseEventArgs e)
        {
            mainWindow.SelectedToothTb.Visibility = Visibility.Hidden;
            mainWindow.SelectedToothTextTb.Visibility = Visibility.Hidden;
            mainWindow.SelectedToothSpeedTb.Visibility = Visibility.Hidden;

        }

        public Guid? TransformationId { get; set; }

        public DataProperty Transformations { get; set; }
        
        /// <summary>
        /// Marks the model downloaded and sets the status from what is still pending. The first
        /// count uses the lowest DownloadOrder over all models, downloaded ones included; the
        /// second counts pending models whose order is not 1000. With orders 1, 2 and 1000 and only
        /// the first downloaded, the first count is 0 and the second is 1, giving "Pre Treatment
        /// Ready to Use. Downloading... 2".
        /// </summary>
        private void cloudHelper_CloudBlockBlobDownloaded(TheModel model)
        {
            model.Downloaded = true;
            this.Update();
            var countNotIdealDownloadOrder = FileList.Models.Where(p => !p.Downloaded).Count(p => p.DownloadOrder == FileList.Models.Select(x => x.DownloadOrder).Min());
            var countPreIdealDownloaded = FileList.Models.Where(p => !p.Downloaded).Count(p => p.DownloadOrder != 1000);
            var modelsNotDowloaded = FileList.Models.Where(p => !p.Downloaded).Count();
            if (countNotIdealDownloadOrder != 0)
                DownloadingStatus = "Downloading... " + modelsNotDowloaded.ToString() + " Pending";
            else
                if (countPreIdealDownloaded != 0)
                DownloadingStatus = "Pre Treatment Ready to Use. Downloading... " + modelsNotDowloaded.ToString();
            else
            {
                // The text comes from the window's resources under the key "Ready", and
                // DownloadFinished is called on the view model that the window holds.
                DownloadingStatus = mainWindow.FindResource("Ready").ToString();
                mainWindow.MainViewModel.DownloadFinished();
            }

            this.OnApplicationStatusChanged();
        }
        /// <summary>
        /// Loads every model, then shows the bracket and base controls and hides the loading bar.
        /// </summary>
        private void DownloadFinished()
        {
            // Every listed model is on disk: the ones not loaded yet are loaded and their controls shown.
            LoadAllModels();
            ShowBracketControls();
            var showBases = ShowBaseControls();
            mainWindow.LoadingBar.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Replaces ModelStatus with one built from the list, then adds only the entries whose
        /// name, compared without case, and Version are not already in FileList, so a repeated list
        /// adds nothing.
        /// </summary>
        private void cloudHelper_CloudBlobListDownloaded(FileList list)
        {
            
            this.ModelStatus =  new ModelStatus(list);
            var exists = list.Models.Any(p => p.Name.ToLower().Contains("pre"));
            foreach (var item in list.Models)
            {
                var count = FileList.Models.Where(p => p.Name.ToLower() == item.Name.ToLower()).Count(p => p.Version == item.Version);
                if (count == 0)
                    FileList.Models.Add(item);
            }
            
        }
    }

}

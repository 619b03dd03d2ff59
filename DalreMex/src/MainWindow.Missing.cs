using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalreMex.Aligners;
using DalreMex.CustomUIs;
using DalreMex.Modeling;
using GarroLix.Modeling;
using GarroLix.Common;
using GarroLix.Tools;
using GarroTor.Portals;
using Newtonsoft.Json;
using TorviLio;
using HelixToolkit.Wpf;

namespace DalreMex
{
    /// <summary>
    /// Methods of the window that its pieces and the other classes call and that no piece wrote.
    /// </summary>
    public partial class MainWindow
    {
        #region Start-up

        /// <summary>
        /// Merges the string dictionary of the user's language when it exists (App.xaml merges the default one).
        /// </summary>
        private void SetLanguageDictionary()
        {
            var source = $"Resources/StringResources.{Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName}.xaml";
            try
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/" + source, UriKind.Absolute) });
            }
            catch (IOException)
            {
                _logger.Log("No language dictionary " + source, LoggingLevel.DEBUG);
            }
        }

        private static string GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }

        /// <summary>
        /// The updater next to the program, or null when it is not installed.
        /// </summary>
        private static string GetUpdaterCommand()
        {
            var updater = Path.Combine(Utils.GetWorkingPath, "Updater.exe");
            return File.Exists(updater) ? updater : null;
        }

        private void UpdateClearForwardUI()
        {
            Title = "ClearForward Smile Studio";
            Expert = false;
            RevisionTabButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the case of the loading screenshot from the files already in the case folder; otherwise the download
        /// that the window started on loading opens it.
        /// </summary>
        private void Load3DModel(string path)
        {
            if (Directory.Exists(path) && Directory.GetFiles(path, "*.arc").Any())
                LoadAllFilesDelayed();
        }

        private double _progress =>
            FinishedDownloadingFilesVar ? 100.0 :
            TotalBites > 0 ? FilesToDownload.Sum(p => p.DownloadedBites) * 100.0 / TotalBites : 0.0;

        #endregion

        #region Downloads

        private void FinishedDownloadingFiles()
        {
            FileAccessWatcher.FileFinishedCopying -= FileAccessWatcher_FileFinishedCopying;
            LoadingBar.IsIndeterminate = false;
            LoadAllFilesDelayed();
        }

        private void FileAccessWatcher_FileFinishedCopying(string file)
        {
            var data = FilesToDownload.FirstOrDefault(p => p.LocalTempFile == file);
            if (data != null)
                data.Downloaded = true;
        }

        private bool AreAllFilesCompleted()
        {
            // A file taken from the cache (Unzipped) has no temp file to wait for.
            return FilesToDownload.All(p => p.Downloaded && (p.Unzipped || !FileAccessWatcher.IsLocked(p.LocalTempFile)));
        }

        private async Task WaitForAllFilesToDownload()
        {
            while (!await CheckFilesAsync())
                await Task.Delay(500);
        }

        /// <summary>
        /// Every 5 s: reloads the case when one of its files in the case folder changed since the last look.
        /// </summary>
        private DateTime _lastLiveReload = DateTime.Now;

        private void LiveReloadTick(object sender, EventArgs e)
        {
            var folder = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString());
            if (!Directory.Exists(folder))
                return;
            var changed = Directory.GetFiles(folder, "*.arc").Any(f => File.GetLastWriteTime(f) > _lastLiveReload);
            _lastLiveReload = DateTime.Now;
            if (changed)
            {
                FinishedDownloadingFilesVar = false;
                LoadAllFilesDelayed();
            }
        }

        #endregion

        #region Batch jobs

        /// <summary>
        /// The aligner export of the batch job (and of the export button): the trimmed aligners of every stage.
        /// </summary>
        internal void auxiliaryExportAligners(bool printVertical)
        {
            FinalExportTrimed(printVertical);
        }

        /// <summary>
        /// One of the five standard views, for the still pictures.
        /// </summary>
        internal void ShowStillView(string view)
        {
            switch (view)
            {
                case "Left": LeftViewBN_Click(null, null); break;
                case "Right": RightViewBN_Click(null, null); break;
                case "Upper": UpperViewBN_Click(null, null); break;
                case "Lower": LowerViewBN_Click(null, null); break;
                default: FrontView(ViewPort1, 0); break;
            }
        }

        private void SetRecordingIcon(bool recording)
        {
            StatusTb.Text = recording ? "Recording video..." : MainViewModel.DownloadingStatus;
            StatusTb.Foreground = recording ? Brushes.Red : Brushes.Black;
        }

        #endregion

        #region Panels and views

        /// <summary>
        /// Closes every panel that a toolbar button opens and releases the buttons.
        /// </summary>
        private void HideAllShowHideWindows()
        {
            foreach (var panel in new FrameworkElement[]
                     {
                         TransparencyBorder, BoltonBorder, TableOfMovementsBorder, SequencingProtocolBorder, OcclusogramBorder,
                         PatientImagesBorder, AttachmentsBorder, BarTableOfMovementsBorder, RevisionsBorder
                     })
            {
                if (panel != null)
                    panel.Visibility = Visibility.Collapsed;
            }
            foreach (var button in FindChildren<GalronexToolBarCanvasButton>(ShowHideBorder))
                button.IsChecked = false;
        }

        private static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is T found)
                    yield return found;
                foreach (var inner in FindChildren<T>(child))
                    yield return inner;
            }
        }

        /// <summary>
        /// A deep copy of a XAML element (a canvas icon used in more than one place).
        /// </summary>
        private static T CloneElement<T>(T element) where T : UIElement
        {
            return (T)XamlReader.Parse(XamlWriter.Save(element));
        }

        /// <summary>
        /// The selected tooth seen along the axis of the movement: occlusal for rotation, front for
        /// angulation, from its side for torque.
        /// </summary>
        private void RotationViewBn_Click(object sender, RoutedEventArgs e)
        {
            var tooth = ViewPort1.SelectedTooth;
            if (tooth != null && tooth.ParentTheModel.Arch == Arches.Lower)
                LowerViewBN_Click(sender, e);
            else
                UpperViewBN_Click(sender, e);
            SelectedToothViewsTb.Text = "Rotation";
        }

        private void AngulationViewBn_Click(object sender, RoutedEventArgs e)
        {
            FrontViewBN_Click(sender, e);
            SelectedToothViewsTb.Text = "Angulation";
        }

        private void TorqueViewBn_Click(object sender, RoutedEventArgs e)
        {
            var tooth = ViewPort1.SelectedTooth;
            if (tooth != null && tooth.ToothQuadrant == Quadrant.Left)
                LeftViewBN_Click(sender, e);
            else
                RightViewBN_Click(sender, e);
            SelectedToothViewsTb.Text = "Torque";
        }

        /// <summary>
        /// The trim line is shown with its editing panel (arch buttons and sliders).
        /// </summary>
        private void ShowTrimline()
        {
            MainViewModel.ShowTrimLine = true;
            // Its points snap to the completed aligners, which an edit makes stale.
            MainViewModel.MainModelManager?.BuildDataSearchStruct();
            foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                baseVisual.RefreshTrimLine();
            trimLineEdition = true;
            TrimlineBorder.Visibility = Visibility.Visible;
        }

        private void HideTrimline()
        {
            MainViewModel.ShowTrimLine = false;
            foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                baseVisual.RefreshTrimLine();
            trimLineEdition = false;
            TrimlineBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The transparency panel (arch, attachment, CBCT, light and photo sliders); its arch sliders
        /// start where the options panel's stand.
        /// </summary>
        private void TransparencyButton_Click(object sender, RoutedEventArgs e)
        {
            var wasOpen = TransparencyButton.IsChecked;
            HideAllShowHideWindows();
            if (!wasOpen)
                TransparencyBorder.Visibility = Visibility.Visible;
            TransparencyButton.IsChecked = !wasOpen;
            UpperOpacitySlider.Value = control.UpperOpacitySlider.Value;
            LowerOpacitySlider.Value = control.LowerOpacitySlider.Value;
        }

        // The transparency panel's arch sliders drive the options panel's, which set the arch opacity.
        private void UpperOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => control.UpperOpacitySlider.Value = e.NewValue;

        private void LowerOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => control.LowerOpacitySlider.Value = e.NewValue;

        /// <summary>
        /// The left-toolbar twins of the options panel's check boxes (gums and base, wire,
        /// superimposition, tooth symmetry, automatic aligner generation), as ShowGridButton is of CbShowGrid.
        /// </summary>
        private void OptionsToggle_Click(object sender, RoutedEventArgs e)
        {
            var button = (GalronexToolBarCanvasButton)sender;
            var option = button == ShowGumsButton ? control.ShowBaseCb : button == ShowWireButton ? control.ShowWireCb
                : button == SuperimposeButton ? control.ShowSuperImposeCb
                : button == ToothSymmetryButton ? control.ToothSymmetryModeCb : control.AutoAlignerGeneration;
            option.IsChecked = button.IsChecked = option.IsChecked != true;
        }

        /// <summary>
        /// The other half of PenetrateLessBn_OnClick: the selected attachment sinks 0.1 mm deeper.
        /// </summary>
        private void PenetrateMoreBn_OnClick(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedVisual3 is AttachmentVsiVisual attachment)
            {
                attachment.Penetration += 0.1;
                attachment.OnRevisionTransformed(new EventArgs());
                attachment.UpdateTransform();
                attachment.ApplySurface();
            }
        }

        private void BackToOld_Click(object sender, RoutedEventArgs e) => DisplayOldUI();

        /// <summary>
        /// Exports the trimmed aligners of every stage for the portal, into a folder the user picks.
        /// </summary>
        private void ExportAlignersBn_Click(object sender, RoutedEventArgs e) => FinalExportTrimed(false);

        #endregion

        #region Tags

        /// <summary>
        /// Adds the tooth tags of both arches and shows or hides them; on the first call after the case
        /// loads the portal decides whether they show.
        /// </summary>
        internal void TagToothBn_Click(object sender, RoutedEventArgs e)
        {
            if (initialTagLoad)
            {
                initialTagLoad = false;
                tag_visibility = _portalConfig.ExportTagTooth;
            }
            if (tag_visibility)
            {
                foreach (var arch in new[] { Arches.Upper, Arches.Lower })
                {
                    if (!MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                            .Any(p => p.ParentTheModel.Arch == arch && p.TagTransform != null))
                        AddTagTooth(arch);
                }
            }
            ShowTagTooth(tag_visibility);
        }

        /// <summary>
        /// The print bar and the gum tag are exclusive ways of carrying the case tag: the tags follow the two toggles.
        /// </summary>
        private void ChangeTagMode()
        {
            _modelExport.ExportBar = PrintBarEnabledCb.IsChecked == true;
            _modelExport.ExportBaseTag = gumTagCb.IsChecked == true;
            ShowTags = _modelExport.ExportBar || _modelExport.ExportBaseTag;
            MainViewModel.UpdateTags(true);
            MainViewModel.Update(false);
        }

        #endregion

        #region Fixture bars

        internal void UpdateDraraFenBar(bool update = true, int visualId = 0)
        {
            MainViewModel.ComputeGebissRequirementBase(visualId);
            UpdateParaSolidBar(0, update, visualId);
        }

        internal void UpdateJalvoLorBar(int barId = 0, bool update = true, int visualId = 0)
        {
            MainViewModel.ComputeJalvoLorRequirementBase(Arches.Upper);
            MainViewModel.ComputeJalvoLorRequirementBase(Arches.Lower);
            UpdateParaSolidBar(barId, update, visualId);
        }

        internal void UpdateIxsaVanBar(int barId = 0, bool update = true, int visualId = 0)
        {
            MainViewModel.ComputeIxsaVanRequirementBase(visualId);
            UpdateParaSolidBar(barId, update, visualId);
        }

        internal void UpdateSelsaNoAlignersBar(int alignerIndex = 0, bool update = true, int visualId = 0)
        {
            UpdateStandardBar(alignerIndex, update, visualId);
        }

        internal void UpdateRalneNoBar(int alignerIndex = 0, bool update = true, int visualId = 0)
        {
            UpdateStandardBar(alignerIndex, update, visualId);
        }

        internal void UpdateLanreNorAlignersBar(double textSize, double spacingText, bool update = true, int visualId = 0)
        {
            MainViewModel.ComputeLanreNorAlignersRequirementBase(visualId, textSize, spacingText);
            UpdateParaSolidBar(0, update, visualId);
        }

        #endregion

        #region Sequencing protocol

        private Arches SequencingArch => SequencingProtocolLowerBn.IsDefault ? Arches.Lower : Arches.Upper;

        /// <summary>
        /// Takes the protocol values typed in the panel (start aligner, maximum distance and aligners).
        /// </summary>
        private void update_maxdistance_data()
        {
            if (sequencingProtocol.Count != 2)
                return;
            var protocol = sequencingProtocol[SequencingArch];
            if (int.TryParse(InitialAlignerTextBox?.Text, out var initial))
                protocol.InitialAligner = initial;
            if (double.TryParse(AlignerSequenceMaxDistanceTextBox?.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var maxDistance))
                protocol.MaxDistance = maxDistance;
            if (int.TryParse(AlignerSequenceMaxAlignersTextBox?.Text, out var maxAligners))
                protocol.MaxNumberOfAligners = maxAligners;
            update_visibility_sequencingProtocolButton();
        }

        /// <summary>
        /// Shows the protocol of the arch in the panel; the protocol starts at the stage on screen.
        /// </summary>
        internal void update_protocol_data()
        {
            if (sequencingProtocol.Count != 2)
                return;
            var protocol = sequencingProtocol[SequencingArch];
            if (!protocol.TeethApplied)
                protocol.InitialAligner = (int)(SectionsSlider.Value / 100);
            InitialAlignerTextBox.Text = protocol.InitialAligner.ToString();
            AlignerSequenceMaxDistanceTextBox.Text = protocol.MaxDistance.ToString(CultureInfo.CurrentCulture);
            AlignerSequenceMaxAlignersTextBox.Text = protocol.MaxNumberOfAligners.ToString();
            AlignerSequenceMaxDistanceTextBox_1.Text = protocol.CombineMaxDistance.ToString(CultureInfo.CurrentCulture);
            update_visibility_sequencingProtocolButton();
        }

        /// <summary>
        /// By-movement mode: the protocol can be applied once a tooth is active in it.
        /// </summary>
        internal void fillDataFromActiveTeeth(bool anyActive)
        {
            update_protocol_data();
            if (edit_mode && !sequencingProtocol[SequencingArch].MovApplied)
                ApplySequencingProtocolButton.IsEnabled = anyActive;
        }

        /// <summary>
        /// A movement picked in the movements grid goes to every active tooth of the protocol.
        /// </summary>
        private void movementBtn_Click(object sender, MouseButtonEventArgs e)
        {
            var movement = (sender as FrameworkElement)?.Name;
            if (string.IsNullOrEmpty(movement))
                return;
            var arch = SequencingArch;
            var movements = sequencingProtocol[arch].OrderMovements;
            for (var index = 0; index < movements.Count; index++)
            {
                if (!movements[index].isActive)
                    continue;
                var (row, col) = movements[index].Movements.getFreeSpace();
                if (row != -1 && col != -1)
                    AddMov2Protocol(index, movements[index].ToothID, movement, arch, row, col, true);
            }
            fillDataFromActiveTeeth(movements.Any(p => p.isActive));
        }

        /// <summary>
        /// Puts a movement icon in the tooth's row of the movements table (and in the protocol when update is set).
        /// </summary>
        private void AddMov2Protocol(int indexMov, string toothId, string movement, Arches arch, int row, int col, bool update)
        {
            var grid = RigthMovementGrid.Children.OfType<Grid>().Concat(LeftMovementGrid.Children.OfType<Grid>())
                .FirstOrDefault(g => g.Name == "Grid_" + toothId);
            if (grid == null)
                return;
            var icon = CloneElement((Canvas)FindResource(movement));
            icon.ToolTip = _getTipFromName(movement);
            icon.MouseLeftButtonUp += (s, e) =>
            {
                if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                {
                    sequencingProtocol[arch].OrderMovements[indexMov].Movements.remove(row, col);
                    grid.Children.Remove(icon);
                }
            };
            Grid.SetRow(icon, row);
            Grid.SetColumn(icon, Math.Min(col, grid.ColumnDefinitions.Count - 1));
            grid.Children.Add(icon);
            if (update)
                sequencingProtocol[arch].OrderMovements[indexMov].Movements.add(row, col, movement);
        }

        /// <summary>
        /// The cell of the teeth-order grid under the mouse, kept in row/col while a tooth is dragged.
        /// </summary>
        private void getPosition(Grid grid, UIElement element)
        {
            var point = Mouse.GetPosition(grid);
            col = CellIndex(point.X, grid.ColumnDefinitions.Select(c => c.ActualWidth));
            row = CellIndex(point.Y, grid.RowDefinitions.Select(r => r.ActualHeight));
        }

        private static int CellIndex(double offset, IEnumerable<double> sizes)
        {
            var index = 0;
            var end = 0.0;
            foreach (var size in sizes)
            {
                end += size;
                if (offset < end)
                    return index;
                index++;
            }
            return Math.Max(0, index - 1);
        }

        /// <summary>
        /// Drops a dragged tooth on the cell under the mouse: it moves there, or trades places with the tooth there.
        /// </summary>
        private void updateTeethPosition(StackPanel sp)
        {
            sp.Margin = new Thickness(0);
            var arch = SequencingArch;
            var order = sequencingProtocol[arch].OrderTeeth;
            if (row == old_row && col == old_col)
                return;
            var other = TeethOrderGrid.Children.OfType<StackPanel>()
                .FirstOrDefault(p => p != sp && Grid.GetRow(p) == row && Grid.GetColumn(p) == col);
            order.add(row, col, old_row, old_col, sp.Name);
            if (other != null)
            {
                Grid.SetRow(other, old_row);
                Grid.SetColumn(other, old_col);
            }
            Grid.SetRow(sp, row);
            Grid.SetColumn(sp, col);
            old_row = row;
            old_col = col;
            update_maxdistance_data();
        }

        #endregion

        #region Case loading and automation

        /// <summary>
        /// Builds the geometry model of the case (GarroLix) from its ALB file as the window loaded it (loadedCase: the
        /// same files in the same order) and the revision the window opened, off the window's thread, and computes its
        /// gum data; when that is done the batch job of the command line, if any, starts. An automatic run that
        /// fails here ends.
        /// </summary>
        private void BuildMainModelManager(string albPath, GalronexCase loadedCase)
        {
            try
            {
                var galronexCase = JsonConvert.DeserializeObject<GarroLix.Tools.GalronexCase>(File.ReadAllText(albPath));
                galronexCase.CaseId = caseid;
                // The names the window gave unnamed teeth and jaws, and each file's arch (GarroLix skips unnamed files).
                for (var i = 0; i < galronexCase.Files.Count; i++)
                {
                    galronexCase.Files[i].ObjectName = loadedCase.Files[i].ObjectName;
                    galronexCase.Files[i].Arch = loadedCase.Files[i].Arch;
                }
                var model = new GarroLix.MainModel(galronexCase, new CaseMetaData { CaseNumber = caseid, PatientName = PatientName }, Revision);
                Dispatcher.Invoke(() =>
                {
                    MainViewModel.MainModelManager = model;
                    UpdateAlignersFromVisuals(model);
                });
                model.HasAligners = model.Teeth.Any(p => p.Value.Aligners.Count() > 0);
                if (model.HasAligners)
                {
                    UpdateMainData();
                }
                else
                {
                    model.AllDataComputed = true;
                    Dispatcher.Invoke(RunAutomationAsync);
                }
                // The timers wait for the computed data (RestartTimers), so they start once it is.
                Dispatcher.Invoke(MainViewModel.RestartTimers);
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindow => BuildMainModelManager", ex);
                if (AutomaticProces)
                    ReportToQueue(ex.Message);
            }
        }

        /// <summary>
        /// Runs the batch job the program was started for, once the case is loaded (LoadAllFilesDelayed) and,
        /// except for the 3Shape import (which builds no geometry model), its model data is computed
        /// (BuildMainModelManager/UpdateMainData); whichever comes last starts it.
        /// </summary>
        private async void RunAutomationAsync()
        {
            if (!AutomaticProces || _automationStarted || !_caseLoaded)
                return;
            if (_threeShapeImport == null && !(MainViewModel.MainModelManager?.AllDataComputed ?? false))
                return;
            _automationStarted = true;
            await CaseAlignersTasks();
        }

        private bool _automationStarted;
        private bool _caseLoaded;

        /// <summary>
        /// Keeps the setups as loaded (the treatment morph) in the case folder, so they can be restored.
        /// </summary>
        private void BackupMorph()
        {
            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString());
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, caseid + ".morph.bak"), JsonConvert.SerializeObject(MainViewModel.CloudRevisions));
            }
            catch (Exception ex)
            {
                _logger.LogException("MainWindow => BackupMorph", ex);
            }
        }

        /// <summary>
        /// The aligner numbers of each arch on the view-only slider, from 0 (the start) to its last aligner, as the
        /// sections slider labels them (GetSection reads the slider against those labels).
        /// </summary>
        internal ViewOnlyAligners GetViewOnlyBar()
        {
            List<int> Stages(IDictionary<int, AlignerSection> arch) =>
                Enumerable.Range(0, (arch?.Count(p => p.Key > 0 && p.Value.Speed > 0) ?? 0) + 1).ToList();
            var upper = Stages(MainViewModel.Aligners?.UpperArch);
            var lower = Stages(MainViewModel.Aligners?.LowerArch);
            return new ViewOnlyAligners
            {
                UpperAligners = upper,
                LowerAligners = lower,
                MaxAligners = Math.Max(upper.DefaultIfEmpty(0).Max(), lower.DefaultIfEmpty(0).Max())
            };
        }

        internal void UpdateViewOnlyBar()
        {
            var bar = GetViewOnlyBar();
            ViewOnlySectionsSlider.Minimum = 0;
            ViewOnlySectionsSlider.Maximum = bar.MaxAligners;
            ViewOnlySectionsSlider.InvalidateVisual();
            // The sections slider's tick bars label the stages that GetSection reads while the view-only slider
            // shows; they are drawn again from the current aligners before that slider is hidden.
            SectionsSlider.ApplyTemplate();
            foreach (var name in new[] { "UpperTickBar", "LowerTickBar" })
                (SectionsSlider.Template?.FindName(name, SectionsSlider) as UIElement)?.InvalidateVisual();
            SectionsSlider.UpdateLayout();
        }

        internal int PageUpKeyPressed;

        internal bool MidaDex;
        /// <summary>The tooth picked in the report (e.g. "UR1"): its width is measured next in its jaw's view.</summary>
        internal string ToothName
        {
            get => _toothName;
            set
            {
                _toothName = value;
                var vp = value.StartsWith("U") ? CustomUpperVP : CustomLowerVP;
                if (vp == null)
                    return;
                vp.Measuring = true;
                vp.FindTooth(value);
            }
        }

        /// <summary>
        /// Runs the work on the window's thread, at once when already there.
        /// </summary>
        internal async Task DispatchIfNecessaryAsync(Func<Task> work)
        {
            if (Dispatcher.CheckAccess())
                await work();
            else
                await Dispatcher.InvokeAsync(work).Task.Unwrap();
        }

        internal async Task<T> DispatchIfNecessaryAsync<T>(Func<Task<T>> work)
        {
            if (Dispatcher.CheckAccess())
                return await work();
            return await Dispatcher.InvokeAsync(work).Task.Unwrap();
        }

        /// <summary>
        /// The centres of the teeth in the scene (not extracted), the points the arch curves are fitted to.
        /// </summary>
        private List<Point3D> GetGumPoints()
        {
            return MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(t => !t.Extracted)
                .Select(t => Visual3DHelper.FindBounds(t, Transform3D.Identity))
                .Where(b => !b.IsEmpty)
                .Select(b => new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2))
                .ToList();
        }

        internal void UpdateDownloadProgress()
        {
            Dispatcher.BeginInvoke(new Action(Progress));
        }

        private UiThread _asyncTry => new UiThread(this);

        /// <summary>
        /// The window's thread: whether code runs on it, and running work there.
        /// </summary>
        private class UiThread
        {
            private readonly MainWindow _window;

            public UiThread(MainWindow window) => _window = window;

            public bool IsUIThread => _window.Dispatcher.CheckAccess();

            public void Invoke(Action action) => _window.Dispatcher.Invoke(action);

            public UiLogger Logger { get; } = new UiLogger();

            public class UiLogger
            {
                public void Log(string message, int level) => GalronexLog.Instance.Log(message, LoggingLevel.INFO);
            }
        }

        #endregion

        #region Aligners and brackets

        /// <summary>
        /// The case as an aligner case: aligner tools shown, bracket ones hidden.
        /// </summary>
        private void AdjustUIToAligners()
        {
            ConvertToAlignersBn.Visibility = Visibility.Collapsed;
            AttachmentsButton.Visibility = Visibility.Visible;
            IPRPanel.Visibility = Visibility.Visible;
            MainViewModel.ModelStatus.ShowBrackets = false;
        }

        /// <summary>
        /// The case as an indirect-bonding (brackets) case: it can be turned into aligners.
        /// </summary>
        private void AdjustUIToIDb()
        {
            ConvertToAlignersBn.Visibility = Visibility.Visible;
            AttachmentsButton.Visibility = Visibility.Collapsed;
            IPRPanel.Visibility = Visibility.Collapsed;
            MainViewModel.ModelStatus.ShowBrackets = true;
        }

        private void ConvertToAlignerBn_OnClick(object sender, RoutedEventArgs e)
        {
            Aligner = true;
            AdjustUIToAligners();
            MainViewModel.Update(false);
        }

        private void ConvertToIDbBn_OnClick(object sender, RoutedEventArgs e)
        {
            Aligner = false;
            AdjustUIToIDb();
            MainViewModel.Update(false);
        }

        /// <summary>
        /// Puts the bracket of a catalog file (a password ZIP of ALB JSON) on a tooth; without a file one is chosen.
        /// </summary>
        internal void LoadBracketFromCatalog(string file, ToothGalronexVisual3D tooth)
        {
            if (tooth?.MyBracket == null)
                return;
            if (file == null)
            {
                var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "Bracket catalog (*.alb)|*.alb" };
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                file = dialog.FileName;
            }
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var zip = new Ionic.Zip.ZipFile(file))
            {
                zip.Password = "<ZIP_PASSWORD>";
                zip.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                zip.ExtractAll(target, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
            }
            var json = File.ReadAllText(Directory.GetFiles(target, "*.alb").First());
            var albFile = JsonConvert.DeserializeObject<List<AlbFile>>(json).First(p => p.ParentTheModel.ModelType == ModelTypes.TeethRigid);
            tooth.MyBracket.Content = new GeometryModel3D(
                new MeshGeometry3D { Normals = albFile.Geometry.Normals, Positions = albFile.Geometry.Positions, TriangleIndices = albFile.Geometry.Triangles },
                HelixToolkit.Wpf.Materials.White) { BackMaterial = HelixToolkit.Wpf.Materials.ToothNormal };
        }

        #endregion

        #region Notes

        /// <summary>
        /// The setup's own notes, revision and doctor notes, go into the current setup, which is then saved (the lab notes
        /// come from the portal at each start).
        /// </summary>
        private async Task handleSave(object sender, RoutedEventArgs e)
        {
            var setup = MainViewModel.CurrentSetup;
            if (setup == null || !MainViewModel.CloudRevisions.TryGetValue(setup, out var revision))
                return;
            revision.Notes = new Note { upperarch = RevisionNotesWn.Notes, lowerarch = DoctorNotesWn.Notes };
            await MainViewModel.SaveRevisions(true);
        }

        /// <summary>
        /// The notes of the setup that opens into their windows, as text and as the saved text the windows compare it
        /// with; the revision notes window, collapsed at start, shows when they are not empty, as the lab notes do.
        /// </summary>
        internal void ShowRevisionNotes(Note notes)
        {
            RevisionNotesWn.Notes = RevisionNotesWn.notes = notes?.upperarch ?? "";
            DoctorNotesWn.Notes = DoctorNotesWn.notes = notes?.lowerarch ?? "";
            RevisionNotesWn.Visibility = RevisionNotesWn.Notes == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        #region Handlers other controls call

        /// <summary>
        /// The grid size of the options panel: the guide grid is redrawn with the new width (mm).
        /// </summary>
        internal void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            gridWith = e.NewValue;
            UpdateGrid();
        }

        internal void PlaceCamera()
        {
            FrontView(ViewPort1);
        }

        /// <summary>
        /// The test button of the options panel: the case download of the test marker.
        /// </summary>
        internal void TestClick()
        {
            DownloadTest_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Collisions and distances are exclusive, as in ShowDistancesButton_Click.
        /// </summary>
        internal void ShowCollisionsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowCollisionsButton.IsChecked = !ShowCollisionsButton.IsChecked;
            if (ShowCollisionsButton.IsChecked)
                ShowDistancesButton.IsChecked = false;
            control.ShowPenetrationCb.IsChecked = ShowCollisionsButton.IsChecked;
            MainViewModel.Update(true);
        }

        internal void PatientImagesButton_Click(object sender, RoutedEventArgs e)
        {
            var wasOpen = (sender as GalronexToolBarCanvasButton)?.IsChecked ?? false;
            HideAllShowHideWindows();
            if (!wasOpen)
                PatientImagesBorder.Visibility = Visibility.Visible;
            PatientImagesButton.IsChecked = !wasOpen;
        }

        /// <summary>
        /// The case's revisions as the API returned them (JSON).
        /// </summary>
        internal string Revision;

        #endregion
    }
}

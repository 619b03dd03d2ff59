/*
 * Finishes opening a case once every queued download is done; a flag ensures only the first call
 * that finds nothing pending does the work. It first places the two arch models under the
 * viewport's cutting plane group and shows the approval controls the portal, user and window title
 * allow. It then unzips the downloads into a per-case temp folder and takes one of two paths. For
 * a CBCT case it reads the CBCT archive and shows the opacity controls. Otherwise it reads the
 * main case archive, copies its meshes into a new case and builds visuals, loads revisions from a
 * crash file or the cloud, then lights the viewports, chooses the starting stage and starts
 * automation.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using DigitalRune.Geometry;
using HelixToolkit.Wpf;
using System.Windows.Media;
using DalreMex.ALB;
using DalreMex.Annotation;
using DalreMex.CloudClasses;
using DalreMex.Controls;
using DalreMex.Controls.Cycle;
using DalreMex.Dialogs;
using DalreMex.Enums;
using DalreMex.FileImportExport;
using DalreMex.Modeling;
using DalreMex.Tools;
using GarroLix;
using GarroLix.Materials;
using GarroLix.Tools;
using TorviLio;
using Microsoft.Runtime.CompilerServices;
using VGCBCT.Tools;
using Point = System.Windows.Point;
using Material = System.Windows.Media.Media3D.Material;
using DalreMex.Tools.Extensions;
using GarroTor;
using Raygun4Net.WPF;
using VGRendering;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace DalreMex
{
    public partial class MainWindow
    {
        /// <summary>
        /// Being async void, the caller gets control back at the first await and can neither wait
        /// for the load nor catch an exception thrown after it. The flag check below is what keeps
        /// a repeated call from loading the case twice.
        /// </summary>
        public async void LoadAllFilesDelayed()
        {
            // Proceeds only when no entry is still pending and no earlier call has started. With
            // three files and one pending, nothing happens; an empty FilesToDownload counts as
            // finished, because Any returns false.
            if (FilesToDownload.Any(p => !p.Downloaded) == false && FinishedDownloadingFilesVar == false)
            {
                // Set before the first await, so a call arriving while this one waits on the unzip
                // sees true and returns at once.
                FinishedDownloadingFilesVar = true;
                try
                {
                    // A CBCT load skips attaching the arch models and the approval controls.
                    if (!_loadingCbct)
                    {
                        // First throws when the viewport has no CuttingPlaneGroup child, and the
                        // catch below absorbs that. The exact-type match ignores subclasses.
                        var cpz = ViewPort1.Children.First(p => p.GetType() == typeof(CuttingPlaneGroup)) as
                            CuttingPlaneGroup;
                        // Children of a HelixToolkit CuttingPlaneGroup are clipped by its cutting
                        // planes, so both arches are placed under it.
                        cpz?.Children.Add(MainViewModel.UpperModel);
                        cpz?.Children.Add(MainViewModel.LowerModel);

                        // The approval panel and movements appear only for an approvable case
                        // whose portal name, compared in lower case, lacks a given substring.
                        if (_canBeApprovecd && !App.Portal.ToLower().Contains("bloom"))
                        {
                            ApprovePanel.Visibility = Visibility.Visible;
                            CanMakeMovements = true;
                            // The revision tab stays hidden for user ids that contain a given
                            // substring, compared in lower case.
                            if (!App.UserId.ToLower().Contains("clearforward")) RevisionTabButton.Visibility = Visibility.Visible;

                            // The approve tab also depends on the window title. Because it sits
                            // inside the portal check, it never shows when that check fails.
                            if (!Title.Contains("HeySmile Smile Studio"))
                                ApproveTabButton.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception in the block above is logged here and loading goes on. This
                    // includes a missing cutting plane group or a null Portal or UserId. Controls
                    // made visible before the failure stay visible.
                    _logger.Log("Probably loading CBCT file");
                }
                // The indeterminate bar covers the unzip. Only the CBCT path below collapses it
                // again.
                LoadingBar.Visibility = Visibility.Visible;
                LoadingBar.IsIndeterminate = true;
                // Awaited, so the file checks below see the extracted files.
                await CloudHelper2.UnZipTempFiles(FilesToDownload, caseid);
                if (_loadingCbct)
                {
                    // GetTempPath ends with a separator. With a temp path of C:\Temp\ and case 42,
                    // this gives C:\Temp\AViewer\42\1 C U 0.ver1.arc.
                    var file = Path.Combine(Path.GetTempPath() + @"AViewer\" + caseid + @"\", "1 C U 0.ver1.arc");
                    // When the CBCT archive is absent, no model loads, yet the CBCT controls are
                    // still shown and the flag is cleared.
                    if (File.Exists(file))
                    {
                        var cb = await MainViewModel.ReadCBCTAlbAsync(file);
                        CbctALBCase = cb;
                        MainViewModel.LoadCBCTAlbModels(ViewPort1, CbctALBCase);
                    }

                    LoadingBar.Visibility = Visibility.Collapsed;
                    LoadingBar.IsIndeterminate = false;
                    ProgressBarBorder.Visibility = Visibility.Visible;
                    LowerCbctOpacityGrid.Visibility = Visibility.Visible;
                    UpperCbctOpacityGrid.Visibility = Visibility.Visible;
                    UpperBoneCbctOpacityGrid.Visibility = Visibility.Visible;
                    LowerBoneCbctOpacityGrid.Visibility = Visibility.Visible;
                    UpperBoneCbctOpacitySlider.Value = 31;
                    EditCbct.IsEnabled = true;
                    // Cleared so a later load goes down the model path. This path neither sets
                    // _caseLoaded nor starts automation.
                    _loadingCbct = false;
                }
                else
                {
                    // This is the same folder the unzip wrote into. CreateDirectory does nothing
                    // when the folder exists, and it lets GetFiles return an empty array instead
                    // of throwing when nothing was extracted.
                    var directoryPath = Path.GetTempPath() + @"AViewer\" + caseid + @"\";
                    Directory.CreateDirectory(directoryPath);
                    // Only .arc files at the top level count. Each becomes a TheModel named
                    // without its extension, so 1 A U 0.ver1.arc gives 1 A U 0.ver1.
                    var paths = Directory.GetFiles(directoryPath, "*.arc");
                    var list = new FileList();
                    foreach (var filePath in paths)
                    {
                        var m = new TheModel
                        {
                            Path = filePath,
                            Name = Path.GetFileNameWithoutExtension(filePath)
                        };

                        list.Models.Add(m);
                    }

                    // A case holding only its 3Shape folder gets its case file from the import below
                    // (SaveAlbFile writes it here), so the scene is set up for that file.
                    if (list.Models.Count == 0 && _threeShapeImport != null)
                        list.Models.Add(new TheModel { Path = Path.Combine(directoryPath, "1 A U 0.ver1.arc"), Name = "1 A U 0.ver1" });
                    // Without its case file (read below) an automatic run other than the 3Shape import (which builds
                    // the case itself) has nothing to load and ends, before ModelStatus would stop on a dialog.
                    if (AutomaticProces && _threeShapeImport == null && !File.Exists(Path.Combine(directoryPath, "1 A U 0.ver1.arc")))
                        ReportToQueue("No Files Found.");
                    // A new ModelStatus is built on each load, and the two handlers are attached
                    // to that new instance.
                    MainViewModel.ModelStatus = new ModelStatus(list);
                    if (MainViewModel != null && MainViewModel.ModelStatus != null)
                    {
                        MainViewModel.ModelStatus.ShowBaseChanged += modelstatus_ShowBaseChanged;
                        MainViewModel.ModelStatus.SectionChanged += modelstatus_SectionChanged;
                    }

                    // Without this archive, no visuals, revisions, lights or starting stage are
                    // set up. The flag and automation below still run.
                    var filePath2 = Path.Combine(directoryPath, "1 A U 0.ver1.arc");
                    if (File.Exists(filePath2))
                    {
                        var arcadCase2 = await MainViewModel.ReadAlbAsync(filePath2);
                        // Aligner becomes true when no file belongs to a bracket model. Nothing
                        // here resets it to false.
                        if (!arcadCase2.Files.Any(p => p.ParentTheModel.ModelType == ModelTypes.Bracket)) Aligner = true;                        

                        // The current case id replaces whatever id the archive held.
                        arcadCase2.CaseId = caseid;
                        // The copy holds new WPF collections for normals, positions, texture
                        // coordinates and triangles, so edits to its meshes leave arcadCase2's
                        // untouched. MyObject and ParentTheModel stay shared references.
                        var arcadCase = new GalronexCase
                        {
                            CaseId = arcadCase2.CaseId,
                            Files = new List<AlbFile>()
                        };
                        // Counts only unnamed teeth, so each fallback tooth name gets the next
                        // number.
                        var count = 0;
                        foreach (var p in arcadCase2.Files)
                        {
                            var newFile = new AlbFile
                            {
                                CatalogId = p.CatalogId,
                                Geometry = new GalronexGeometry()
                                {
                                    Normals = new Vector3DCollection(p.Geometry.Normals),
                                    Positions = new Point3DCollection(p.Geometry.Positions),
                                    TextureCoordinates = p.Geometry.TextureCoordinates == null
                                        ? new PointCollection()
                                        : new PointCollection(p.Geometry.TextureCoordinates),
                                    Triangles = new Int32Collection(p.Geometry.Triangles)
                                },
                                MyObject = p.MyObject,
                                Index = p.Index,
                                ObjectId = p.ObjectId,
                                ObjectName = p.ObjectName,
                                ParentTheModel = p.ParentTheModel
                            };
                            // An unnamed object gets a fallback name, written to both the copy and
                            // the source. With three unnamed teeth, the names are Tooth_0, Tooth_1
                            // and Tooth_2; named teeth in between use no number. Model types other
                            // than tooth and base stay unnamed.
                            if (string.IsNullOrWhiteSpace(newFile.ObjectName))
                            {
                                if (p.ParentTheModel.ModelType == ModelTypes.Tooth)
                                {
                                    newFile.ObjectName = $"Tooth_{count}";
                                    p.ObjectName = $"Tooth_{count}";
                                    count++;
                                }
                                else if (p.ParentTheModel.ModelType == ModelTypes.Base)
                                {
                                    // Any arch other than Lower gets the upper-jaw name.
                                    if (p.ParentTheModel.Arch == Arches.Lower)
                                    {
                                        newFile.ObjectName = "Tooth_LowerJaw";
                                        p.ObjectName = "Tooth_LowerJaw";
                                    }
                                    else
                                    {
                                        newFile.ObjectName = "Tooth_UpperJaw";
                                        p.ObjectName = "Tooth_UpperJaw";
                                    }
                                }
                            }

                            arcadCase.Files.Add(newFile);
                        }

                        // The Task3 and Task2 log lines below measure time from this point.
                        var timer = DateTime.Now;

                        // Visuals are built from the copied case in ViewPort1, and the returned
                        // models join FileList.
                        var newModels = MainViewModel.LoadAlbModels(arcadCase, ViewPort1);
                        MainViewModel.FileList.Models.AddRange(newModels);

                        // Tag generation starts only after the models exist.
                        MainViewModel.TagGenerationTimer.Start();
                        _logger.Log($@"Task3 {(DateTime.Now - timer):g}", LoggingLevel.INFO);
                        Console.WriteLine($@"Visuals Added in {(DateTime.Now - timer):g}");


                        // Both arch checkboxes stay unchecked during revision loading and
                        // lighting. They are checked again further down.
                        control.ViewUpperCb.IsChecked = false;
                        control.ViewLowerCb.IsChecked = false;
                        // The crash file is named after the case: temp folder, AViewer, Crash,
                        // then caseid.rev.
                        var crashFilePath = Path.Combine(Path.GetTempPath(), "AViewer", "Crash", $"{caseid}.rev");
                        // Automatic runs never prompt and always load from the cloud.
                        // DeleteCrashFile is called further down whichever choice is made.
                        if (!AutomaticProces && File.Exists(crashFilePath))
                        {
                            if (
                                MessageBox.Show(this, "We found unsaved work on this case. Do you want to load it?",
                                    "Unsaved Work Found", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                // Penetration is switched on only when unsaved work is restored.
                                CloudRevisions = MainViewModel.LoadRevisionsFromCrash();
                                MainViewModel.IsPenetrationActive = true;
                            }
                            else
                            {
                                // Guests load through LoadRevisionsFromCloud; other users load
                                // through LoadFromCloudAsync.
                                CloudRevisions = App.IsGuest ? await MainViewModel.LoadRevisionsFromCloud() : await MainViewModel.LoadFromCloudAsync();
                            }
                        }
                        else
                        {
                            CloudRevisions = App.IsGuest ? await MainViewModel.LoadRevisionsFromCloud() : await MainViewModel.LoadFromCloudAsync();
                        }
                        // The geometry model copies the aligners of the tooth visuals, so it is built once the
                        // revision has given them.
                        if (_threeShapeImport == null)
                        {
                            // Not awaited: BuildMainModelManager runs on a pool thread while the
                            // rest goes on. The Task2 timing below therefore measures only the
                            // time to start it.
                            TaskEx.Run(new Action(() =>
                            {
                                BuildMainModelManager(filePath2, arcadCase);
                            }));
                            _logger.Log($@"Task2 {(DateTime.Now - timer):g}", LoggingLevel.INFO);
                            Console.WriteLine($@"Visuals Created in {(DateTime.Now - timer):g}");
                        }

                        // Teeth are aligned to the wire only when both bracket and wire visuals
                        // exist.
                        if (MainViewModel.AllVisuals.OfType<BracketArcadVisual3D>().Any()
                            && MainViewModel.AllVisuals.OfType<WireArcadVisual3D>().Any())
                        {
                            MainViewModel.AlignAllTeethToWire(false, true);
                        }

                        // Every bracket visual gets Contact set to true.
                        foreach (var item in MainViewModel.AllVisuals.OfType<BracketArcadVisual3D>())
                            item.Contact = true;

                        // Aligner, set when the archive was read, decides which UI layout applies.
                        if (!Aligner)
                            AdjustUIToIDb();
                        else
                            AdjustUIToAligners();

                        MainViewModel.DeleteCrashFile();
                        // Each of the seven viewports gets six grey directional lights of RGB
                        // 50,50,50, one along each positive and negative axis. They are added to
                        // the viewport's existing lights, not in place of them.
                        var matR = (byte) 50;
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        ViewPort1.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        FrontViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        SideViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        OclussalViewViewPort.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        AttachmentOptionsAViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        AttachmentOptionsBViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));

                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(1, 0, 0)));
                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(-1, 0, 0)));
                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 1, 0)));
                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, -1, 0)));
                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, 1)));
                        AttachmentOptionsCViewport.Lights.Children.Add(new DirectionalLight(Color.FromRgb(matR, matR, matR), new Vector3D(0, 0, -1)));


                        // Both arches are shown again now that revisions and lights are in place.
                        control.ViewUpperCb.IsChecked = true;
                        control.ViewLowerCb.IsChecked = true;

                        Wheel.Visibility = Visibility.Visible;

                        ProgressBarBorder.Visibility = Visibility.Visible;

                        // If any tooth carries aligners, the case opens in view-only mode with the
                        // view-only slider in place of the sections slider.
                        if (MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Any(p => p.Aligners?.Count > 0))
                        {
                            // The toggle handler is called directly, with a null sender and null
                            // arguments.
                            EditModeToggle_Click(null, null);
                            // Read-only users never see the edit-mode border.
                            if (!App.ReadOnly)
                            {
                                EditModeBorder.Visibility = Visibility.Visible;
                            }

                            CanMakeMovements = false;
                            UpdateViewOnlyBar();
                            if (_portalConfig.PreTreatmentDisplay)
                            {
                                MainViewModel.MoveTo(0);
                                ViewOnlySectionsSlider.Value = 0;
                            }
                            else
                            {
                                // The last stage is the largest tick. Max throws
                                // InvalidOperationException when Ticks is empty.
                                MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
                                ViewOnlySectionsSlider.Value = (int)SectionsSlider.Ticks.Max();
                            }
                            ViewOnlySectionsSlider.Visibility = Visibility.Visible;
                            SectionsSlider.Visibility = Visibility.Collapsed;
                            Tools.Tools.DoEvents();
                        }
                        else
                        {
                            // Without aligners the model is moved to the last stage, and movements
                            // stay enabled.
                            MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
                            CanMakeMovements = true;
                        }

                        // This applies the configured starting stage again on both paths. For the
                        // non-aligner path it replaces the last-stage move above when
                        // pre-treatment display is set.
                        if (_portalConfig.PreTreatmentDisplay)
                        {
                            MainViewModel.MoveTo(0);
                            ViewOnlySectionsSlider.Value = 0;
                        }
                        else
                        {
                            MainViewModel.MoveTo((int)SectionsSlider.Ticks.Max());
                            ViewOnlySectionsSlider.Value = (int)SectionsSlider.Ticks.Max();
                        }
                        // Runs after the starting stage is set, so BackupMorph sees the model at
                        // that stage.
                        BackupMorph();
                        // The controls the constructor disabled work once the case has loaded, and the first
                        // view is framed on the case, as cloudHelper_CloudBlockBlobDownloaded does for the
                        // older download.
                        EnableControls();
                        // HelixToolkit's ZoomExtents fits the camera to the scene, animating over
                        // 800 milliseconds.
                        CameraHelper.ZoomExtents(ViewPort1.Camera, ViewPort1.Viewport, 800);
                    }
                    // A batch job starts once the case is loaded and (see RunAutomationAsync) its model data is computed.
                    _caseLoaded = true;
                    // Not awaited. The load returns while any automation runs, and any exception
                    // it raises is not seen here.
                    RunAutomationAsync();
                }
            }
        }


    }

}

/*
 * Exports every aligner stage of a case, upper and lower arch, as printable meshes, either to a
 * folder the user picks or to a per-case temp folder in automatic mode. For each slider tick, the
 * model is moved to that stage and each arch's print aligner is built. That mesh is then either
 * written straight to STL/OBJ or cut at the base, given a bar and trim line, and passed to
 * _modelExport.Export. Along the way it records which numbered aligners were printed, and writes
 * their maxima to AlignersData.json when an align exporter is attached. The process working
 * directory and several view settings are changed for the run and put back afterwards.
 */
namespace DalreMex
{
    using Aligners;
    using GarroTor;
    using GarroTor.Portals;
    using GarroLix.Tools;
    using DalreMex.Modeling;
    using g3;
    using HelixToolkit.Wpf;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media.Media3D;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must run after the model manager exists: it blocks in a sleep loop until
        /// MainModelManager reports AllDataComputed. Returns early, with nothing written, if the
        /// user cancels the folder dialog.
        /// </summary>
        public void FinalExportTrimed(bool printVertical)
        {
            // Read before the vertical-print overrides below, which touch ExportBaseTag and
            // ExportBar but not CutBase.
            var CutBase = _modelExport.CutBase;

            // Vertical printing forces a bar and no base tag. ExportBar is read after this, so
            // with printVertical it is always true.
            if (printVertical)
            {
                _modelExport.ExportBaseTag = false;
                _modelExport.ExportBar = true;
            }

            var ExportBar = _modelExport.ExportBar;

            MainViewModel.something_change = true;
            Tools.Tools.Refresh();

            Point3D upBar = new Point3D(), lowBar = new Point3D();
            g3.Vector3d transBar = new g3.Vector3d();

            // The exporter window is flagged to close once this run ends; nothing in this method
            // closes it directly.
            if (_alignExporter != null)
                _alignExporter.CloseWhenFinished = true;

            string pathToSave = "";
            // Cancelling the dialog returns here, before the slider, viewport, IPR flag or working
            // directory are changed, so nothing needs restoring.
            if (AutomaticProces == false)
            {
                var fw = new System.Windows.Forms.FolderBrowserDialog();
                if (fw.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                pathToSave = fw.SelectedPath;
                _modelExport.buildPaths(pathToSave);
            }
            else
            {
                // Automatic runs write into the temp folder AViewer/<caseid>/AlignExport. Creating
                // it also creates AViewer/<caseid>, which the Attachments file and
                // AlignersData.json below sit in.
                var path = Path.Combine(Path.GetTempPath(), "AViewer", string.Format("{0}", caseid), "AlignExport");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                pathToSave = path;
                BaseAllSections = true;

            }

            // The stages below move by Section; a case with aligners opens view-only, where bases and trim lines
            // would follow the view-only slider instead. The button's export gives the slider back at the end.
            var viewOnlySliderVisibility = ViewOnlySectionsSlider.Visibility;
            var showTrimLine = MainViewModel.ShowTrimLine;
            ViewOnlySectionsSlider.Visibility = Visibility.Collapsed;

            // Interactive updates stay off while stages are stepped through; only the manual
            // branch at the end turns them back on.
            ViewPort1.DisableIPR = true;
            MainViewModel.Update(false);
            control.ShowBaseCb.IsChecked = true;

            // Busy-waits in 10 ms steps with no timeout, so a model manager that never finishes
            // computing keeps this call blocked.
            while (MainViewModel.MainModelManager == null || !MainViewModel.MainModelManager.AllDataComputed)
                Thread.Sleep(10);

            MainViewModel.CopyGumTransformationsFromDataModel(null);
            // The trim lines refreshed below snap to the stages' completed aligners.
            MainViewModel.MainModelManager.BuildDataSearchStruct();

            // Per-arch dictionaries keyed by slider tick. A tick is exported only if its arch has
            // an entry here.
            var AlignersForSections = MainViewModel.GetAlignersForSections();
            string ext = "";
            if (!_modelExport.IsStlFormat)
                ext = "obj";
            else
            {
                var stlx = new StlExporter();
                ext = "stl";
            }

            // Parsed aligner labels of every exported stage, one list per arch. Their maxima go
            // into AlignersData.json.
            var upAlignersPrinted = new List<int>();
            var lowAlignersPrinted = new List<int>();
            // A file path, not a folder. It is appended to only in automatic mode, where the
            // parent folder was created above, so AppendText can create the file on first use.
            var pathAttachments = Path.Combine(Path.GetTempPath(), "AViewer", string.Format("{0}", caseid), "Attachments");
            var curDir = Directory.GetCurrentDirectory();
            // The working directory is switched to the output folder for the whole loop and
            // restored only at the very end. An exception in between leaves it switched.
            Directory.SetCurrentDirectory(pathToSave);

            bool calculateCutter = false;
            Plane3d upPlane = new Plane3d();
            Plane3d lowPlane = new Plane3d();
            // Cutter planes are computed only when the base is to be cut. The same CutBase flag,
            // not calculateCutter, decides later whether meshes are split by upPlane and lowPlane.
            if (CutBase)
            {
                calculateCutter = MainViewModel.MainModelManager.ComputeCutterPlanes(ref upPlane, ref lowPlane, _portalConfig.CutUpperBaseThickness, _portalConfig.CutLowerBaseThickness);
            }

            // Each base visual gets its arch's cut point from the model manager, so bases built
            // for the stages end at the cutting plane.
            if (calculateCutter)
                foreach (var bvm in MainViewModel.AllVisuals.Where(p => p is BaseGalronexVisual3D))
                {
                    var bm = bvm as BaseGalronexVisual3D;
                    if (bm != null)
                    {
                        if (bvm.ParentTheModel.Arch == Arches.Upper)
                            bm.CutPoint = new Point3D(MainViewModel.MainModelManager.UpperCuttedPoint.x, MainViewModel.MainModelManager.UpperCuttedPoint.y, MainViewModel.MainModelManager.UpperCuttedPoint.z);
                        else
                            bm.CutPoint = new Point3D(MainViewModel.MainModelManager.LowerCuttedPoint.x, MainViewModel.MainModelManager.LowerCuttedPoint.y, MainViewModel.MainModelManager.LowerCuttedPoint.z);
                    }
                }

            // PortalName.BlueSky gets the smile bar. Other portals get the standard bar only when
            // bars are exported and either no base tag is wanted or the exporter prints
            // vertically; with printVertical set, the first of these always holds.
            if (_modelExport.Portal == PortalName.BlueSky)
                UpdateBestSmileBar(true);
            else if ((!_modelExport.ExportBaseTag || (_alignExporter != null && _alignExporter.PrintVertical)) && ExportBar)
                UpdateStandardBar(0, true);

            // Every slider tick is visited in slider order. Which ticks really export is decided
            // per arch inside the loop.
            var sectionsExport = SectionsSlider.Ticks.ToList();
            // Last stage with Speed above zero; the retainer is exported with this one. If no
            // stage moves, LastOrDefault yields a default pair whose Key is 0, so the retainer
            // goes with tick 0.
            var upLast = AlignersForSections.UpperArch.LastOrDefault((KeyValuePair<int, AlignerSection> predicate) => predicate.Value.Speed > 0);
            var lowlast = AlignersForSections.LowerArch.LastOrDefault((KeyValuePair<int, AlignerSection> predicate) => predicate.Value.Speed > 0);
            // Optional list of chosen aligners. Null or empty means every stage is exported.
            var alignersSelector = ReadlockFile();

            foreach (var tick in sectionsExport)
            {
                {

                    // Each stage is posed before anything is read from the visuals: gums
                    // refreshed, model moved to the tick, view refreshed. The aligner labels and
                    // meshes below depend on that pose.
                    this.MainViewModel.something_change = true;
                    MainViewModel.RefreshGum((int)tick);
                    MainViewModel.MoveTo((int)tick, null, null, null, false);
                    Tools.Tools.Refresh();

                    #region upper arch
                    var archToExport = Arches.Upper;
                    var gg = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First((ToothGalronexVisual3D p) => p.ParentTheModel.Arch == archToExport);
                    // The label is a string. A non-numeric label becomes -1 for Export, e.g. "7"
                    // gives 7 and "*" gives -1.
                    var z1AligmentNumber = gg.GetAlignerNumber(MainViewModel.ModelStatus.Section);
                    int result1;
                    var alignerNumber = (Int32.TryParse(z1AligmentNumber, out result1)) ? result1 : -1;


                    // Upper selection matches on the tick: a chosen entry with AlignerNumber 3
                    // selects tick 300. The tick must also be a key of the upper section map.
                    if ((alignersSelector == null || alignersSelector.Count == 0 || alignersSelector.Any(p => p.AlignerArch == archToExport && tick == (p.AlignerNumber * 100))) && AlignersForSections.UpperArch.ContainsKey((int)tick))
                    {
                        // Tick 0 exports even without movement; other ticks only when the upper
                        // arch moves at that stage.
                        if (AlignersForSections.UpperArch[(int)tick].Speed > 0 || (int)tick == 0)
                        {
                            ModelVisual3D dt = null;
                            ModelVisual3D dtRetain = null;
                            string nm = string.Empty;
                            int res;
                            // The retainer is a second, separate GetPrintAligner result, so
                            // cutting and bar merging act on its own mesh and not on the
                            // aligner's.
                            if (tick == upLast.Key && _modelExport.ExportRetainer)
                            {
                                dtRetain = MainViewModel.GetPrintAligner(archToExport, tick, CutBase);
                            }

                            dt = MainViewModel.GetPrintAligner(archToExport, tick, CutBase);
                            var z = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First((ToothGalronexVisual3D p) => p.ParentTheModel.Arch == archToExport);
                            var zAligmentNumber = z.GetAlignerNumber(MainViewModel.ModelStatus.Section);
                            // For example, caseid 42 and label "5" give "42U5" for OBJ or
                            // "Upper_Aligner_5" for STL. The path below adds the label again:
                            // "42U5_5.obj".
                            nm = (!_modelExport.IsStlFormat) ? string.Format("{0}U{1}", caseid, zAligmentNumber) : "Upper_Aligner_" + zAligmentNumber;
                            var p2 = Path.Combine(pathToSave, nm + "_" + zAligmentNumber + "." + ext);
                            if (_modelExport.Portal == PortalName.Candid)
                            {
                                // The Candid portal skips trimming and bars. The positioned visual
                                // is written straight out in the selected format.
                                CandidRequestedPosition(dt);
                                // Helix exporters write a viewport, so the single posed visual is
                                // hosted in a throwaway viewport to be exported.
                                var viewport = new HelixViewport3D();
                                viewport.Children.Add(dt);

                                using (var fs = File.Create(p2))
                                {
                                    if (_modelExport.IsStlFormat)
                                        new StlExporter().Export(viewport.Viewport, fs);
                                    else
                                        new ObjExporter().Export(viewport.Viewport, fs);
                                }
                            }
                            else
                            {
                                #region TrimedSection

                                double constant_height = (MainViewModel.MainModelManager.axis == 1) ? MainViewModel.MainModelManager.yu_pos :
                                    ((MainViewModel.MainModelManager.axis == 2) ? MainViewModel.MainModelManager.zu_pos : MainViewModel.MainModelManager.xu_pos);

                                // Both start empty. toExportRetain keeps its empty mesh on every
                                // tick but the retainer tick.
                                g3.DMesh3 toExport = new DMesh3(MeshComponents.VertexNormals);
                                g3.DMesh3 toExportRetain = new DMesh3(MeshComponents.VertexNormals);
                                //Cuts the input model until base is in position
                                if (CutBase)
                                {
                                    g3.DMesh3 meshToExport = GarroTors.Visual3DToDMesh3(dt);
                                    // The mesh is split along the manager's axis by the upper
                                    // cutting plane. Only the pieces whose indices are in
                                    // UpperToothPosition are kept, dropping the base below the
                                    // cut.
                                    g3.DMesh3Splitteable splitable = new DMesh3Splitteable(meshToExport);
                                    splitable.CutByPlane(upPlane, MainViewModel.MainModelManager.axis);
                                    meshToExport = splitable.ExtractMeshKeepingIndexs(MainViewModel.MainModelManager.UpperToothPosition);
                                    if (tick == upLast.Key && _modelExport.ExportRetainer)
                                    {
                                        toExportRetain = GarroTors.Visual3DToDMesh3(dtRetain);

                                        var splitableRetain = new DMesh3Splitteable(toExportRetain);
                                        splitableRetain.CutByPlane(upPlane, MainViewModel.MainModelManager.axis);
                                        toExportRetain = splitableRetain.ExtractMeshKeepingIndexs(MainViewModel.MainModelManager.UpperToothPosition);
                                    }

                                    toExport = meshToExport;

                                }
                                else
                                {
                                    toExport = GarroTors.Visual3DToDMesh3(dt);
                                    if (tick == upLast.Key && _modelExport.ExportRetainer)
                                    {
                                        toExportRetain = GarroTors.Visual3DToDMesh3(dtRetain);
                                    }
                                }

                                double h;
                                // h is the bar length. Vertical printing takes 95% of the mesh
                                // width, e.g. width 60 gives 57. Otherwise the width is measured
                                // at a probe point and transBar receives the offset reused for the
                                // bar.
                                if (printVertical)
                                {
                                    var percentage = 0.95;
                                    var bounds = toExport.CachedBounds;
                                    h = percentage * bounds.Width;
                                }
                                else
                                {
                                    var bounds = toExport.CachedBounds;
                                    // Min.z + Depth is the top of the bounds, so the probe sits 29
                                    // below it, e.g. Min.z 0 and Depth 40 put it at z 11.
                                    h = GarroTors.ComputeWidthInModel(toExport, new Vector3d(upBar.X, upBar.Y - 2, bounds.Min.z + bounds.Depth - 25 - 4), 0, out transBar);
                                }

                                var Upvisuals2 = MainViewModel.AllVisuals2.Where(p => p.Arch == archToExport).ToList();
                                // b is false only for PortalName.BlueSky, so the !b branch is the
                                // per-aligner smile bar and the other branch the standard bar.
                                var b = (this._modelExport.Portal != PortalName.BlueSky) ? true : false;
                                if (ExportBar)
                                {
                                    if (!b)
                                    {
                                        // generate a bar per aligner        
                                        var mb = new ModelVisual3D();

                                        // Each smile-bar visual overwrites mb's content and
                                        // transform, so mb ends with the last one's. Inside this
                                        // branch b is false, so the fourth argument is 0.
                                        foreach (VsiVisual smileBar in Upvisuals2.Where(p => p is SmileBarVsiVisual))
                                        {
                                            if (archToExport == Arches.Upper)
                                            {
                                                MainViewModel.ComputeUpperGebissRequirementBase(_modelExport.BarType, zAligmentNumber, false, b ? 1 : 0, 0);
                                                Model3D m = MainViewModel.CreateContent(MainViewModel.UpperBarRequirement);
                                                mb.Content = m;
                                                mb.Transform = smileBar.Transform;
                                            }
                                        }
                                        // Here the bar is fused into the aligner mesh itself, and
                                        // into the retainer on the retainer tick.
                                        GarroTors.AddVisual3DToDMesh3(toExport, mb);
                                        if (tick == upLast.Key && _modelExport.ExportRetainer)
                                        {
                                            GarroTors.AddVisual3DToDMesh3(toExportRetain, mb);
                                        }
                                    }
                                    else
                                    {
                                        g3.DMesh3 BarMesh = new DMesh3(MeshComponents.VertexNormals) { };
                                        var bar = MainViewModel.GetBar(archToExport, zAligmentNumber, h, ref BarMesh);
                                        // The 25 and the +4 on z match the offsets used when
                                        // probing the width above, so the bar lands where it was
                                        // measured. The first argument 0 selects the upper arch.
                                        bar.Transform = ComputeSupportTransform3D(0, toExport.CachedBounds, BarMesh.CachedBounds, MainViewModel.MainModelManager.UpperCuttedPoint.y, 25, false, new Vector3d(transBar.x, transBar.y, transBar.z + 4));

                                        // Stays empty unless a vertical support is built, so the
                                        // append below then adds nothing.
                                        var supportTrim = new DMesh3(MeshComponents.VertexNormals) { };

                                        if (printVertical && _modelExport.VerticalSupport)
                                        {
                                            var percentage = 0.95;
                                            var bounds = toExport.CachedBounds;
                                            h = percentage * bounds.Width;

                                            var supMesh = MainViewModel.GetSupportBar(archToExport, zAligmentNumber, h);
                                            var supportModel3D = new ModelVisual3D() { Content = MainViewModel.CreateContent(supMesh) };
                                            // The support is placed at half the mesh depth and
                                            // uses the same transBar offset as the bar.
                                            supportModel3D.Transform = ComputeSupportTransform3D(0, toExport.CachedBounds, supMesh.CachedBounds, MainViewModel.MainModelManager.UpperCuttedPoint.y, toExport.CachedBounds.Depth / 2, false, new Vector3d(transBar.x, transBar.y, transBar.z + 4));

                                            supportTrim = GarroTors.GetDMesh3FromVisual3D(supportModel3D);
                                        }

                                        // Standard bars are not merged into the aligner: bar and
                                        // optional support are combined into one mesh handed over
                                        // separately as ModelBar.
                                        var f = GarroTors.GetDMesh3FromVisual3D(bar);
                                        var mergeMeshes = new MeshEditor(f);
                                        mergeMeshes.AppendMesh(supportTrim);
                                        _modelExport.ModelBar = f;
                                    }

                                }

                                // ShowTrimLine is switched on only for the refresh, so the trim
                                // line is rebuilt for the current stage without being left on
                                // screen.
                                MainViewModel.ShowTrimLine = true;
                                MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == archToExport).RefreshTrimLine();
                                MainViewModel.ShowTrimLine = false;

                                if (this.upperBar != null && _modelExport.Portal == PortalName.BlueSky)
                                {
                                    // Export receives the inverse of the bar's final placement
                                    // both as a WPF transform and as a matrix.
                                    _modelExport.Transform3D1 = this.upperBar.FinalTransform3D.Inverse;
                                    _modelExport.Transform3D = GarroTor.GarroTors.GeneralTransform3DToMatrix4f((Transform3D)this.upperBar.FinalTransform3D.Inverse);
                                }
                                _modelExport.Model = toExport;
                                // Cleared on every other tick so a retainer from an earlier stage
                                // is not exported again.
                                if (tick == upLast.Key && _modelExport.ExportRetainer)
                                    _modelExport.ModelRetain = toExportRetain;
                                else
                                    _modelExport.ModelRetain = null;
                                _modelExport.TrimLinePath = GarroTors.FromPoint3DvectorListTo(MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == archToExport).TrimlinePath);
                                // The number parsed above: a stage without a numeric label ("*" or
                                // "", as stage 0 may be) is exported as -1.
                                _modelExport.Export(alignerNumber, archToExport);
                                #endregion
                            }

                            // One line per exported stage, e.g. "Upper_Aligner_5:True", records
                            // whether the current stage has attachments.
                            if (AutomaticProces == true)
                            {
                                using (StreamWriter w = File.AppendText(pathAttachments))
                                {
                                    w.WriteLine(string.Format("{0}:{1}", nm, MainViewModel.HasAttachments));
                                }
                            }

                            // Non-numeric labels are not counted, so they never raise the maximum
                            // written later.
                            if (Int32.TryParse(zAligmentNumber, out res))
                                upAlignersPrinted.Add(res);

                        }

                    }
                    #endregion

                    #region lower arch
                    archToExport = Arches.Lower;
                    var z2 = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().First((ToothGalronexVisual3D p) => p.ParentTheModel.Arch == archToExport);
                    z1AligmentNumber = z2.GetAlignerNumber(MainViewModel.ModelStatus.Section);
                    alignerNumber = (Int32.TryParse(z1AligmentNumber, out result1)) ? result1 : -1;
                    // Lower selection matches on the parsed label, not on the tick as the upper
                    // arch does. A label that failed to parse (-1) matches only an entry numbered
                    // -1.
                    if ((alignersSelector == null || alignersSelector.Count == 0 || alignersSelector.Any(p => p.AlignerArch == archToExport && alignerNumber == p.AlignerNumber)) && AlignersForSections.LowerArch.ContainsKey((int)tick))
                    {
                        if (AlignersForSections.LowerArch[(int)tick].Speed > 0 || (int)tick == 0)
                        {
                            ModelVisual3D dt = null;
                            ModelVisual3D dtRetain = null;


                            if (tick == lowlast.Key && _modelExport.ExportRetainer)
                            {
                                dtRetain = MainViewModel.GetPrintAligner(archToExport, tick, CutBase);
                            }

                            dt = MainViewModel.GetPrintAligner(archToExport, tick, CutBase);
                            // Unlike the upper arch, the file name carries the label once, e.g.
                            // "42L5.obj" or "Lower_Aligner_5.stl".
                            var nm = (!_modelExport.IsStlFormat) ? string.Format("{0}L{1}", caseid, z1AligmentNumber) : "Lower_Aligner_" + z1AligmentNumber;
                            var p2 = Path.Combine(pathToSave, nm + "." + ext);
                            int res;
                            if (_modelExport.Portal == PortalName.Candid)
                            {
                                CandidRequestedPosition(dt);
                                var viewport = new HelixViewport3D();
                                viewport.Children.Add(dt);

                                using (var fs = File.Create(p2))
                                {
                                    if (_modelExport.IsStlFormat)
                                        new StlExporter().Export(viewport.Viewport, fs);
                                    else
                                        new ObjExporter().Export(viewport.Viewport, fs);
                                }
                            }
                            else
                            {
                                double constant_height = (MainViewModel.MainModelManager.axis == 1) ? MainViewModel.MainModelManager.yl_pos :
                                    ((MainViewModel.MainModelManager.axis == 2) ? MainViewModel.MainModelManager.zl_pos : MainViewModel.MainModelManager.xl_pos);


                                #region TrimedSection
                                g3.DMesh3 toExport = new DMesh3(MeshComponents.VertexNormals);
                                g3.DMesh3 toExportRetain = new DMesh3(MeshComponents.VertexNormals);
                                //Cuts the input model until base is in position
                                if (CutBase)
                                {
                                    g3.DMesh3 meshToExport = GarroTors.Visual3DToDMesh3(dt);
                                    g3.DMesh3Splitteable splitable = new DMesh3Splitteable(meshToExport);
                                    splitable.CutByPlane(lowPlane, MainViewModel.MainModelManager.axis);
                                    // Only the pieces indexed by LowerToothPosition survive the
                                    // lower cutting plane.
                                    meshToExport = splitable.ExtractMeshKeepingIndexs(MainViewModel.MainModelManager.LowerToothPosition);

                                    if (tick == lowlast.Key && _modelExport.ExportRetainer)
                                    {
                                        toExportRetain = GarroTors.Visual3DToDMesh3(dtRetain);

                                        var splitableRetain = new DMesh3Splitteable(toExportRetain);
                                        splitableRetain.CutByPlane(lowPlane, MainViewModel.MainModelManager.axis);
                                        toExportRetain = splitableRetain.ExtractMeshKeepingIndexs(MainViewModel.MainModelManager.LowerToothPosition);
                                    }

                                    toExport = meshToExport;

                                }
                                else
                                {
                                    toExport = GarroTors.Visual3DToDMesh3(dt);
                                    if (tick == lowlast.Key && _modelExport.ExportRetainer)
                                    {
                                        toExportRetain = GarroTors.Visual3DToDMesh3(dtRetain);
                                    }
                                }


                                double h;
                                if (printVertical)
                                {
                                    var percentage = 0.95;
                                    var bounds = toExport.CachedBounds;
                                    h = percentage * bounds.Width;
                                }
                                else
                                {
                                    var bounds = toExport.CachedBounds;
                                    // The lower probe is offset +2 on y where the upper one uses
                                    // -2; z is the same 29 below the top.
                                    h = GarroTors.ComputeWidthInModel(toExport, new Vector3d(lowBar.X, lowBar.Y + 2, bounds.Min.z + bounds.Depth - 25 - 4), 0, out transBar);

                                }

                                var visuals2 = MainViewModel.AllVisuals2.Where(p => p.Arch == archToExport).ToList();
                                var b = (this._modelExport.Portal != PortalName.BlueSky) ? true : false;
                                if (ExportBar)
                                {
                                    if (!b)
                                    {
                                        // generate a bar per aligner        
                                        var mb = new ModelVisual3D();

                                        foreach (VsiVisual smileBar in visuals2.Where(p => p is SmileBarVsiVisual))
                                        {
                                            if (archToExport == Arches.Lower)
                                            {
                                                MainViewModel.ComputeLowerGebissRequirementBase(_modelExport.BarType, z1AligmentNumber, false, b ? 1 : 0, 0);
                                                Model3D m = MainViewModel.CreateContent(MainViewModel.LowerBarRequirement);
                                                mb.Content = m;
                                                mb.Transform = smileBar.Transform;
                                            }
                                        }
                                        GarroTors.AddVisual3DToDMesh3(toExport, mb);
                                        if (tick == lowlast.Key && _modelExport.ExportRetainer)
                                        {
                                            GarroTors.AddVisual3DToDMesh3(toExportRetain, mb);
                                        }
                                    }
                                    else
                                    {
                                        g3.DMesh3 BarMesh = new DMesh3(MeshComponents.VertexNormals) { };
                                        var bar = MainViewModel.GetBar(archToExport, z1AligmentNumber, h, ref BarMesh);
                                        // First argument 1 selects the lower arch; the other
                                        // values mirror the upper call.
                                        bar.Transform = ComputeSupportTransform3D(1, toExport.CachedBounds, BarMesh.CachedBounds, MainViewModel.MainModelManager.LowerCuttedPoint.y, 25, false, new Vector3d(transBar.x, transBar.y, transBar.z + 4));


                                        var supportTrim = new DMesh3(MeshComponents.VertexNormals) { };
                                        if (printVertical)
                                        {
                                            // Vertical printing replaces the transform just set
                                            // with a vertical placement sized by the lower bar
                                            // requirement's bounds.
                                            bar.Transform = this.ComputeVerticalTransform3D(1, toExport.CachedBounds, BoundsUtil.Bounds(MainViewModel.LowerBarRequirement), MainViewModel.MainModelManager.LowerCuttedPoint.y, true, 0.0);

                                            if (_modelExport.VerticalSupport)
                                            {
                                                // For the lower support, h is measured again in the
                                                // model, not taken as 95% of the width as on the
                                                // upper arch, and transBar is refreshed for the
                                                // support's offset.
                                                h = GarroTors.ComputeWidthInModel(toExport, new Vector3d(lowBar.X, lowBar.Y + 2, lowBar.Z - 4), 0, out transBar);

                                                var supMesh = MainViewModel.GetSupportBar(archToExport, z1AligmentNumber, h);
                                                var supportModel3D = new ModelVisual3D() { Content = MainViewModel.CreateContent(supMesh) };
                                                supportModel3D.Transform = ComputeSupportTransform3D(1, toExport.CachedBounds, supMesh.CachedBounds, MainViewModel.MainModelManager.LowerCuttedPoint.y, toExport.CachedBounds.Depth / 2, false, new Vector3d(transBar.x, transBar.y, transBar.z + 4));
                                                supportTrim = GarroTors.GetDMesh3FromVisual3D(supportModel3D);
                                            }
                                        }

                                        var f = GarroTors.GetDMesh3FromVisual3D(bar);
                                        var mergeMeshes = new MeshEditor(f);
                                        mergeMeshes.AppendMesh(supportTrim);
                                        _modelExport.ModelBar = f;

                                    }
                                }

                                #endregion

                                // Same show-refresh-hide sequence as the upper arch, for the lower
                                // base's trim line.
                                MainViewModel.ShowTrimLine = true;
                                MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == archToExport).RefreshTrimLine();
                                MainViewModel.ShowTrimLine = false;

                                if (this.lowerBar != null && _modelExport.Portal == PortalName.BlueSky)
                                {
                                    _modelExport.Transform3D1 = this.lowerBar.FinalTransform3D.Inverse;
                                    _modelExport.Transform3D = GarroTor.GarroTors.GeneralTransform3DToMatrix4f((Transform3D)this.lowerBar.FinalTransform3D.Inverse);
                                }
                                _modelExport.Model = toExport;
                                if (tick == lowlast.Key && _modelExport.ExportRetainer)
                                    _modelExport.ModelRetain = toExportRetain;
                                else
                                    _modelExport.ModelRetain = null;
                                _modelExport.TrimLinePath = GarroTors.FromPoint3DvectorListTo(MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == archToExport).TrimlinePath);
                                // alignerNumber was parsed from the lower label at the start of
                                // this region, so -1 here means a non-numeric lower label.
                                _modelExport.Export(alignerNumber, archToExport);
                            }

                            if (this.AutomaticProces == true)
                            {
                                using (StreamWriter w = File.AppendText(pathAttachments))
                                {
                                    w.WriteLine(string.Format("{0}:{1}", nm, MainViewModel.HasAttachments));
                                }
                            }

                            if (Int32.TryParse(z1AligmentNumber, out res))
                                lowAlignersPrinted.Add(res);
                        }

                    }
                    #endregion

                }

            }

            // Only manual runs restore the view: IPR, slider visibility, trim-line setting and
            // base trim lines. Automatic runs leave them as the export set them.
            if (!AutomaticProces)
            {
                MessageBox.Show(@"Finished Exporting");

                // Starting a process on a folder path opens it in the shell's file browser.
                System.Diagnostics.Process.Start(pathToSave);
                ViewPort1.DisableIPR = false;
                ViewOnlySectionsSlider.Visibility = viewOnlySliderVisibility;
                // On the preview the bases and their trim lines take the slider's stage again, as its own buttons pose them.
                if (viewOnlySliderVisibility == Visibility.Visible)
                    MainViewModel.RefreshGum(true);
                MainViewModel.ShowTrimLine = showTrimLine;
                // Each base's trim line is rebuilt under the restored ShowTrimLine setting,
                // replacing the lines left from the last exported stage.
                foreach (var b in MainViewModel.Bases)
                    b.RefreshTrimLine();
                MainViewModel.Update(false);
            }

            // Highest printed label per arch, or 1 if none parsed. For example, labels 0 to 14
            // give 14.
            var umax = (upAlignersPrinted.Any()) ? upAlignersPrinted.Max() : 1;
            var lmax = (lowAlignersPrinted.Any()) ? lowAlignersPrinted.Max() : 1;

            if (_alignExporter != null)
            {
                var jsonData = Path.Combine(Path.GetTempPath(), "AViewer", string.Format("{0}", caseid), "AlignersData.json");
                // Written as {"UpperMax":14,"LowerMax":12}-style JSON. StreamWriter replaces any
                // earlier file.
                var json = JsonConvert.SerializeObject(new { UpperMax = umax, LowerMax = lmax });
                using (StreamWriter f = new StreamWriter(jsonData))
                {
                    f.WriteLine(json);
                }

            }


            // Puts back the working directory saved before the loop.
            Directory.SetCurrentDirectory(curDir);

            ShowTags = false;
        }
    }
}

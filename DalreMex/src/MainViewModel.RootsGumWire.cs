/*
 * Groups the view model's root fitting, tooth-number navigation, gum refresh and arch-wire
 * loading. ReplaceWithRoots pairs each tooth with a temporary root, gives the matching real root
 * the same transform, then clips large root meshes with a horizontal plane and writes the clipped
 * geometry into the linked tooth. RefreshGum finds strongly rotated teeth once per section and
 * passes them to every base's gum update; the all-sections overload repeats this for each slider
 * tick and then returns to the starting section. Wires come either from two file dialogs or from
 * an HTTP query whose reply is applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DalreMex.Modeling;
using GarroLix;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using DalreMex.Extensions;

using System.IO;
using GarroLix.Tools;
using g3;
using Newtonsoft.Json;

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// upper and lower are offsets along Y from the index-0 root centre of each arch, and they
        /// place the cutting plane used in the final loop.
        /// </summary>
        public void ReplaceWithRoots(double upper = 2, double lower = 2)
        {
            // Teeth and temporary roots are paired only by equal vertex count, so two meshes with
            // the same count pair with the first match. In the upper loop a tooth with no match
            // is skipped.
            foreach (var tooth in AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == Arches.Upper))
            {
                var numberOfPoints = tooth.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count;
                var root = AllVisuals.OfType<TemporaryRootArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper
                    && p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count == numberOfPoints);
                if (root == null)
                    continue;
                // When GetMyRoot finds a real root, both it and the temporary root get the
                // transform computed from the tooth, so the two stay in the same place.
                var theRealRoot = GetMyRoot(root);
                if (theRealRoot != null)
                {
                    theRealRoot.MyTooth = tooth;
                    var trans = root.GetTransform3D(tooth);
                    root.Transform = trans;
                    theRealRoot.Transform = trans;
                }
            }
            // The lower loop uses First inside a try, so a tooth with no matching root throws and
            // the empty catch skips it, which has the same effect as the upper loop's null check.
            foreach (var tooth in AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == Arches.Lower))
            {
                try
                {
                    var numberOfPoints = tooth.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count;
                    var root = AllVisuals.OfType<TemporaryRootArcadVisual3D>().First(p => p.ParentTheModel.Arch == Arches.Lower
                        && p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count == numberOfPoints);
                    var theRealRoot = GetMyRoot(root);
                    if (theRealRoot != null)
                    {
                        theRealRoot.MyTooth = tooth;
                        var trans = root.GetTransform3D(tooth);
                        root.Transform = trans;
                        theRealRoot.Transform = trans;
                    }
                }
                catch (Exception ex)
                {

                }
            }
            // These lookups sit outside any try, so an arch with no index-0 root makes the whole
            // method throw at this point.
            var zeroUpperRoot = AllVisuals.OfType<RootArcadVisual3D>().First(p => p.ParentTheModel.Arch == Arches.Upper && p.Index == 0);
            var zeroLowerRoot = AllVisuals.OfType<RootArcadVisual3D>().First(p => p.ParentTheModel.Arch == Arches.Lower && p.Index == 0);
            // Only roots with more than 1000 positions are clipped.
            foreach (var root in AllVisuals.OfType<RootArcadVisual3D>().Where(p => p.PositionsCount > 1000))
            {
                try
                {
                    // The inverse maps world coordinates into the root's own mesh frame, so the
                    // plane point and normal match the untransformed positions being cut.
                    var transformToLocalSerail = (Transform3D)root.Transform.Inverse;
                    // Worked case: for an upper root the normal is (0,-1,0) and the point is
                    // centre.Y + upper; for a lower root with centre Y 10 and lower 2 the point is
                    // Y 8 with normal (0,1,0).
                    var v = -1;
                    var pt = zeroUpperRoot.Center;
                    if (root.ParentTheModel.Arch == Arches.Lower)
                    {
                        pt = zeroLowerRoot.Center;
                        v = 1;
                        pt.Y -= lower;
                    }
                    else
                    {
                        pt.Y += upper;
                    }
                    // The point takes the full inverse, and the normal passes through the same
                    // inverse as a Vector3D, so only the point picks up translation.
                    pt = transformToLocalSerail.Transform(pt);
                    var mesh = GarroTor.GarroTors.MeshPlaneCut(root.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Cut(
                        pt, transformToLocalSerail.Transform(new Vector3D(0, v, 0))
                    ), root.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D(), new Plane3D(pt, transformToLocalSerail.Transform(new Vector3D(0, v, 0))));
                    // Clipped positions are mapped back to world space with the root's transform,
                    // while normals and texture coordinates are copied unchanged.
                    var poins = new Point3DCollection();
                    foreach (var point in mesh.Positions)
                    {
                        poins.Add(root.Transform.Transform(point));
                    }
                    // A root whose MyTooth was never set throws here, and the catch moves on to
                    // the next root.
                    root.MyTooth.Content.ToGeometryModel3D().Geometry = new MeshGeometry3D { Positions = poins, Normals = mesh.Normals, TextureCoordinates = mesh.TextureCoordinates, TriangleIndices = mesh.TriangleIndices };

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Wraps around: with four IDs, index 3 goes back to 0.
        /// </summary>
        public void CurrentToothIdNext()
        {

            if ((CurrentToothIdIndex + 1) > TeethIDs.Count - 1)
            {
                CurrentToothIdIndex = 0;
            }
            else
            {
                CurrentToothIdIndex = CurrentToothIdIndex + 1;
            }
            CurrentToothID = TeethIDs[CurrentToothIdIndex];
        }
        /// <summary>
        /// Kept in step with CurrentToothID by the Next and Previous methods.
        /// </summary>
        public int CurrentToothIdIndex { get; set; }

        /// <summary>
        /// Rebuilt on every read; only teeth with a ToothId are included, ordered by ToothIdIndex.
        /// </summary>
        public List<ToothArcadVisual3D> Tooths => AllVisuals.OfType<ToothArcadVisual3D>().Where(p=>p.ToothId!=null).OrderBy(p=>p.ToothIdIndex).ToList();
        public List<BaseArcadVisual3D> Bases => AllVisuals.OfType<BaseArcadVisual3D>().ToList();
        /// <summary>
        /// Built from Tooths, so each enumeration runs the query again and skips teeth without a
        /// bracket.
        /// </summary>
        public IEnumerable<BracketArcadVisual3D> Brackets => Tooths.Where(p => p.MyBracket != null).Select(p => p.MyBracket);

        public List<EdgePoint> EdgePoints { get; set; }
        public IDictionary<string, IDictionary<string, IDictionary<int, Vector3d>>> ReChargedTeethEdgePoints { get; set; }
        public IDictionary<string, IDictionary<int, GumPoint>> TeethGumPoints { get; set; }

        /// <summary>
        /// Unlike Next, this stops at 0 instead of wrapping.
        /// </summary>
        public void CurrentToothIdPrevious()
        {
            if ((CurrentToothIdIndex - 1) < 0)
            {
                CurrentToothIdIndex = 0;
            }
            else
            {
                CurrentToothIdIndex = CurrentToothIdIndex - 1;
            }
            CurrentToothID = TeethIDs[CurrentToothIdIndex];
        }
        public void LoadGum()
        {
            foreach (var gum in Bases)
            {
                gum.LoadGumPointsFromFile();
            }
        }
        /// <summary>
        /// Reads a JSON list of ToothAxisData for the current case and gives each entry's index to
        /// the first tooth with the same TotalPoints and DistinctPoints, so teeth with equal counts
        /// cannot be told apart.
        /// </summary>
        public void LoadTeethNumbers()
        {
            var filePath = @System.IO.Path.GetTempPath() + @"\AViewer\" + mainWindow.caseid.ToString() + "\\ToothNumbers.txt";
            if (!File.Exists(filePath))
            {
                // With no saved file, the current tooth numbering stays as it is.
                return;
            }
            var sr = new StreamReader(filePath);
            var liststr = sr.ReadToEnd();
            var t = JsonConvert.DeserializeObject<List<ToothAxisData>>(liststr);

            sr.Close();
            sr.Dispose();
            foreach (var tooth in t)
            {
                var fTooth = AllVisuals.OfType<ToothArcadVisual3D>().FirstOrDefault(p => p.TotalPoints == tooth.TotalPoints && p.DistinctPoints == tooth.DistinctPoints);
                if (fTooth != null)
                {
                    fTooth.ToothIdIndex = tooth.ToothIdIndex;
                    // The ID is taken from TeethIDs at the stored index, so the file's indices
                    // must fall inside that list.
                    fTooth.ToothId = TeethIDs[fTooth.ToothIdIndex];
                }
            }
        }

        public void RefreshGum(int? section = null, bool updateVisual = false)
        {
            // A null section means the model's current section; the original section argument,
            // which may still be null, is what reaches UpdateGum.
            var nSection = section ?? this.ModelStatus.Section;

            // The set of strongly rotated teeth is rebuilt only when the section changes; for
            // example, a RotationValue of -150 qualifies because its absolute value is above 100.
            if (_cachedHighRotTeethIds == null || _cachedHighRotSection != nSection)
            {
                _cachedHighRotTeethIds = new HashSet<string>();
                foreach (var tooth in AllVisuals.OfType<ToothArcadVisual3D>().Where(t => !t.Extracted))
                {
                    try
                    {
                        // A tooth whose movement data fails to load is left out of the set instead
                        // of stopping the refresh.
                        var toothMovData = tooth.GetToothMovements(null);
                        if (toothMovData != null && Math.Abs(toothMovData.RotationValue) > 100)
                        {
                            _cachedHighRotTeethIds.Add(tooth.ObjectId);
                        }
                    }
                    catch
                    {
                    }
                }
                _cachedHighRotSection = nSection;
            }

            var hasHighRotTeeth = _cachedHighRotTeethIds.Count > 0;

            // With all data computed, outside edit mode or before gums are copied, transformations
            // are copied first and bases update only if GumDataTransformations exists; in edit
            // mode with copied gums they update only when something_change is set; otherwise they
            // always update.
            if (MainModelManager != null && MainModelManager.AllDataComputed)
            {
                if (!mainWindow.edit_mode || !gumsDataCopied)
                {
                    if (MainModelManager.GumDataTransformations != null)
                    {
                        CopyGumTransformationsFromDataModel(null, true);

                        foreach (var b in Bases)
                        {
                            // UpdateGum gets the rotated-teeth set or null, and NewUpdateGum also
                            // runs, but only when that set is not empty.
                            b.UpdateGum(section, false, hasHighRotTeeth ? _cachedHighRotTeethIds : null);
                            if (hasHighRotTeeth)
                                b.NewUpdateGum(section, false, _cachedHighRotTeethIds);
                        }
                    }
                }
                else
                {
                    if (something_change)
                    {
                        foreach (var b in Bases)
                        {
                            b.UpdateGum(section, false, hasHighRotTeeth ? _cachedHighRotTeethIds : null);
                            if (hasHighRotTeeth)
                                b.NewUpdateGum(section, false, _cachedHighRotTeethIds);
                        }
                    }
                }
            }
            else
            {
                foreach (var b in Bases)
                {
                    b.UpdateGum(section, false, hasHighRotTeeth ? _cachedHighRotTeethIds : null);
                    if (hasHighRotTeeth)
                        b.NewUpdateGum(section, false, _cachedHighRotTeethIds);
                }
            }

            if (updateVisual)
                Update(false);
        }

        public void RefreshGum(bool allSections)
        {
            if (!allSections)
            {
                RefreshGum();
                return;
            }
            var currentSection = this.ModelStatus.Section;
            // Each slider tick is truncated to an int section and refreshed without a visual
            // update.
            foreach (var t in mainWindow.SectionsSlider.Ticks)
            {
                var nSection = (int)t;
                RefreshGum(nSection, false);
            }
            // Returns the model to the section it was in before the loop.
            MoveTo(currentSection);

            foreach (var b in Bases)
            {
                b.LastGumSectionRefreshed = -1;
                b.RefreshGumSection();
            }


        }


        public void LoadWirePoints(bool fromFiles = false)
        {
            if (fromFiles)
            {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Upper Arch Form";
                // One dialog is reused for both arches; cancelling either one skips only that
                // arch.
                if (openFileDialog.ShowDialog() == true)
                {
                    LoadWirePoints(Arches.Upper, openFileDialog.FileName);
                }

                openFileDialog.Title = "Lower Arch Form";
                if (openFileDialog.ShowDialog() == true)
                {
                    LoadWirePoints(Arches.Lower, openFileDialog.FileName);
                }

                // Both edit modes are switched on even if both dialogs were cancelled.
                mainWindow.ViewPort1.WirePlaneEditMode.IsChecked = true;
                mainWindow.ViewPort1.ArchWireEditMode.IsChecked = true;
            }
            else
            {
                GarroTor.ArcadApiHttpClient client = new GarroTor.ArcadApiHttpClient(Properties.Settings.Default.ArcadApiBaseAddress);
                // The reply is handled on a background continuation, so work on visuals is sent
                // through the window's Dispatcher.
                client.GetAsync(string.Format("/api/BigData/DynamicBigData?tablename={0}&uniqueid={1}", "WirePoints", mainWindow.caseid)).ContinueWith(postTask =>
                {
                    try
                    {
                        // A failed status throws into the empty outer catch, and then nothing is
                        // loaded.
                        postTask.Result.EnsureSuccessStatusCode();
                        postTask.Result.Content.ReadAsStringAsync().ContinueWith(pt =>
                        {
                            var result = pt.Result;
                            var wiresDatas = JsonConvert.DeserializeObject<List<DalreMex.Modeling.WireData>>(result);
                            this.WireData = wiresDatas;
                            // Defaults to "Setup 1"; when the first wire has a setup list, the key
                            // with the latest SavedDate is used instead.
                            LastSetupName = $"Setup 1";
                            if (WireData.Count > 0 && WireData.First().SetupList != null)
                            {
                                LastSetupName = WireData.First().SetupList.OrderByDescending(p => p.Value.SavedDate).Select(p => p.Key).First();

                            }
                            // The second word of the setup name becomes the version, e.g. "Setup
                            // 3" gives 3; this runs even when no wires came back.
                            mainWindow.CurrVersion = int.Parse(LastSetupName.Split(' ')[1]);
                            if (WireData.Count == 0)
                            {
                                return;
                            }
                            mainWindow.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    foreach (var wire in wiresDatas)
                                    {
                                        LoadWire(wire, LastSetupName);
                                    }
                                    // Teeth are aligned only after every wire has been loaded.
                                    AlignAllTeethToWire(false, true);

                                }
                                catch (Exception ex)
                                {
                                    System.Windows.Forms.MessageBox.Show(ex.Message);
                                }
                            });
                        });
                    }
                    catch
                    {
                    }
                });
            }
        }

        public void LoadWireFromCloud(dynamic revision, Arches arch)
        {
            if (!mainWindow.Aligner)
                mainWindow.ViewPort1.ShowWire.IsChecked = true;
            // The model name is the arch name followed by "Wire", e.g. "UpperWire".
            var generator = new TheModelBuilder(arch + "Wire", arch, ModelTypes.Wire);

            var wireVisual = new WireArcadVisual3D(0, generator.TheModel, mainWindow.ViewPort1, null, arch);

            // Manipulators are loaded before the visual is added to the scene.
            wireVisual.LoadManipulatorsFromCloud(revision);

            AddArcadVisual(generator.AddVisualGetFinalTheModel(wireVisual));

            // Edit modes are switched off after the wire is added, the opposite of the
            // file-loading path.
            wireVisual.ArcadViewPort.WirePlaneEditMode.IsChecked = false;
            wireVisual.ArcadViewPort.ArchWireEditMode.IsChecked = false;
        }
    }
}

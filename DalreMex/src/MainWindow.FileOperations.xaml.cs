/*
 * Handlers for the main window's file, export, network, gum and 3D test actions, mostly thin
 * wrappers that hand work to MainViewModel and ViewPort1. Dropped files load either as STL meshes
 * or as zipped tooth models that fill four fixed arch/model slots. Export and wire loading ask for
 * one file per arch, upper first. Gum calculation first makes sure every tooth has edge points,
 * falling back to open-mesh edges of the bases, and only then asks each base for gum points. The
 * rest toggle edit modes, save or load tooth numbering, and recolour meshes for inspection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroTor;
using Newtonsoft.Json;
using DalreMex.Extensions;
using DalreMex.Modeling;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf;
using Microsoft.Win32;

namespace DalreMex
{
    /// <summary>
    /// This is the main windows of the application, it contains all the GUI elements
    /// </summary>
    public partial class MainWindow
    {
        #region File Operations

        private void MainAppWindow_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] fileNames = (string[]) e.Data.GetData(DataFormats.FileDrop);
                if (fileNames.Length == 0)
                {
                    return;
                }
                // Only the first name is checked; if it contains ".stl", every dropped file goes
                // to ImportStl, even one with another extension.
                if (fileNames[0].ToLower().Contains(".stl"))
                {
                    foreach (string stlFile in fileNames)
                        MainViewModel.ImportStl(stlFile);
                    return;
                }

                // The slot order matches the sorted file order used below: upper occlusal, upper
                // final, lower occlusal, lower final.
                var modelList = new List<TheModel>()
                {
                    new TheModel() { Arch = GarroLix.Tools.Arches.Upper, ModelType = GarroLix.Tools.ModelTypes.Occlusal},
                    new TheModel() { Arch = GarroLix.Tools.Arches.Upper, ModelType = GarroLix.Tools.ModelTypes.Final},
                    new TheModel() { Arch = GarroLix.Tools.Arches.Lower, ModelType = GarroLix.Tools.ModelTypes.Occlusal},
                    new TheModel() { Arch = GarroLix.Tools.Arches.Lower, ModelType = GarroLix.Tools.ModelTypes.Final},
                };
                
                var j = 0;
                // Files are sorted by name and matched in that order to upper occlusal, upper
                // final, lower occlusal and lower final. Files past the fourth have no model to
                // fill and are left out.
                foreach (var i in fileNames.OrderBy(p => p).Take(modelList.Count))
                {
                    // Each non-STL file is opened as a zip archive, and each one gets its own
                    // fresh temporary folder named by a new GUID, so extracted files from
                    // different drops never overwrite each other.
                    using (var zip = new Ionic.Zip.ZipFile(i))
                    {
                        string extractDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                        Directory.CreateDirectory(extractDirectory);
                        // The first entry whose name lacks "manif" is taken as the model data;
                        // First throws when an archive has no such entry.
                        var e2 = zip.Entries.First(p => !p.FileName.ToLower().Contains("manif"));
                        e2.Extract(extractDirectory);

                        var theModel = modelList[j];
                        // The model joins FileList before its children load, so LoadChilds runs
                        // against a model the view model already tracks.
                        MainViewModel.FileList.Models.Add(theModel);
                        var reader = new TDXMLReader();
                        theModel.Models.LoadChilds(reader.Read(Path.Combine(extractDirectory, e2.FileName)), theModel, ViewPort1);
                    }

                    j++;
                }

                // Each archive drop adds another "Hide Roots" item with its own handler. The
                // handler flips every root's visibility rather than setting one shared value, so
                // roots that start out of step stay out of step.
                ViewPort1.GalronexContextMenu.CreateItem("Hide Roots").Click += (s, e1) =>
                {
                    foreach (var root in MainViewModel.AllVisuals.OfType<TemporaryRootGalronexVisual3D>())
                    {
                        root.Visible = !root.Visible;
                    }
                    foreach (var root in MainViewModel.AllVisuals.OfType<RootGalronexVisual3D>())
                    {
                        root.Visible = !root.Visible;
                    }

                    MainViewModel.Update();
                };

            }
            // Also runs when the drop carries no file list; the STL branch returns before reaching
            // it.
            MainViewModel.Update();
        }

        private void ExportPostTxBn_OnClick(object sender, RoutedEventArgs e)
        {
            
            var option = new ExportOptions();

            // The lab build skips the options dialog: it forces AxisMode off and calls MoveTo with
            // 0 before the print models are built.
            if (!LabVersion)
            {
                if (!(option.ShowDialog() ?? false))
                {
                    return;
                }
            }
            else
            {
                option.AxisMode = false;
                MainViewModel.MoveTo(0, null, null, null, false);
            }

            var z = MainViewModel.ModelStatus.Section;
            
            
            var exporter = new StlExporter();

            // Both print models are built before any save dialog opens, so cancelling the first
            // dialog discards the lower model and exports nothing.
            var uperPrintModel = MainViewModel.GetPrintModel(option.AxisMode, GarroLix.Tools.Arches.Upper);
            var lowerPrintModel = MainViewModel.GetPrintModel(option.AxisMode, GarroLix.Tools.Arches.Lower);

            var sfd = new SaveFileDialog {Filter = "STL (.stl)|*.stl", Title = "Save Upper Arch"};
            if (sfd.ShowDialog() ?? false)
            {
                using (var filestream = File.Create(sfd.FileName))
                {
                    exporter.Export(uperPrintModel, filestream);
                }

                // Clearing the name keeps the second dialog from offering the upper arch's file
                // name for the lower arch.
                sfd.FileName = "";
                sfd.Title = "Save Lower Arch";
                if (sfd.ShowDialog() ?? false)
                {
                    using (var filestream = File.Create(sfd.FileName))
                    {
                        exporter.Export(lowerPrintModel, filestream);
                    }
                }
            }
        }
        private void LoadWireStl(object sender, RoutedEventArgs e)
        {
            // Each checked arch gets its own open dialog, upper before lower; with both boxes
            // checked the user picks two files in turn.
            if (control.ViewUpperCb.IsChecked != null && control.ViewUpperCb.IsChecked.Value)
            {
                var openFileDialog = new OpenFileDialog();
                if (openFileDialog.ShowDialog() == true)
                {
                    MainViewModel.LoadWireFromStl(GarroLix.Tools.Arches.Upper, openFileDialog.FileName);
                }
            }
            if (control.ViewLowerCb.IsChecked != null && control.ViewLowerCb.IsChecked.Value)
            {
                var openFileDialog = new OpenFileDialog();
                if (openFileDialog.ShowDialog() == true)
                {
                    MainViewModel.LoadWireFromStl(GarroLix.Tools.Arches.Lower, openFileDialog.FileName);
                }
            }
        }
        private async void SaveWirePoints(object sender, RoutedEventArgs e)
        {
            var up = ViewPort1.GetVisibleArchWire(GarroLix.Tools.Arches.Upper);
            var down = ViewPort1.GetVisibleArchWire(GarroLix.Tools.Arches.Lower);
            var dialog = new Dialog("Vault");
            var result = dialog.ShowDialog();
            if ((result ?? false))
            {
                using (var http = new HttpClient())
                {
                    var dataPlane = new TextGalronexVisual3DVault();
                    
                    
                    dataPlane.UpplerPlanePoints = MainViewModel.UpperPlanePoints.Select(p => p.Position).ToArray();
                    dataPlane.LowerPlanePoints = MainViewModel.LowerPlanePoints.Select(p => p.Position).ToArray();

                    // Upper wire points come first and lower follow in one flat array, so a reader
                    // of the saved data cannot tell the arches apart by position alone.
                    dataPlane.WirePoints = ViewPort1.GetVisibleArchWire(GarroLix.Tools.Arches.Upper).Concat(ViewPort1.GetVisibleArchWire(GarroLix.Tools.Arches.Lower)).ToArray();
                    
                    dataPlane.Arch = GarroLix.Tools.Arches.Both;
                    var arrayString = JsonConvert.SerializeObject(dataPlane);
                    string fakeId = "125";
                    string fail;
                    // The refresh and access tokens go into the Authorization header as a
                    // JSON-like text, while the wire and plane data go in the request body.
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
                        $"application/json: {{refreshtoken = \"{MainViewModel.ApiRefresh}\", accesstoken = \"{MainViewModel.ApiAuth}\", id=\"{fakeId}\", \"piece\": \"dataplane\"}}");
                    // With Uri(base, relative), the relative path replaces the last segment of the
                    // base address unless that address ends with a slash.
                    var res = await http.PostAsync(new Uri(new Uri(DalreMex.Properties.Settings.Default.VaultBaseAddress), "Data/v1/galronex/piece/vault"), new StringContent(arrayString));
                    // Only a non-success status code is reported here; the same message is shown
                    // whatever the status was.
                    if (!res.IsSuccessStatusCode){ 
                            MessageBox.Show("Something failed with the request, please check your internet connection");
                            return;
                    }
                    MessageBox.Show("Planes saved");
                }
            }
        }

        private void LoadUpperPlane(object sender, RoutedEventArgs e)
        {
            // The button disables itself after one load, so the wire points cannot be loaded a
            // second time from it.
            MainViewModel.LoadWirePoints();
            ((Button) sender).IsEnabled = false;
        }

        private void AlignToothToWire(object sender, RoutedEventArgs e)
        {
            // Differs from AlignToothToWireBracketsOnly only in the first argument, which is false
            // here and true there.
            MainViewModel.AlignAllTeethToWire(false, false);
        }

        private void AlignToothToWireBracketsOnly(object sender, RoutedEventArgs e)
        {
            MainViewModel.AlignAllTeethToWire(true, false);
        }

        #endregion

        internal void CalculateGum(object sender, RoutedEventArgs e)
        {
            // Calls MoveTo with 0 before any checks, so the view changes even when numbering is
            // incomplete and the method returns early.
            MainViewModel.MoveTo(0);

            // Every tooth needs an id index and an axis visual before edge points can be matched
            // to teeth; in automatic mode the message also goes to the queue.
            if (MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Any(p => p.ToothIdIndex == -1 || p.AxisToothVisual == null))
            {
                if (AutomaticProces)
                    ReportToQueue("Please finish tooth numbering");
                MessageBox.Show("Please finish tooth numbering");
                return;
            }

            // Only teeth with no edge points are recalculated; teeth that already have them are
            // kept as they are.
            foreach (var item in MainViewModel.Tooths)
            {
                if (item.EdgePoints == null)
                {
                    item.EdgePoints = null;
                    item.CalculateEdgePoints();
                    // When a tooth still has no edge points after its own calculation, edge points
                    // are instead rebuilt for all teeth from the open edges of every base mesh.
                    if (item.EdgePoints == null || item.EdgePoints.Count == 0)
                    {
                        foreach (var galronexBase in MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                        {
                            var edges = GarroTor.GarroTors.GetOpenMeshEdges(galronexBase.ToMeshGeometry3D()).ToList();

                            // When the base keeps its original STL, the edges of that mesh replace
                            // the ones just taken from the current geometry.
                            if (galronexBase.OriginalStl != null)
                            {
                                edges = GarroTor.GarroTors.GetOpenMeshEdges(galronexBase.OriginalStl.ToGeometryModel3D().Geometry.ToMeshGeometry3D()).ToList(); ;
                            }
                            var edgeRemoved = edges.Distinct();
                            var meshBuilderTest = new MeshBuilder();
                            foreach (var point in edgeRemoved)
                            {
                                // Only the two teeth of the same arch whose centres lie nearest
                                // the edge point are candidates. Of those, the one with the closer
                                // vertex wins. For example, if the nearest-centre tooth's closest
                                // vertex is 1.2 away and the second tooth's is 0.8, the point goes
                                // to the second tooth.
                                var toothList = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                                    .Where(p => p.ParentTheModel.Arch == galronexBase.ParentTheModel.Arch)
                                    .OrderBy(p => p.Center.DistanceTo(point)).Take(2);
                                var minPoint = toothList.First().DistinctPositions.OrderBy(p => p.DistanceTo(point)).First();
                                var minTooth = toothList.First();
                                var minDist = minPoint.DistanceTo(point);
                                if (toothList.Count() > 1)
                                {
                                    var minPoint2 = toothList.Skip(1).First().DistinctPositions.OrderBy(p => p.DistanceTo(point))
                                        .First();
                                    var minDist2 = minPoint2.DistanceTo(point);
                                    var minTooth2 = toothList.Skip(1).First();
                                    if (minDist2 < minDist)
                                    {
                                        minDist = minDist2;
                                        minPoint = minPoint2;
                                        minTooth = minTooth2;
                                    }
                                }
                                
                                if (minTooth.EdgePoints == null) minTooth.EdgePoints = new List<Point3D>();
                                
                                // The matched vertex, not the edge point itself, is stored both on
                                // the tooth and in the view model's shared EdgePoints list.
                                minTooth.EdgePoints.Add(minPoint);
                                MainViewModel.EdgePoints.Add(new EdgePoint(){ Point3D = minPoint, ToothGalronexVisual3D = minTooth});
                            }
                        }
                        // One fallback pass already assigns edge points to teeth across all bases,
                        // so the loop over teeth stops after the first one that needed it.
                        break;
                    }
                }

            }

            foreach (var item in MainViewModel.Bases)
            {
                // Gum points are calculated for each base only after the edge-point pass above.
                item.CalculateAndSaveGumPoints();
            }
        }
        private void LoadGum(object sender, RoutedEventArgs e)
        {
            MainViewModel.LoadGum();
        }
        private void RefreshGum(object sender, RoutedEventArgs e)
        {
            MainViewModel.RefreshGum();
        }
        

        #region 3D

        #region inappropriate world of mouse events

        private void TestButton3_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in MainViewModel.AllVisuals.Where(p => p.IsSelected).OfType<ToothGalronexVisual3D>())
            {
                // Runs only for selected tooth visuals and passes null to DrawOcclussogram.
                item.DrawOcclussogram(null);
            }
        }

        private void RemoveSection_OnClick(object sender, RoutedEventArgs e)
        {

            // Passes the index of the last section, computed as TotalSections minus one.
            MainViewModel.SplitSections(this.MainViewModel.TotalSections - 1);
        }

        private void TestBracketColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var item in this.MainViewModel.AllVisuals.OfType<BracketGalronexVisual3D>())
            {
                var materialGroup = new MaterialGroup();
                // Front and back faces share one group of diffuse, faint specular and faint
                // emissive layers, so brackets look the same from either side.
                materialGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb((byte) 255, (byte) 230, (byte) 230, (byte) 230))));
                materialGroup.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb((byte)50, (byte)255, (byte)255, (byte)255)), 5));
                materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb((byte)5, (byte)200, (byte)200, (byte)200))));
                item.Content.ToGeometryModel3D().Material = materialGroup;
                item.Content.ToGeometryModel3D().BackMaterial = materialGroup;
                
            }
        }

        private void RefreshGumSection_OnClick(object sender, RoutedEventArgs e)
        {
            // First throws when no upper base with the Initial model type is loaded.
            this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>()
                .First(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Upper && p.ParentTheModel.ModelType == GarroLix.Tools.ModelTypes.Initial)
                .RefreshGumSection();
        }

        private void SaveBracketTorqueBn_OnClick(object sender, RoutedEventArgs e)
        {
            // Only acts when the second selection slot holds a bracket; any other visual, or none,
            // is ignored.
            var bracket = ViewPort1.SelectedVisual2 as BracketGalronexVisual3D;
            if (bracket != null)
            {
                bracket.SaveBracketTorque();
            }
        }


        #endregion

        #endregion

        private void ApplyTorque(object sender, RoutedEventArgs e)
        {
            MainViewModel.ApplyTorque();
        }

        public void MagneticDistortion(MeshGeometry3D geometry, List<Point3D> initialPoint3D, Transform3D initialTransform3D, double magneticField)
        {
            for (var index = 0; index < geometry.Positions.Count; index++)
            {
                // Distance to the nearest of the given points; Min throws on an empty list.
                var distanceFromGum = initialPoint3D.Min(p => p.DistanceTo(geometry.Positions[index]));
                if (distanceFromGum < magneticField)
                {
                    // The weight falls linearly from 100 at the points to 0 at the field radius.
                    // For example, a field of 2 and a distance of 0.5 give 100 − 25 = 75.
                    var percentage = 100 - (distanceFromGum * 100) / (magneticField);
                    // The transform for each vertex is worked out from the identity, the given
                    // transform, 100 and the weight, and applied to that vertex in place. Vertices
                    // at or beyond the field radius keep their position.
                    var finalTransform = GarroTors.GetDividedTransform3DGroup(Transform3D.Identity, initialTransform3D, 100, percentage);
                    geometry.Positions[index] = finalTransform.Transform(geometry.Positions[index]);
                }
            }
        }

        private void ModifyArchForm_OnClick(object sender, RoutedEventArgs e)
        {
            // When wire-plane editing is on and arch-wire editing is off, the click only leaves
            // plane editing. Otherwise it flips arch-wire editing but always leaves the button
            // checked.
            if (!ViewPort1.ArchWireEditMode.IsChecked && ViewPort1.WirePlaneEditMode.IsChecked)
            {
                ViewPort1.WirePlaneEditMode.IsChecked = false;
                ModifyArchFormButton.IsChecked = false;
            }
            else
            {
                ViewPort1.ArchWireEditMode.IsChecked = !ViewPort1.ArchWireEditMode.IsChecked;
                ModifyArchFormButton.IsChecked = true;
            }
            // When the side-by-side viewport exists, the click is passed on to its handler as
            // well.
            if (this.SideBySideVP != null)
            {
                this.SideBySideBn_Click(sender, e);
            }
        }

        private void SaveNumberPlane_OnClick(object sender, RoutedEventArgs e)
        {
           

            // Each tooth is stored with its points, its arch name and its number index.
            var toothData = MainViewModel.Tooths.Select(p => new ToothAxisData()
            {
                DistinctPoints = p.DistinctPoints,
                TotalPoints = p.TotalPoints,
                Arch = p.ParentTheModel.Arch.ToString(),
                ToothIdIndex = p.ToothIdIndex
            });
            var test = JsonConvert.SerializeObject(toothData);

            var textFile = JsonConvert.SerializeObject(toothData);
            // The AViewer folder for this case must already exist under the temp path, or
            // StreamWriter throws. The writer is closed only when Write returns.
            StreamWriter writer = new StreamWriter(Path.GetTempPath() + @"\AViewer\" + caseid.ToString() + @"\" + "ToothNumbers.txt");
            writer.Write(textFile);
            writer.Close();
        }

        private void LoadNumberPlane_OnClick(object sender, RoutedEventArgs e)
        {
            MainViewModel.LoadTeethNumbers();
        }

        private void ColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The selected visual's mesh gets an empty texture coordinate list, which the loop
            // below fills.
            var m = ViewPort1.SelectedVisual.ToMeshGeometry3D();
            m.TextureCoordinates = new PointCollection();

            // The occlusion texture is loaded from an Images folder beside the running assembly,
            // not from application resources.
            var liquidGradientBrush = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/OcclussionTexture.png"), UriKind.Absolute))
            };
            var diffuseMaterial = new DiffuseMaterial(liquidGradientBrush);

            liquidGradientBrush.ViewportUnits = BrushMappingMode.Absolute;

            ViewPort1.SelectedVisual.Content.ToGeometryModel3D().Material = diffuseMaterial;
                            
            var builder = new MeshBuilder();


            Vector3D down = new Vector3D(0, -1, 0);
            Vector3D up = new Vector3D(0, 1, 0);

            var rect2 = ViewPort1.SelectedVisual.FindBounds2(new MatrixTransform3D(), m.Positions.ToList());
            // Only triangles whose first vertex lies within 3 units above the bottom of the mesh
            // bounds are tested against the other arch.
            var cutPoint = rect2.Location.Y + 3;
            var mv1 = new ModelVisual3D();

            List<Visual3D> notUsedUpper = new List<Visual3D>();
            // Lower-arch teeth are moved into a temporary container so rays hit only them. Any
            // taken out of UpperModel are remembered and put back after the loop.
            foreach (var item in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(p => p.ParentTheModel.Arch == GarroLix.Tools.Arches.Lower))
            {
                if (this.MainViewModel.UpperModel.Children.Contains(item))
                {
                    this.MainViewModel.UpperModel.Children.Remove(item);
                    notUsedUpper.Add(item);
                }

                mv1.Children.Add(item);
            }
            List<Point3D> allNonZero = new List<Point3D>();
            // Positions are read three at a time as separate triangles. Only the first vertex of
            // each is ray-tested, in world space, and all three vertices get the same u value.
            // Vertices left over when the count is not a multiple of three get no coordinates.
            for (int i = 0; i < m.Positions.Count - 2; i += 3)
            {
                if (m.Positions[i].Y < cutPoint)
                {
                    var hitsDown = mv1.FindRayHitsFast<ToothGalronexVisual3D>(ViewPort1.SelectedVisual.Transform.Transform(m.Positions[i]), down, ViewPort1.SelectedVisual).ToList();
                    hitsDown.AddRange(mv1.FindRayHitsFast<ToothGalronexVisual3D>(ViewPort1.SelectedVisual.Transform.Transform(m.Positions[i]), up, ViewPort1.SelectedVisual));
                    // The nearest hit, whether above or below, decides the colour band: 0.2 for a
                    // hit, 0.75 for a tested triangle with no hit, and 0.5 for triangles above the
                    // cut.
                    var minHit = hitsDown.OrderBy(p => p.Distance).FirstOrDefault();
                    if (minHit != null)
                    {
                        allNonZero.Add(minHit.Position);
                        m.TextureCoordinates.Add(new Point(0.2, 0));
                        m.TextureCoordinates.Add(new Point(0.2, 1));
                        m.TextureCoordinates.Add(new Point(0.2, 0));

                    }
                    else
                    {
                        
                        m.TextureCoordinates.Add(new Point(0.75, 0));
                        m.TextureCoordinates.Add(new Point(0.75, 1));
                        m.TextureCoordinates.Add(new Point(0.75, 0));
                    }
                }
                else
                {
                    m.TextureCoordinates.Add(new Point(0.5, 0));
                    m.TextureCoordinates.Add(new Point(0.5, 1));
                    m.TextureCoordinates.Add(new Point(0.5, 0));
                }
            }

            // The temporary container is emptied before the removed teeth go back into UpperModel.
            mv1.Children.Clear();

            foreach (var visual in notUsedUpper)
            {
                this.MainViewModel.UpperModel.Children.Add(visual);
            }
            ViewPort1.Children.Add(builder.ToModelVisual3D(Materials.Blue));
        }
    }
}

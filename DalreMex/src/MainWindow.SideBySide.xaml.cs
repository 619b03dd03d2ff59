/*
 * Shows the teeth in a second 3D viewport beside the main one, at the mirrored treatment section,
 * keeps that copy in step with the main view, and handles several ribbon actions. Whether
 * SideBySideVP is null is the shared state that says if the side view is open, and
 * SetMirrorSection and UpdateSideView do nothing while it is null. The toggle places the replica
 * differently depending on NewUI, either in SideBySadeStackPanel or in column 1 of ViewPortGrid.
 * The other handlers show mesial and distal spacing for a tooth, toggle tooth axes, export arches
 * to STL, cut roots, and upload tooth geometry to blob storage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using Newtonsoft.Json;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Properties;
using Ionic.Zlib;
using System.Windows.Threading;
using GarroLix.Enums;
using GarroLix.Interfaces;
using GarroTor;
using GarroLix.Tools;
using Ionic.Zip;
using System.Windows.Media.Animation;
using System.Windows.Media;
using DalreMex.CustomUIs;
using Microsoft.Win32;
using DalreMex.Ribbon;
using GarroLix;
using ReplicatedViewport3D = EvsaTro.ReplicatedViewport3D;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works as a toggle: a non-null SideBySideVP means the side view is open and this click
        /// closes it, otherwise a new replica viewport is built and filled.
        /// </summary>
        public void SideBySideBn_Click(object sender, RoutedEventArgs e)
        {
            if (!NewUI)
                ShowMainScreen();
            if (SideBySideVP != null)
            {
                if (!NewUI)
                {
                    // In the old layout the replica lives in SideBySadeStackPanel, and the main
                    // viewport grid gets both columns back once it is removed.
                    SideBySadeStackPanel.Children.Remove(SideBySideVP);
                    Grid.SetColumnSpan(Viewport1Grid, 2);
                }
                else
                {
                    Grid.SetColumnSpan(ViewPort1, 2);
                    ViewPortGrid.Children.Remove(SideBySideVP);
                }
                SideBySadeStackPanel.Visibility = Visibility.Collapsed;

                // Clearing the field is what marks the side view as closed, so SetMirrorSection
                // and UpdateSideView return early from now on.
                SideBySideVP = null;
                // The size handlers are called directly with null event args so the layout is
                // recomputed after the column span changed.
                MainAppWindow_SizeChanged(sender, null);
                mainCanvas_SizeChanged(sender, null);
                ViewPort1_SizeChanged(sender, null);


                // Called in both branches only after SideBySideVP has been set or cleared, so the
                // movement controls see the new state.
                MainViewModel.EnableDisableMovementsControls();

                GalleryViewBn.Visibility = Visibility.Visible;
                SideBySideButton.IsChecked = false;

            }
            else
            {
                // Gallery view and side view are not open together: an active gallery view is
                // closed first through its own click handler.
                if (GalleryViewBn.IsChecked)
                    GalleryViewBn_Click(GalleryViewBn, e);
                SideBySideButton.IsChecked = true;
                // Base, gums and wire edit modes are switched off before the scene is copied into
                // the replica.
                control.ShowBaseCb.IsChecked = false;
                ShowGumsButton.IsChecked = false;
                ViewPort1.WirePlaneEditMode.IsChecked = false;
                ViewPort1.ArchWireEditMode.IsChecked = false;

                // The replica takes the main viewport's background and rotate gesture, uses an
                // orthographic trackball camera and hides the camera target, view cube and axes.
                SideBySideVP = new ReplicatedViewport3D(ViewPort1)
                {
                    Background = ViewPort1.Background,
                    IsHeadLightEnabled = true,
                    BorderThickness = new Thickness(1.0, 0.0, 0.0, 0.0),
                    RotateGesture = ViewPort1.RotateGesture,
                    ZoomExtentsWhenLoaded = true,
                    CameraInertiaFactor = 0.1,
                    TouchMode = TouchMode.Camera,
                    CameraRotationMode = CameraRotationMode.Trackball,
                    Orthographic = true,
                    ShowCameraTarget = false,
                    ShowViewCube = false,
                    ShowCoordinateSystem = false
                };

                // Six dim gray lights (50 of 255 per channel) point along +X, -X, +Y, -Y, +Z and
                // -Z, adding even light from every side on top of the headlight.
                byte b = 50;

                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(1, 0, 0)));
                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(-1, 0, 0)));
                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(0, 1, 0)));
                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(0, -1, 0)));
                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(0, 0, 1)));
                SideBySideVP.Lights.Children.Add(new DirectionalLight(Color.FromRgb(b, b, b), new Vector3D(0, 0, -1)));

                if (!NewUI)
                {
                    // Old layout: the main grid shrinks to one column and the replica, spanning
                    // two rows, goes first in the stack panel.
                    Grid.SetColumnSpan(Viewport1Grid, 1);
                    Grid.SetRowSpan(SideBySideVP, 2);
                    SideBySadeStackPanel.Children.Insert(0, SideBySideVP);
                }

                else
                {
                    // New layout: the main viewport keeps column 0 and the replica is placed in
                    // column 1 of ViewPortGrid.
                    Grid.SetColumnSpan(ViewPort1, 1);
                    ViewPortGrid.Children.Insert(1, SideBySideVP);
                    Grid.SetColumn(SideBySideVP, 1);
                }

                SideBySadeStackPanel.Visibility = Visibility.Visible;

                // The list is copied before the loop. Every on-screen visual except axis and box
                // visuals gets a replica at section 100 minus the current one, so at section 30
                // the side view shows section 70, with its transform taken for that same section.
                foreach (var item in ViewPort1.GalronexScreenVisuals().ToList())
                {
                    if (!(item is AxisToothGalronexVisual3D) && !(item is ToothBoxGalronexVisual))
                        SideBySideVP.Children.Add(new ReplicatedModelVisual3D(item, 100 - MainViewModel.ModelStatus.Section, true)
                        {
                            Content = item.Content,
                            Transform = item.SimulatedPreTreatmenTransform3D(100 - MainViewModel.ModelStatus.Section)
                        });
                }

                // Wires are copied only when ShouldBeOnScreen is set, reusing the tube's Content
                // and the wire's current Transform.
                foreach (var item in MainViewModel.AllVisuals.OfType<WireGalronexVisual3D>())
                {
                    if (item.ShouldBeOnScreen)
                        SideBySideVP.Children.Add(new ReplicatedWireVisual3D(item.Tube)
                        {
                            Content = item.Tube.Content,
                            Transform = item.Transform
                        });
                }


                // Only for an orthographic camera: the main camera's look direction keeps its X
                // and Y but gets Z = -190, and then that same camera object is assigned to the
                // replica.
                if (ViewPort1.Camera is OrthographicCamera)
                {
                    var camera = ViewPort1.Camera;
                    camera.LookDirection = new Vector3D(camera.LookDirection.X, camera.LookDirection.Y, -190);
                    SideBySideVP.Camera = ViewPort1.Camera;
                }


                MainViewModel.EnableDisableMovementsControls();
            }
        }
        /// <summary>
        /// Sets every model replica to the given section and recomputes its transform from its
        /// source visual. The value is used as given: the toggle and UpdateSideView compute 100
        /// minus the current section themselves.
        /// </summary>
        public void SetMirrorSection(int section)
        {
            if (SideBySideVP != null)
            {
                foreach (var item in SideBySideVP.Children.OfType<ReplicatedModelVisual3D>())
                {
                    item.Section = section;
                    item.Transform = item.ArcadVisual3D.SimulatedPreTreatmenTransform3D(section);
                }
            }
        }
        /// <summary>
        /// Brings the replica in line with the main viewport: it adds missing model replicas, drops
        /// those whose source is gone, and then does the same for wires.
        /// </summary>
        public void UpdateSideView()
        {
            if (SideBySideVP == null)
                return;
            foreach (var item in ViewPort1.GalronexScreenVisuals().ToList())
            {
                // Only axis visuals are skipped in this loop.
                if (!(item is AxisToothGalronexVisual3D))
                {
                    // A replica is matched to its source by their shared Content object, so a
                    // visual whose Content has been replaced gets a new replica and the old one is
                    // removed below.
                    var toothExist = SideBySideVP.Children.OfType<ReplicatedModelVisual3D>().FirstOrDefault(p => object.Equals(p.Content, item.Content));
                    if (toothExist == null)
                    {
                        SideBySideVP.Children.Add(new ReplicatedModelVisual3D(item, 100 - MainViewModel.ModelStatus.Section, true)
                        {
                            Content = item.Content,
                            Transform = item.SimulatedPreTreatmenTransform3D(100 - MainViewModel.ModelStatus.Section)
                        });
                    }
                }
            }

            // The stale set is turned into a list before the loop so Children can be changed while
            // it runs.
            foreach (var item in SideBySideVP.Children.OfType<ReplicatedModelVisual3D>().Where(item => !ViewPort1.GalronexScreenVisuals().Any(p => object.Equals(p.Content, item.Content))).ToList())
            {
                SideBySideVP.Children.Remove(item);
            }


            foreach (var tube in MainViewModel.AllVisuals.OfType<WireGalronexVisual3D>())
            {
                // A wire is shown only while ShowWire is checked and the wire itself should be on
                // screen, and it is matched to its replica by tube reference.
                if (ViewPort1.ShowWire.IsChecked && tube.ShouldBeOnScreen)
                {

                    var wireVisualExist = SideBySideVP.Children.OfType<ReplicatedWireVisual3D>().Any(p => p.ArchWireVisual3D == tube.Tube);

                    if (!wireVisualExist)
                    {
                        SideBySideVP.Children.Add(new ReplicatedWireVisual3D(tube.Tube)
                        {
                            Content = tube.Tube.Content,
                            Transform = tube.Transform
                        });
                    }
                }

            }
            // Removals are collected first and applied after the loop, so Children is not changed
            // while it is being enumerated.
            List<ReplicatedWireVisual3D> stockWire = new List<ReplicatedWireVisual3D>();
            foreach (var item in SideBySideVP.Children.OfType<ReplicatedWireVisual3D>())
            {
                // A wire replica goes when wire display is off or its wire is no longer meant to
                // be on screen.
                if (!ViewPort1.ShowWire.IsChecked || !item.ArchWireVisual3D.Wire.ShouldBeOnScreen)

                    if (SideBySideVP.Children.Contains(item))
                        stockWire.Add(item);
            }
            foreach (var item in stockWire)
            {
                SideBySideVP.Children.Remove(item);
            }
        }

        /// <summary>
        /// Fills the two spacing text boxes for a tooth at section sec from
        /// CurrentDistances[arch][sec][pair]. NextTooth counts as distal and PreviousTooth as
        /// mesial on the upper arch, and the two are swapped on the lower arch.
        /// </summary>
        public void NewUpdateDistalMesialValues(ToothGalronexVisual3D tooth, int sec)
        {
            var DistalPenetrationSpacing = tooth.NextTooth;
            var MesialPenetrationSpacing = tooth.PreviousTooth;

            if (tooth.ParentTheModel.Arch == Arches.Lower)
            {
                var tmp = DistalPenetrationSpacing;
                DistalPenetrationSpacing = MesialPenetrationSpacing;
                MesialPenetrationSpacing = tmp;
            }

            // The pair key puts the upper-arch tooth first and, on the lower arch, the neighbour
            // first. A missing or extracted neighbour, or a missing arch, section or key, shows
            // 0.00mm in blue.
            if (DistalPenetrationSpacing != null && !DistalPenetrationSpacing.Extracted)
            {
                var key = tooth.ParentTheModel.Arch == Arches.Upper ? Tuple.Create(tooth.ADAToothIdIndex, DistalPenetrationSpacing.ADAToothIdIndex) : Tuple.Create(DistalPenetrationSpacing.ADAToothIdIndex, tooth.ADAToothIdIndex);
                if(MainViewModel.CurrentDistances.ContainsKey(tooth.ParentTheModel.Arch) &&
                    MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch].ContainsKey(sec) &&
                    MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch][sec].ContainsKey(key))
                {
                    var irp = MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch][sec][key];


                    // The distance is rounded to the nearest 0.05 and shown without its sign, e.g.
                    // -0.137 × 20 = -2.74, rounded to -3, divided by 20 gives -0.15 and shows
                    // "0.15 mm". The sign is shown by the color instead: red below zero, blue
                    // otherwise.
                    MesialPenetrationSpacingTb.Text = Math.Abs(Math.Round(irp.Item1.Distance * 20) / 20).ToString("F") + " mm";

                    if (irp.Item1.Distance < 0)
                    {
                        MesialPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Red);
                    }
                    else
                        MesialPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);

                }
                else
                {
                    MesialPenetrationSpacingTb.Text = "0.00mm";
                    MesialPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);
                }
            }
            else
            {
                MesialPenetrationSpacingTb.Text = "0.00mm";
                MesialPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);
            }


            if (MesialPenetrationSpacing != null && !MesialPenetrationSpacing.Extracted)
            {

                // The key order here is the reverse of the first lookup, so the pair stays in the
                // same order for each arch.
                var key = tooth.ParentTheModel.Arch == Arches.Upper ? Tuple.Create(MesialPenetrationSpacing.ADAToothIdIndex, tooth.ADAToothIdIndex) : Tuple.Create(tooth.ADAToothIdIndex, MesialPenetrationSpacing.ADAToothIdIndex);

                if (MainViewModel.CurrentDistances.ContainsKey(tooth.ParentTheModel.Arch) &&
                    MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch].ContainsKey(sec) &&
                    MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch][sec].ContainsKey(key))
                {
                    var irp = MainViewModel.CurrentDistances[tooth.ParentTheModel.Arch][sec][key];

                    DistalPenetrationSpacingTb.Text = Math.Abs(Math.Round(irp.Item1.Distance * 20) / 20).ToString("F") + " mm";


                    if (irp.Item1.Distance < 0)
                    {
                        DistalPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Red);
                    }
                    else
                        DistalPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);
                }
                else
                {
                    DistalPenetrationSpacingTb.Text = "0.00mm";
                    DistalPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);
                }



            }
            else
            {
                DistalPenetrationSpacingTb.Text = "0.00mm";
                DistalPenetrationSpacingTb.Foreground = new SolidColorBrush(Colors.Blue);
            }

        }

        //Private Methods
        private void ShowToothAxisBn_Click(object sender, RoutedEventArgs e)
        {
            // The context menu item holds the on/off state, found by its caption; it is flipped
            // first and the ribbon button copies the result.
            ViewPort1.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked = !ViewPort1.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked;
            TeethAxisButton.IsChecked = ViewPort1.GalronexContextMenu.GetMenuItem("Show Tooth Axis").IsChecked;
        }


        /// <summary>
        /// Exports the base and jig visuals of each arch as a separate STL file, at section 0.
        /// </summary>
        private void ExportBn_Click(object sender, RoutedEventArgs e)
        {

            var currentsection = this.MainViewModel.ModelStatus.Section;
            // The model is moved to section 0 before transforms are read, and is moved back to the
            // saved section at the end.
            if (currentsection != 0)
                this.MainViewModel.MoveTo(0);

            var exporter = new StlExporter();

            ModelVisual3D vw = new ModelVisual3D();
            ModelVisual3D vw1 = new ModelVisual3D();


            // These queries are deferred and run only inside the loops below.
            IEnumerable<GalronexVisual3D> m_points = MainViewModel.AllVisuals.Where(p => p.ParentTheModel.Arch == Arches.Upper);
            IEnumerable<GalronexVisual3D> m_points1 = MainViewModel.AllVisuals.Where(p => p.ParentTheModel.Arch == Arches.Lower);
            foreach (var item in m_points.Where(p => p is BaseGalronexVisual3D || p is JigGalronexVisual3D))
            {

                // Each wrapper visual reuses the source's Content and Transform.
                vw.Children.Add(new ModelVisual3D()
                {
                    Content = item.Content,
                    Transform = item.Transform
                });
            }

            // vw.Transform becomes the negated center of the group's bounds, e.g. a center of (10,
            // -4, 2) gives a translation of (-10, 4, -2), which moves the center to the origin.
            var q = vw.FindBounds(new MatrixTransform3D()).GetCenter();

            vw.Transform = new TranslateTransform3D(q.X * -1, q.Y * -1, q.Z * -1);

            foreach (var item in m_points1.Where(p => p is BaseGalronexVisual3D || p is JigGalronexVisual3D))
            {

                vw1.Children.Add(new ModelVisual3D()
                {
                    Content = item.Content,
                    Transform = item.Transform
                });
            }

            var q1 = vw1.FindBounds(new MatrixTransform3D()).GetCenter();

            vw1.Transform = new TranslateTransform3D(q1.X * -1, q1.Y * -1, q1.Z * -1);

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "STL (.stl)|*.stl",
                Title = "Save Upper Arch"
            };
            // The lower arch is asked for only after the upper arch was saved; cancelling the
            // first dialog skips both. The same dialog is reused with its file name cleared.
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                using (var sw = File.Create(saveFileDialog.FileName))
                {
                    exporter.Export(vw, sw);
                }
                saveFileDialog.FileName = "";
                saveFileDialog.Title = "Save Lower Arch";
                if (saveFileDialog.ShowDialog().GetValueOrDefault())
                    using (var sw = File.Create(saveFileDialog.FileName))
                    {
                        exporter.Export(vw1, sw);
                    }
            }
            if (currentsection != 0)
                this.MainViewModel.MoveTo(currentsection);
        }

        private void CutRootsButton_Click(object sender, RoutedEventArgs e)
        {
            RootCut f = new RootCut();
            if (f.ShowDialog().GetValueOrDefault())
            {
                // The text boxes are parsed with the invariant culture, so "." is the decimal
                // mark; text that does not parse throws.
                this.MainViewModel.ReplaceWithRoots(double.Parse(f.UpperTb.Text, System.Globalization.CultureInfo.InvariantCulture), double.Parse(f.LowerTb.Text, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        private void SaveRootsButton_Click(object sender, RoutedEventArgs e)
        {
            // The blob container is named after the case id.
            CloudBlobContainer container = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());

            // Upload each tooth

            foreach (IGrouping<string, ToothGalronexVisual3D> tooth in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().GroupBy(p => p.ParentTheModel.Path))
            {
                // Each group gets a fresh temp folder with a GUID name, which is deleted
                // recursively at the end of the loop even when the key is null.
                var folderName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(folderName);
                if (tooth.Key != null)
                {
                    var localFileName = Path.Combine(folderName, Path.GetFileName(tooth.Key));
                    var toSerializeObject = new StreamWriter(localFileName);
                    // Each tooth's geometry is turned into a mesh and its positions, normals and
                    // triangle indices are written out as one JSON array for the group.
                    var toCloud = JsonConvert.SerializeObject(tooth.Select(item => new GalronexGeometry
                    {
                        Positions = item.GetGeometryModel3D().Geometry.ToMeshGeometry3D().Positions,
                        Normals = item.GetGeometryModel3D().Geometry.ToMeshGeometry3D().Normals,
                        Triangles = item.GetGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices
                    }));
                    toSerializeObject.WriteLine(toCloud);
                    toSerializeObject.Close();

                    // The zip is written next to the model path, with "tmp.zip" appended, at
                    // maximum compression, and deleted after the upload.
                    var zip = new ZipFile(tooth.Key + "tmp.zip");
                    zip.AddFile(localFileName, "");
                    zip.CompressionLevel = CompressionLevel.Level9;
                    zip.Save();

                    var fileName = Path.GetFileName(tooth.Key);
                    if (fileName != null)
                    {
                        // Retrieve reference to a blob
                        CloudBlockBlob blockBlob = container.GetBlockBlobReference("viewer/" + fileName.Replace(".ver" + ((ToothGalronexVisual3D)tooth.First()).ParentTheModel.Version, "").Replace("arc", "3dxml"));

                        using (var fileStream = File.OpenRead(tooth.Key + "tmp.zip"))
                        {
                            // The existing blob and its snapshots are deleted first, so the upload
                            // replaces them.
                            blockBlob.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
                            blockBlob.UploadFromStream(fileStream);
                        }
                    }

                    File.Delete(tooth.Key + "tmp.zip");

                }
                Directory.Delete(folderName, true);
            }
            // These four fixed blobs under viewer/ are deleted once all uploads have finished.
            var sec100_1 = container.GetBlockBlobReference("viewer/1 R U 0.3dxml");
            var sec100_2 = container.GetBlockBlobReference("viewer/1 R L 0.3dxml");
            var sec0_1 = container.GetBlockBlobReference("viewer/1 M U 0.3dxml");
            var sec0_2 = container.GetBlockBlobReference("viewer/1 M L 0.3dxml");

            sec100_1.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
            sec100_2.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
            sec0_1.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);
            sec0_2.DeleteIfExists(DeleteSnapshotsOption.IncludeSnapshots);

            // The local viewer cache folder is deleted only when it exists.
            if (Directory.Exists(Path.GetTempPath() + "\\AViewer\\" + caseid.ToString() + "\\"))
                Directory.Delete(Path.GetTempPath() + "\\AViewer\\" + caseid.ToString() + "\\", true);
        }
    }
}

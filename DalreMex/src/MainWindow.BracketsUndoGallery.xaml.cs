/*
 * Event handlers on the main window for several tools. One imports a bracket STL and then a jig
 * STL, ties both to the selected tooth and registers them in the file list. One writes the upper
 * trim line to a point file after moving the upper arch into its locator key's frame. Checkpoint,
 * undo and redo share the CheckPointActive flag and keep the checkpoint counter and the Undo/Redo
 * buttons in step with the active node of the ModelingRevisions linked list. The gallery view
 * builds five orthographic replica viewports whose wheel zoom is kept in step, and a multi-file
 * dialog sends CBCT STL files to bone or root import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using DalreMex.Aligners;
using DalreMex.ALB;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Tools;
using GarroTor;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using Exception = System.Exception;
using ReplicatedViewport3D = EvsaTro.ReplicatedViewport3D;

namespace DalreMex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Asks for two STL files in turn, a bracket and then its jig. It returns with no change if
        /// no tooth is selected or the first dialog is cancelled. Cancelling the second dialog
        /// returns after the bracket is already shown and added to the file list, so the checkbox
        /// refresh and the point download at the end are skipped.
        /// </summary>
        private void LoadBracketSTLBn_Click(object sender, RoutedEventArgs e)
        {
            var filePath = "";
            var filePath2 = "";
            if (ViewPort1.SelectedTooth == null)
                return;

            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "STL File (*.stl)|*.stl|All files (*.*)|*.*",
                RestoreDirectory = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                filePath = dialog.FileName;
            else
                return;

            // First throws InvalidOperationException if the file gives no child with non-empty
            // bounds.
            var stlCbct = new StLReader().Read(filePath);

            var igViewport = new ModelVisual3D();
            var childModel = stlCbct.Children.First(p => !p.Bounds.IsEmpty);
            var childMesh = childModel.ToGeometryModel3D().Geometry.ToMeshGeometry3D();
            // The mesh is rebuilt from normals, positions and triangle indices only, so texture
            // coordinates are dropped. The front material is white and the back material is
            // ToothNormal.
            var vis = new ModelVisual3D
            {
                Content = new GeometryModel3D(new MeshGeometry3D { Normals = childMesh.Normals, Positions = childMesh.Positions, TriangleIndices = childMesh.TriangleIndices }, Materials.White) { BackMaterial = Materials.ToothNormal }
            };
            igViewport.Children.Add(vis);

            var albcBracket = new AlbFile
            {
                ParentTheModel = new TheModel { ModelType = ModelTypes.Bracket },
                Index = 0
            };
            // LoadChilds wraps the group in typed visuals. Index 0 together with ModelType Bracket
            // is expected to produce a BracketGalronexVisual3D at position 0.
            var galronexVisual3Ds = albcBracket.ParentTheModel.Models.LoadChilds(igViewport.VisualToModel3DGroup(), albcBracket.ParentTheModel, ViewPort1, albcBracket.Index);
            var galronexVisual3DBracket = galronexVisual3Ds[0] as BracketGalronexVisual3D;
            galronexVisual3DBracket.CatalogId = Path.GetFileNameWithoutExtension(filePath);
            // This needs a selected tooth, which was checked on entry. The bracket takes that
            // tooth's arch before coupling.
            galronexVisual3DBracket.ParentTheModel.Arch = ViewPort1.SelectedTooth.ParentTheModel.Arch;
            MainViewModel.CoupleToothAndBracket(ViewPort1.SelectedTooth, galronexVisual3DBracket);
            // Both flags are set after coupling, so the coupling call still sees their earlier
            // values.
            galronexVisual3DBracket.ResetWhenPossible = true;
            galronexVisual3DBracket.ManuallyImported = true;
            // The revise-setup reset runs only when the bracket already carries marker points. It
            // is called with null sender and args, and the tooth's transformations are cleared
            // after it.
            if (galronexVisual3DBracket.BracketPointsFromApi != null && galronexVisual3DBracket.BracketPointsFromApi.MarkerPoints != null)
            {
                ReviseSetupControl.ButtonReset_OnClick(null, null);
                galronexVisual3DBracket.MyTooth.ResetTransformations();
            }

            galronexVisual3Ds[0].Show();
            MainViewModel.FileList.Models.Add(galronexVisual3Ds[0].ParentTheModel);

            // A second dialog with the same filter picks the jig mesh, which is read and wrapped
            // the same way as the bracket.
            dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "STL File (*.stl)|*.stl|All files (*.*)|*.*",
                RestoreDirectory = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                filePath2 = dialog.FileName;
            else
                return;

            var stlCbct2 = new StLReader().Read(filePath2);

            var igViewport2 = new ModelVisual3D();
            var childModel2 = stlCbct2.Children.First(p => !p.Bounds.IsEmpty);
            var childMesh2 = childModel2.ToGeometryModel3D().Geometry.ToMeshGeometry3D();
            var vis2 = new ModelVisual3D
            {
                Content = new GeometryModel3D(new MeshGeometry3D { Normals = childMesh2.Normals, Positions = childMesh2.Positions, TriangleIndices = childMesh2.TriangleIndices }, Materials.White) { BackMaterial = Materials.ToothNormal }
            };
            igViewport2.Children.Add(vis2);

            // Index 1 and ModelType BracketJig are expected to produce a JigGalronexVisual3D. The
            // jig is tied to the bracket just loaded and inherits its arch, so the two stay on the
            // same arch.
            var albcBracket2 = new AlbFile
            {
                ParentTheModel = new TheModel { ModelType = ModelTypes.Jig },
                Index = 1
            };
            var galronexVisual3Ds2 = albcBracket2.ParentTheModel.Models.LoadChilds(igViewport2.VisualToModel3DGroup(), albcBracket2.ParentTheModel, ViewPort1, albcBracket2.Index);
            var galronexVisual3DJig = galronexVisual3Ds2[0] as JigGalronexVisual3D;
            galronexVisual3DJig._myBracket = galronexVisual3DBracket;
            galronexVisual3DJig.ParentTheModel.Arch = galronexVisual3DBracket.ParentTheModel.Arch;
            galronexVisual3Ds2[0].Show();
            MainViewModel.FileList.Models.Add(galronexVisual3Ds2[0].ParentTheModel);


            // Setting IsChecked to false and then true makes WPF raise Checked even if the box was
            // already checked, so its handler runs again and includes the new bracket.
            control.ShowBracketsCb.Visibility = Visibility.Visible;
            control.ShowBracketsCb.IsChecked = false;
            control.ShowBracketsCb.IsChecked = true;
            galronexVisual3DBracket.Show();
            // The bracket points are downloaded only after the bracket is shown and the jig is
            // linked. BracketChanged then marks the setup as changed.
            galronexVisual3DBracket.DownloadBracketPoints();
            MainViewModel.BracketChanged = true;
        }

        private void ExportTrimline_Click(object sender, RoutedEventArgs e)
        {
            // This takes the first upper-arch BaseGalronexVisual3D, so it depends on the order of
            // AllVisuals.
            var myTrimline = MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
            var myTeeths = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == Arches.Upper);
            // If there is no upper trim line or it has no path, nothing is written and the file is
            // not even created. StreamWriter overwrites an existing file at that fixed path and
            // throws if the folder does not exist.
            if (myTrimline != null && myTrimline.TrimlinePath != null)
            {
                using (var writer = new StreamWriter(@"C:\AMD\upper2.pts"))
                {
                    // With no upper locator key, the matrix stays identity. Points are then
                    // written in their stored coordinates and nothing on screen moves.
                    var myMatrix = Transform3D.Identity;
                    var trimlineLocatorKeyVsiVisual = MainViewModel.AllVisuals2.OfType<TrimlineLocatorKeyVsiVisual>().FirstOrDefault(p => p.Arch == Arches.Upper);
                    if (trimlineLocatorKeyVsiVisual != null)
                    {
                        // The matrix combines the inverse of the locator's final transform with
                        // the inverse of its first child model's transform, undoing the locator's
                        // placement. The cast throws if the locator's content is not a
                        // Model3DGroup.
                        myMatrix = Transform3DHelper.CombineTransform(new MatrixTransform3D(trimlineLocatorKeyVsiVisual.FinalTransform3D.Value.Inverse()), new MatrixTransform3D(((Model3DGroup)trimlineLocatorKeyVsiVisual.Content).Children[0].Transform.Value.Inverse()));
                        // The trim line's transform is replaced rather than combined. The teeth,
                        // attachments and locator get the same matrix appended to their own pose,
                        // so the whole arch moves together on screen, and only once however often
                        // it is exported.
                        myTrimline.Transform = myMatrix;
                        trimlineLocatorKeyVsiVisual.Transform = Transform3DHelper.CombineTransform(trimlineLocatorKeyVsiVisual.GetFinalTransform(), myMatrix);
                        foreach (var toothGalronexVisual3D in myTeeths)
                        {
                            toothGalronexVisual3D.Transform = Transform3DHelper.CombineTransform(toothGalronexVisual3D.GetFinalTransform3D(), myMatrix);
                            if (toothGalronexVisual3D.MyAttachments != null)
                                foreach (var attachmentVsiVisual in toothGalronexVisual3D.MyAttachments)
                                    attachmentVsiVisual.Transform = Transform3DHelper.CombineTransform(attachmentVsiVisual.GetFinalTransform(), myMatrix);
                        }
                    }

                    foreach (var point3DVector in myTrimline.TrimlinePath)
                    {
                        // Transforming a Vector3D through a WPF transform ignores translation, so
                        // the normal only turns and scales. It is normalized again because the
                        // inverse matrix can scale it.
                        var v = myMatrix.Transform(point3DVector.Point3D);
                        var myVector = myMatrix.Transform(point3DVector.Vector3D.Value);
                        myVector.Normalize();
                        // Each line has seven comma-separated fields: x,y,z,nx,ny,nz,section,
                        // rounded to 6 decimals. The formatting uses the invariant culture, so
                        // the decimal separator is always a point.
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}", Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6), Math.Round(myVector.X, 6), Math.Round(myVector.Y, 6), Math.Round(myVector.Z, 6), point3DVector.Section));
                    }

                    writer.Close();
                }
            }
        }
        /// <summary>
        /// Each tooth gets a new empty list rather than having its list cleared, so any other
        /// holder of the old list still sees the old entries.
        /// </summary>
        private void CleanIPR_Click(object sender, RoutedEventArgs e)
        {
            foreach (var it in MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                it.PenetrationData = new List<ToothPenetrationData>();
            }
        }
        /// <summary>
        /// Writes the whole main viewport as an OBJ file. File.Create overwrites an existing file,
        /// texture files go to the same folder, and a cancelled or null dialog result does nothing.
        /// </summary>
        private void ExportScreenObjBn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "OBJ (.obj)|*.obj";
            dlg.Title = "Screen";
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                using (var stream = File.Create(dlg.FileName))
                {
                    var exporter = new ObjExporter { TextureFolder = Path.GetDirectoryName(dlg.FileName) };
                    exporter.Export(ViewPort1.Viewport, stream);
                }
            }
        }

        /// <summary>
        /// A second click while a checkpoint is active does nothing, so checkpoints don't pile up.
        /// An exception from AddUndoAction is swallowed, and the icon, the flag and the counter
        /// still change.
        /// </summary>
        public void CheckPointBn_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CheckPointActive == true) return;
            try { MainViewModel.AddUndoAction(UndoActionTypes.UndoTypeCheckPoint); } catch (Exception exception) { }
            // The icon path is built from the executing assembly's folder, so the Images folder
            // must sit beside the assembly.
            CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20r.png"), UriKind.Absolute));
            CheckPointActive = true;
            UpdateNumberOfCheckPoints();

        }
        private void RedoBn_Click(object sender, RoutedEventArgs e)
        {
            // Redo returns false when the move fails or nothing is left to redo, and then the Redo
            // button is disabled. Afterwards the model is moved to the slider's highest tick, and
            // Max throws if the slider has no ticks.
            var ret = MainViewModel.Redo();
            MainViewModel.MoveTo((int)(SectionsSlider.Ticks.Max()));
            CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20r.png"), UriKind.Absolute));
            CheckPointActive = true;
            UpdateNumberOfCheckPoints();
            if (!ret) RedoBn.IsEnabled = false;
            UndoBn.IsEnabled = true;
        }
        private void UndoBn_Click(object sender, RoutedEventArgs e)
        {

            // If no checkpoint is active, the current state is recorded as one before undoing.
            if (CheckPointActive == false)
                MainViewModel.AddUndoAction(UndoActionTypes.UndoTypeCheckPoint);
            // Tooth tags are cleared before Undo runs, so stale tags are not carried into the
            // restored revision.
            cleanTagsTeeth();
            MainViewModel.Undo();
            MainViewModel.MoveTo((int)(SectionsSlider.Ticks.Max()));
            CheckPointBn.Source = new BitmapImage(new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images/flat20r.png"), UriKind.Absolute));
            CheckPointActive = true;

            // A count of 1 means the active revision is the first node, so no earlier state is
            // left and Undo is disabled.
            if (UpdateNumberOfCheckPoints() == 1) UndoBn.IsEnabled = false;
            RedoBn.IsEnabled = true;
        }
        /// <summary>
        /// Counts the active revision's position in ModelingRevisions, starting at 1, by walking
        /// Previous links from the node found for it. Example: with revisions A, B and C and B
        /// active, the walk goes B to A and returns 2. First throws if no revision is active, and
        /// Find returns the first node equal to that revision.
        /// </summary>
        public int UpdateNumberOfCheckPoints()
        {
            var revision = MainViewModel.ModelingRevisions.Where(p => p.Active).First();
            var node = MainViewModel.ModelingRevisions.Find(revision);
            var count = 1;
            while (node.Previous != null)
            {
                node = node.Previous;
                count++;
            }
            CheckPointTb.Text = count.ToString();
            return count;
        }
        private void GalleryViewBn_Click(object sender, RoutedEventArgs e)
        {
            // The button's state is read before anything changes. False means the gallery is
            // hidden and should be built, and the value is flipped at the end.
            var galleryShown = (sender as GalronexToolBarCanvasButton).IsChecked;
            HideAllShowHideWindows();
            if (!galleryShown)
            {
                if (SideBySideButton.IsChecked)
                {
                    // Side-by-side mode is switched off first through its own handler, so the two
                    // layouts never overlap.
                    SideBySideBn_Click(sender, e);
                }
                ViewPort1.Visibility = Visibility.Hidden;
                Wheel.Visibility = Visibility.Hidden;
                // The bounds centre of cuttingGroup is the common target for all five cameras, and
                // 190 is passed to each of them.
                var cb = cuttingGroup.FindBounds(Transform3D.Identity);
                // The upper arch is viewed along +Y with +Z up, and the lower arch along -Y with
                // -Z up. The three lower-row views show every model along -X, -Z and +X. Upper
                // row: upper arch in column 0, lower arch in column 1. Lower row: left view in
                // column 0, front in column 1, right in column 2.
                var upperVp = GetReplicatedModel(p => p.ParentTheModel.Arch == Arches.Upper);
                upperVp.Camera.ChangeDirection(new Vector3D(0, 1, 0), new Vector3D(0, 0, 1), 0, 0, ViewPort1.Viewport, cb.GetCenter(), 190);
                GalleryViewUpperRow.Children.Add(upperVp);
                var lowerVp = GetReplicatedModel(p => p.ParentTheModel.Arch == Arches.Lower);
                lowerVp.Camera.ChangeDirection(new Vector3D(0, -1, 0), new Vector3D(0, 0, -1), 0, 0, ViewPort1.Viewport, cb.GetCenter(), 190);
                Grid.SetColumn(lowerVp, 1);
                GalleryViewUpperRow.Children.Add(lowerVp);
                var rightView = GetReplicatedModel(p => true);
                rightView.Camera.ChangeDirection(new Vector3D(-1, 0, 0), new Vector3D(0, 1, 0), 0, 0, ViewPort1.Viewport, cb.GetCenter(), 190);
                Grid.SetColumn(rightView, 2);
                GalleryViewLowerRow.Children.Add(rightView);
                var frontView = GetReplicatedModel(p => true);
                frontView.Camera.ChangeDirection(new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 0, 0, ViewPort1.Viewport, cb.GetCenter(), 190);
                Grid.SetColumn(frontView, 1);
                GalleryViewLowerRow.Children.Add(frontView);
                var leftView = GetReplicatedModel(p => true);
                leftView.Camera.ChangeDirection(new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), 0, 0, ViewPort1.Viewport, cb.GetCenter(), 190);
                Grid.SetColumn(leftView, 0);
                GalleryViewLowerRow.Children.Add(leftView);

                // Every replica gets the same wheel handler, so zooming in any one of them zooms
                // the others.
                upperVp.PreviewMouseWheel += GalleryView_MouseWheel;
                lowerVp.PreviewMouseWheel += GalleryView_MouseWheel;
                rightView.PreviewMouseWheel += GalleryView_MouseWheel;
                frontView.PreviewMouseWheel += GalleryView_MouseWheel;
                leftView.PreviewMouseWheel += GalleryView_MouseWheel;
            }
            else
            {
                ViewPort1.Visibility = Visibility.Visible;
                // Clearing the rows drops the replica viewports, together with the wheel handlers
                // attached to them.
                GalleryViewUpperRow.Children.Clear();
                GalleryViewLowerRow.Children.Clear();
                Wheel.Visibility = Visibility.Visible;
                // The side-by-side button is shown again only when not in Aligner mode.
                if (!Aligner)
                {
                    SideBySideButton.Visibility = Visibility.Visible;
                }
            }
            GalleryViewBn.IsChecked = !galleryShown;
        }

        /// <summary>
        /// Every gallery replica except the sender gets a fixed zoom step. Wheel up (positive
        /// Delta) gives -0.05 and wheel down gives 0.05. The sender is left alone, and the event is
        /// not marked handled, so it still gets its own wheel handling.
        /// </summary>
        private void GalleryView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            foreach (var x in GalleryViewUpperRow.Children.OfType<ReplicatedViewport3D>())
            {
                if (x != sender)
                {
                    x.Zoom(e.Delta > 0 ? -0.05 : 0.05);
                }
            }

            foreach (var x in GalleryViewLowerRow.Children.OfType<ReplicatedViewport3D>())
            {
                if (x != sender)
                {
                    x.Zoom(e.Delta > 0 ? -0.05 : 0.05);
                }
            }
        }

        /// <summary>
        /// Builds a detached orthographic viewport linked to ViewPort1 with its own fixed lights.
        /// It copies the Base and Tooth visuals that pass the filter, leaving out axis and
        /// tooth-box visuals. Each copy shares the source's Content and Transform and takes the
        /// current section from ModelStatus.
        /// </summary>
        private ReplicatedViewport3D GetReplicatedModel(Func<GalronexVisual3D, bool> filter)
        {
            var mainReplicated = new ReplicatedViewport3D(ViewPort1)
            {
                Background = ViewPort1.Background,
                IsHeadLightEnabled = true,
                BorderThickness = new Thickness(1, 0, 0, 0),
                RotateGesture = ViewPort1.RotateGesture,
                ZoomExtentsWhenLoaded = true,
                CameraInertiaFactor = 0.1,
                TouchMode = TouchMode.CameraOrbit,
                CameraRotationMode = CameraRotationMode.Trackball,
                Orthographic = true,
                ShowCameraTarget = false,
                ShowViewCube = false,
                ShowCoordinateSystem = false
            };
            // Six equal grey lights, one along each direction of every axis, give even shading
            // from any camera direction chosen later.
            const byte lev = 50;
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(1, 0, 0)));
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(-1, 0, 0)));
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(0, 1, 0)));
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(0, -1, 0)));
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(0, 0, 1)));
            mainReplicated.Lights.Children.Add(new DirectionalLight(Color.FromRgb(lev, lev, lev), new Vector3D(0, 0, -1)));
            foreach (var galronexVisual3D in MainViewModel.AllVisuals.Where(p => p is BaseGalronexVisual3D || p is ToothGalronexVisual3D).Where(filter))
            {
                if (galronexVisual3D is AxisToothGalronexVisual3D || galronexVisual3D is ToothBoxGalronexVisual) continue;
                var galronexVisual3D1 = new ReplicatedModelVisual3D(galronexVisual3D, MainViewModel.ModelStatus.Section, false)
                {
                    Content = galronexVisual3D.Content,
                    Transform = galronexVisual3D.Transform
                };
                mainReplicated.Children.Add(galronexVisual3D1);
            }
            // This camera is only a starting value, because the gallery code turns it with
            // ChangeDirection right after creation.
            var camera = new OrthographicCamera
            {
                LookDirection = new Vector3D(0, 0, -190),
                Position = new Point3D(0, 0, -30),
                UpDirection = new Vector3D(0, 1, 0),
                Width = 100
            };
            mainReplicated.Camera = camera;
            return mainReplicated;
        }
        /// <summary>
        /// Both CBCT handlers use the CbctAll path and differ only in the arch passed: Upper here,
        /// Lower in the next handler.
        /// </summary>
        private void ImportCBCTBone_Click(object sender, RoutedEventArgs e)
        {
            ShowImportDialog(ImportSourceType.CbctAll, Arches.Upper);
        }
        private void ImportCBCTRoot_Click(object sender, RoutedEventArgs e)
        {
            ShowImportDialog(ImportSourceType.CbctAll, Arches.Lower);
        }
        /// <summary>
        /// Lets the user pick several STL files; a cancelled dialog changes nothing. For CbctAll it
        /// switches to pre-treatment and sets the upper bone opacity to 31. Each path is then
        /// sorted by case-sensitive substring over the full path, folders included: "tooth" goes to
        /// root import with the given arch, then "mandibul" or "maxi" goes to bone import, and
        /// other files are skipped.
        /// </summary>
        private void ShowImportDialog(ImportSourceType importType, Arches arch)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "STL files (*.stl)|*.stl",
                Multiselect = true,
                RestoreDirectory = true
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Dispatcher.Invoke runs at once on this UI thread, so the loading text is set
                // before the imports run.
                Dispatcher.Invoke(() => { StatusTb.Text = "Loading CBCT Files"; });
                switch (importType)
                {
                    case ImportSourceType.Three3Shape:
                        foreach (var path in dialog.FileNames)
                        {
                            MainViewModel.ImportStl(path);
                        }
                        break;
                    case ImportSourceType.CbctBone:
                        foreach (var path in dialog.FileNames)
                        {
                            MainViewModel.ImportCbctBone(path);
                        }
                        break;
                    case ImportSourceType.CbctRoot:
                        foreach (var path in dialog.FileNames)
                        {
                            MainViewModel.ImportCbctRoot(path, arch);
                        }
                        break;
                    case ImportSourceType.CbctAll:
                        PreTreatmentBn_Click(null, null);
                        UpperBoneCbctOpacitySlider.Value = 31;
                        foreach (var path in dialog.FileNames)
                        {
                            // "tooth" is tested first, so a path that contains both "tooth" and
                            // "maxi" is imported as a root.
                            if (path.Contains("tooth"))
                                MainViewModel.ImportCbctRoot(path, arch);
                            else if (path.Contains("mandibul") || path.Contains("maxi"))
                                MainViewModel.ImportCbctBone(path);
                        }
                        break;
                }
                // After any import the CBCT controls and the view cube are shown. The status
                // returns to the "Ready" resource, and FindResource throws if that resource is
                // missing.
                CbctControls.Visibility = Visibility.Visible;
                ViewPort1.ShowViewCube = true;
                Dispatcher.Invoke(() =>
                {
                    MainViewModel.DownloadingStatus = FindResource("Ready").ToString();
                    StatusTb.Text = MainViewModel.DownloadingStatus;
                });
                // _cbctFineTunning is set only after a confirmed dialog, not when the dialog is
                // cancelled.
                _cbctFineTunning = true;
            }
        }
    }
}

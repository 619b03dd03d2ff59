/*
 * Event handlers and shared state for the main 3D window. They cover base cutting and tag toggles,
 * stage ranges for attachments set through a modal dialog, contour tubes drawn through a model, a
 * movable patient photo plane, and buttons that act on the selected tooth, bracket, jig or
 * attachment. Most handlers change visuals taken from MainViewModel.AllVisuals, VsiList or the
 * viewport selection, then call MainViewModel.Update(false) to redraw. Several buttons keep their
 * toggle state in their own caption text. The photo handlers share patientPhotoHeight,
 * PatientPhotoTransform and named viewport children, so RemovePatientPhoto runs before each
 * LoadPatientPhoto to keep a single photo in the scene.
 */
using GarroTor;
using GarroTor.Excel;
using GarroTor.Helpers;
using GarroTor.Portals;
using GarroLix.Modeling;
using GarroLix.Tools;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using DalreMex.Extensions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using GarroLix.Training;
using System.Windows.Input;
using DalreMex.Modeling;
using GarroTor.GalronexEventArgs.EventArgs;
using System.Threading.Tasks;
using GarroTor.Portal.Enum;
using System.Net;
using DalreMex.Aligners;
using System.Diagnostics;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Ionic.Zip;
using System.IO;
using g3;
using System.Windows.Threading;
using HelixToolkit.Wpf;

namespace DalreMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Toggles base cutting using the button caption as state: "Cut Base" means cutting is off,
        /// and any other caption turns it off. Turning it on replaces each base visual's mesh with
        /// the cut mesh and swaps the caption.
        /// </summary>
        private void _CutBasesBn_Click(object sender, RoutedEventArgs e)
        {
            GenerateTextures = false;
            if (CutBasesBn.Content.ToString() == "Cut Base")
            {
                // Brings the view and the sections slider back to stage 0 before the bases are
                // cut.
                this.MainViewModel.MoveTo(0);
                ViewOnlySectionsSlider.Value = 0;

                // The flag is raised before CutBases runs and lowered again if CutBases returns
                // false. In that case the handler returns early, so the caption stays "Cut Base"
                // and no mesh is changed.
                this.MainViewModel.CutBase = true;
                if (!this.MainViewModel.MainModelManager.CutBases(_portalConfig.CutUpperBaseThickness, _portalConfig.CutLowerBaseThickness))
                {
                    this.MainViewModel.CutBase = false;
                    return;
                }

                // Each base visual gets the cut mesh and cut point of its own arch. Visuals whose
                // arch is neither Lower nor Upper are left untouched.
                foreach (var baseGalronexVisual3D in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    if (baseGalronexVisual3D.ParentTheModel.Arch == Arches.Lower)
                    {
                        baseGalronexVisual3D.Content.ToGeometryModel3D().Geometry = this.MainViewModel.MainModelManager.GetBase(Arches.Lower).CuttedModel.DMesh3ToGeometry3D();
                        // The cut point is copied component by component into a WPF Point3D, so
                        // RefreshCutBaseBn can reuse it later.
                        baseGalronexVisual3D.CutPoint = new Point3D(this.MainViewModel.MainModelManager.LowerCuttedPoint.x,
                            this.MainViewModel.MainModelManager.LowerCuttedPoint.y, this.MainViewModel.MainModelManager.LowerCuttedPoint.z);
                    }
                    else if (baseGalronexVisual3D.ParentTheModel.Arch == Arches.Upper)
                    {
                        baseGalronexVisual3D.Content.ToGeometryModel3D().Geometry = this.MainViewModel.MainModelManager.GetBase(Arches.Upper).CuttedModel.DMesh3ToGeometry3D();
                        baseGalronexVisual3D.CutPoint = new Point3D(this.MainViewModel.MainModelManager.UpperCuttedPoint.x,
                            this.MainViewModel.MainModelManager.UpperCuttedPoint.y, this.MainViewModel.MainModelManager.UpperCuttedPoint.z);
                    }
                }

                CutBasesBn.Content = "Disable Base Cutting";
            }
            else
            {
                // Turning cutting off only clears the flag and restores the caption. Meshes
                // already replaced are not rebuilt here; RefreshCutBaseBn re-applies each base
                // with the current flag.
                this.MainViewModel.CutBase = false;
                CutBasesBn.Content = "Cut Base";
            }
        }

        /// <summary>
        /// Caption-driven toggle. "Disable Tag Bases" means tags are shown, so this press removes
        /// them; any other caption shows them. ShowTags mirrors the new state.
        /// </summary>
        public void TagBasesBn_Click(object sender, RoutedEventArgs e)
        {
            if (TagBasesBn.Content.ToString() == "Disable Tag Bases")
            {
                TagBasesBn.Content = "Tag Bases";
                this.MainViewModel.RemoveTags();
                ShowTags = false;

            }
            else
            {
                ShowTags = true;
                TagBasesBn.Content = "Disable Tag Bases";
                this.MainViewModel.UpdateTags(false);
            }
        }

        /// <summary>
        /// Re-applies every base visual's stored CutPoint together with the current CutBase flag.
        /// After cutting is disabled, this is what redraws the bases with the flag false.
        /// </summary>
        private void RefreshCutBaseBn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var baseGalronexVisual3D in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
            {

                baseGalronexVisual3D.CutBase(baseGalronexVisual3D.CutPoint, this.MainViewModel.CutBase);
            }
        }

        /// <summary>
        /// Opens the stage dialog prefilled from the selected attachment and the last apply-to-all
        /// choice, then writes the entered start and end stages to attachments.
        /// </summary>
        private void SetAttachemntOnBn_Click(object sender, RoutedEventArgs e)
        {
            // With no attachment selected, the start is 0 and the end is a null int?. A null int?
            // prints as an empty string, so the end box starts blank.
            var startStage = ViewPort1.SelectedAttachment != null ? ViewPort1.SelectedAttachment.StartStage : 0;
            var endStage = ViewPort1.SelectedAttachment?.EndStage;
            var dialog = new SetAttachmentOnStage
            {
                StageNumberTextBox = { Text = startStage.ToString() },
                EndStageNumberTextBox = { Text = endStage.ToString() },
                ApplyToAllCb = { IsChecked = DefaultAttachmentApplyToAll },
                EndStageCb = { Visibility = Visibility.Collapsed }
            };

            // The grey overlay covers the window while the modal dialog is open. It is collapsed
            // again at the end, whatever the dialog returns.
            GrayedOutBorder.Visibility = Visibility.Visible;
            dialog.ShowDialog();
            // DialogResult is a bool?, so only an explicit true (OK) applies the values; cancel or
            // close changes nothing.
            if (dialog.DialogResult != null && dialog.DialogResult.Value)
            {
                try
                {
                    // The apply-to-all choice is remembered and used to prefill the checkbox the
                    // next time the dialog opens.
                    DefaultAttachmentApplyToAll = dialog.ApplyToAllCb.IsChecked.Value;
                    if (DefaultAttachmentApplyToAll)
                    {
                        // In apply-to-all mode the parsed values are also kept as defaults and
                        // written to every attachment. For example, start "3" with an empty end
                        // box gives StartStage 3 and EndStage null for all attachments.
                        DefaultStartStage = int.Parse(dialog.StageNumberTextBox.Text);
                        DefaultEndStage = dialog.EndStageNumberTextBox.Text != "" ? int.Parse(dialog.EndStageNumberTextBox.Text) : (int?)null;
                        foreach (var resin in this.MainViewModel.VsiList.OfType<AttachmentVsiVisual>())
                        {
                            resin.StartStage = DefaultStartStage;
                            resin.EndStage = DefaultEndStage;
                        }
                    }
                    else
                    {
                        // Without apply-to-all, only attachments flagged IsSelected are changed,
                        // and the stored defaults stay as they were.
                        foreach (var attachment in this.MainViewModel.VsiList.OfType<AttachmentVsiVisual>())
                        {
                            if (attachment.IsSelected)
                            {
                                // The text is parsed again for each attachment. A non-numeric
                                // entry throws into the empty catch below: Update is then skipped,
                                // and attachments changed before the failure keep their new
                                // stages.
                                attachment.StartStage = int.Parse(dialog.StageNumberTextBox.Text);
                                attachment.EndStage = dialog.EndStageNumberTextBox.Text != "" ? int.Parse(dialog.EndStageNumberTextBox.Text) : (int?)null;
                            }
                        }
                    }

                    this.MainViewModel.Update(false);
                }
                catch (Exception)
                {

                }

                // Runs after every confirmed dialog, including one whose input failed to parse.
                this.MainViewModel.UncheckCheckPoint();
            }
            GrayedOutBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Last start and end stages applied with apply-to-all. A null end stage comes from an
        /// empty end box.
        /// </summary>
        public int DefaultStartStage { get; set; }
        public int? DefaultEndStage { get; set; }

        /// <summary>
        /// Cuts the model's bounding box into Z, Y and X equal slabs and draws the contour at each
        /// inner boundary. A count of N gives N-1 planes, and a count of 1 or less gives none on
        /// that axis. For example, Z=4 on bounds spanning Z 0 to 8 gives planes at 2, 4 and 6.
        /// </summary>
        private void AddContours(Visual3D model1, int X, int Y, int Z)
        {
            // Bounds are taken with the identity transform, so the planes sit in the model's own
            // coordinates.
            Rect3D r = Visual3DHelper.FindBounds(model1, global::System.Windows.Media.Media3D.Transform3D.Identity);
            for (int i = 1; i < Z; i++)
            {
                // ContourPlane is shared state: it must be set before each traversal, because the
                // per-geometry overload reads it instead of taking a parameter.
                ContourPlane = new Plane3D(new Point3D(0, 0, r.Location.Z + r.Size.Z * i / Z), new Vector3D(0, 0, 1));
                // The method group binds to the GeometryModel3D overload below, which is called
                // once for each geometry in the tree.
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
            for (int i = 1; i < Y; i++)
            {
                ContourPlane = new Plane3D(new Point3D(0, r.Location.Y + r.Size.Y * i / Y, 0), new Vector3D(0, 1, 0));
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
            for (int i = 1; i < X; i++)
            {
                ContourPlane = new Plane3D(new Point3D(r.Location.X + r.Size.X * i / X, 0, 0), new Vector3D(1, 0, 0));
                Visual3DHelper.Traverse<GeometryModel3D>(model1, AddContours);
            }
        }

        /// <summary>
        /// Intersects one mesh with the current ContourPlane and adds each resulting polyline to
        /// the viewport as a thin green tube.
        /// </summary>
        private void AddContours(GeometryModel3D model, Transform3D transform)
        {
            var p = ContourPlane.Position;
            var n = ContourPlane.Normal;
            var m = model.Geometry as MeshGeometry3D;
            // Raw contour segments are joined into polylines wherever their endpoints lie within
            // 1e-6 of each other. Each polyline then becomes one tube path.
            foreach (var seg in MeshGeometryHelper.CombineSegments(MeshGeometryHelper.GetContourSegments(m, p, n).ToList(), 1e-6).ToList())
            {
                // Empty polylines are skipped so that no tube is built without a path.
                if (seg.Count == 0)
                {
                    continue;
                }
                ViewPort1.Children.Add
                    (new TubeVisual3D()
                    {
                        Diameter = 0.03,
                        Path = new Point3DCollection(seg),
                        Fill = System.Windows.Media.Brushes.Green
                    });
            }
        }

        /// <summary>
        /// Once set, the path is reused, so the file dialog only appears on the first load or when
        /// the path is null.
        /// </summary>
        public string SmilePhotoPath { get; set; }

        /// <summary>
        /// Builds a thin box textured with the photo, placed above the model, and adds it to the
        /// viewport with a manipulator for moving and rotating it.
        /// </summary>
        public void LoadPatientPhoto(double height)
        {
            if (SmilePhotoPath == null)
            {
                OpenFileDialog dlg = new OpenFileDialog();
                if (dlg.ShowDialog() == true)
                {
                    SmilePhotoPath = dlg.FileName;
                }
                else
                {
                    // Cancelling the dialog returns before anything is added to the viewport.
                    return;
                }
            }

            PatientImageBrush = new System.Windows.Media.ImageBrush()
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(SmilePhotoPath))
            };

            // The material combines the photo as diffuse texture with a white specular highlight
            // of power 100.
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(PatientImageBrush));
            material.Children.Add(new SpecularMaterial(System.Windows.Media.Brushes.White, 100));

            PatientImageBrush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;

            HelixToolkit.Wpf.MeshBuilder meshBuilder = new HelixToolkit.Wpf.MeshBuilder();

            var h = height;
            // Width keeps the image's aspect ratio; the *100 and /100 cancel out. For example, a
            // height of 50 on an 800x400 image gives 50*100/400 = 12.5, then 12.5*800/100 = 100.
            var w = (h * 100 / PatientImageBrush.ImageSource.Height) * PatientImageBrush.ImageSource.Width / 100;

            // The box is centred on X=0, Y=0 and sits at the top Z of cuttingGroup's bounds, with
            // a thickness of 0.1.
            var rect3d = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);
            meshBuilder.AddBox(new System.Windows.Media.Media3D.Point3D(0, 0, rect3d.Z + rect3d.SizeZ), w, h, .1);


            SmilePhotoPlaneVisual smilePhotoPlane =
                new SmilePhotoPlaneVisual() { Content = meshBuilder.ToModelVisual3D(material).Content };

            // Reapplies the transform saved by RemovePatientPhoto, so reloading or rescaling keeps
            // the photo where the user moved it.
            if (PatientPhotoTransform != null)
            {
                smilePhotoPlane.Transform = PatientPhotoTransform;
            }

            // The names let RemovePatientPhoto and HidePhotoManipulatorBn find these children
            // later.
            AttachedProperties.SetName(smilePhotoPlane, "PatientPhoto");
            ViewPort1.Children.Add(smilePhotoPlane);
            // Replaces the camera with a perspective one that keeps the same position and
            // directions, with a 60-degree field of view.
            ViewPort1.Camera = new PerspectiveCamera(ViewPort1.Camera.Position
                , ViewPort1.Camera.LookDirection, ViewPort1.Camera.UpDirection, 60);
            // Scaling is disabled on the manipulator. Its target is the plane's own Transform, so
            // dragging it moves the photo.
            var combinedManipulator = new CombinedManipulator(smilePhotoPlane.Content
                , enablePan: true, enableRotate: true, enableScale: false, enableTranslate: true, enableTranslateZandRotate: true, enableSingleAxisRotate: true, lineThicknessFactor: 1) { TargetTransform = smilePhotoPlane.Transform, Diameter = 12, InnerDiameter = 10 };
            combinedManipulator.translateXManipulator.Length = 30;
            combinedManipulator.translateYManipulator.Length = 30;
            combinedManipulator.translateZManipulator.Length = 30;
            combinedManipulator.translateXManipulator.Diameter = 2.5;
            combinedManipulator.translateYManipulator.Diameter = 2.5;
            combinedManipulator.translateZManipulator.Diameter = .5;

            combinedManipulator.rotateYManipulator.InnerDiameter = 4;
            // Position and pivot are both the centre of the photo plane's bounds, so rotation
            // happens about the photo's middle.
            combinedManipulator.Position = Extensions.Extensions.GetCenter(Visual3DHelper.FindBounds(smilePhotoPlane, Transform3D.Identity));
            combinedManipulator.Bind(smilePhotoPlane);
            combinedManipulator.Pivot = Extensions.Extensions.GetCenter(Visual3DHelper.FindBounds(smilePhotoPlane, Transform3D.Identity));
            AttachedProperties.SetName(combinedManipulator, "PatientPhotoManipulator");
            ViewPort1.Children.Add(combinedManipulator);
        }

        /// <summary>
        /// Removing first keeps a single photo in the viewport and saves its transform for the
        /// reload.
        /// </summary>
        private void LoadPatientPhotoBn_Click(object sender, RoutedEventArgs e)
        {
            RemovePatientPhoto();
            LoadPatientPhoto(patientPhotoHeight);
        }

        /// <summary>
        /// Takes the first viewport child named "PatientPhoto" out of the scene and keeps its
        /// Transform for the next LoadPatientPhoto. It also removes the first manipulator named
        /// "PatientPhotoManipulator".
        /// </summary>
        private void RemovePatientPhoto()
        {
            var findBy = ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "PatientPhoto");
            if (findBy != null)
            {
                ViewPort1.Children.Remove(findBy);
                PatientPhotoTransform = findBy.Transform;
            }
            var manipulator = ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "PatientPhotoManipulator");
            if (manipulator != null)
            {
                ViewPort1.Children.Remove(manipulator);
            }


        }

        /// <summary>
        /// Placement of the last removed photo, reapplied by LoadPatientPhoto when not null.
        /// </summary>
        public Transform3D PatientPhotoTransform { get; set; }

        public bool LabVersion { get; set; }

        public bool Australia { get; set; }

        public string SpecialtyRole { get; }

        public bool SureView { get; set; }

        public bool Ixmerio { get; set; }

        public bool GenerateTextures { get; set; }

        public bool BaseAllSections { get; set; }

        public long TotalBites { get; set; }

        public long DownloadedBites { get; set; }
        public bool OldDownload { get; }
        public bool SideShown { get; set; }

        public static System.Windows.Media.Color PenetrationBackgroundHoverColor { get; set; }
        public static System.Windows.Media.Color PenetrationTextBackgroundColor { get; set; }
        public DispatcherTimer LiveReloadTimer { get; set; }

        public System.Windows.Media.ImageBrush PatientImageBrush { get; set; }

        private void ScalePhotoUpBn_Click(object sender, RoutedEventArgs e)
        {
            RemovePatientPhoto();
            // Each press reloads the photo 5 units taller. The width follows from the aspect
            // ratio, and the saved transform is reapplied.
            patientPhotoHeight += 5;
            LoadPatientPhoto(patientPhotoHeight);
        }

        private void ScalePhotoDownBn_Click(object sender, RoutedEventArgs e)
        {
            RemovePatientPhoto();
            // Same as scaling up, but 5 units shorter.
            patientPhotoHeight -= 5;
            LoadPatientPhoto(patientPhotoHeight);
        }

        /// <summary>
        /// Only the manipulator is removed. The photo stays, and the manipulator returns on the
        /// next load or rescale.
        /// </summary>
        private void HidePhotoManipulatorBn_Click(object sender, RoutedEventArgs e)
        {
            var manipulator = ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "PatientPhotoManipulator");
            if (manipulator != null)
            {
                ViewPort1.Children.Remove(manipulator);
            }

        }

        /// <summary>
        /// Resets the selected tooth's axis to the identity transform and redraws. Does nothing
        /// when no tooth is selected.
        /// </summary>
        private void ResetToothAxisBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedTooth == null) return;
            ViewPort1.SelectedTooth.AxisToothVisual.OriginalTransform3D = Transform3D.Identity;
            this.MainViewModel.Update(false);
        }

        /// <summary>
        /// Flips the selected tooth's pontic state.
        /// </summary>
        private void PonticBn_Click(object sender, RoutedEventArgs e)
        {
            if (ViewPort1.SelectedTooth != null)
            {
                ViewPort1.SelectedTooth.Pontic((!ViewPort1.SelectedTooth.IsPontic));

            }
        }

        #region whatDoWeDoAboutThis

        public System.Windows.Input.Cursor CursorNormal { get; set; }

        public System.Windows.Input.Cursor CursorActive { get; set; }

        #endregion

        public bool NewUI { get; set; }
        public bool FinishedDownloadingFilesVar { get; set; }

        /// <summary>
        /// Holding Left Shift uploads a chosen file to the case's "documentation" folder in cloud
        /// storage. Otherwise each blob in that folder is downloaded, read as a zip and opened.
        /// </summary>
        private void CaseInformationbn_Click(object sender, RoutedEventArgs e)
        {



            if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                ofd.Filter = "All files (*.*)|*.*";
                ofd.RestoreDirectory = true;
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.MainViewModel.cloudHelper.UploadFileToCloud(ofd.FileName, "documentation", true);
                    MessageBox.Show("File Uploaded");

                    // Both the upload and the cancel path return here, so Shift never reaches the
                    // download code.
                    return;
                }
                return;
            }

            // The container name is the case id, so each case has its own blob container.
            CloudBlobContainer container = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
            CloudBlobDirectory _cloudBlobdirectory = container.GetDirectoryReference("documentation");

            foreach (IListBlobItem file in _cloudBlobdirectory.ListBlobs(false)) //This is the actual download logic
            {
                CloudBlockBlob cloudBlockBlob = (CloudBlockBlob)file;
                // Each blob is written to a fresh temp file, which is then opened as a zip
                // archive.
                var location = Path.GetTempFileName();
                using (var fileStream = File.Create(location))
                {
                    cloudBlockBlob.DownloadToStream(fileStream);
                }

                using (var zip = Ionic.Zip.ZipFile.Read(location))
                {
                    // Only the first entry of each archive is handled: the loop breaks after it on
                    // every path. It is skipped if a file with its name already exists in the temp
                    // directory.
                    foreach (var zipEntry in zip)
                    {
                        if (File.Exists(Path.Combine(Path.GetDirectoryName(location), zipEntry.FileName)))
                        {
                            break;
                        }
                        // The entry is extracted into a new GUID-named temp folder and opened with
                        // the shell's default program for its type.
                        string targetDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                        Directory.CreateDirectory(targetDirectory);
                        zipEntry.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);//On extract we use the overwrite
                        File.Move(Path.Combine(targetDirectory, zipEntry.FileName), Path.Combine(targetDirectory, zipEntry.FileName));
                        Process.Start(Path.Combine(targetDirectory, zipEntry.FileName));

                        break;
                    }

                }
            }
        }

        private void DownloadBracketPointsBn_OnClick(object sender, RoutedEventArgs e)
        {

            // Does nothing when no bracket is selected.
            ViewPort1.SelectedBracket?.DownloadBracketPoints();
        }
        
        /// <summary>
        /// Forwards the click to the selected visual only when it is a ToothGalronexVisual3D.
        /// </summary>
        private void SetToothReferenceBn_OnClick(object sender, RoutedEventArgs e)
        {
            (ViewPort1.SelectedVisual2 as ToothGalronexVisual3D)?.ReferenceTooth_Click(sender,e);
        }

        private void DeleteRevisionBn_OnClick(object sender, RoutedEventArgs e)
        {
            // Removes the current setup from the cloud revision list.
            this.MainViewModel.CloudRevisions.Remove(this.MainViewModel.CurrentSetup);
        }

        /// <summary>
        /// async void handler, so exceptions from handleSave are caught here rather than lost. The
        /// exception text is then uploaded as the "error.foo" blob in the case container, and any
        /// failure of that upload is ignored.
        /// </summary>
        private async void SaveNotes_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                await handleSave(sender, e);
            }
            catch (Exception ex)
            {
                try
                {

                    var blobContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                    var blockBlob = blobContainer.GetBlockBlobReference("error.foo");
                    using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(ex.ToString())))
                        blockBlob.UploadFromStream(stream);
                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Grows every jig's scale by 0.05. A null scale is treated as 1 first, so the first press
        /// gives 1.05.
        /// </summary>
        private void ExpandJigsBn_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var jigGalronexVisual3D in this.MainViewModel.AllVisuals.OfType<JigGalronexVisual3D>())
            {
                if (jigGalronexVisual3D.Scale == null)
                {
                    jigGalronexVisual3D.Scale = 1;
                }

                jigGalronexVisual3D.Scale = jigGalronexVisual3D.Scale + 0.05;
            }

            this.MainViewModel.Update(false);
        }


        /// <summary>
        /// Reads a base64 file of 32-bit floats, groups them in threes as points, and builds a
        /// white mesh from an index pattern that is then added to the viewport.
        /// </summary>
        private void TestBn_OnClick(object sender, RoutedEventArgs e)
        {
            var points = new Point3DCollection();
            var indices = new System.Windows.Media.Int32Collection();
            var mb = new HelixToolkit.Wpf.MeshBuilder();


            var text = System.IO.File.OpenText(@"C:\Users\demo\Documents\base64.txt");
            var asd = text.ReadToEnd();
            var bitArray = Convert.FromBase64String(asd);
            byte[] auxbyte = new byte[4];
            var cPoint1 = (x: default(float?), y: default(float?), z: default(float?));
            var curr = -1;
            bool addNew = false;
            // A point is pushed only when the next float arrives, and that float becomes the new
            // point's x.
            for (var i = 0; i < bitArray.Length - 4; i += 4)
            {
                Array.Copy(bitArray, i, auxbyte, 0, 4);
                var current = BitConverter.ToSingle(auxbyte, 0);

                if (cPoint1.x == null) { cPoint1.x = current; }
                else if (cPoint1.y == null) { cPoint1.y = current; }
                else if (cPoint1.z == null) { cPoint1.z = current; }
                else
                {
                    points.Add(new Point3D(cPoint1.x.Value, cPoint1.y.Value, cPoint1.z.Value));
                    curr++;
                    // Index pattern traced: points 0 to 2 give 0,1,2. Point 3 adds 0 and 3, point
                    // 4 adds 4, point 5 adds 2 and 5, point 6 adds 6. The resulting triangles are
                    // (0,1,2), (0,3,4) and (2,5,6).
                    if (addNew)
                    {
                        addNew = false;
                    }
                    else if (curr > 2)
                    {
                        indices.Add(curr - 3);
                        addNew = true;
                    }
                    indices.Add(curr);
                    cPoint1.x = current;
                    cPoint1.y = null;
                    cPoint1.z = null;
                }
            }
            var model = new ModelVisual3D();
            var visual3DCollection = model.Children;
            visual3DCollection.Add(new ModelVisual3D
            {
                Content = new GeometryModel3D
                {
                    Geometry = new MeshGeometry3D
                    {
                        Normals = null,
                        Positions = points,
                        TriangleIndices = indices,
                    },
                    BackMaterial = HelixToolkit.Wpf.Materials.ToothNormal,
                    Material = HelixToolkit.Wpf.Materials.White
                }
            });
            ViewPort1.Viewport.Children.Add(model);

        }

        /// <summary>
        /// The next three handlers act on the selected attachment and do nothing when the selection
        /// is not an AttachmentVsiVisual.
        /// </summary>
        private void AttachmentEditorBn_OnClick(object sender, RoutedEventArgs e)
        {
            var atSelec = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            atSelec?.EditAttachmentPoints();
        }

        private void DownloadMarkerPointsBn_OnClick(object sender, RoutedEventArgs e)
        {
            var atSelec = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            atSelec?.DownloadMarkerPoints();
        }
        private void SurfaceAttachmentBtn_OnClick(object sender, RoutedEventArgs e)
        {
            var atSelec = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            atSelec?.RotateBracketRotation();
        }
        /// <summary>
        /// Reduces the selected attachment's penetration by 0.1. It then raises the revision event,
        /// rebuilds the transform and reapplies the surface in that order, so the surface uses the
        /// updated transform.
        /// </summary>
        private void PenetrateLessBn_OnClick(object sender, RoutedEventArgs e)
        {
            var atSelec = ViewPort1.SelectedVisual3 as AttachmentVsiVisual;
            if (atSelec != null)
            {
                atSelec.Penetration -= 0.1;
                atSelec.OnRevisionTransformed(new EventArgs());
                atSelec.UpdateTransform();
                atSelec.ApplySurface();
            }
        }
        /// <summary>
        /// Scales the attachment along a single axis by the factor increment, about the centre of
        /// its current content bounds, combined with its existing pre-treatment transform. Repeated
        /// calls therefore accumulate; for example, 1.1 applied twice gives about 1.21.
        /// </summary>
        public void ScaleAttachment(AttachmentVsiVisual attachment, double increment, string dimension)
        {
            Transform3D newTransform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(increment, 1, 1),
                attachment.Content.Bounds.GetCenter()), attachment.PreTreatmentTransform3D);
            // X is the default. If dimension contains "Y" the Y scale replaces it, and "Z" is
            // checked last, so for "YZ" only Z is scaled.
            if (dimension.Contains("Y"))
            {
                newTransform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(1, increment, 1),
                    attachment.Content.Bounds.GetCenter()), attachment.PreTreatmentTransform3D);
            }
            if (dimension.Contains("Z"))
            {
                newTransform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(1, 1, increment),
                    attachment.Content.Bounds.GetCenter()), attachment.PreTreatmentTransform3D);
            }

            attachment.PreTreatmentTransform3D = newTransform;
            attachment.UpdateTransform();

        }
    }
}

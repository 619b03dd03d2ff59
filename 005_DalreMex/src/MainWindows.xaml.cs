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
        private void _CutBasesBn_Click(object sender, RoutedEventArgs e)
        {
            GenerateTextures = false;
            if (CutBasesBn.Content.ToString() == "Cut Base")
            {
                this.MainViewModel.MoveTo(0);
                ViewOnlySectionsSlider.Value = 0;

                this.MainViewModel.CutBase = true;
                this.MainViewModel.MainModelManager.CutBases(_portalConfig.CutUpperBaseThickness, _portalConfig.CutLowerBaseThickness);

                foreach (var baseGalronexVisual3D in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
                {
                    if (baseGalronexVisual3D.ParentTheModel.Arch == Arches.Lowerl)
                    {
                        baseGalronexVisual3D.Content.ToGeometryModel3D().Geometry = this.MainViewModel.MainModelManager.GetBase(Arches.Lowerl).CuttedModel.DMesh3ToGeometry3D();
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
                this.MainViewModel.CutBase = false;
                CutBasesBn.Content = "Cut Base";
            }
        }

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

        private void RefreshCutBaseBn_Click(object sender, RoutedEventArgs e)
        {
            foreach (var baseGalronexVisual3D in this.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>())
            {

                baseGalronexVisual3D.CutBase(baseGalronexVisual3D.CutPoint, this.MainViewModel.CutBase);
            }
        }

        private void SetAttachemntOnBn_Click(object sender, RoutedEventArgs e)
        {
            var startStage = ViewPort1.SelectedAttachment != null ? ViewPort1.SelectedAttachment.StartStage : 0;
            var endStage = ViewPort1.SelectedAttachment?.EndStage;
            var dialog = new SetAttachmentOnStage
            {
                StageNumberTextBox = { Text = startStage.ToString() },
                EndStageNumberTextBox = { Text = endStage.ToString() },
                ApplyToAllCb = { IsChecked = DefaultAttachmentApplyToAll },
                EndStageCb = { Visibility = Visibility.Collapsed }
            };

            GrayedOutBorder.Visibility = Visibility.Visible;
            dialog.ShowDialog();
            if (dialog.DialogResult != null && dialog.DialogResult.Value)
            {
                try
                {
                    DefaultAttachmentApplyToAll = dialog.ApplyToAllCb.IsChecked.Value;
                    if (DefaultAttachmentApplyToAll)
                    {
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
                        foreach (var attachment in this.MainViewModel.VsiList.OfType<AttachmentVsiVisual>())
                        {
                            if (attachment.IsSelected)
                            {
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

                this.MainViewModel.UncheckCheckPoint();
            }
            GrayedOutBorder.Visibility = Visibility.Collapsed;
        }

        public int DefaultStartStage { get; set; }
        public int? DefaultEndStage { get; set; }

        private void AddContours(Visual3D model1, int X, int Y, int Z)
        {
            Rect3D r = Visual3DHelper.FindBounds(model1, global::System.Windows.Media.Media3D.Transform3D.Identity);
            for (int i = 1; i < Z; i++)
            {
                ContourPlane = new Plane3D(new Point3D(0, 0, r.Location.Z + r.Size.Z * i / Z), new Vector3D(0, 0, 1));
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

        private void AddContours(GeometryModel3D model, Transform3D transform)
        {
            var p = ContourPlane.Position;
            var n = ContourPlane.Normal;
            var m = model.Geometry as MeshGeometry3D;
            foreach (var seg in MeshGeometryHelper.CombineSegments(MeshGeometryHelper.GetContourSegments(m, p, n).ToList(), 1e-6).ToList())
            {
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

        public string SmilePhotoPath { get; set; }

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
                    return;
                }
            }

            PatientImageBrush = new System.Windows.Media.ImageBrush()
            {
                ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(SmilePhotoPath))
            };

            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(PatientImageBrush));
            material.Children.Add(new SpecularMaterial(System.Windows.Media.Brushes.White, 100));

            PatientImageBrush.ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute;

            HelixToolkit.Wpf.MeshBuilder meshBuilder = new HelixToolkit.Wpf.MeshBuilder();

            var h = height;
            var w = (h * 100 / PatientImageBrush.ImageSource.Height) * PatientImageBrush.ImageSource.Width / 100;

            var rect3d = Visual3DHelper.FindBounds(cuttingGroup, Transform3D.Identity);
            meshBuilder.AddBox(new System.Windows.Media.Media3D.Point3D(0, 0, rect3d.Z + rect3d.SizeZ), w, h, .1);


            SmilePhotoPlaneVisual smilePhotoPlane =
                new SmilePhotoPlaneVisual() { Content = meshBuilder.ToModelVisual3D(material).Content };

            if (PatientPhotoTransform != null)
            {
                smilePhotoPlane.Transform = PatientPhotoTransform;
            }

            AttachedProperties.SetName(smilePhotoPlane, "PatientPhoto");
            ViewPort1.Children.Add(smilePhotoPlane);
            ViewPort1.Camera = new PerspectiveCamera(ViewPort1.Camera.Position
                , ViewPort1.Camera.LookDirection, ViewPort1.Camera.UpDirection, 60);
            var combinedManipulator = new CombinedManipulator(smilePhotoPlane.Content
                , enablePan: true, enableRotate: true, enableScale: false, enableTranslate: true, enableTranslateZandRotate: true, enableSingleAxisRotate: true, lineThicknessFactor: 1) { TargetTransform = smilePhotoPlane.Transform, Diameter = 12, InnerDiameter = 10 };
            combinedManipulator.translateXManipulator.Length = 30;
            combinedManipulator.translateYManipulator.Length = 30;
            combinedManipulator.translateZManipulator.Length = 30;
            combinedManipulator.translateXManipulator.Diameter = 2.5;
            combinedManipulator.translateYManipulator.Diameter = 2.5;
            combinedManipulator.translateZManipulator.Diameter = .5;

            combinedManipulator.rotateYManipulator.InnerDiameter = 4;
            combinedManipulator.Position = Extensions.Extensions.GetCenter(Visual3DHelper.FindBounds(smilePhotoPlane, Transform3D.Identity));
            combinedManipulator.Bind(smilePhotoPlane);
            combinedManipulator.Pivot = Extensions.Extensions.GetCenter(Visual3DHelper.FindBounds(smilePhotoPlane, Transform3D.Identity));
            AttachedProperties.SetName(combinedManipulator, "PatientPhotoManipulator");
            ViewPort1.Children.Add(combinedManipulator);
        }

        private void LoadPatientPhotoBn_Click(object sender, RoutedEventArgs e)
        {
            RemovePatientPhoto();
            LoadPatientPhoto(patientPhotoHeight);
        }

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
            patientPhotoHeight += 5;
            LoadPatientPhoto(patientPhotoHeight);
        }

        private void ScalePhotoDownBn_Click(object sender, RoutedEventArgs e)
        {
            RemovePatientPhoto();
            patientPhotoHeight -= 5;
            LoadPatientPhoto(patientPhotoHeight);
        }

        private void HidePhotoManipulatorBn_Click(object sender, RoutedEventArgs e)
        {
            var manipulator = ViewPort1.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == "PatientPhotoManipulator");
            if (manipulator != null)
            {
                ViewPort1.Children.Remove(manipulator);
            }

        }

        private void ResetToothAxisBn_Click(object sender, RoutedEventArgs e)
        {
            ViewPort1.SelectedTooth.AxisToothVisual.OriginalTransform3D = Transform3D.Identity;
            this.MainViewModel.Update(false);
        }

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

                    return;
                }
                return;
            }

            CloudBlobContainer container = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
            CloudBlobDirectory _cloudBlobdirectory = container.GetDirectoryReference("documentation");

            foreach (IListBlobItem file in _cloudBlobdirectory.ListBlobs(false)) //This is the actual download logic
            {
                CloudBlockBlob cloudBlockBlob = (CloudBlockBlob)file;
                var location = Path.GetTempFileName();
                using (var fileStream = File.Create(location))
                {
                    cloudBlockBlob.DownloadToStream(fileStream);
                }

                using (var zip = Ionic.Zip.ZipFile.Read(location))
                {
                    foreach (var zipEntry in zip)
                    {
                        if (File.Exists(Path.Combine(Path.GetDirectoryName(location), zipEntry.FileName)))
                        {
                            break;
                        }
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

            ViewPort1.SelectedBracket?.DownloadBracketPoints();
        }
        
        private void SetToothReferenceBn_OnClick(object sender, RoutedEventArgs e)
        {
            (ViewPort1.SelectedVisual2 as ToothGalronexVisual3D)?.ReferenceTooth_Click(sender,e);
        }

        private void DeleteRevisionBn_OnClick(object sender, RoutedEventArgs e)
        {
            this.MainViewModel.CloudRevisions.Remove(this.MainViewModel.CurrentSetup);
        }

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

        public async Task SaveRevision(string originalSetupName, string newSetupName, string alias, bool isNewSetup, bool isInternal, int revisionNumber)
        {

            if (GenerateTextures)
            {
                this.MainViewModel.TakeScreenshots();
            }


            #region SavingBases
            this.MainViewModel.SaveBaseExcel(reviewModel: true);//Base Excel
            foreach (var baseArcades in this.MainViewModel.Models)
            {
                if (baseArcades.ModelCommon != null)
                {
                    MemoryStream newBase = new MemoryStream();
                    Task UploadBase = Task.Run(async () =>
                    {
                        OBJ.StreamOBJ(baseArcades.ModelCommon.CuttedModel, ref newBase, false);
                        try
                        {
                            string newBaseRevision = originalSetupName + @"/Revisions/Crown" + @"/" + newSetupName + @"/Revision " + revisionNumber + @"/Bases/" + baseArcades.Name + ".zip";

                            if (this.MainViewModel.EditingMode)
                            {
                                var updatedBase = originalSetupName + @"/Setups/" + newSetupName + @"/Bases/" + baseArcades.Name + ".zip";
                                Task saveInSetups = this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(updatedBase, null, delete: false, zipFile:true);
                                await saveInSetups;
                            }

                            Task saveInRevisions = this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(newBaseRevision, null, false, zipFile: true);
                            await saveInRevisions;

                            Task oldCloudBlob = this.MainViewModel.cloudHelper.DeleteCloudBlob(baseArcades.Info.Url);
                            await oldCloudBlob;
                        }
                        catch (Exception)
                        {
                        }
                    });
                    await UploadBase;

                }
            }




            #endregion
            #region BaseOcclusalMapTest

            baseOcclusalmapSettings.SaveOcclusalMap(false);
     
            #endregion

            (int sector, int toothat) sectorIndex = (0, 0);

            foreach (var bracket in this.MainViewModel.VsiList.OfType<BracketVsiVisual>())
            {

                int totalSection = System.Convert.ToInt32(Math.Ceiling(sectorIndex.toothat / ((double)28 / 8)));
                if (this.MainViewModel.MultipleBondPositions)
                {
                    if (this.MainViewModel.SecondaryBondPositions)
                    {
                        bracket.ToothSection = $"S{totalSection}_{(sectorIndex.sector == 0 ? "all" : "")}";
                    }
                }
                else
                {
                    bracket.ToothSection = "S1_0";
                }
                var customBracketName = bracket.GetBracketName();
                if (this.MainViewModel.LimitBracketTravelValues)
                {
                    var isWithinLimit = bracket.CheckBracketLimits();

                    if (!isWithinLimit && !this.MainViewModel.BracketLimitAccepted)
                    {

                        this.MainViewModel.BracketLimitAccepted = true; // Once Somone Saves we acknowlwdge that they may save even in case of collison, or limit crash.
                        return;
                    }
                }

                sectorIndex = sectorIndex.toothat == 0 ? (sectorIndex.sector, 1) : (sectorIndex.sector, 0);

                var PossinilbeNewBracket = "noChange";
                bracket.PreTreatmentTransform3D = bracket.PreTreatmentTransform3D == null ? Transform3D.Identity : bracket.PreTreatmentTransform3D;
                if (this.MainViewModel.CurrentSetup.IsTeethSetup || !bracket._bracketLocation.Equals(bracket.PreTreatmentTransform3D))
                {
                    PossinilbeNewBracket = "ChangedBracket";
                }

                Task SaveExcelBrackets = this.MainViewModel.SaveBracketsExcel(customBracketName, bracket.PreTreatmentTransform3D, bracket.TreatmentTransform, PossinilbeNewBracket: PossinilbeNewBracket, toothSection: bracket.ToothSection);
            }





            #region UploadingExcelReports

            if (this.MainViewModel.treatmentReport.Content != null)
            {


                MemoryStream stream_treatmentReport = new MemoryStream();
                this.MainViewModel.treatmentReport.Save(stream_treatmentReport);
                string Excel_filename = originalSetupName + "/Treatment_Report.xlsx";
                var TreatmentExcel = isNewSetup ? originalSetupName + @"/Revisions/Treatment_Report" + @"/" + newSetupName + @"/Treatment_Report.xlsx" : Excel_filename;
                Task SaveExcel = this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(TreatmentExcel, stream_treatmentReport);
                await SaveExcel;

            }
            if (this.MainViewModel.bracketExcel.Content != null)
            {

                MemoryStream stream_bracketReport = new MemoryStream();
                this.MainViewModel.bracketExcel.Save(stream_bracketReport);
                string Excel_filename_bracket = originalSetupName + "/Bracket_Report.xlsx";
                var BracketExcel = isNewSetup ? originalSetupName + @"/Revisions/Bracket_Report" + @"/" + newSetupName + @"/Bracket_Report.xlsx" : Excel_filename_bracket;
                Task SaveExcel = this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(BracketExcel, stream_bracketReport);
                await SaveExcel;
            }
            if (this.MainViewModel.bll.Content != null)
            {
                var BaseExcelFile = "/AtualSetups/Bases.xlsx";
                if (this.MainViewModel.ReviewModel)
                {
                    BaseExcelFile = "/Bases.xlsx";
                }
                AttachmentExcelFile = true;
                BaseExcelName = originalSetupName + BaseExcelFile;
                var BaseExcel = isNewSetup ? originalSetupName + @"/Revisions/Bases" + @"/" + newSetupName + @"/Bases.xlsx" : BaseExcelName; ;

                MemoryStream crownbll = new MemoryStream();

                this.MainViewModel.bll.Save(crownbll);
                this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(path: BaseExcel, content: crownbll);

                MemoryStream newCrownBase = new MemoryStream();

                OcclusalmapWriter occlusalWriter = new OcclusalmapWriter(this.MainViewModel.UpperOcclusalMap);
                occlusalWriter.SaveToStream(ref newCrownBase);
                var occlusalMap =
                    isNewSetup ? originalSetupName + @"/Revisions/Crown" + @"/" + newSetupName + @"/Revision " + revisionNumber + @"/Occlusalmap.occ"
                        : originalSetupName + @"/Revisions/Crown" + @"/" + newSetupName + @"/Revision " + revisionNumber + @"/Occlusalmap.occ";
                this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(occlusalMap, newCrownBase, zipFile: true);

                if (this.MainViewModel.RotationsMode)
                {
                    foreach (var visual in this.MainViewModel.VsiList.OfType<AttachmentVsiVisual>())
                    {
                        MemoryStream SaveRotatedAttachment = new MemoryStream();
                        visual.ProcessedAttachmentModel.SaveMesh(SaveRotatedAttachment);
                        var rotatedAttachmentPath = isNewSetup ? originalSetupName + @"/Revisions/Attachments" + @"/" + newSetupName + @"/Attachments/" + visual.Name + ".obj"
                            : originalSetupName + @"/Revisions/Crown" + @"/" + newSetupName + @"/Revision " + revisionNumber + @"/Attachments/" + visual.Name + ".obj";
                        await this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(rotatedAttachmentPath, SaveRotatedAttachment);
                    }
                }




            }
            #endregion


            #region Creating Revision JSON


            if (this.MainViewModel.CurrentSetup.CloudRevisions == null)
            {
                this.MainViewModel.CurrentSetup.CloudRevisions = new List<CloudRevision>();
                var LastRevision = new CloudRevision
                {
                    Revision = 1,
                    RevisionId = Guid.NewGuid(),
                    RevisionAuthor = SpecialtyRole,
                    RevisionChanges = "Bracket Changes",
                    RevisionReportId = this.MainViewModel.bracketReportConfig.ReportGuid,
                };
                this.MainViewModel.CurrentSetup.CloudRevisions.Add(LastRevision);
            }

            DateTime dt = DateTime.UtcNow;
            var saveProgressDispatcher = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };


            saveProgressDispatcher.Start();
            CloudRevision createdRevision = new CloudRevision
            {
                Revision = this.MainViewModel.CloudRevisions.Last().Revision + 1,
                RevisionId = Guid.NewGuid(),
                RevisionAuthor = SpecialtyRole,
                RevisionChanges = "NewSave",
                RevisionLink = isInternal ? Guid.Empty : Guid.NewGuid(),
                RevisionReportId = this.MainViewModel.bracketReportConfig.ReportGuid,
                Date = dt,
                Alias = alias
            };
            if (this.MainViewModel.CurrentSetup.CloudRevisions.Count == 0)
            {
                this.MainViewModel.CurrentSetup.CloudRevisions =
                this.MainViewModel._portalConfig.GalronexCaseCustomization.CloudRevisions;
                if (this.MainViewModel.CurrentSetup.CloudRevisions == null)
                {
                    this.MainViewModel.CurrentSetup.CloudRevisions = new List<CloudRevision>();
                }
            }
            setup.CloudRevisions.Add(createdRevision);
            this.MainViewModel.CurrentSetup.CloudRevisions.Add(createdRevision);



            var savedObject = this.MainViewModel._portalConfig.GalronexCaseCustomization;

            var maxRevision = setup.MaxRevision;
            this.MainViewModel._portalConfig.GalronexCaseCustomization.MaxRevision = maxRevision;

            this.MainViewModel.SetSettings();

            string fileName = @"Settings";
            this.MainViewModel._portalConfig.SaveToCaseFolderAsJson(fileName);

            #endregion




            #region cleaningOldFiles
            List<CloudBlob> blobsToDelete = new List<CloudBlob>();
            List<IListBlobItem> combinedEnumerables = new List<IListBlobItem>();

            IEnumerable<IListBlobItem> setupBlobs = null;
            IEnumerable<IListBlobItem> revisionBlobs = null;
            if (isNewSetup == false)
            {
                while (this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName) == false)
                {

                }
                var toDel =
                    this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Setups/" + newSetupName);
                while (toDel == false)
                {
                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Setups/" + newSetupName);
                }

                toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Bracket_Report/" + newSetupName);
                while (toDel == false)
                {
                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Bracket_Report/" + newSetupName);
                }
                toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Treatment_Report/" + newSetupName);
                while (toDel == false)
                {
                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Treatment_Report/" + newSetupName);
                }
                toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Bases/" + newSetupName);
                while (toDel == false)
                {
                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Bases/" + newSetupName);
                }
                toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Crown/" + newSetupName + "/Revision " + revisionNumber);
                while (toDel == false)
                {
                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Crown/" + newSetupName + "/Revision " + revisionNumber + "");
                }

                toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Crown/" + newSetupName + "/Revision " + revisionNumber + "/Occlusalmap.occ");
                while (toDel == false)
                {

                    toDel = this.MainViewModel.EnsureSaveFilesCompletelyByCheckingFolderExists(originalSetupName + "/Revisions/Crown/" + newSetupName + "/Revision " + revisionNumber + "/Occlusalmap.occ");

                }
                var setupContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                CloudBlobDirectory cloudBlobdirectory = setupContainer.GetDirectoryReference(originalSetupName + "/Setups/" + newSetupName + "/");
                setupBlobs = cloudBlobdirectory.ListBlobs(true);

                var bracketContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                var bracketDirectory = bracketContainer.GetDirectoryReference(originalSetupName + "/Revisions/Bracket_Report/" + newSetupName + "/");
                var bracketBlobs = bracketDirectory.ListBlobs(true);

                var treatmentContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                var treatmentDirectory = treatmentContainer.GetDirectoryReference(originalSetupName + "/Revisions/Treatment_Report/" + newSetupName + "/");
                var treatmentBlobs = treatmentDirectory.ListBlobs(true);

                var revisionContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                CloudBlobDirectory revisionDirectory = revisionContainer.GetDirectoryReference(originalSetupName + "/Revisions/");
                revisionBlobs = revisionDirectory.ListBlobs(true);

                try
                {
                    var baseContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());
                    CloudBlobDirectory baseDirectory = baseContainer.GetDirectoryReference(originalSetupName + "/Revisions/Bases/" + newSetupName + "/");
                    var baseBlobs = baseDirectory.ListBlobs(true);

                    combinedEnumerables.AddRange(setupBlobs);
                    combinedEnumerables.AddRange(bracketBlobs);
                    combinedEnumerables.AddRange(treatmentBlobs);
                    combinedEnumerables.AddRange(baseBlobs);
                    combinedEnumerables.AddRange(revisionBlobs);
                }
                catch (Exception)
                {
                    combinedEnumerables.AddRange(setupBlobs);
                    combinedEnumerables.AddRange(bracketBlobs);
                    combinedEnumerables.AddRange(treatmentBlobs);
                    combinedEnumerables.AddRange(revisionBlobs);
                }



            }

            #endregion  


            #region savingLastFiles
            Task saveLastFiles = Task.Run(() =>
            {
                foreach (var Revisedsetup in this.MainViewModel.postProSetups)
                {
                    foreach (var LastBrackets in Revisedsetup.Setup.VisualPieces.OfType<BracketVsiVisual>())
                    {
                        if (setup.Name.Equals(Revisedsetup.Setup.Name))
                        {
                            continue;
                        }

                        var bracketName = LastBrackets.GetBracketName();
                        var path = (originalSetupName + "/AtualSetups/Brackets/Teeth/" + bracketName);
                        if (LastBrackets.Content == null)
                        {
                            foreach (var lastBracket in this.MainViewModel.cloudHelper.ListCloudFiles())
                            {

                                if (lastBracket == null || lastBracket.Owner == null)
                                {
                                    continue;
                                }

                                FileInfo fileinfo = new FileInfo(lastBracket.Uri.ToString());
                                if (fileinfo.Extension == ".obj" && lastBracket.Owner.GetFile() == path + ".obj")
                                {
                                    this.MainViewModel.cloudHelper.DeleteCloudBlob(lastBracket.Uri.ToString());

                                }
                            }

                            bracketName = LastBrackets.GetBracketName();
                            path = (originalSetupName + "/AtualSetups/Brackets/Teeth/" + bracketName);
                            if (LastBrackets.Content == null)
                            {
                                continue;
                            }
                        }

                        MemoryStream newBracket = new MemoryStream();
                        var LastBracketMesh = LastBrackets.Content.ToGeometryModel3D().Geometry as MeshGeometry3D;
                        OBJ.StreamOBJ(LastBracketMesh, ref newBracket, false);
                        Debug.WriteLine("stream length" + newBracket.Length.ToString());
                        try
                        {
                            this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(path, newBracket);

                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                Task changedLastModel = Task.Run(() =>
                {

                    foreach (var lastModel in this.MainViewModel.cloudHelper.ListCloudFiles())
                    {
                        if (lastModel == null || lastModel.Owner == null)
                        { continue; }
                        FileInfo fileinfo = new FileInfo(lastModel.Uri.ToString());
                        if (fileinfo.Extension != ".lastmodified") { continue; }
                        if (lastModel.Owner.GetFile() == "LastModified")
                            this.MainViewModel.cloudHelper.DeleteCloudBlob(lastModel.Uri.ToString());
                    }
                    String LastModified = "LastModified";

                    this.MainViewModel.cloudHelper.UploadFileContentToCloudAsync(LastModified);
                });
                changedLastModel.Wait();

                Task saveZipCase = Task.Run(() =>
                {
                    string Pdata = "type=zip&message=Zip Files&token=YOUR_API_TOKEN&projectid=" + caseid + "&report_id=" + setupAsCloudRevision.RevisionReportId + "";
                    this.MainViewModel.SendProgressMessage(Pdata);
                    this.MainViewModel.SaveGalronexFile(createdRevision);

                    Pdata = "type=upload&message=Uploading Case&token=YOUR_API_TOKEN&projectId=" + caseid + "&report_id=" + setupAsCloudRevision.RevisionReportId + "";
                    this.MainViewModel.SendProgressMessage(Pdata);
                    this.MainViewModel.UploadGalronexFile(true);

                });
                saveZipCase.Wait();



                Task Messagingg = Task.Run(() =>
                {
                    foreach(var cr in setup.CloudRevisions)
                    {
                        cr.RevisionId = Guid.Empty;
                        cr.RevisionLink = Guid.Empty;
                        cr.RevisionReportId = Guid.Empty;
                    }
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(Test ? WebConfiguration.TestBaseUrl + "api/logs" : WebConfiguration.BaseUrl + "api/logs");
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";
                    using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        string json = "{\"messageDetail\":\"" + "*Revision " + createdRevision.Revision + " for Case " + caseid + " has been saved to the Cloud*\",\"type\":15,\"messageLevel\":2,\"accountId\":" + GalronexUser.GetCurrent().CurrentAccountNumber() + ",\"userId\":" + GalronexUser.GetCurrent().Id + "}";
                        streamWriter.Write(json);
                    }
                    httpWebRequest.GetResponse();

                });
                Messagingg.Wait();

                if (this.MainViewModel.EditingMode)
                {
                    Task notExportedChanges = Task.Run(async () =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            this._portalConfig = this.MainViewModel._portalConfig;
                            this.MainViewModel.Dialog.Visibility = Visibility.Hidden;
                            GrayedOutBorder.Visibility = Visibility.Hidden;
                            SaveProgressPopup.Visibility = Visibility.Hidden;
                            var collection = this.MainViewModel.cloudHelper;
                            SaveNotes.IsEnabled = true;
                            NotesBn.IsEnabled = true;
                            AppPanel.IsEnabled = true;
                            PatientInformation.IsEnabled = true;
                            CaseInformationbn.IsEnabled = true;
                            RevisionMode.IsEnabled = true;

                        });

                        ImmaOccluding.IsEnabled = true;
                        CoolButton.IsEnabled = true;
                        HasBaseButtons.IsEnabled = true;
                        if (this.MainViewModel.EditingMode)
                        {
                            this.MainViewModel.BackgoundProgress = false;
                            this.MainViewModel.SaveProgressText = "";
                            this.MainViewModel.SaveModal = Visibility.Hidden;


                            var episodeContainer = this.MainViewModel.cloudHelper.Client.GetContainerReference(caseid.ToString());

                            if (combinedEnumerables.Count > 0)
                            {
                                foreach (var file in combinedEnumerables)
                                {
                                    if (file is CloudBlockBlob)
                                    {
                                        try
                                        {
                                            CloudBlockBlob _cloudBlockBlob = (CloudBlockBlob)file;
                                            var location = Path.GetTempFileName();
                                            using (var fileStream = File.Create(location))
                                            {
                                                _cloudBlockBlob.DownloadToStream(fileStream);
                                            }


                                            using (FileStream fs = File.Open(location, FileMode.Open))
                                            {
                                                fs.Position = 0;
                                                byte[] result = new byte[4];
                                                await fs.ReadAsync(result, 0, 4);

                                                //One last check to make sure its actually a zipp file
                                                if (((int)result[0] == 80 && (int)result[1] == 75 && (int)result[2] == 3 && (int)result[3] == 4))
                                                {
                                                    fs.Close();
                                                    using (var zip = Ionic.Zip.ZipFile.Read(location))
                                                    {
                                                        foreach (var zipEntry in zip)
                                                        {
                                                            if (File.Exists(Path.Combine(Path.GetDirectoryName(location), zipEntry.FileName)))
                                                            {
                                                                break;
                                                            }
                                                            string targetDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                                                            Directory.CreateDirectory(targetDirectory);
                                                            zipEntry.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);//On extract we use the overwrite
                                                            if (_cloudBlockBlob.Uri.ToString().Contains("Attachments") && _cloudBlockBlob.Uri.ToString().Contains("Kompositions"))
                                                            {

                                                                if (_cloudBlockBlob.Uri.ToString().Contains("Setups"))
                                                                {
                                                                    BlobOperations.CopyFileFromTempInRevision(episodeContainer,
                                                                        file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), targetDirectory, location);

                                                                    continue;
                                                                }

                                                                BlobOperations.CopyFileFromTempInCaseProjects(episodeContainer,
                                                                    file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), targetDirectory, location);

                                                                break;
                                                            }

                                                            BlobOperations.CopyFileFromTempInCaseProjects(episodeContainer,
                                                                file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), targetDirectory, location);

                                                            break;
                                                        }

                                                    }
                                                }
                                                else
                                                {

                                                    if (_cloudBlockBlob.Uri.ToString().Contains("Attachments") && _cloudBlockBlob.Uri.ToString().Contains("Kompositions"))
                                                    {

                                                        if (_cloudBlockBlob.Uri.ToString().Contains("AtualSetups"))
                                                        {
                                                            BlobOperations.CopyFileFromTempInCaseProjects(episodeContainer,
                                                            file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), location);
                                                            continue;
                                                        }

                                                        BlobOperations.CopyFileFromTempInRevision(episodeContainer,
                                                            file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), location);

                                                        continue;
                                                    }

                                                    BlobOperations.CopyFileFromTempInCaseProjects(episodeContainer,
                                                        file.Uri.ToString(), caseid.ToString(), _cloudBlockBlob.Uri.ToString(), location);
                                                    continue;
                                                }
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    });
                    notExportedChanges.Wait();
                }

            });
            #endregion

            saveLastFiles.Wait();

            Dispatcher.Invoke(() =>
            {
                this._portalConfig = this.MainViewModel._portalConfig;
                this.MainViewModel.Dialog.Visibility = Visibility.Hidden;
                GrayedOutBorder.Visibility = Visibility.Hidden;
                SaveProgressPopup.Visibility = Visibility.Hidden;
                var collection = this.MainViewModel.cloudHelper;
                SaveNotes.IsEnabled = true;
                NotesBn.IsEnabled = true;
                AppPanel.IsEnabled = true;
                PatientInformation.IsEnabled = true;
                CaseInformationbn.IsEnabled = true;
                RevisionMode.IsEnabled = true;
                
            });

            ImmaOccluding.IsEnabled = true;
            CoolButton.IsEnabled = true;
            HasBaseButtons.IsEnabled = true;
            if (this.MainViewModel.EditingMode)
            {
                this.MainViewModel.BackgoundProgress = false;
                this.MainViewModel.SaveProgressText = "";
                this.MainViewModel.SaveModal = Visibility.Hidden;
                if (combinedEnumerables.Count > 0)
                {
                    Task cleanAfter = null;
                    try
                    {
                        cleanAfter = Task.Run(() =>
                        {
                            foreach (var file in combinedEnumerables)
                            {
                                if (file is CloudBlockBlob)
                                {
                                    using
         (var FileStream = new MemoryStream())
                                    {
                                        CloudBlockBlob _cloudBlockBlob = (CloudBlockBlob)file;
                                        var location = Path.GetTempFileName();
                                        using (var fileStream = File.Create(location))
                                        {
                                            _cloudBlockBlob.DownloadToStream(fileStream);

                                        }

                                        using (FileStream fs = File.Open(location, FileMode.Open))
                                        {
                                            fs.Position = 0;

                                            byte[] result = new byte[4];
                                            fs.Read(result, 0, 4);

                                            //One last check to make sure its actually a zipp file
                                            if (((int)result[0] == 80 && (int)result[1] == 75 && (int)result[2] == 3 && (int)result[3] == 4))
                                            {
                                                fs.Close();
                                                using (var zip = Ionic.Zip.ZipFile.Read(location))
                                                {
                                                    foreach (var zipEntry in zip)
                                                    {
                                                        if (File.Exists(Path.Combine(Path.GetDirectoryName(location), zipEntry.FileName)))
                                                        {
                                                            break;
                                                        }
                                                        string targetDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                                                        Directory.CreateDirectory(targetDirectory);
                                                        zipEntry.Extract(targetDirectory, ExtractExistingFileAction.OverwriteSilently);//On extract we use the overwrite
                                                        _cloudBlockBlob.Delete();
                                                        break;
                                                    }

                                                }
                                            }
                                            else
                                            {
                                                _cloudBlockBlob.Delete();
                                            }
                                        }
                                    }

                                }
                            }

                        });
                        cleanAfter.Wait();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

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
        public void ScaleAttachment(AttachmentVsiVisual attachment, double increment, string dimension)
        {
            Transform3D newTransform = Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(increment, 1, 1),
                attachment.Content.Bounds.GetCenter()), attachment.PreTreatmentTransform3D);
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

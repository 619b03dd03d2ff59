// MainWindow and MainViewModel members of the first commit that stay out of the build, kept as they were, each block
// with the usings of the file it came from (README, "Left out of the build"). The project file leaves this file out.
// - Second copies of members that the build holds in another file: SaveRevision(string, string, string, bool, bool,
//   int) (built in MainWindow.SaveOperations.xaml.cs), ProcessGumCalculator (MainWindow.SaveOperations.xaml.cs), SendToLuis with SmartChatKey
//   (MainWindow.AsyncTasks.xaml.cs), SaveAlb_OnClick (MainWindow.SaveOperations.xaml.cs), and LoadAlbModels(MainWindow, GalronexViewPort,
//   GalronexCase), whose callers load the ALB models through LoadAlbModels(GalronexCase, GalronexViewPort).
// - Methods of another version of the program, built on types that exist nowhere: a 3Shape import through a TAX
//   library, a file pipeline (SaveWires, SaveAlbFile, SaveCBCTModels, SaveAlbFileBk, SaveBracketPositions,
//   ClearBracketPositions, LoadBracketsFromLocalLibrary) and a viewport helper with its records (InitMain, Initialize,
//   LoadToothAxisFromCloudAsync). Where this version calls such a method, it is written again against its classes.
// - The control fields that MainWindow.xaml.cs declared by hand (its "Controls" region): the fields generated from
//   MainWindow.xaml stand in them, and both together would declare each control twice.

// From MainWindows.xaml.cs: the second SaveRevision.
namespace DalreMex
{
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

    public partial class MainWindow : Window
    {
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
    }
}

// From MainWindow.UiSetup.xaml.cs: the second ProcessGumCalculator, and the 3Shape import of another version.
namespace DalreMex
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Net.Http;
    using System.Windows.Input;
    using HelixToolkit.Wpf;
    using System.Collections.Generic;
    using TorviLio;
    using System.Linq;
    using System.Windows.Controls;
    using System.Threading;
    using System.Windows.Controls.Primitives;
    using GarroLix.Tools;
    using Newtonsoft.Json;
    using DalreMex.Tools;
    using GarroLix.Data;
    using DalreMex.Undo;
    using Point = System.Windows.Point;
    using Vector3 = System.Windows.Media.Media3D.Vector3D;
    using System.Dynamic;
    using System.Diagnostics;
    using DalreMex.Model;
    using System.Windows.Forms;
    using GarroLix.Activation;
    using DalreMex.Modeling;
    using DalreMex.CustomUIs;
    using HelixToolkit.Wpf.SharpDX;
    using Application = System.Windows.Application;
    using MessageBox = System.Windows.MessageBox;
    using GalronexMenus;
    using Label = System.Windows.Controls.Label;
    using SharpDX.Direct3D9;
    using Button = System.Windows.Controls.Button;
    using Window = System.Windows.Window;
    using Xceed.Wpf.Toolkit;
    using UniversalToolbar;
    using GarroLix;
    using Microsoft.Win32;
    using MessageBoxResult = System.Windows.MessageBoxResult;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows.Controls.Ribbon;
    using ThemeManager;
    using System.Windows.Media.Media3D;
    using HelixToolkit.Wpf.Text;
    using Thickness = System.Windows.Thickness;

    public partial class MainWindow
    {
        private async Task<Boolean> ProcessGumCalculator()
        {
            // The first message stays until the loop posts its per-stage text.
            MainViewModel.StepBarMessage = "Calculating Gum Renders - Please Wait....";
            CurrentWizard = GumWizardType.Default;
            // The base is shown before any gum stage renders.
            show_Base_button.RaiseClickEvent();
            await Task.Factory.StartNew(() =>
            {
                // GumParts.Count is read again on every pass, so a change to the list during
                // rendering changes how many stages run.
                for (Int32 i = 0; i < this.MainViewModel.GumParts.Count; i++)
                {
                    //store stage here, because the setstage call doesn't happen while we wait for main thread on FireUndoCommand()
                    int fromStageToProcess = i;

                    MainViewModel.StepBarMessage = $"STEP {fromStageToProcess} - Gums Rendering ...";
                    it.UIContext.Post((ex) =>
                    {
                        _logger.Log("Changing stage to " + fromStageToProcess.ToString(),
                            LoggingLevel.Debug);
                        MainViewModel.LastSelectedGumRenderIndex = fromStageToProcess;
                    }, null);
                    
                    // Spin until the posted action has run on the UI thread. fromStageToProcess is
                    // a fresh copy on each pass, so both posted lambdas see this pass's stage, not
                    // a later value of i.
                    while (MainViewModel.LastSelectedGumRenderIndex != fromStageToProcess)
                    {
                        Thread.Sleep(100);
                    }
                    // The render is posted to the UI thread. The loop below then waits on
                    // MainViewModel.Wheel, so stages render one after another and never overlap.
                    it.UIContext.Post((ex) =>
                    {
                        _logger.Log("Starting render for stage " + fromStageToProcess.ToString(),
                            LoggingLevel.Debug);
                        GumsCalculator.RenderGums(false, Window.GetWindow(this));
                    }, null);

                    // wait until the Render is done, then continue with the next one;
                    while (MainViewModel.Wheel)
                    {
                        Thread.Sleep(100);
                    }

                }
                return true;
            }).ContinueWith(_ =>
            {
                // This continuation runs on the captured UI context. The outer await waits for it,
                // so the completion flags are set before this method returns.
                MainViewModel.DisableTransparency = false;
                MainViewModel.PreloadETResult.Completed = true;
                MainViewModel.ExportDesignTemplateResult.Completed = true;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return true;
        }
        private async Task<Boolean> ImportFromThreeShapeAsync()
        {
            await Task.Run(() =>
            {
              

                // This runs on a pool thread and reads Taxfile.json from the tool temp folder.
                // Teeth and brackets are written into the case folder under the "TAXBlue" name.
                var TAX = new GalronexMenus.ThreeShape.TAXmodel(
                                JsonConvert.DeserializeObject<GalronexMenus.ThreeShape.TAXroot>(File.ReadAllText(Path.Combine(DalreMex.Tools.Tools.PathTemp, "Taxfile.json"))),
                                Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString()), "TAXBlue");

                TAX.WriteoutTeeth();
                TAX.WriteoutBrackets();

                // These paths assume the writes above produce TAXUD.stl and TAXLD.stl in the case
                // folder.
                MainViewModel.LoadedStl1 = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), "TAXUD.stl");
                MainViewModel.LoadedStl2 = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), "TAXLD.stl");

                MainViewModel.setups1 = new List<string>();
                MainViewModel.setups2 = new List<string>();
                // Each stage adds one upper and one lower path, named by StageNumber, so setups1
                // and setups2 stay the same length. Stage 3, for example, gives stage3UD.stl and
                // stage3LD.stl.
                foreach (RestStage stage in TAX.Stages)
                {
                    MainViewModel.setups1.Add(Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), $"stage{stage.StageNumber}UD.stl"));
                    MainViewModel.setups2.Add(Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), $"stage{stage.StageNumber}LD.stl"));
                }
            }).ContinueWith((t) =>
            {
            }, TaskScheduler.FromCurrentSynchronizationContext());


            SimpleLog.Log("setups1.count = " + this.MainViewModel.setups1.Count);
            // With no stages the user is warned, but loading still goes on below.
            if (this.MainViewModel.setups1.Count < 1)
            {
                System.Windows.MessageBox.Show("No setups returned from the Lab. Cannot continue.", "Error", MessageBoxButton.OK);
                SimpleLog.Log("return <- CreateViewPortBegin because No setups returned from the Lab.");
            }

            SimpleLog.Log("LOADING TEETH");
            try
            {
               
                ViewPort1.LoadTeeth(PatientState.Stage0Nr);
            }
            catch (Exception e)
            {
                SimpleLog.Log(e);
                // The error is logged here and then rethrown unchanged to the caller.
                throw;
            }

            return true;
        }
    }
}

// From MainWindow.CbctAndSmartChat.xaml.cs: the second SendToLuis with its SmartChatKey.
namespace DalreMex
{
    using System;
    using Accord.Video.FFMPEG;
    using DalreMex.Aligners;
    using DalreMex.CustomUIs;
    using DalreMex.Extensions;
    using DalreMex.Modeling;
    using DalreMex.Tools;
    using GarroLix;
    using GarroLix.Dto;
    using GarroLix.Modeling;
    using GarroLix.Tools;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Media;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using TorviLio;
    using Ionic.Zip;
    using DynamicProperty;
    using HelixToolkit;
    using HelixToolkit.Wpf;
    using FontAwesome;
    using Component = DalreMex.Aligners.Component;
    using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
    using Point = System.Windows.Point;
    using Size = System.Windows.Size;
    using ComboBox = System.Windows.Controls.ComboBox;
    using GarroTor;
    using CheckBox = System.Windows.Controls.CheckBox;

    public partial class MainWindow : Window
    {
        private string SmartChatKey = "YOUR_LUIS_SUBSCRIPTION_KEY";
        public async Task SendToLuis()
        {
            // Only the last line of the chat box is sent, cut at the carriage return and
            // URL-escaped.
            var question = HttpWebRequest.Create(@"https://eastus2.api.cognitive.microsoft.com/luis/v2.0/apps/YOUR_LUIS_APP_ID?subscription-key="+SmartChatKey+"&verbose=true&timezoneOffset=360&q=" + Uri.EscapeDataString(SmartChatTbAll.Text.Split('\n').Last().Split('\r').First())) as HttpWebRequest;

            question.ServicePoint.Expect100Continue = false;

            var httpResponse = (HttpWebResponse)question.GetResponse();

            string output;

            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
            {
                output = sr.ReadToEnd();
            }

            try
            {
                // Any error while parsing or acting on the prediction is swallowed, and the chat
                // is left as it was.
                ProcessSmartChatPrediction(JsonConvert.DeserializeObject<SmileStudioActions>(output));
            }
            catch (Exception) {
            }
            
        }
    }
}

// From MainWindow.SectionControls.xaml.cs: the second SaveAlb_OnClick.
namespace DalreMex
{
    using HelixToolkit.Wpf;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Net.Http;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using DalreMex.Aligners;
    using DalreMex.Helpers;
    using DalreMex.Modeling;
    using DalreMex.Modifications;
    using DalreMex.Tools;
    using GarroLix.Tools;
    using Ionic.Zip;
    using Mindscape.Raygun4Net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Point = System.Windows.Point;
    using Exception = System.Exception;
    using System.Security.Policy;
    using System.ComponentModel.Design;
    using System.Diagnostics.Contracts;

    public partial class MainWindow
    {
        internal async void SaveAlb_OnClick(object sender, RoutedEventArgs e)
        {
                await MainViewModel.SaveCaseAsync(false, false, false, true);
        }
    }
}

// From MainViewModel.ImagesAndModels.cs: LoadAlbModels(MainWindow, GalronexViewPort, GalronexCase).
namespace DalreMex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    using GarroLix;
    using GarroLix.Tools;
    using HelixToolkit.Wpf;
    using DynamicProperty;
    using System.Threading.Tasks;
    using DalreMex.Extensions;
    using DalreMex.Modeling;
    using Newtonsoft.Json;
    using DalreMex.Aligners;
    using DalreMex.ALB;
    using TorviLio;

    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public static IEnumerable<TheModel> LoadAlbModels(MainWindow mainWindow, GalronexViewPort viewPort, GalronexCase alb)
        {
            try
            {
                _logger.Log("Loading Alb Models", LoggingLevel.Debug);
                List<TheModel> list = new List<TheModel>();
                bool modelLoaded = false;
                foreach (AlbFile file in alb.Files)
                {
                    // Only files with a lower-case ".ply" extension are parsed; the comparison is
                    // case sensitive.
                    if (System.IO.Path.GetExtension(file.FileName) == ".ply")
                    {
                        var points = new List<ModelParser.PointNormal>();
                        var mtrl = HelixToolkit.Wpf.Materials.ToothNormal;
                        ModelParser.ReadPLYFile(file.FileName, out points);
                        var mesh = new MeshBuilder();
                        foreach (var c in points)
                        {
                            mesh.Positions.Add(new Point3D(c.x, c.y, c.z));
                            mesh.Normals.Add(new Vector3D(c.nx, c.ny, c.nz));
                        }
                        points.Clear();

                        GeometryModel3D gm2 = new GeometryModel3D()
                        {
                            Geometry = mesh.ToMesh(),
                            Material = mtrl,
                            BackMaterial = mtrl
                        };
                        // The frozen model is not added to the list; only attachment designer
                        // files add anything to the viewport.
                        gm2.Freeze();
                        _logger.Log("Model Loaded", LoggingLevel.Debug);

                        switch (file.ModelType)
                        {
                            case ModelTypes.AttachmentDesigner:
                                {
                                    // The attachment designer visual is created hidden.
                                    bool alignerhidden = true;
                                    AttachmentDesignerVisual3D auxModelVisual3D = new AttachmentDesignerVisual3D(viewPort, new GalronexOld.GeometryModel3D { Geometry = mesh.ToMesh(), Material = mtrl }, TorviLio.LoggingLevel.Debug)
                                    {
                                        IsVisible = !alignerhidden
                                    };
                                    // Any conversion error is returned in exc and not examined
                                    // here.
                                    GarroLix.Tools.ToViewer(System.IO.Path.GetExtension(file.FileName), (AttachmentsModel)file.AttachmendDesignerModels, auxModelVisual3D.AttachmentsPositioner, var => auxModelVisual3D.DifficultyFactor = var, out Exception exc);
                                    mainWindow.AttachmentDesigner = auxModelVisual3D;
                                    if (auxModelVisual3D.AttachmentsPositioner != null)
                                    {
                                        mainWindow.AttachmentDesigner.AttachmentsPositioner = auxModelVisual3D.AttachmentsPositioner;
                                        mainWindow.AttachmentDesigner.Transform3D = Extensions.Extensions.ToTransform3D(auxModelVisual3D.AttachmentsPositioner.RootTransformation.Matrix);
                                    }
                                    mainWindow.ViewPort1.Children.Add(mainWindow.AttachmentDesigner);
                                    modelLoaded = true;
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                    // modelLoaded becomes true for every file, so the result is null only when
                    // alb.Files is empty.
                    modelLoaded = true;
                }
                // The returned list is always empty when not null.
                return modelLoaded ? list : null;
            }
            catch (Exception ex)
            {
                if (mainWindow.AutomaticProces)
                {
                    _logger.LogException("MainViewModel=>LoadAlbModels:", ex);
                    mainWindow.ReportToQueue(ex.Message);
                }
                else
                {
                    MessageBox.Show(ex.Message + "\n");
                }
                Environment.Exit(1);
                return null;
            }
        }
    }
}

// From MainViewModel.WiresStripping.cs: the file pipeline of another version.
namespace DalreMex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using DalreMex.Aligners;
    using DalreMex.Extensions;
    using DalreMex.Modeling;
    using GarroLix;
    using GarroLix.Tools;
    using DigitalRune.Collections;
    using HelixToolkit.Wpf;
    using Newtonsoft.Json;
    using g3;
    using System.IO;
    using System.Diagnostics;
    using ModelsTools;
    using System.Windows.Controls;

    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// Rebuilds the aligner wire files from the current bracket wire points. Returns false if
        /// required files are missing or any step throws. Exceptions are logged, not rethrown.
        /// </summary>
        public async Task<bool> SaveWires(bool toFile = false, bool showSuccessMessage = true)
        {
            FileList files = mainWindow.FileGenerator.Result;
            if (files == null)
                throw new Exception("files are null");
            var uw = files.FindFileByWildCard("UpperAligner", 0);
            var lw = files.FindFileByWildCard("LowerAligner", 0);
            string oldWireTempName = null;
            foreach (var file in files.Files)
            {
                if (file.FileRole == FileRole.Wire)
                {
                    oldWireTempName = file.FileName;
                    break;
                }
            }
            // The method can only go on if there is either an aligner file or a wire file to start
            // from.
            if (uw == null && lw == null)
            {
                if (oldWireTempName == null)
                {
                    System.Windows.MessageBox.Show("U/LAligner.txt And Files Wire is not found !");
                    this.mainWindow.BtnSaveProcessedFiles.Background.Opacity = 1;
                    Debug.WriteLine("Upper and Lower aligner ARC file is null");
                    return false;
                }
            }

            try
            {
                var upperArchDatFiles = files.FindFilesByRole(FileRole.UpperArchDat);
                var upperArchDatFile = upperArchDatFiles.First();

                // Both new names are the first file's name without its first six characters, with
                // "UpperW" or "LowerW" put in front. Substring throws if that name is shorter than
                // six characters.
                var upperWireArchFileName = "UpperW" + files.Files.First()?.FileName.Substring(6);
                var lowerWireArchFileName = "LowerW" + files.Files.First()?.FileName.Substring(6);
                // Existing aligner files are deleted only when a wire file exists to rebuild from.
                if (uw != null && oldWireTempName != null)
                    files.DeleteFile(uw);
                if (lw != null && oldWireTempName != null)
                    files.DeleteFile(lw);

                // With no aligner files, both wire entries are copied from the same old wire file
                // in the case folder. The lower one is then byte-patched.
                if (uw == null && lw == null)
                {
                    if (oldWireTempName != null && files.Files.FirstOrDefault(p => p.FileName.StartsWith("UpperW")) == null)
                    {
                        var file = new FileItem { FileName = upperWireArchFileName, FileRole = FileRole.Wire };
                        file.FileContent = File.ReadAllBytes(Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + oldWireTempName);
                        files.Files.Add(file);
                    }
                    if (oldWireTempName != null)
                    {
                        var file = new FileItem { FileName = lowerWireArchFileName, FileRole = FileRole.Wire };
                        file.FileContent = File.ReadAllBytes(Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + oldWireTempName);
                        files.Files.Add(file);

                        HexEditor.HexEditor he = new HexEditor.HexEditor();
                        he.Data = file.FileContent;
                        he.ApplyHexModifications(upperWireArchFileName, "0c:0f=ff;0x1e=01;0x20=01;0x22=01;");
                        he.ApplyHexModifications(lowerWireArchFileName, "0c:0f=ff;0x1e=01;0x20=01");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("U/LAligner.txt And ReadArcadFiles Wire is not found !");
                        mainWindow.BtnSaveProcessedFiles.Background.Opacity = 1;
                        Debug.WriteLine("Upper and Lower aligner Wire ARC... file is null");
                        return false;
                    }
                }

                // Aligner files are chosen by name. The first name containing "U" is used as upper
                // and the first containing "L" as lower, and the match is case-sensitive.
                var archFiles = files.FindFilesByWildCard("Aligner", 0);
                if (archFiles == null)
                {
                    System.Windows.MessageBox.Show("Ufile fileitem is not found !");
                    Debug.WriteLine("Upper and Lower aligner ARC file is null");
                    return false;
                }

                var archUFile = archFiles.FirstOrDefault(item => item.FileName.Contains("U"));
                var archLFile = archFiles.FirstOrDefault(item => item.FileName.Contains("L"));
                var newWireRouteAtpList = new List<string>();
                var newWireRouteAtpList2 = new List<string>();
                // Each bracket's wire point goes into one route line "id;x;y;z". The numbers are
                // written in the current culture's number format.
                foreach (var bracket in AllVisuals.OfType<BracketArcadVisual3D>())
                {
                    double angle = 0.0;
                    var point = bracket.GetFinalTransform3D(null)
                                .Transform(bracket.BracketPoints.WirePoint);
                    // InitialTransform returns the converted point and, through angle, a sign that
                    // picks which axes get mirrored.
                    var newPoint = ArcadFile.InitialTransform(point, bracket.ParentTheModel.Arch, out angle);

                    // The id is the arch digit (2 for upper, 1 for lower) followed by the bracket
                    // index. Example: upper bracket 6 becomes "26".
                    var idString = (bracket.ParentTheModel.Arch == Arches.UpperArch ? 2 : 1).ToString() + bracket.BracketIdIndex.ToString();
                    if (angle > 0)
                    {
                        newPoint.X *= -1;
                        newPoint.Z *= -1;
                    }
                    else
                    {
                        newPoint.Y *= -1;
                    }
                    // Worked example with angle <= 0: (3, -5, 10) is mirrored to (3, 5, 10), then
                    // offset to (3, 77, 82).
                    newPoint.Y += 72;
                    newPoint.Z += 72;
                    newWireRouteAtpList.Add(idString + ";" + newPoint.X + ";" + newPoint.Y + ";" + newPoint.Z);
                }
                // Checked only after the route is built. If either aligner file is missing,
                // nothing is generated.
                if (archUFile == null || archLFile == null)
                    return false;
                // The route of all brackets, from both arches, is stored on the upper aligner file
                // only.
                archUFile.WireRouteList = newWireRouteAtpList;

                var awm = new ArcFile();
                FileList wireFiles;
                awm.GenerateArc(archUFile, archLFile, out wireFiles, true, null);
                awm.GenerateAtp(upperArchDatFile, newWireRouteAtpList, newWireRouteAtpList2);
                // Atp is generated twice from the same route, the second time with the extra flag
                // set.
                awm.GenerateAtp(upperArchDatFile, newWireRouteAtpList, newWireRouteAtpList2, true);

                if (toFile)
                {
                    // Old wire files are deleted from the case folder before the list is written
                    // out, so no stale wire file is left beside the new ones.
                    var foldername = Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid;
                    var oldwire = FileList.FindFilesByWildCard("Wire");
                    foreach (var wire in oldwire)
                    {
                        File.Delete(foldername + "\\" + wire.FileName);
                    }
                    files.SaveFilesToDisk(Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\");
                }

                if (showSuccessMessage)
                {
                    mainWindow.SystemMessage($"Saving Aligner Process Success");
                    mainWindow.BtnSaveProcessedFiles.Background.Opacity = 1;
                    this.mainWindow.BtnSaveProcessedFiles.Foreground = new SolidColorBrush(Colors.Black);
                }

                return true;
            }
            catch (Exception Err)
            {
                Line.Info(Err.ToString());
                Debug.WriteLine(Err.StackTrace);
                return false;
            }
        }

        public async Task<bool> SaveAlbFile()
        {
            var files = mainWindow.FileGenerator.Result;
            var bracketsTxtFiles = files.FindFilesByRole(FileRole.BracketsTxt);
            var bracketsTxtFile = bracketsTxtFiles.First();
            var filePath = mainWindow.TextureToken.bracketurl + "/" + bracketsTxtFile?.FileName + ".txt";
            var bracketsList = LantevanApi.GetLantevanJson(
                mainWindow.TextureToken.brackettxturl + "/" + bracketsTxtFile?.FileName +
                ".txt");
            var currentBracketList = BracketManager.ReadFromArcad(bracketsList);
            BracketManager.WriteToArcad(currentBracketList);
            var savedFile = files.FindFileByWildCard("B", 0);
            var currentALBFile = savedFile.FileName;
            FileList result = new FileList();
            AggregateWireManager aggregateWireManager = new AggregateWireManager();
            if (savedFile != null)
            {
                await aggregateWireManager.Save(savedFile, ArcadFile.currentArcadFiles, result);
            }
            string FileName = currentALBFile.Substring(0, currentALBFile.Length - 4);
            string ALBfilePath = mainWindow.TextureToken.alburl + "/" + FileName + ".alb";
            return false;
        }

        /// <summary>
        /// Rebuilds the CT case files from the current teeth and swaps in the updated aligner
        /// files. In complete mode without completed models, it returns true without doing
        /// anything.
        /// </summary>
        public async Task<bool> SaveCBCTModels()
        {
            string caseid = mainWindow.teethManager.CaseID;

            var CTModels = mainWindow.FileGenerator.Result.Files.FirstOrDefault(p => p.FileRole == FileRole.Alb && p.FileName.Contains(".CT"));

            if (mainWindow.UsedCompleteMode == true)
                if (mainWindow.CompletedModels == null)
                    return true;

            DicomSpace.TCONV o = new DicomSpace.TCONV();
            AWModels Data;
            // Outside complete mode, the models are rebuilt from the case id alone. In complete
            // mode, the completed models are also passed in.
            if (mainWindow.UsedCompleteMode == false)
                Data = o.UpdateDCtoAWModels(caseid);
            else
                Data = o.UpdateDCtoAWModels(caseid, mainWindow.CompletedModels);
            var usingBrackets = mainWindow.teethManager.UsingBrackets;
            var includeOnlyBrackets = mainWindow.teethManager.BracketsOnly;
            var textureFiles = mainWindow.FileGenerator.Result.FindFilesByRole(FileRole.BracketsTxt);
            var ctModelsSlm = mainWindow.FileGenerator.Result.FindFilesByWildCard(".CT.slm");
            var ctModelsAlb = mainWindow.FileGenerator.Result.FindFilesByWildCard(".CT.alb");

            TextureToken token = new TextureToken();
            token.etifileurl = mainWindow.TextureToken.etifileurl;
            token.albtxtfileurl = mainWindow.TextureToken.albtxtfileurl;
            var writtenFiles = await mainWindow.teethManager.SaveNewCTFiles(caseid, usingBrackets, includeOnlyBrackets, textureFiles, ctModelsSlm, ctModelsAlb, Data.CompressedArchivesDictionary, token);

            var files = mainWindow.FileGenerator.Result;
            var archFiles = files.FindFilesByWildCard("Aligner", 0).ToList();
            if (archFiles == null)
            {
                mainWindow.SystemMessage($"Dosyalar hazırlanamadı (1010)");
                System.Windows.MessageBox.Show("Ufile fileitem is not found !");
                return false;
            }
            var uw = archFiles.FirstOrDefault(item => item.FileName.Contains("U"));
            var lw = archFiles.FirstOrDefault(item => item.FileName.Contains("L"));

            if (uw == null || lw == null)
            {
                mainWindow.SystemMessage("Dosyalar Hazırlanamadı(1020)");
                System.Windows.MessageBox.Show("U/L is not found !");
                return false;
            }

            // The old U/L aligner entries are removed before the updated ones are added, so the
            // list never holds two of either.
            files.Files.Remove(uw);
            files.Files.Remove(lw);
            archFiles.Clear();

            var updatedArchFiles = mainWindow.teethManager.UpdateAlignerFiles(Data.CompressedArchivesFiles);

            var UArchFile = updatedArchFiles.FirstOrDefault(p => p.FileName.Contains("Up"));
            var LArchFile = updatedArchFiles.FirstOrDefault(p => p.FileName.Contains("Lo"));

            // The updated names use "Up"/"Lo"; they are renamed to "U"/"L" so later name lookups
            // still find them. Both files must exist, or the rename throws.
            UArchFile.FileName = UArchFile.FileName.Replace("Up", "U");
            LArchFile.FileName = LArchFile.FileName.Replace("Lo", "L");

            files.Files.Add(UArchFile);
            files.Files.Add(LArchFile);
            // Only the first wire file takes over the old upper aligner route and gets the same
            // rename.
            foreach (FileItem fileItem in updatedArchFiles)
            {
                if (fileItem.FileRole == FileRole.Wire)
                {
                    fileItem.WireRouteList = uw.WireRouteList;
                    fileItem.FileName = fileItem.FileName.Replace("Up", "U");
                    fileItem.FileName = fileItem.FileName.Replace("Lo", "L");
                    break;
                }
            }

            // Bracket-only cases run the ALB-only process. All other cases regenerate the new CT
            // files.
            if (usingBrackets == true && includeOnlyBrackets == true)
            {
                mainWindow.FileGenerator.Result = await mainWindow.FileGenerator.StartTeethCBCTProcessAlbOnly(updatedArchFiles);
            }
            else
            {
                mainWindow.FileGenerator.Result = await mainWindow.FileGenerator.StartTeethCBCTProcessNewCtFilesOnly(updatedArchFiles);
            }

            return true;

        }

        public async void SaveAlbFileBk()
        {
            var files = mainWindow.FileGenerator.Result;
            var bracketsTxtFiles = files.FindFilesByRole(FileRole.BracketsTxt);
            var bracketsTxtFile = bracketsTxtFiles.First();
            var filePath = mainWindow.TextureToken.bracketurl + "/" + bracketsTxtFile?.FileName + ".txt";
            var bracketsList = LantevanApi.GetLantevanJson(
                mainWindow.TextureToken.brackettxturl + "/" + bracketsTxtFile?.FileName +
                ".txt");
            var currentBracketList = BracketManager.ReadFromArcad(bracketsList);
            BracketManager.WriteToArcad(currentBracketList);
            var savedFile = files.FindFileByWildCard("B", 0);

            var currentALBFile = savedFile.FileName;

            FileList result = new FileList();
            AggregateWireManager aggregateWireManager = new AggregateWireManager();
            if (savedFile != null)
            {
                await aggregateWireManager.Save(savedFile, ArcadFile.currentArcadFiles, result);
            }
            string FileName = currentALBFile.Substring(0, currentALBFile.Length - 4);
            string ALBfilePath = mainWindow.TextureToken.alburl + "/" + FileName + ".alb";
            if (mainWindow.TextureToken != null)
            {
                if (currentALBFile != "")
                    AggregateWireManager.CompressArchive(ALBfilePath, ".tmp", currentALBFile);
            }
        }
    }
}

// From MainViewModel.SetupRevisions.cs: bracket positions of another version.
namespace DalreMex
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using DalreMex.Aligners;
    using DalreMex.Helpers;
    using DalreMex.Modeling;
    using HelixToolkit.Wpf;
    using Newtonsoft.Json;
    using GarroTor;
    using TorviLio;
    using GarroLix.Tools;
    using DalreMex.Extensions;
    using static DalreMex.MainWindow;

    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public async Task<bool> SaveBracketPositions(bool showSuccessMessage = true)
        {
            // No positions to save still counts as success, and the message appears only when
            // showSuccessMessage is set.
            if (BracketPositions == null)
            {
                if (showSuccessMessage)
                {
                    MessageBox.Show("There isn't any Bracket Positions to save. ");
                }
                return true;
            }

            foreach (BracketPositionData bracketPosition in BracketPositions)
            {
                // Each bracket is stored as its translation minus the position of one of four
                // reference parts. For example, OffsetX 12.5 with part X 10.0 stores 2.5. All four
                // parts must exist in Teeth.Parts, or the indexer throws.
                bracketPosition.LowerLeftX = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetX - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_1"].Position.X;
                bracketPosition.LowerLeftY = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetY - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_1"].Position.Y;
                bracketPosition.LowerLeftZ = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetZ - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_1"].Position.Z;
                bracketPosition.LowerRightX = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetX - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_1"].Position.X;
                bracketPosition.LowerRightY = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetY - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_1"].Position.Y;
                bracketPosition.LowerRightZ = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetZ - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_1"].Position.Z;
                bracketPosition.UpperLeftX = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetX - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_2"].Position.X;
                bracketPosition.UpperLeftY = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetY - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_2"].Position.Y;
                bracketPosition.UpperLeftZ = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetZ - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIL_2"].Position.Z;
                bracketPosition.UpperRightX = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetX - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_2"].Position.X;
                bracketPosition.UpperRightY = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetY - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_2"].Position.Y;
                bracketPosition.UpperRightZ = bracketPosition.ParentTheModel.Models.Childrens[0].Visual3D.Transform3D.Value.OffsetZ - mainWindow.CurrentCase.Teeth.Parts["TE_NTG43_FDIR_2"].Position.Z;


                var teete = ScreenShotHelper.GetScreenShot(mainWindow.ViewPort1, mainWindow, new string[] { bracketPosition.ParentTheModel.Path });
                // for the preview
                var source = new string(ModelTypeInfo.GetPreviewImageProfile(bracketPosition.ModelType).ToCharArray());

                Random rnd = new Random();

                // Random.Next excludes the upper bound, so the suffix runs from 1 to 9999998.
                var source2 = source + "_" + rnd.Next(1, 9999999);
                // File.Copy does not overwrite, so it throws if either target already exists.
                File.Copy(teete, source);
                File.Copy(teete, source2);
                var viewportCenterX = ((mainWindow.ViewPort1.ActualWidth) / 2);
                var viewportCenterY = ((mainWindow.ViewPort1.ActualHeight) / 2);

                // Only the first mesh whose centroid-moved positions include a point with Z
                // exactly 1.0 is uploaded. The loop stops after that upload, and if no mesh
                // qualifies nothing is uploaded for this bracket.
                for (int i = 0; i < bracketPosition.MeshGeometry3Ds.Count; i++)
                {
                // first we need the orgin transform 
                var transform = Transform3DHelper.CombineTransform(bracketPosition.ParentTheModel.Models.Model3DVisual[0].OriginalTransform3D, Transform3DHelper.CombineTransform(mainWindow.ViewPort1.Camera.GetViewMatrix(), RenderExtensions.GetTotalTransform(mainWindow.ViewPort1.Viewport, viewportCenterX, viewportCenterY)));

                var meshGeometryFor2DImage = bracketPosition.MeshGeometry3Ds[i];
                // The Z test uses exact floating-point equality, so 0.9999999 does not match.
                bool flag = meshGeometryFor2DImage.ToCentroid(
                        bracketPosition.ParentTheModel.Models.Model3DVisual[0].OriginalTransform3D
                    ).Positions.ToList().Exists((p) => p.Z == 1.0);

                if (flag)
                {
                    await AddModelImage(mainWindow.CurrentCase.Id, meshGeometryFor2DImage, transform);
                    break;
                }
            }

            }
            return true;
        }

        public async void ClearBracketPositions()
        {
            // ConfigureAwait(false) lets the rest of this method, including
            // LoadBracketsFromLocalLibrary, continue on a thread-pool thread.
            var data = await HttpRequestManager.httpCaseService.ClearModelPositionAsync(mainWindow.CurrentCase.Id)
                .ConfigureAwait(false);

            // A non-zero code ends the method without touching any brackets. So does a success
            // with null data.
            if (data.Code == 0)
            {
                if (data.Data == null)
                {
                    return;
                }

                var bracketItems = data.Data;

                foreach (var bracketItem in bracketItems)
                {
                    var bracketPosition = new BracketPositionData
                    {
                        ParentTheModel = new TheModel()
                        {
                            Arch = (GarroLix.Tools.Arches)Enum.Parse(typeof(GarroLix.Tools.Arches),
                                ((bracketItem.Value.Arch == string.Empty || bracketItem.Value.Arch == null) ? "upper" : bracketItem.Value.Arch)),
                            ModelType = ModelTypes.MkB
                        },
                        LowerLeftX = bracketItem.Value.LowerLeftX,
                        LowerLeftY = bracketItem.Value.LowerLeftY,
                        LowerLeftZ = bracketItem.Value.LowerLeftZ,
                        LowerRightX = bracketItem.Value.LowerRightX,
                        LowerRightY = bracketItem.Value.LowerRightY,
                        LowerRightZ = bracketItem.Value.LowerRightZ,
                        UpperLeftX = bracketItem.Value.UpperLeftX,
                        UpperLeftY = bracketItem.Value.UpperLeftY,
                        UpperLeftZ = bracketItem.Value.UpperLeftZ,
                        UpperRightX = bracketItem.Value.UpperRightX,
                        UpperRightY = bracketItem.Value.UpperRightY,
                        UpperRightZ = bracketItem.Value.UpperRightZ,
                    };
                    // The bracket is attached to the crown of the same arch and tooth position
                    // that has exactly one child model. If none matches, it keeps the placeholder
                    // model built above.
                    foreach (TheModel model in FileList.Models)
                    {
                        if (model.ModelType == ModelTypes.Crown)
                        {
                            if (model.Arch == bracketPosition.ParentTheModel.Arch)
                            {
                                if (model.ToothPositionId == bracketItem.Value.ToothPositionId)
                                {
                                    if (model.Models.Childrens.Count == 1)
                                    {
                                        bracketPosition.ParentTheModel = model;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                LoadBracketsFromLocalLibrary();
                
                return;
            }
        }
        public void LoadBracketsFromLocalLibrary()
        {
            if (BracketPositions != null)
            {
                foreach (BracketPositionData bracketPosition in BracketPositions)
                {
                    // Looks for a still-empty entry (no child models) with the same URI as this
                    // bracket's model.
                    TheModel theModel =
                        (from p in FileList.Models
                         where p.URI == bracketPosition.ParentTheModel.URI && p.Models.Childrens.Count == 0
                         select p).FirstOrDefault();

                    // Geometry is loaded from the bracket's local JSON file when no empty entry
                    // exists or that entry is already downloaded. Otherwise the bracket is left
                    // alone here.
                    if (theModel == null
                        || theModel.Downloaded
                        )
                    {
                        var fs = new StreamReader(bracketPosition.FilePath);
                        var fileData = fs.ReadToEnd();
                        fs.Close();
                        fs.Dispose();
                        GalronexGeometry geometry = JsonConvert.DeserializeObject<GalronexGeometry>(fileData);

                        // Three anchor points, first, last and the one at Count/2 - 1, are matched
                        // to GeometryPoints to build the placement. With 10 positions the anchors
                        // are indices 0, 9 and 4. The geometry needs at least two positions.
                        var transform3D = new List<Point3D>()
                        {
                            geometry.Positions[0],
                            geometry.Positions[geometry.Positions.Count - 1],
                            geometry.Positions[geometry.Positions.Count / 2 - 1]
                        }.GetTransform3D2(bracketPosition.GeometryPoints);

                        GeometryModel3D G = new GeometryModel3D()
                        {
                            Geometry = new MeshGeometry3D()
                            {
                                Normals = geometry.Normals,
                                Positions = geometry.Positions,
                                TriangleIndices = geometry.Triangles
                            },
                            Material = Materials.White
                        };
                        var bracketVisual = new BracketGalronexVisual3D(0, bracketPosition.ParentTheModel, mainWindow.ViewPort1, G);
                        // The bracket's model is added and the empty entry with the same URI is
                        // removed, so the list holds one entry per URI.
                        FileList.Models.Add(bracketPosition.ParentTheModel);
                        FileList.Models.Remove(theModel);

                        string name = Path.GetFileName(bracketPosition.ParentTheModel.Path);

                        bracketPosition.ParentTheModel.Models.Childrens.Add(new Model()
                        {
                            Visual3D = bracketVisual,
                            Name = name
                        });

                        bracketPosition.ParentTheModel.Models.Model3DVisual =
                            new List<GalronexVisual3D>() { bracketVisual };
                        // A clone is stored, so later edits to transform3D do not reach the
                        // visual.
                        bracketVisual.OriginalTransform3D = transform3D.Clone();
                    }
                }

                // Clearing each jig's bracket link makes jigs stop pointing at brackets from
                // before this reload.
                foreach (JigGalronexVisual3D jigGalronexVisual3D in AllVisuals.OfType<JigGalronexVisual3D>())
                {
                    jigGalronexVisual3D._myBracket = null;
                }

            }
    }
}

// From MainViewModel.PropertyChanged.cs: the viewport helper of another version.
namespace DalreMex
{
    using DalreMex.ALB;
    using DalreMex.Aligners;
    using DalreMex.AlignerTemplates;
    using DalreMex.Fonts;
    using DalreMex.Helpers;
    using DalreMex.Modeling;
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Media3D;
    using HelixToolkit.Wpf;
    using GarroLix.Tools;
    using GarroLix.Modeling;
    using System.Windows.Media;
    using System.Security.Cryptography;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using System.Dynamic;
    using System.Windows.Documents;
    using DalreMex.Extensions;
    using DalreMex.Bracket;
    using g3;
    using System.Threading;
    using System.Drawing.Imaging;
    using System.Drawing;
    using Point = System.Windows.Point;
    using System.Printing;
    using System.Windows.Xps;
    using System.Windows.Documents.Serialization;
    using System.Windows.Xps.Serialization;
    using HelixToolkit.Geometry;
    using GarroLix;
    using Control = System.Windows.Controls.Control;
    using Image = System.Windows.Controls.Image;
    using Page = System.Windows.Controls.Page;
    using GarroTor;
    using System.Timers;
    using Timer = System.Timers.Timer;
    using Color = System.Windows.Media.Color;
    using Colors = System.Windows.Media.Colors;

    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        public void InitMain()
        {
            // Clearing first keeps repeated calls from adding the same children twice. Only models
            // in section 0 feed the upper view.
            UpperModel.Models.Childrens.Clear();
            UpperModel.Models.Childrens.AddRange(UpperArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // Same rule as the upper arch: cleared first, and only section 0 models are taken.
            LowerModel.Models.Childrens.Clear();
            LowerModel.Models.Childrens.AddRange(LowerArch.Select(p => p.TheModel).Where(p => p.Section == 0).SelectMany(p => p.Models.Childrens));

            // A new helper on every call means items from an earlier call are not carried into the
            // view.
            CommonModel = new Viewport3DHelper();

            // The camera sits at (0, 30, -30) and looks along (0, -30, 80), so it points down
            // toward the arches from above.
            CommonModel.Camera.LookDirection = new Vector3D(0, -30, 80);
            CommonModel.Camera.Position = new Point3D(0, 30, -30);

            CommonModel.Items.Add(UpperModel);
            CommonModel.Items.Add(LowerModel);
            CommonModel.Items.Add(MiddleLineModel);

            // This has to run after the upper and lower children are filled, because the records
            // are built from those children.
            Initialize();

            RaisePropertyChanged(nameof(CommonModel));
        }
        public void Initialize()
        {
            // An existing list is emptied in place rather than replaced, and a new one is made
            // only when there is none.
            ALBs?.Clear();

            if (ALBs == null)
                ALBs = new List<AlbFile>();

            // An existing camera state is kept, so calling this again does not reset the camera.
            if (CameraState == null)
                CameraState = new CameraState();

            // There is one record per child, upper before lower. A tooth links to its bracket, a
            // bracket to its tooth and a jig to its bracket. Anything else gets null.
            ALBs.AddRange(UpperModel.Models.Childrens.Concat(LowerModel.Models.Childrens).Select(p => new AlbFile
            {
                ParentTheModel = p.ParentTheModel,
                Index = p.Index,
                ObjectId = p.ObjectId,
                ObjectName = p.ObjectName,
                Contour = p is BaseArcadVisual3D arcadVisual3D ? arcadVisual3D.Contour : null,
                CatalogId = p is BracketArcadVisual3D arcad3DVisual ? arcad3DVisual.CatalogId : null,
                MyObject = p is ToothArcadVisual3D tooth && tooth.MyBracket != null ? tooth.MyBracket.ObjectId : p is BracketArcadVisual3D bracket && bracket.MyTooth != null ? bracket.MyTooth.ObjectId : p is JigArcadVisual3D jig && jig.MyBracket != null ? jig.MyBracket.ObjectId : null,
                Geometry = new MainWindow.ArcadGeometry { Normals = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Normals, Positions = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions, Triangles = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TriangleIndices, TextureCoordinates = p.Content.ToGeometryModel3D().Geometry.ToMeshGeometry3D().TextureCoordinates },
            }));
        }
    }
}

// From MainViewModel.CloudLoading.cs: the tooth axis of another version.
namespace DalreMex
{
    using Galronex.Geometry;
    using DalreMex.ALB;
    using DalreMex.Modeling;
    using DalreMex.Preset;
    using GarroTor;
    using HelixToolkit.Wpf;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;

    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// async void: callers cannot await or observe failures, so every error after the request
        /// is handled here.
        /// </summary>
        public async void LoadToothAxisFromCloudAsync()
        {
            var GalronexApiBaseAddress = DalreMex.Properties.Settings.Default.GalronexApiBaseAddress;
            var client = new GarroTor.GalronexApiHttpClient(GalronexApiBaseAddress);
            DownloadingStatus = "Loading Setup.";
            mainWindow.StatusTb.Text = DownloadingStatus;

            // The request sits outside the try, so a failure to connect is not caught by the
            // handler below.
            var response = await client.GetAsync($"/api/BigData/DynamicBigData?tablename={"ToothAxis"}&uniqueid={mainWindow.caseid}");
            try
            {
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync();
                List<ToothAxisData> toothAxisData;
                try
                {
                    toothAxisData = JsonConvert.DeserializeObject<List<ToothAxisData>>(content);
                }
                catch (Exception ex)
                {
                    // Fallback parser for content Json.NET rejects; if it also fails, the outer
                    // handler shows the error.
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<ToothAxisData>));
                    MemoryStream stream1 = new MemoryStream(System.Text.UTF8Encoding.Default.GetBytes(content));
                    toothAxisData = (List<ToothAxisData>)ser.ReadObject(stream1);
                }


                mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                // Entries without a name are skipped; names with no matching setup tooth are
                // ignored, and a duplicate name overwrites the earlier axis.
                foreach (var axis in toothAxisData.Where(p=>p.Name!=null))
                {
                    var found = CurrentSetup.Teeth.SetupTeeth.Where(p => p.Name == axis.Name).FirstOrDefault();
                    if (found != null)
                    {
                        found.ToothAxis = axis;
                    }
                }
            }));
            }
            catch (Exception ex)
            {
                DownloadingStatus = mainWindow.FindResource("Ready").ToString();
                mainWindow.StatusTb.Text = DownloadingStatus;
                // A missing axis record (404) is expected and shown to no one.
                if (!ex.Message.Contains("404"))
                    MessageBox.Show(ex.Message);
            }

        }
    }
}

// From MainWindow.xaml.cs: the hand-written control fields, which the fields generated from MainWindow.xaml stand in.
namespace DalreMex
{
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Forms;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using DalreMex.Aligners;
    using DalreMex.Annotations;
    using DalreMex.AppClasses;
    using DalreMex.CBCT;
    using DalreMex.Controls;
    using DalreMex.CustomUIs;
    using DalreMex.Gallery;
    using DalreMex.Helpers;
    using DalreMex.HelperVideo;
    using DalreMex.IPR;
    using DalreMex.Modifications;
    using DalreMex.TableOfMovements;
    using DalreMex.Tools;
    using SmileStudio.Common;
    using SmileStudio.Common.CircularProgressBar;
    using SmileStudio.Common.Export;
    using SmileStudio.Common.HelpersTools;
    using SmileStudio.Common.Muhdo;
    using SmileStudio.Common.Tooth.Components;
    using SmileStudio.Common.Wire;
    using SmileStudio.Controls;
    using SmileStudio.SplineTool;
    using SmileStudio.Windows.Reports;
    using HelixToolkit.Wpf;
    using Newtonsoft.Json;
    using SDKs.SoftLib;
    using SmileStudio.Common.Aligners.AlignerModels;
    using SmileStudio.Common.HelpersTools.NewTimeLapse;
    using SmileStudio.Common.Models.Services;
    using SmileStudio.Common.Sections;
    using SmileStudio.Common.Tooth.Attachments;
    using SmileStudio.Common.Tooth.Attachments.Generators;
    using SmileStudio.Common.Validations;
    using SmileStudio.Converters;
    using SmileStudio.Views;
    using SmileStudio.Windows;
    using SmileStudio.Windows.Attachments;
    using SmileStudio.Windows.DataInsights;
    using SmileStudio.Windows.Exports;
    using Galronex3D;
    using Galronex3D.Exceptions;
    using SmileStudio.Common.HelpersTools.STLTransformations;
    using SmileStudio.Common.Models.DataContext.PatientCases;
    using SmileStudio.Common.PlusData;
    using SmileStudio.Common.Reports;
    using SmileStudio.Common.SicatImplants;
    using SmileStudio.Common.Tools;
    using SmileStudio.Common.Tooth;
    using SmileStudio.Common.Tooth.ContouringProcess;
    using GeometryEngineNewMethods;
    using SmileStudio.Common.Tools.BestSmile.BestSmileWrapper;
    using SmileStudio.Common.Tools.ToothShapeAnalyzer;
    using Mindscape.Raygun4Net;
    using System.Windows.Media.Media3D;
    using static SmileStudio.CustomUIs.ModernWheel;
    using SmileStudio.Common.ImplantLibrary;
    using SmileStudio.Common.MuhdoPrint;
    using SmileStudio.Common.RXSDK;
    using SmileStudio.Common.Storage;
    using SmileStudio.Views.ImplantPlanning;
    using SmileStudio.Views.Windows.PickHeightWindow;
    using TrimLinesGenerator;
    using ColorPickerWPF;
    using FontAwesome.WPF;
    using Path = System.Windows.Shapes.Path;
    using Point = System.Windows.Point;
    using SmileStudio.Common.ClinicalHCF;
    using SmileStudio.Common.Models.WebDataAccess;
    using SmileStudio.Common.TrimlinesHelpers;
    using SmileStudio.Common.Wire.WireOrientationSegments;
    using SmileStudio.Windows.ClinicalChecks;
    using SmileStudio.Windows.Planning;
    using SmileStudio.Windows.Planning.CBCT;
    using SmileStudio.Windows.Planning.CBCT.VirtualElectricRestoration;
    using SmileStudio.Windows.Planning.Interference;
    using SmileStudio.Windows.Planning.Trimming;
    using SmileStudio.Windows.Quote;
    using SmileStudio.Windows.TreatmentPlan;
    using Bars = SmileStudio.CustomUIs.Bars;
    using Color = System.Windows.Media.Color;
    using ColorConverter = System.Windows.Media.ColorConverter;
    using ColorDialog = System.Windows.Forms.ColorDialog;
    using Control = System.Windows.Controls.Control;
    using FileDialog = System.Windows.Forms.FileDialog;
    using FontStyle = System.Windows.FontStyle;
    using Image = System.Windows.Controls.Image;
    using Label = System.Windows.Controls.Label;
    using MenuItem = System.Windows.Controls.MenuItem;
    using MessageBox = System.Windows.Forms.MessageBox;
    using RadioButton = System.Windows.Controls.RadioButton;
    using UserControl = System.Windows.Controls.UserControl;
    using Vector = St.Common.Vector;
    using Window = System.Windows.Window;
    using TeethMovesAndSizesPlanningService = SmileStudio.Common.Models.Services.TeethMovesAndSizesPlanningService;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using FTP_Client;
    using PumpProps = FTP_Client.PumpProps;

    using DalreMex.Views.TeethFlipPoints;
    using SmileStudio.Common.Models.DataContext.ReferencePoints;
    using SmileStudio.Common.SmartChat;

    public partial class MainWindow : Window
    {
        #region Controls

        internal MainWindow MainAppWindow;
        internal System.Windows.Controls.Grid NewUIGrid;
        internal System.Windows.Controls.Grid NewUIGridInternal;
        internal System.Windows.Controls.Grid LogoLargeGrid;
        internal System.Windows.Controls.Grid LogoSmallGrid;
        internal System.Windows.Controls.Border LogoSmallBorder;
        internal System.Windows.Controls.Image LogoNewUI;
        internal System.Windows.Controls.Grid CaseInfoGrid;
        internal System.Windows.Controls.Label PatientNameTextBox;
        internal System.Windows.Controls.Label CaseIdTextBox;
        internal System.Windows.Controls.Label SelectedVersionTb;
        internal System.Windows.Controls.Grid TabsGrid;
        internal System.Windows.Controls.TextBlock VersionNumberTb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MinimizeButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MaximizeButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RestoreButton;
        internal System.Windows.Controls.TextBlock LiveReloadText;
        internal System.Windows.Controls.Grid CaseProgress;
        internal System.Windows.Controls.Button TreatmentTabButton;
        internal System.Windows.Controls.Button ReportsTabButton;
        internal System.Windows.Controls.Button RevisionTabButton;
        internal System.Windows.Controls.Button ApproveTabButton;
        internal System.Windows.Controls.ProgressBar LoadingBar;
        internal System.Windows.Controls.Grid GridCenter;
        internal System.Windows.Controls.StackPanel MenuGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AddBarBtn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PrintBarEnabledCb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton gumTagCb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton EditReferenceBackPoints;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AddtagTooth;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowTrimlineBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ConvertToAlignersBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton LoadTrimlineLocators;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ExportTrimline;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton LoadBracketSTLBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ExportBracketAlbBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton CutBases;
        internal System.Windows.Controls.Grid LeftToolbarGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AutoGenerationButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PatientPhotoScaleUp;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PatientPhotoScaleDown;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PatientPhoto;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RectangularSelectionBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowGumsButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowWireButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ModifyArchFormButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SuperimposeButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowCollisionsButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowDistancesButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothSymmetryButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowGridButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton GalleryViewBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TeethAxisButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton showSuggestions;
        internal System.Windows.Controls.TextBlock suggestionsTooltip;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ExportTrimLineBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TeethMeasurementBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SideBySideButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton LoadCbct;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SendDifferentialMorph;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SendSocketMessage;
        internal System.Windows.Controls.Canvas PowerByCanvas;
        internal System.Windows.Controls.Canvas g179;
        internal System.Windows.Shapes.Path path141;
        internal System.Windows.Shapes.Path path143;
        internal System.Windows.Shapes.Path path145;
        internal System.Windows.Shapes.Path path147;
        internal System.Windows.Shapes.Path path149;
        internal System.Windows.Shapes.Path path151;
        internal System.Windows.Shapes.Path path153;
        internal System.Windows.Shapes.Path path155;
        internal System.Windows.Shapes.Path path157;
        internal System.Windows.Shapes.Path path159;
        internal System.Windows.Shapes.Path path161;
        internal System.Windows.Shapes.Path path163;
        internal System.Windows.Shapes.Path path165;
        internal System.Windows.Shapes.Path path167;
        internal System.Windows.Controls.Image PowerByImage;
        internal System.Windows.Controls.Grid CenterGrid;
        internal System.Windows.Controls.Grid ViewPortGrid;
        internal GalronexViewPort ViewPort1;
        internal HelixToolkit.Wpf.CuttingPlaneGroup cuttingGroup;
        internal System.Windows.Controls.Grid GalleryView;
        internal System.Windows.Controls.Grid GalleryViewUpperRow;
        internal System.Windows.Controls.Grid GalleryViewLowerRow;
        internal System.Windows.Controls.Grid NewUIGuideLinesCanvas;
        internal System.Windows.Controls.Canvas GuideLinesCanvas;
        internal System.Windows.Controls.Grid RightSideGrid;
        internal System.Windows.Controls.Expander SmartChatExpander;
        internal System.Windows.Controls.TextBox SmartChatTbAll;
        internal System.Windows.Controls.TextBox SmartChatTb;
        internal System.Windows.Controls.Button SmartChatBn;
        internal System.Windows.Controls.Button AddTreatmentRevisionBn;
        internal System.Windows.Controls.StackPanel AddTreatmentRevisionSp;
        internal System.Windows.Controls.Button AddTreatmentRevisionSaveBn;
        internal System.Windows.Controls.Grid GridTableOfMovementsBoltonTransparency;
        internal System.Windows.Controls.Border TransparencyBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TransparencyBorderCloseButton;
        internal System.Windows.Controls.Slider UpperOpacitySlider;
        internal System.Windows.Controls.Slider LowerOpacitySlider;
        internal System.Windows.Controls.TextBlock AttachmentsOpacityTextBox;
        internal System.Windows.Controls.Slider AttachmentsOpacitySlider;
        internal System.Windows.Controls.Grid UpperCbctOpacityGrid;
        internal System.Windows.Controls.TextBlock UpperCbct;
        internal System.Windows.Controls.Slider UpperCbctOpacitySlider;
        internal System.Windows.Controls.Grid LowerCbctOpacityGrid;
        internal System.Windows.Controls.TextBlock LowerCbct;
        internal System.Windows.Controls.Slider LowerCbctOpacitySlider;
        internal System.Windows.Controls.Grid UpperBoneCbctOpacityGrid;
        internal System.Windows.Controls.TextBlock UpperBoneCbct;
        internal System.Windows.Controls.Slider UpperBoneCbctOpacitySlider;
        internal System.Windows.Controls.Grid LowerBoneCbctOpacityGrid;
        internal System.Windows.Controls.TextBlock LowerBoneCbct;
        internal System.Windows.Controls.Slider LowerBoneCbctOpacitySlider;
        internal System.Windows.Controls.Slider LightsSceneSlider;
        internal System.Windows.Controls.Slider HeadLightSlider;
        internal System.Windows.Controls.Slider PatientPhotoSlider;
        internal System.Windows.Controls.TextBlock LightsReport;
        internal System.Windows.Controls.Border BoltonBorder;
        internal System.Windows.Controls.Grid BoltonGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BoltonBorderCloseButton;
        internal System.Windows.Controls.TextBlock TBMaxillaTotalNewUI;
        internal System.Windows.Controls.TextBlock TBMandibleTotalNewUI;
        internal System.Windows.Controls.TextBlock TBDiscrepancyTotalNewUI;
        internal System.Windows.Controls.TextBlock TBCaseRatioTotalNewUI;
        internal System.Windows.Controls.TextBlock TBMaxillaAnteriorNewUI;
        internal System.Windows.Controls.TextBlock TBMandibleAnteriorNewUI;
        internal System.Windows.Controls.TextBlock TBDiscrepancyAnteriorNewUI;
        internal System.Windows.Controls.TextBlock TBCaseRatioAnteriorNewUI;
        internal System.Windows.Controls.Border TableOfMovementsBorder;
        internal System.Windows.Controls.Grid TableOfMovementsGrid;
        internal System.Windows.Controls.Slider MovementSpeedSlider;
        internal System.Windows.Controls.TextBlock MovementSpeedTb;
        internal System.Windows.Controls.Button TableOfMovementsCrownBn;
        internal System.Windows.Controls.Button TableOfMovementsRootBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TableOfMovementsCloseButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TableOfMovementsBorderCloseButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PopOutTableOfMovementsBn;
        internal System.Windows.Controls.Grid TableOfMovementsInternalGrid;
        internal System.Windows.Controls.Button TableOfMovementsUpperBn;
        internal System.Windows.Controls.Button TableOfMovementsLowerBn;
        internal System.Windows.Controls.ContentControl IntrudeExtrudeTbl;
        internal System.Windows.Controls.ContentControl TranslBLTabofMov;
        internal System.Windows.Controls.ContentControl TranslMDTabofMov;
        internal System.Windows.Controls.ContentControl RotationBDTabofMov;
        internal System.Windows.Controls.ContentControl AngulationBDTabofMov;
        internal System.Windows.Controls.ContentControl InclinationBDTabofMov;
        internal System.Windows.Controls.Grid TransferButtonsGrid;
        internal System.Windows.Controls.Button TransferToPreviousBn;
        internal System.Windows.Controls.Button TransferToNextBn;
        internal System.Windows.Controls.Border SequencingProtocolBorder;
        internal System.Windows.Controls.Grid SequencingProtocolGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SequencingProtocolToggle;
        internal System.Windows.Controls.Button SequencingProtocolUpperBn;
        internal System.Windows.Controls.Button SequencingProtocolLowerBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SequencingProtocolBorderCloseButton;
        internal System.Windows.Controls.Grid SequencingProtocolInternalGridByTeeth;
        internal System.Windows.Controls.Grid TeethCollectionGrid;
        internal System.Windows.Controls.Grid SequencePropertiesGrid;
        internal DalreMex.Controls.StringValuesSpinnerControl SequenceMovTypeSpinnerControl;
        internal System.Windows.Controls.TextBox InitialAlignerTextBox;
        internal System.Windows.Controls.TextBox AlignerSequenceMaxAlignersTextBox;
        internal System.Windows.Controls.TextBox AlignerSequenceMaxDistanceTextBox;
        internal DalreMex.Controls.StringValuesSpinnerControl SequenceMovTypeSpinnerControl_1;
        internal System.Windows.Controls.TextBox AlignerSequenceMaxDistanceTextBox_1;
        internal System.Windows.Controls.CheckBox SequencingProtocolIsolateMovementCb;
        internal System.Windows.Controls.Grid TeethOrderGrid;
        internal System.Windows.Controls.Grid SequencingProtocolInternalGridByMov;
        internal System.Windows.Controls.Grid TeethCollectionGridMov;
        internal System.Windows.Controls.Grid MovCollectionGrid;
        internal System.Windows.Controls.Grid RigthMovementGrid;
        internal System.Windows.Controls.Grid AuxRigthMovOrderGrid;
        internal System.Windows.Controls.Grid LeftMovementGrid;
        internal System.Windows.Controls.Grid AuxLeftMovOrderGrid;
        internal System.Windows.Controls.Button ApplySequencingProtocolButton;
        internal System.Windows.Controls.Button UndoApplyProtocolButton;
        internal System.Windows.Controls.Border OcclusogramBorder;
        internal System.Windows.Controls.Grid OcclusogramGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton OcclusogramBorderCloseButton;
        internal System.Windows.Controls.Canvas Layer_1;
        internal System.Windows.Shapes.Path path56;
        internal System.Windows.Controls.Border PatientImagesBorder;
        internal System.Windows.Controls.Grid PatientImagesGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PatientImagesBorderCloseButton;
        internal System.Windows.Controls.StackPanel PatientImagesPanelPanel;
        internal System.Windows.Controls.Border AttachmentsBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AttachmentsBorderCloseButton;
        internal System.Windows.Controls.Button AttachmentsBuccalBn;
        internal System.Windows.Controls.Button AttachmentsLingualBn;
        internal System.Windows.Controls.Grid AttachmentsGrid;
        internal System.Windows.Controls.TextBlock AttachmentsTb;
        internal System.Windows.Controls.Grid AttachmentGalleryGrid;
        internal System.Windows.Controls.TextBlock PrecisionCutsHeader;
        internal System.Windows.Controls.Grid PrecisionCutsGalleryGrid;
        internal System.Windows.Controls.TextBlock BiteTurboHeader;
        internal System.Windows.Controls.Grid BiteTurboGalleryGrid;
        internal System.Windows.Controls.TextBlock PressurePointsTb;
        internal System.Windows.Controls.Grid PowerRidgesGalleryGrid;
        internal System.Windows.Controls.Grid OtherAttachmentsGrid;
        internal System.Windows.Controls.StackPanel OtherAttachmentsSp;
        internal System.Windows.Controls.TextBlock AttachmentsSelectToothTb;
        internal System.Windows.Controls.Grid GridBarTableOfMovements;
        internal System.Windows.Controls.Border BarTableOfMovementsBorder;
        internal System.Windows.Controls.Grid BarTableOfMovementsGrid;
        internal System.Windows.Controls.Button AutoAdjustAllTeethBn;
        internal System.Windows.Controls.Button BarTableOfMovementsCrownBn;
        internal System.Windows.Controls.Button BarTableOfMovementsRootBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BarTableOfMovBorderCloseButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PopOutBarSequencingTableBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BarExpertToggle;
        internal System.Windows.Controls.Button BarTableOfMovementsUpperBn;
        internal System.Windows.Controls.Button BarTableOfMovementsLowerBn;
        internal System.Windows.Controls.StackPanel BarAlignersSp;
        internal System.Windows.Controls.Grid BarTableOfMovementsInternalGrid;
        internal System.Windows.Controls.StackPanel BarAlignersSp2;
        internal System.Windows.Controls.TextBlock ExpertBarTableOfMovementsTb;
        internal System.Windows.Controls.Button ResetSequenceDataBn;
        internal System.Windows.Controls.Button HighlightBarsBn;
        internal System.Windows.Controls.Grid ExpertBarTableOfMovementsGrid;
        internal System.Windows.Controls.TextBlock IntrudeExtrudeValTb;
        internal System.Windows.Controls.TextBlock BuccalLingualValTb;
        internal System.Windows.Controls.TextBlock MesialDistalValTb;
        internal System.Windows.Controls.TextBlock RotationValTb;
        internal System.Windows.Controls.TextBlock AngulationValTb;
        internal System.Windows.Controls.TextBlock InclinationValTb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TranslationsBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton IntrudeExtrudeBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TransBuLiBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TransMeDiBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RotationsBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RotationBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AngulationBarTableOfMovementsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton InclinationBarTableOfMovementsBn;
        internal System.Windows.Controls.GridSplitter BarTabeOfMovementsSplitter;
        internal System.Windows.Controls.Border ShowHideBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TransparencyButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PatientImagesButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AttachmentsButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton OcclusogramButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowBoltonButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowTableOfMovementsButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowBarTableOfMovementsButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ShowSequencingProtocolsButton;
        internal System.Windows.Controls.Border RevisionsBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RevisionBorderBorderCloseButton;
        internal System.Windows.Controls.TextBlock RevisionCommentsTitleTb;
        internal System.Windows.Controls.TextBox RevisionCommentsTextBox;
        internal System.Windows.Controls.Button SendRevisionComments;
        internal System.Windows.Controls.TextBlock RevisionNotesTitle;
        internal System.Windows.Controls.TextBox RevisionNotesTextBlock;
        internal System.Windows.Controls.Grid BracketMovementsGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MoveUpBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ReapplyBracketButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MoveDownBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothRightButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothLeftButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothRotateLeftButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothRotateRightButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton DeleteBracketButton;
        internal System.Windows.Controls.Grid BottomGrid;
        internal System.Windows.Controls.Grid ThreeViewsGrid;
        internal HelixToolkit.Wpf.HelixViewport3D FrontViewViewPort;
        internal HelixToolkit.Wpf.HelixViewport3D SideViewViewPort;
        internal HelixToolkit.Wpf.HelixViewport3D OclussalViewViewPort;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SideViewViewPortButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton FrontViewViewPortButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton OcclusalViewViewPortButton;
        internal System.Windows.Controls.TextBlock DistalPenetrationSpacingTb;
        internal System.Windows.Controls.TextBlock MesialPenetrationSpacingTb;
        internal System.Windows.Controls.TextBlock OverbiteTb;
        internal System.Windows.Controls.TextBlock OverjetTb;
        internal System.Windows.Controls.TextBlock InterIncisalAngleTb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AutoRepeatBn;
        internal System.Windows.Controls.Border ProgressBarBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PreTreatmentButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PrevAlignerButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PlayButtonNewUI;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton NextAlignerButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PostTreatmentButton;
        internal System.Windows.Controls.Grid SectionSliderGrid;
        internal System.Windows.Controls.TextBlock AlignersTb;
        internal System.Windows.Controls.TextBlock BiteJumpUpperTb;
        internal System.Windows.Controls.TextBlock BiteJumpLowerTb;
        internal System.Windows.Controls.Slider SectionsSlider;
        internal System.Windows.Controls.Slider ViewOnlySectionsSlider;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AddSetupButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton DeleteSetupButton;
        internal System.Windows.Controls.Border BackToOldBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BackToOld;
        internal System.Windows.Controls.Grid SelectedToothMovementsGrid;
        internal System.Windows.Controls.Border EditModeBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton EditModeToggle;
        internal System.Windows.Controls.Border SaveUndoRedoBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SaveBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton UndoBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RedoBn;
        internal System.Windows.Controls.Grid CheckPointGrid;
        internal System.Windows.Controls.Image CheckPointBn;
        internal System.Windows.Controls.TextBlock CheckPointTb;
        internal System.Windows.Controls.Border SelectedToothBorder;
        internal System.Windows.Controls.Grid ShowTeethGrid;
        internal System.Windows.Controls.Grid ToothMovementsGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton IntrudeExtrudeButton;
        internal System.Windows.Controls.Border IntrudeBorder;
        internal System.Windows.Controls.Border ExtrudeBorder;
        internal System.Windows.Controls.Grid IntrudeExtrudeValue;
        internal System.Windows.Controls.TextBox IntrudeExtrudeDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl1;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MesialDistalButton;
        internal System.Windows.Controls.Border DistalBorder;
        internal System.Windows.Controls.Border MesialBorder;
        internal System.Windows.Controls.Grid DistalMesialValue;
        internal System.Windows.Controls.TextBox DistalMesialDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl2;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton InOutButton;
        internal System.Windows.Controls.Border InBorder;
        internal System.Windows.Controls.Border OutBorder;
        internal System.Windows.Controls.Grid InOutValue;
        internal System.Windows.Controls.TextBox InOutDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl3;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RotateDistalMesialButton;
        internal System.Windows.Controls.Border RotateDistalBorder;
        internal System.Windows.Controls.Border RotateMesialBorder;
        internal System.Windows.Controls.Grid RotateMesialDistalValue;
        internal System.Windows.Controls.TextBox RotateMesialDistalDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl4;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AngulationLeftRightButton;
        internal System.Windows.Controls.Border AngulationRightBorder;
        internal System.Windows.Controls.Border AngulationLeftBorder;
        internal System.Windows.Controls.Grid RotateLeftRightValue;
        internal System.Windows.Controls.TextBox RotateLeftRightDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl5;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton TorqueInOutButton;
        internal System.Windows.Controls.Border TorqueInBorder;
        internal System.Windows.Controls.Border TorqueOutBorder;
        internal System.Windows.Controls.Grid TorqueInOutValue;
        internal System.Windows.Controls.TextBox TorqueInOutDisplacementValue;
        internal DalreMex.Controls.StringValuesSpinnerControl spinnerControl6;
        internal System.Windows.Controls.TextBlock ToothMovementsExplain;
        internal System.Windows.Controls.TextBlock ToothMovementsMoveToPostTb;
        internal System.Windows.Controls.Grid TeethMovementType;
        internal System.Windows.Controls.CheckBox AutomaticMovementCheckBox;
        internal System.Windows.Controls.Button ApplyMovementButton;
        internal System.Windows.Controls.Grid RotationCenterGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton CrownRotationCenterBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RootRotationCenterBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton IncisalRotationCenterBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MesialRotationCenterBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton DistalRotationCenterBn;
        internal System.Windows.Controls.Grid MovementsOnWireGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ToothOnWireButton;
        internal System.Windows.Controls.Border ToothOnWireDistalButton;
        internal System.Windows.Controls.Border ToothOnWireMesialButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BracketOnWireButton;
        internal System.Windows.Controls.Border BracketOnWireDistalButton;
        internal System.Windows.Controls.Border BracketOnWireMesialButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BracketRotateOnWireButton;
        internal System.Windows.Controls.Border BracketRotateOnWireUpButton;
        internal System.Windows.Controls.Border BracketRotateOnWireDownButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AlignToothToWireBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AlignBracketToWireBn;
        internal System.Windows.Controls.TextBlock MovementsOnWireExplain;
        internal System.Windows.Shapes.Line ResetAlignerLine;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton UndoToothRevisionsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ResetAlignerBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SameAsNextAlignerBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ExtractToothButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RemoveAttachmentsBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton UnlinkRoot;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ChangeToothSpeedButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton OverrideAfterAlignersCb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MoveBracketOnSurfaceCb;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PrecisionModeCb;
        internal System.Windows.Controls.Grid CreatePontic;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton CreatePonticButton;
        internal System.Windows.Controls.Border SelectedAttachmentBorder;
        internal System.Windows.Controls.Grid AttachmentOptionsGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton DeleteAttachmentButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PenetrateAttachmentMoreButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PenetrateAttachmenLessButton;
        internal System.Windows.Controls.Grid SetAttachmentOnGrid;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SetAttachmentOnButton;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton FreeModeBn;
        internal System.Windows.Controls.Border SelectedPonticBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticToothShape;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticColumnShape;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticCilinderShape;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticRetainerWireShape;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton RemovePontic;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton MirrorPonticBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticScaleModeBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticStaticBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SetPonticOnBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PonticPrintOnlyBn;
        internal System.Windows.Controls.Border SelectedGumBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ResetBiteJumpBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton SetBiteJumpStartBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton ChangeBiteJumpCenterPointBn;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton BiteJumpButtonBn;
        internal System.Windows.Controls.Border SelectedPrintbarBorder;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton PrintBarButtonBn;
        internal System.Windows.Controls.Border TrimlineBorder;
        internal System.Windows.Controls.Button TrimlineUpperBn;
        internal System.Windows.Controls.Button TrimlineLowerBn;
        internal System.Windows.Controls.Slider TrimlineSeparationSlider;
        internal System.Windows.Controls.TextBlock TrimlineSeparationTb;
        internal System.Windows.Controls.Slider TrimlineCurveSlider;
        internal System.Windows.Controls.TextBlock TrimlineCurveTb;
        internal System.Windows.Controls.Slider TrimlineScalopSlider;
        internal System.Windows.Controls.TextBlock TrimlineScalopTb;
        internal System.Windows.Controls.Button UpdateTrimlineValues;
        internal System.Windows.Controls.Border SetToothSpeed;
        internal System.Windows.Controls.TextBox AlignerCombinedSpeedTextBox;
        internal System.Windows.Controls.TextBox TranslationRatioTextBox;
        internal System.Windows.Controls.TextBox TranslationSpeedTextBox;
        internal System.Windows.Controls.TextBox RotationSpeedTextBox;
        internal System.Windows.Controls.TextBox MaxIntrude;
        internal System.Windows.Controls.TextBox MaxExtrude;
        internal System.Windows.Controls.TextBox MaxTranslationBuccal;
        internal System.Windows.Controls.TextBox MaxTranslationLingual;
        internal System.Windows.Controls.TextBox MaxTranslationMesial;
        internal System.Windows.Controls.TextBox MaxTranslationDistal;
        internal System.Windows.Controls.TextBox MaxRotationMesial;
        internal System.Windows.Controls.TextBox MaxRotationDistal;
        internal System.Windows.Controls.TextBox MaxAngulationMesial;
        internal System.Windows.Controls.TextBox MaxAngulationDistal;
        internal System.Windows.Controls.TextBox MaxInclinationBucal;
        internal System.Windows.Controls.TextBox MaxInclinationLingual;
        internal System.Windows.Controls.Button SetToothSpeedButton;
        internal System.Windows.Controls.Button CancelSetToothSpeedButton;
        internal System.Windows.Controls.Grid PatientImageHover;
        internal System.Windows.Controls.Grid AttachmentOptionsBorderGrid;
        internal System.Windows.Controls.Button TestAttachmentOptionsBn;
        internal System.Windows.Controls.Border AttachmentOptionsBorder;
        internal System.Windows.Controls.Expander AttachmentOptionsExpander;
        internal System.Windows.Controls.Grid AttachmentOptionsViewportGrid;
        internal HelixToolkit.Wpf.HelixViewport3D AttachmentOptionsAViewport;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AcceptOptionABn;
        internal HelixToolkit.Wpf.HelixViewport3D AttachmentOptionsBViewport;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AcceptOptionBBn;
        internal HelixToolkit.Wpf.HelixViewport3D AttachmentOptionsCViewport;
        internal DalreMex.CustomUIs.GalronexToolBarCanvasButton AcceptOptionCBn;
        internal System.Windows.Controls.Border IPROldWarning;
        internal System.Windows.Controls.Border IPRWelteraDoctorWarning;
        internal System.Windows.Controls.Border SavedBorder;
        internal System.Windows.Controls.Grid ViewWheelGrid;
        internal DalreMex.CustomUIs.ViewWheel Wheel;
        internal System.Windows.Controls.Border ToothObjectivesTableBorder;
        internal DalreMex.CustomUIs.ToothObjectivesTable ToothObjectivesTable;
        internal System.Windows.Controls.Border VersionsBorder;
        internal System.Windows.Controls.Expander VersionsExpander;
        internal System.Windows.Controls.StackPanel RevisionsStackPanel;
        internal System.Windows.Controls.Border GrayedOutBorder;
        internal System.Windows.Controls.Grid winGrid;
        internal System.Windows.Controls.ToolBar toolBar;
        internal System.Windows.Controls.Image LogoImage;
        internal System.Windows.Controls.Button RightViewBN;
        internal System.Windows.Controls.Button FrontViewBN;
        internal System.Windows.Controls.Image TopMenuFrontImage;
        internal System.Windows.Controls.Button LeftViewBN;
        internal System.Windows.Controls.Button UpperViewBN;
        internal System.Windows.Controls.Button LowerViewBN;
        internal System.Windows.Controls.Button ReportButton;
        internal System.Windows.Controls.Image TopMenuReportImage;
        internal System.Windows.Controls.Button FiveViewsButton;
        internal System.Windows.Controls.Image TopMenuGalleryImage;
        internal System.Windows.Controls.Separator Sep1;
        internal System.Windows.Controls.Button SaveButton;
        internal System.Windows.Controls.Image TopMenuSaveImageImage;
        internal System.Windows.Controls.Button PrintButton;
        internal System.Windows.Controls.Image TopMenuPrintImage;
        internal System.Windows.Controls.Separator Sep2;
        internal System.Windows.Controls.Primitives.ToggleButton ToggleButton;
        internal System.Windows.Controls.Button AngulationViewBn;
        internal System.Windows.Controls.Button TorqueViewBn;
        internal System.Windows.Controls.Button RotationViewBn;
        internal System.Windows.Controls.Button ShowAxisBn;
        internal System.Windows.Controls.Image TopMenuShowAxisImage;
        internal System.Windows.Controls.Button SaveToothAxisBn;
        internal System.Windows.Controls.Button ModifyArchForm;
        internal System.Windows.Controls.Image TopMenuModifyArchImage;
        internal System.Windows.Controls.Button SideBySideBn;
        internal System.Windows.Controls.Image TopMenuSideBySideImage;
        internal System.Windows.Controls.Separator Sep4;
        internal System.Windows.Controls.Button ExportPostTxBn;
        internal System.Windows.Controls.Image TopMenuExportImage;
        internal System.Windows.Controls.Button SaveNotes;
        internal System.Windows.Controls.Image TopMenuSaveImage;
        internal System.Windows.Controls.Separator SetupSeparator;
        internal System.Windows.Controls.Button UnextractTeethBn;
        internal System.Windows.Controls.Button SelectArchWireFormBn;
        internal System.Windows.Controls.Button ImportBracketsfromRxBn;
        internal System.Windows.Controls.Button EditSectionsBn;
        internal System.Windows.Controls.Button AddSectionBn;
        internal System.Windows.Controls.Image TopMenuAddImage;
        internal System.Windows.Controls.Button DeleteSectionBn;
        internal System.Windows.Controls.Image TopMenuDeleteImage;
        internal System.Windows.Controls.Separator Sep6;
        internal System.Windows.Controls.Button CaseInformationbn;
        internal System.Windows.Controls.Image TopMenuInfoImage;
        internal System.Windows.Controls.Button SendVideoBtn;
        internal System.Windows.Controls.Image TopMenuVideoExportImag;
        internal System.Windows.Controls.Button VideoExportbn;
        internal System.Windows.Controls.Image TopMenuVideoExportImage;
        internal System.Windows.Controls.Button SplitBn;
        internal System.Windows.Controls.StackPanel TestSP;
        internal System.Windows.Controls.Button TestButton_Copy1;
        internal System.Windows.Controls.Button TestButton_Copy4;
        internal System.Windows.Controls.Button TestButton_Copy5;
        internal System.Windows.Controls.Button TestButton_Copy8;
        internal System.Windows.Controls.Button TestButton_Copy9;
        internal System.Windows.Controls.Button RefreshGumSection;
        internal System.Windows.Controls.Button LoadNumberPlane;
        internal System.Windows.Controls.Button ColorButton;
        internal System.Windows.Controls.Button TestButton3;
        internal System.Windows.Controls.Button RemoveSection;
        internal System.Windows.Controls.Button TestBracketColorButton;
        internal System.Windows.Controls.StackPanel AdminPanel;
        internal System.Windows.Controls.Button SaveBracketTorqueBn;
        internal System.Windows.Controls.Button SetToothReferenceBn;
        internal System.Windows.Controls.Button ResetTorqueBn;
        internal System.Windows.Controls.Button ShowTorqueBn;
        internal System.Windows.Controls.Button ShowRxBn;
        internal System.Windows.Controls.Button TestButton;
        internal System.Windows.Controls.Button LoadWirePointsBn;
        internal System.Windows.Controls.Button TestButton_Copy;
        internal System.Windows.Controls.Button CleanScreenBn;
        internal System.Windows.Controls.Button RemoveBasesBn;
        internal System.Windows.Controls.Button SaveAlb;
        internal System.Windows.Controls.Button TestButton_Copy7;
        internal System.Windows.Controls.Button FixSmileCheckAttachmentBn;
        internal System.Windows.Controls.Button SaveBracketPosition;
        internal System.Windows.Controls.Button DownloadBracketPointsBn;
        internal System.Windows.Controls.Button ShowPrintModelBn;
        internal System.Windows.Controls.Button PonticBn;
        internal System.Windows.Controls.Button ExportBn;
        internal System.Windows.Controls.Button CutRootsButton;
        internal System.Windows.Controls.Button SaveRootsButton;
        internal System.Windows.Controls.Button SaveNumberPlane;
        internal System.Windows.Controls.Button ApplyTorqueBn;
        internal System.Windows.Controls.Button ResetToothAxisBn;
        internal System.Windows.Controls.StackPanel AdminPanel2;
        internal System.Windows.Controls.Button CutBasesBn;
        internal System.Windows.Controls.Button TagBasesBn;
        internal System.Windows.Controls.Button ExportAlignersBn;
        internal System.Windows.Controls.Button StripReportBn;
        internal System.Windows.Controls.Button DisableIPRBn;
        internal System.Windows.Controls.Button SetAttachemntOnBn;
        internal System.Windows.Controls.Button LoadPatientPhotoBn;
        internal System.Windows.Controls.Button ScalePhotoUpBn;
        internal System.Windows.Controls.Button ScalePhotoDownBn;
        internal System.Windows.Controls.Button HidePhotoManipulatorBn;
        internal System.Windows.Controls.Button DeleteRevisionBn;
        internal System.Windows.Controls.Button ExpandJigsBn;
        internal System.Windows.Controls.Button TestBn;
        internal System.Windows.Controls.StackPanel AdminPanel3;
        internal System.Windows.Controls.Button AttachmentEditorBn;
        internal System.Windows.Controls.Button DownloadMarkerPointsBn;
        internal System.Windows.Controls.Button SurfaceAttachmentBtn;
        internal System.Windows.Controls.Button CreateSfxButton;
        internal System.Windows.Controls.Button Import3ShapeButton;
        internal System.Windows.Controls.Button ConvertToAlignerBn;
        internal System.Windows.Controls.Button ConvertToIDbBn;
        internal System.Windows.Controls.Button RefreshTrimLine;
        internal System.Windows.Controls.Button ClearTrimLine;
        internal System.Windows.Controls.Button RemoveTagBooleanBn;
        internal System.Windows.Controls.Button ShowContourBn;
        internal System.Windows.Controls.Button ExportScreenBn;
        internal System.Windows.Controls.Button ExportScreenObjBn;
        internal System.Windows.Controls.Button TagToothBn;
        internal System.Windows.Controls.Button ShowBaseTest;
        internal System.Windows.Controls.StackPanel AdminPanel4;
        internal System.Windows.Controls.Button ApplyAllBrackets;
        internal System.Windows.Controls.Button ReplaceBracketsWithDots;
        internal System.Windows.Controls.Button OriginalBracket;
        internal System.Windows.Controls.Button ReloadRevision;
        internal System.Windows.Controls.Button MissingTeethInRevision;
        internal System.Windows.Controls.Button FixMissingTeethInRevision;
        internal System.Windows.Controls.Button TestTableOfMovements;
        internal System.Windows.Controls.Button ExportTrimlineBnOld;
        internal System.Windows.Controls.Button ExportTrimlineBnNew;
        internal System.Windows.Controls.Button CleanIPR;
        internal System.Windows.Controls.StackPanel AdminPanel5;
        internal System.Windows.Controls.Button BestSmileBar;
        internal System.Windows.Controls.Button CloseApp;
        internal System.Windows.Controls.Button OrientationModeBn;
        internal System.Windows.Controls.Button OrientCBCTBn;
        internal System.Windows.Controls.Button ClearCBCTOrientationPointsBn;
        internal System.Windows.Controls.Button ClearToothOrientationPointsBn;
        internal System.Windows.Controls.Button BoneOriginalTransformationBn;
        internal System.Windows.Controls.Button EditCbct;
        internal System.Windows.Controls.Button ImportCBCTBone;
        internal System.Windows.Controls.Button ImportCBCTRoot;
        internal System.Windows.Controls.Button SaveCbct;
        internal System.Windows.Controls.Grid GalronexMainGrid;
        internal System.Windows.Controls.Grid ApprovePanel;
        internal System.Windows.Controls.StackPanel ChangesPanel;
        internal System.Windows.Controls.StackPanel LeftPanel;
        internal AproveControl ApprovePanel1;
        internal ReviseSetup ReviseSetupControl;
        internal System.Windows.Controls.Grid ViewportGrid;
        internal System.Windows.Controls.RowDefinition CamerasPanelGrid;
        internal System.Windows.Controls.Grid VewportGrids;
        internal System.Windows.Controls.Grid Viewport1Grid;
        internal System.Windows.Shapes.Ellipse ell1;
        internal System.Windows.Controls.TextBlock LeftVpText;
        internal System.Windows.Controls.TextBox tbPosition;
        internal System.Windows.Controls.TextBox tbLookDirection;
        internal System.Windows.Controls.TextBox tbLookup;
        internal System.Windows.Controls.Button btnRefreshPosition;
        internal System.Windows.Controls.Label currentPos;
        internal System.Windows.Controls.Label currentDir;
        internal System.Windows.Controls.Label currentLu;
        internal System.Windows.Controls.Label currentWidth;
        internal System.Windows.Controls.Grid SideBySadeStackPanel;
        internal System.Windows.Controls.TextBlock RightVpText;
        internal System.Windows.Controls.StackPanel AlignerStatusPanel;
        internal System.Windows.Controls.Border SelectedToothNumbersBorder;
        internal System.Windows.Controls.TextBlock SelectedToothTextTb;
        internal System.Windows.Controls.TextBlock SelectedToothTb;
        internal System.Windows.Controls.TextBlock SelectedToothSpeedTb;
        internal System.Windows.Controls.TextBlock SelectedToothTranslationSpeedTb;
        internal System.Windows.Controls.TextBlock SelectedToothRotationSpeedTb;
        internal System.Windows.Controls.TextBlock SelectedToothRotationTb;
        internal System.Windows.Controls.TextBlock SelectedToothAngulationTb;
        internal System.Windows.Controls.TextBlock SelectedToothTorqqueTb;
        internal System.Windows.Controls.TextBlock SelectedToothLastAlignerSpeedTb;
        internal System.Windows.Controls.TextBlock UpperMaxSpeedTb;
        internal System.Windows.Controls.TextBlock LowerMaxSpeedTb;
        internal System.Windows.Controls.TextBlock UpperArchAlignersTb;
        internal System.Windows.Controls.TextBlock LowerArchAlignersTb;
        internal System.Windows.Controls.StackPanel IPRPanel;
        internal System.Windows.Controls.Border IprAtSectionBorder;
        internal System.Windows.Controls.TextBlock IPRSectionsAtTb;
        internal System.Windows.Controls.TextBlock IPRText;
        internal System.Windows.Controls.StackPanel BoltonPanel;
        internal System.Windows.Controls.TextBox TBMaxillaTotal;
        internal System.Windows.Controls.TextBox TBMandibleTotal;
        internal System.Windows.Controls.TextBox TBDiscrepancyTotal;
        internal System.Windows.Controls.TextBox TBCaseRatioTotal;
        internal System.Windows.Controls.TextBox TBIdealRatioTotal;
        internal System.Windows.Controls.TextBox TBMaxillaAnterior;
        internal System.Windows.Controls.TextBox TBMandibleAnterior;
        internal System.Windows.Controls.TextBox TBDiscrepancyAnterior;
        internal System.Windows.Controls.TextBox TBCaseRatioAnterior;
        internal System.Windows.Controls.TextBox TBIdealRatioAnterior;
        internal System.Windows.Controls.Grid MoreInfoPanel;
        internal System.Windows.Controls.Grid CamerasPanel;
        internal System.Windows.Controls.Grid SideViewGrid;
        internal System.Windows.Controls.Button ToothUpSideViewBn;
        internal System.Windows.Controls.Button ToothDownSideViewBn;
        internal System.Windows.Controls.Grid FrontViewGrid;
        internal System.Windows.Controls.Button DeleteBracketBn;
        internal System.Windows.Controls.Button ToothUpBn;
        internal System.Windows.Controls.Button PenetrateLessBn;
        internal System.Windows.Controls.Button ToothLeftBn;
        internal System.Windows.Controls.Button ToothRightBn;
        internal System.Windows.Controls.Button ToothDownBn;
        internal System.Windows.Controls.Button PenetrateMoreBn;
        internal System.Windows.Controls.Button ToothRotateLeftBn;
        internal System.Windows.Controls.Button ToothRotateRightBn;
        internal System.Windows.Controls.Button ReapplyBracketBn;
        internal System.Windows.Controls.Button ScaleXBn;
        internal System.Windows.Controls.Button ScaleYBn;
        internal System.Windows.Controls.Button ScaleZBn;
        internal System.Windows.Controls.Grid OcclusalViewGrid;
        internal System.Windows.Controls.Button ToothLeftOcclusalBn;
        internal System.Windows.Controls.Button ToothRightOcclusalViewBn;
        internal System.Windows.Controls.DockPanel StatusDock;
        internal System.Windows.Controls.Primitives.StatusBar StatusBar1;
        internal System.Windows.Controls.TextBlock StatusTb;
        internal System.Windows.Controls.ProgressBar LoadingProgressBar;
        internal System.Windows.Controls.StackPanel StatusPanel;
        internal System.Windows.Controls.Button PreBn;
        internal FontAwesome.WPF.ImageAwesome PreImage;
        internal System.Windows.Controls.Button BeforeSectionBn;
        internal FontAwesome.WPF.ImageAwesome BeforeSectionImage;
        internal System.Windows.Controls.Button PlayButton;
        internal FontAwesome.WPF.ImageAwesome PlayImage;
        internal System.Windows.Controls.Button AfterSectionBn;
        internal FontAwesome.WPF.ImageAwesome AfterSectionImage;
        internal System.Windows.Controls.Button DSMBn;
        internal System.Windows.Controls.Button PostBn;
        internal FontAwesome.WPF.ImageAwesome PostImage;
        internal System.Windows.Controls.StackPanel SectionPanel;
        internal System.Windows.Controls.TextBlock SectionsTb;
        internal System.Windows.Controls.Border controlsBorder;
        internal System.Windows.Controls.Grid controlsPanel;
        internal View3DControl View3DControl1;
        internal System.Windows.Controls.StackPanel SetupRevisionPanel;
        internal System.Windows.Controls.TextBlock SetupRevisionLabel;
        internal System.Windows.Controls.Slider VersionSlider;
        internal System.Windows.Controls.TextBlock SelectedVersionTB;
        internal OptionsControl control;
        internal System.Windows.Controls.StackPanel PatientImagesStackPanelGeneral;
        internal System.Windows.Controls.StackPanel PatientImagesStackPanel;
        internal System.Windows.Controls.GroupBox PatientImagesGroupbox;
        internal System.Windows.Controls.Button OpenCollapsePicturesBn;
        internal FontAwesome.WPF.ImageAwesome OpenCollapseIcon;
        internal System.Windows.Controls.StackPanel NotesPanel;
        internal NotesWindow LabNotesWn;
        internal NotesWindow DoctorNotesWn;
        internal NotesWindow RevisionNotesWn;
        internal System.Windows.Controls.Grid SelectedToothViewsGrid;
        internal System.Windows.Controls.TextBlock SelectedToothViewsTb;
        internal System.Windows.Controls.Button TorqueBn;
        internal System.Windows.Controls.Button RotationBn;
        internal System.Windows.Controls.Button AngulationBn;
        internal System.Windows.Controls.StackPanel CbctControls;
        internal System.Windows.Controls.Button CbctStepRotateNeg;
        internal System.Windows.Controls.Button CbctRotateX90;
        internal System.Windows.Controls.Button CbctRotateY90;
        internal System.Windows.Controls.Button CbctRotateZ90;
        internal System.Windows.Controls.Button CbctStepRotatepos;
        internal System.Windows.Controls.Slider SliderCrossView;
        internal System.Windows.Shapes.Line RefLine;
        internal System.Windows.Controls.Grid Galronex5ViewsGrid;
        internal System.Windows.Controls.Grid UpperSp;
        internal System.Windows.Controls.Grid LowerSp;
        internal System.Windows.Controls.Grid FiveViewsLowerGrid;
        internal System.Windows.Controls.Grid LowerLeftSp;
        internal System.Windows.Controls.Grid LowerCernterSp;
        internal System.Windows.Controls.Grid LowerRightSp;
        internal System.Windows.Controls.Grid MainGrid;
        internal System.Windows.Controls.Grid mainGrid;
        internal System.Windows.Controls.Border OBOJBorder;
        internal OBOJMeasures ByteMeasures;
        internal System.Windows.Controls.Grid MainVPGrid;
        internal System.Windows.Controls.Canvas mainCanvas;
        internal System.Windows.Controls.Border MainBorder;
        internal System.Windows.Controls.StackPanel MainBorderSp;
        internal System.Windows.Controls.TextBlock SelectedDetailsTb;
        internal CustomViewPort CustomViewPortToothView;
        internal System.Windows.Controls.Button Button6;
        internal System.Windows.Controls.StackPanel mainPanel;
        internal System.Windows.Controls.StackPanel lowerPanel;
        internal ReportsBox reportsBox;

        #endregion Controls
    }
}

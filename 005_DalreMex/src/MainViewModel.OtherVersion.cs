// Methods from another version of the program (file pipeline), kept for reference, out of the build (see README). The project file leaves it out (NotYetBuilt).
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
using System.ComponentModel;
using System.Text;
using DalreMex.Helpers;
using GarroTor;
using TorviLio;
using static DalreMex.MainWindow;

namespace DalreMex
{
    public partial class MainViewModel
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
                    var idString = (bracket.ParentTheModel.Arch == Arches.Upper ? 2 : 1).ToString() + bracket.BracketIdIndex.ToString();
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
                            ModelType = ModelTypes.Bracket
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
                        if (model.ModelType == ModelTypes.Tooth)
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
}

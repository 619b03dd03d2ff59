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

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// Builds one WPF model from a g3 mesh. Triangle indices are copied as they are, so they
        /// only line up with the positions when the mesh is compact (vertex ids 0..n-1 with no
        /// gaps).
        /// </summary>
        public static Model3DGroup CreateContent(g3.DMesh3 g3Mesh)
        {
            var content = new Model3DGroup();

            // Extract positions and triangles from the g3 mesh.
            var positions = g3Mesh.Vertices().Select(v => new System.Windows.Media.Media3D.Point3D(v.x, v.y, v.z));
            var triangles = g3Mesh.Triangles().Select(f => new[] { f.a, f.b, f.c });

            // Create mesh.
            var geometry = new MeshGeometry3D();

            // Positions must be added in the order Vertices() yields them, because the triangle
            // ids below refer to that order.
            geometry.Positions.AddRange(positions);
            geometry.TriangleIndices.AddRange(triangles.SelectMany(x => x));

            var model = new GeometryModel3D { Geometry = geometry, Material = Materials.ToothNormal };
            content.Children.Add(model);

            return content;
        }

        public void LoadWire(WireData wireData, string setupName = "Setup 1")
        {
            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            // Any wire whose name does not contain "Upper" is placed on the lower arch.
            var arch = wireData.Name.Contains("Upper") ? Arches.UpperArch : Arches.LowerArch;
            var tm = new TheModelBuilder(arch + "Wire", arch, ModelTypes.Wire);
            var wire = new WireArcadVisual3D(0, tm.TheModel, mainWindow.ViewPort1, null, arch);

            // A wire with a setup list is loaded from the named setup. Otherwise it is loaded from
            // its single set of values.
            if (wireData.SetupList != null)
                wire.LoadManipulatorsFromArchWireData(wireData.SetupList[setupName]);
            else
                wire.LoadManipulatorsFromArchWireData(wireData.WireDataValues);

            // Both edit modes are turned off after the visual is added, so the new wire opens in
            // view mode.
            AddArcadVisual(tm.AddVisualGetFinalTheModel(wire));
            wire.ArcadViewPort.WirePlaneEditMode.IsChecked = false;
            wire.ArcadViewPort.ArchWireEditMode.IsChecked = false;
            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            mainWindow.ViewPort1.ShowWire_Checked(null, null);
        }

        public List<WireData> WireData { get; set; }

        /// <summary>
        /// Reloads a wire saved by SaveWire and lifts it in Z to sit on the brackets. Returns
        /// quietly if the file does not exist.
        /// </summary>
        public void LoadWirePoints(Arches arch, String fileName)
        {
            var s = fileName;
            if (!File.Exists(s))
                return;

            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            // The old wire of this arch is removed before the new one is built, so each arch shows
            // only one wire.
            RemoveWires(arch);
            mainWindow.ViewPort1.WirePlaneEditMode.IsChecked = false;

            StreamReader sr = new StreamReader(s);
            var wireData = JsonConvert.DeserializeObject<WireData>(sr.ReadToEnd());
            sr.Close();
            sr.Dispose();

            TheModelBuilder tm = new TheModelBuilder(arch + "Wire", arch, ModelTypes.Wire);
            var wire = new WireArcadVisual3D(0, tm.TheModel, mainWindow.ViewPort1, null, arch);
            // SaveWire writes both arches into the UpperWire slot, so this slot is read for either
            // arch.
            wire.LoadManipulatorsFromArchWireData(wireData.UpperWire);
            AddArcadVisual(tm.AddVisualGetFinalTheModel(wire));

            // Update runs before any transforms are read, so the bracket positions used below are
            // current.
            Update(false);

            // The highest left manipulator (largest Z) is the reference point. First() throws if
            // the file has no left manipulators.
            var pMax = wireData.UpperWire.LeftManipulators.OrderByDescending(p => p.Z).First();

            // Uses the bracket on the lowest-indexed tooth of this arch. First() throws if this
            // arch has no teeth loaded.
            var toothB = AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch).OrderBy(p => p.ToothIdIndex).First()
                .MyBracket;
            // Without a bracket on that tooth, the wire keeps its saved height.
            if (toothB == null)
                return;
            var comp_transform = toothB.GetFinalTransform3D().Transform(toothB.BracketPoints.WingPoint1);

            // Example: the wing point is at Z 12.5 and the highest manipulator is at Z 10, so the
            // wire plane is moved up by 2.5.
            var difZ = comp_transform.Z - pMax.Z;

            wire.Plane.Transform = new TranslateTransform3D(0, 0, difZ);
            // Called by hand so the manipulators and wire curve follow the new plane transform.
            wire.Manipulator_Transform3DTransformed(null, null);
        }

        internal void UndoIsolation()
        {
            foreach (var arcadVisual3D in AllVisuals)
            {
                arcadVisual3D.IsHidden = false;
                arcadVisual3D.Show();
            }
        }

        /// <summary>
        /// Removes this arch's wire and other non-tooth, non-bracket visuals from the arch group.
        /// Their models are also dropped from FileList.
        /// </summary>
        public void RemoveWires(Arches arch)
        {
            var oArch = arch == Arches.UpperArch ? UpperModel : LowerModel;
            // Teeth and brackets are never in this list unless they are ArcadVisual3D. Children
            // that belong to the other arch stay in the group.
            var removelist =
                oArch.Children.Where(p => p is ArcadVisual3D ||
                    !(p is BracketArcadVisual3D) && !(p is ToothArcadVisual3D))
                    .ToList();
            Transform3D oldPlaneTransform = null;
            foreach (var visual3D in removelist)
            {
                var arcadVisual3D = visual3D as ArcadVisual3D;
                if (arcadVisual3D != null)
                {
                    if (visual3D is WireArcadVisual3D && oldPlaneTransform == null)
                        oldPlaneTransform = (visual3D as WireArcadVisual3D).Plane.Transform;
                    // Only visuals of the requested arch are unregistered and disposed. The other
                    // arch's visuals fall through to the continue below.
                    if (arcadVisual3D.ParentTheModel.Arch == arch)
                    {
                        FileList.Models.Remove(arcadVisual3D.ParentTheModel);
                        var disposable = visual3D as IDisposable;
                        disposable?.Dispose();
                    }
                    if (arcadVisual3D.ParentTheModel.Arch != arch)
                        continue;
                }
                oArch.Children.Remove(visual3D);
            }
            // This second pass covers wire visuals that are not children of the arch group. It
            // disposes wire visuals of both arches, but only drops the model of the requested
            // arch.
            var removalList = AllVisuals.Where(p => p is ArcadVisual3D && p.ParentTheModel.Type == ModelTypes.Wire).ToList();
            foreach (var t in removalList)
            {
                if (t is WireArcadVisual3D && oldPlaneTransform == null)
                    oldPlaneTransform = (t as WireArcadVisual3D).Plane.Transform;
                if (t.ParentTheModel.Arch == arch)
                    FileList.Models.Remove(t.ParentTheModel);
                var disposable = t as IDisposable;
                disposable?.Dispose();
            }
        }

        /// <summary>
        /// Writes the first wire of the arch as JSON to
        /// "&lt;temp&gt;\AViewer\&lt;caseid&gt;\WirePoints&lt;arch&gt;.txt". The case folder must
        /// already exist. Does nothing if the arch has no wire.
        /// </summary>
        public void SaveWire(Arches arch)
        {
            var wire = AllVisuals.OfType<WireArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == arch);
            if (wire == null)
                return;
            var wireData = new WireData()
            {
                Name = "WirePoints" + arch,
                UpperWire = new ArchWireData()
                {
                    LeftManipulators = wire.LeftManipulators.Select(p => p.OriginalTransformCenter),
                    RightManipulators = wire.RightManipulators.Select(p => p.OriginalTransformCenter),
                    PlaneTransform = wire.Plane.Transform.Value
                }
            };

            string output = JsonConvert.SerializeObject(wireData);
            StreamWriter sw = new StreamWriter(Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + wireData.Name + ".txt");
            sw.Write(output);
            sw.Close();
        }

        /// <summary>
        /// Jumps to step 100 before aligning, so every bracket is aligned in that state. Torque is
        /// applied after alignment, and only when full alignment is used.
        /// </summary>
        public void AlignAllTeethToWire(bool onlyBrackets, bool attachToPointOnly = false)
        {
            MoveTo(100);
            foreach (var currentToothVisual3D in Tooths.Where(item => item.MyBracket != null))
            {
                currentToothVisual3D.MyBracket.AlignToWire(onlyBrackets, attachToPointOnly);
                if (!attachToPointOnly)
                    currentToothVisual3D.MyBracket.ApplyTorque();
            }
        }

        public void ApplyTorque()
        {
            MoveTo(100);
            foreach (var currentToothVisual3D in Brackets)
                currentToothVisual3D.ApplyTorque();
        }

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

        /// <summary>
        /// Links both sides so each object can reach the other. Does nothing if either one is null.
        /// </summary>
        public void CoupleToothAndBracket(ToothArcadVisual3D tooth, BracketArcadVisual3D bracket)
        {
            if (tooth == null || bracket == null)
                return;
            tooth._myBracket = bracket;
            bracket._myTooth = tooth;
            tooth.Show();
            bracket.Show();
            bracket.Coupled = true;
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

        /// <summary>
        /// Cuts both teeth with the two faces of the stripper box. Each tooth starts again from its
        /// pre-strip state. Returns stripValue unchanged.
        /// </summary>
        public double StripTeeth(Stripper stripper, double stripValue, bool minimalStrip)
        {
            // The original geometry is captured only once, the first time a tooth is stripped, so
            // repeated strips never overwrite it.
            if (stripper.Tooth1.OriginalGeometry == null)
                stripper.Tooth1.OriginalGeometry = stripper.Tooth1.Content.ToGeometryModel3D().Geometry;
            if (stripper.Tooth2.OriginalGeometry == null)
                stripper.Tooth2.OriginalGeometry = stripper.Tooth2.Content.ToGeometryModel3D().Geometry;
            stripper.Tooth1.StrippedGeometry = null;
            stripper.Tooth1.StripStage = -1;
            stripper.Tooth2.StrippedGeometry = null;
            stripper.Tooth2.StripStage = -1;
            // The box is resized first, because Size is read below to place the two cut planes.
            stripper.ChangeBoxSize(stripValue);
            Vector3D vec = new Vector3D(1, 0, 0);
            vec = stripper.Visual3D.Transform.Transform(vec);
            // Cut planes sit at Center.X plus and minus Size/2 in the box's local X, moved into
            // world space. Example: centre X 0 and size 0.5 give planes at +0.25 and -0.25.
            Point3D cpos = stripper.Visual3D.Transform.Transform(new Point3D(stripper.Center.X + stripper.Size / 2.0, stripper.Center.Y, stripper.Center.Z));
            // The tooth on the right side gets the +X face and the other tooth gets the -X face.
            // Each tooth is cut only by the face toward its neighbour.
            Strip(stripper.Tooth1.IsRightSideOf(stripper.Tooth2) ? stripper.Tooth1 : stripper.Tooth2, cpos, vec, minimalStrip);
            vec = new Vector3D(-1, 0, 0);
            vec = stripper.Visual3D.Transform.Transform(vec);
            cpos = stripper.Visual3D.Transform.Transform(new Point3D(stripper.Center.X - stripper.Size / 2.0, stripper.Center.Y, stripper.Center.Z));
            Strip(stripper.Tooth1.IsRightSideOf(stripper.Tooth2) ? stripper.Tooth2 : stripper.Tooth1, cpos, vec, minimalStrip);
            return stripValue;
        }

        /// <summary>
        /// Cuts one tooth by a world-space plane. The mesh is moved to world space, cut, then moved
        /// back with the inverse transform so it stays in the tooth's local frame.
        /// </summary>
        private void Strip(ToothArcadVisual3D tooth, Point3D center, Vector3D vector, bool minimalStrip)
        {
            try
            {
                // A backup of the geometry is taken once, before the first cut.
                if (tooth.BackupGeometry == null)
                    tooth.BackupGeometry = tooth.Content.ToGeometryModel3D().Geometry;
                MeshGeometry3D meshgeo;
                // A full strip cuts the visible mesh. A minimal strip only cuts a fresh copy of
                // the backed-up contact mesh and leaves the displayed tooth as it is.
                if (!minimalStrip)
                    meshgeo = tooth.Geometry;
                else
                {
                    tooth.ContactPositions = new MeshGeometry3D
                    {
                        Positions = new Point3DCollection(tooth.ContactPositionsBk.Positions),
                        TriangleIndices = new Int32Collection(tooth.ContactPositionsBk.TriangleIndices)
                    };
                    meshgeo = tooth.ContactPositions;
                }
                var geo = Visual3DHelper.TransformGeometry(meshgeo.Positions.ToList(), tooth.GetFinalTransform3D());
                // Positions alone are transformed, so the triangle indices and normals are copied
                // back onto the new geometry.
                geo.Geometry.ToMeshGeometry3D().TriangleIndices = meshgeo.TriangleIndices;
                geo.Geometry.ToMeshGeometry3D().Normals = meshgeo.Normals;
                var cutGeo = MeshGeometryHelper.Cut(geo.Geometry.ToMeshGeometry3D(), center, vector);
                var newGeo = GarroTor.GarroTors.MeshPlaneCut(cutGeo, geo.Geometry.ToMeshGeometry3D(), new Plane3D(center, vector));
                geo = Visual3DHelper.TransformGeometry(newGeo.Positions.ToList(), tooth.GetFinalTransform3D().Inverse);
                geo.Geometry.ToMeshGeometry3D().TriangleIndices = newGeo.TriangleIndices;
                geo.Geometry.ToMeshGeometry3D().Normals = newGeo.Normals;
                if (!minimalStrip)
                {
                    tooth.Content.ToGeometryModel3D().Geometry = geo.Geometry.ToMeshGeometry3D();
                    tooth.StrippedGeometry = geo.Geometry.ToMeshGeometry3D();
                    tooth.StripStage = ModelStatus.Section;
                }
                tooth.ContactPositions = geo.Geometry.ToMeshGeometry3D();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Places a 0.5-wide box between the closest ends of two teeth and attaches a manipulator
        /// to it. Returns null if either tooth has no axis transform.
        /// </summary>
        public Stripper AddStripper(ToothArcadVisual3D tooth1, ToothArcadVisual3D tooth2, Point3D? savedCenter)
        {
            var meshBuilder = new MeshBuilder();
            var axisTransform3D = tooth1.GetAxisTransform3D();
            if (axisTransform3D == null)
                return null;
            // Points are brought into each tooth's axis frame, so Z runs along the tooth axis and
            // the lowest and highest Z are its two ends.
            var tt1 = Visual3DHelper.TransformGeometry(tooth1.Geometry.Positions.ToList(),
                axisTransform3D.Inverse).Geometry.ToMeshGeometry3D().Positions;
            var axisTransform3D1 = tooth2.GetAxisTransform3D();
            if (axisTransform3D1 == null)
                return null;
            var tt2 = Visual3DHelper.TransformGeometry(tooth2.Geometry.Positions.ToList(),
                axisTransform3D1.Inverse).Geometry.ToMeshGeometry3D().Positions;

            var p11 = tooth1.GetFinalTransform3D().Transform(axisTransform3D.Transform(tt1.OrderBy(p => p.Z).First()));
            var p12 = tooth1.GetFinalTransform3D().Transform(axisTransform3D.Transform(tt1.OrderByDescending(p => p.Z).First()));

            var p21 = tooth2.GetFinalTransform3D().Transform(axisTransform3D1.Transform(tt2.OrderBy(p => p.Z).First()));
            var p22 = tooth2.GetFinalTransform3D().Transform(axisTransform3D1.Transform(tt2.OrderByDescending(p => p.Z).First()));

            // All four end pairs are compared, and the closest pair sets the contact where the box
            // goes.
            Point3D p_1 = p11;
            Point3D p_2 = p21;

            if (p11.DistanceTo(p22) < p_1.DistanceTo(p_2))
            {
                p_1 = p11;
                p_2 = p22;
            }

            if (p12.DistanceTo(p21) < p_1.DistanceTo(p_2))
            {
                p_1 = p12;
                p_2 = p21;
            }

            if (p12.DistanceTo(p22) < p_1.DistanceTo(p_2))
            {
                p_1 = p12;
                p_2 = p22;
            }

            Point3D center = p_1.GetCenterPoint3D(p_2);
            // A saved centre overrides the computed one, so a reloaded stripper comes back at its
            // old place.
            if (savedCenter != null)
                center = savedCenter.Value;

            // The box is 0.5 thick along X, which is the strip direction, and 10 by 10 across.
            // StripTeeth uses this X axis as the cut normal.
            meshBuilder.AddBox(center, 0.5, 10, 10);

            var modelVisual30 = meshBuilder.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.AliceBlue, 0.3));

            mainWindow.ViewPort1.CuttingPlaneChildrens.Add(modelVisual30);

            // Y translation is turned off, so the box can only be moved in X and Z plus rotated.
            var manipulator = new CombinedManipulator(modelVisual30.Content, true, false, true, true, true, true, 1)
            {
                CanTranslateY = false,
                TargetTransform = modelVisual30.Transform,
                Pivot = center,
                Diameter = 10,
                InnerDiameter = 8,
                Position = center
            };
            manipulator.translateXManipulator.Length = 10;
            manipulator.translateYManipulator.Length = 10;
            manipulator.translateZManipulator.Length = 10;

            manipulator.translateXManipulator.Diameter = 0.5;
            manipulator.translateYManipulator.Diameter = 0.5;
            manipulator.translateZManipulator.Diameter = 0.5;

            manipulator.Bind(modelVisual30);
            mainWindow.ViewPort1.CuttingPlaneChildrens.Add(manipulator);

            var stripper = new Stripper()
            {
                Visual3D = modelVisual30,
                CombinedManipulator = manipulator,
                Size = 0.5,
                ParentVisual = mainWindow.ViewPort1.CuttingPlaneChildrens,
                Center = center,
                Tooth1 = tooth1,
                Tooth2 = tooth2
            };

            // The box is shrunk to 0.05 right after it is created, so a new stripper starts close
            // to a zero-width cut.
            stripper.ChangeBoxSize(0.05);

            Strippers.Add(stripper);
            return stripper;
        }

        /// <summary>
        /// The bracket checkbox is only ever switched on here, never hidden again.
        /// </summary>
        public void InitializeControls()
        {
            if (AllVisuals.Any(p => p is BracketArcadVisual3D))
            {
                mainWindow.control.ShowBracketsCb.Visibility = Visibility.Visible;
                ModelStatus.ShowBrackets = true;
            }
        }

        /// <summary>
        /// Print models come from the ".ver1.arc" files in the case folder. If a file is missing,
        /// the first loaded visual of that arch is used instead.
        /// </summary>
        public void LoadPrintModels()
        {
            var upperEtiPath = Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + "1 P U 0.ver1.arc";
            var lowerEtiPath = Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + "1 P L 0.ver1.arc";

            if (File.Exists(upperEtiPath))
            {
                var arcReader = new TDXMLReader();
                UpperPrintModel = arcReader.Read(upperEtiPath);
            }
            else
            {
                var fileItem = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.UpperArch);
                if (fileItem != null)
                    UpperPrintModel = fileItem.Content as Model3DGroup;
            }

            if (File.Exists(lowerEtiPath))
            {
                var arcReader = new TDXMLReader();
                LowerPrintModel = arcReader.Read(lowerEtiPath);
            }
            else
            {
                var fileItem = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.LowerArch);
                if (fileItem != null)
                    LowerPrintModel = fileItem.Content as Model3DGroup;
            }
        }

        public Model3DGroup UpperPrintModel { get; set; }
        public Model3DGroup LowerPrintModel { get; set; }

        public List<VsiVisual> VsiList { get; set; }

        public List<Stripper> Strippers { get; set; }
    }
}

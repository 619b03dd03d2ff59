/*
 * Handles wires, tooth stripping, tooth–bracket coupling, print models and case saving over the
 * view model's 3D visuals. Wires are built as WireArcadVisual3D through TheModelBuilder and
 * AddArcadVisual, and their manipulator points go to and from JSON text files through SaveWire and
 * LoadWirePoints, which clears the arch with RemoveWires first. Stripping takes two steps:
 * AddStripper places a thin box with a manipulator between two teeth and registers it in
 * Strippers, then StripTeeth cuts each tooth with one face of that box through Strip. SaveAlbFile
 * and SaveCBCTModels gather meshes from the visuals into case objects and pass them to
 * SaveCaseFileToCloud, which writes, zips and uploads them off the UI thread.
 */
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
using Microsoft.WindowsAzure.Storage.Blob;
using TorviLio;

namespace DalreMex
{
    public partial class MainViewModel : Observable
    {
        /// <summary>
        /// Turns a g3 mesh into a one-model WPF group with the tooth material. The triangle indices
        /// are g3 vertex ids used directly as positions indices, so they line up only when the mesh
        /// is compact, with no gaps in its vertex ids.
        /// </summary>
        public static Model3DGroup CreateContent(g3.DMesh3 g3Mesh)
        {
            var content = new Model3DGroup();

            // Extract positions and triangles from the g3 mesh.
            var positions = g3Mesh.Vertices().Select(v => new System.Windows.Media.Media3D.Point3D(v.x, v.y, v.z));
            // Each g3 triangle becomes three indices; SelectMany below flattens them in a, b, c
            // order, which keeps the winding.
            var triangles = g3Mesh.Triangles().Select(f => new[] { f.a, f.b, f.c });

            // Create mesh.
            var geometry = new MeshGeometry3D();

            geometry.Positions.AddRange(positions);
            geometry.TriangleIndices.AddRange(triangles.SelectMany(x => x));

            var model = new GeometryModel3D { Geometry = geometry, Material = Materials.ToothNormal };
            content.Children.Add(model);

            return content;
        }

        /// <summary>
        /// Builds a wire for the arch named in wireData, taking its points from the named setup
        /// when the data has a setup list and from WireDataValues otherwise. Any name without
        /// "Upper" counts as the lower arch.
        /// </summary>
        public void LoadWire(WireData wireData, string setupName = "Setup 1")
        {
            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            var arch = wireData.Name.Contains("Upper") ? Arches.Upper : Arches.Lower;
            var tm = new TheModelBuilder(arch + "Wire", arch, ModelTypes.Wire);
            var wire = new WireArcadVisual3D(0, tm.TheModel, mainWindow.ViewPort1, null, arch);

            // A data object carrying SetupList is read only through setupName, so the default
            // "Setup 1" has to be one of its keys.
            if (wireData.SetupList != null)
                wire.LoadManipulatorsFromArchWireData(wireData.SetupList[setupName]);
            else
                wire.LoadManipulatorsFromArchWireData(wireData.WireDataValues);

            // The visual is added only after its manipulators are loaded, so it enters the scene
            // with its final points.
            AddArcadVisual(tm.AddVisualGetFinalTheModel(wire));
            wire.ArcadViewPort.WirePlaneEditMode.IsChecked = false;
            wire.ArcadViewPort.ArchWireEditMode.IsChecked = false;
            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            // IsChecked was already true from the first line of the method, so setting it again
            // raises no Checked event in WPF; the handler is called directly so the wire is shown.
            mainWindow.ViewPort1.ShowWire_Checked(null, null);
        }

        /// <summary>
        /// Set from outside this file; no method here reads it.
        /// </summary>
        public List<WireData> WireData { get; set; }

        /// <summary>
        /// Reloads an arch's wire from a file written by SaveWire and sets its height to the arch's
        /// first bracket. A missing file returns before anything in the scene changes.
        /// </summary>
        public void LoadWirePoints(Arches arch, String fileName)
        {
            var s = fileName;
            if (!File.Exists(s))
                return;

            mainWindow.ViewPort1.ShowWire.IsChecked = true;
            // Clears the arch's present wire first, so the loaded one replaces it and is not added
            // beside it.
            RemoveWires(arch);
            mainWindow.ViewPort1.WirePlaneEditMode.IsChecked = false;

            StreamReader sr = new StreamReader(s);
            var wireData = JsonConvert.DeserializeObject<WireData>(sr.ReadToEnd());
            sr.Close();
            sr.Dispose();

            TheModelBuilder tm = new TheModelBuilder(arch + "Wire", arch, ModelTypes.Wire);
            var wire = new WireArcadVisual3D(0, tm.TheModel, mainWindow.ViewPort1, null, arch);
            // SaveWire stores the points of either arch under UpperWire, so they are read from
            // there whatever arch is being loaded.
            wire.LoadManipulatorsFromArchWireData(wireData.UpperWire);
            AddArcadVisual(tm.AddVisualGetFinalTheModel(wire));

            Update(false);

            // The left manipulator with the highest Z is the wire point that gets aligned; First
            // throws when the file has no left points.
            var pMax = wireData.UpperWire.LeftManipulators.OrderByDescending(p => p.Z).First();

            // Takes the arch's tooth with the lowest ToothIdIndex. First throws when the arch has
            // no teeth, and a tooth without a bracket ends the method with the wire at its saved
            // height.
            var toothB = AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == arch).OrderBy(p => p.ToothIdIndex).First()
                .MyBracket;
            if (toothB == null)
                return;
            // WingPoint1 of that bracket, moved into scene space by the bracket's final transform.
            var comp_transform = toothB.GetFinalTransform3D().Transform(toothB.BracketPoints.WingPoint1);

            var difZ = comp_transform.Z - pMax.Z;

            // Replaces any earlier plane transform with a pure Z shift. Example: a wing point at Z
            // 12.0 and a top wire point at Z 10.5 give difZ 1.5, so the wire rises by 1.5.
            wire.Plane.Transform = new TranslateTransform3D(0, 0, difZ);
            wire.Manipulator_Transform3DTransformed(null, null);
        }

        /// <summary>
        /// Clears IsHidden and calls Show on every visual, whatever hid it.
        /// </summary>
        internal void UndoIsolation()
        {
            foreach (var arcadVisual3D in AllVisuals)
            {
                arcadVisual3D.IsHidden = false;
                arcadVisual3D.Show();
            }
        }

        /// <summary>
        /// Removes the given arch's wire visuals and their models from the scene and from
        /// FileList.Models, disposing them when they implement IDisposable.
        /// </summary>
        public void RemoveWires(Arches arch)
        {
            var oArch = arch == Arches.Upper ? UpperModel : LowerModel;
            // A child matches when it is an ArcadVisual3D or is neither a bracket nor a tooth
            // visual.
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
                    // A matching ArcadVisual3D is dropped from FileList.Models and disposed only
                    // when its model belongs to the requested arch; one of another arch is skipped
                    // by the continue and stays in the group.
                    if (arcadVisual3D.ParentTheModel.Arch == arch)
                    {
                        FileList.Models.Remove(arcadVisual3D.ParentTheModel);
                        var disposable = visual3D as IDisposable;
                        disposable?.Dispose();
                    }
                    if (arcadVisual3D.ParentTheModel.Arch != arch)
                        continue;
                }
                // Reached by any matched child that is not an ArcadVisual3D, whatever its arch,
                // and by every ArcadVisual3D of the requested arch.
                oArch.Children.Remove(visual3D);
            }
            // This second pass covers wire visuals that are not children of the arch group. Only
            // the requested arch's wires are dropped and disposed; the other arch keeps its wire.
            var removalList = AllVisuals.Where(p => p is ArcadVisual3D && p.ParentTheModel.ModelType == ModelTypes.Wire).ToList();
            foreach (var t in removalList)
            {
                if (t is WireArcadVisual3D && oldPlaneTransform == null)
                    oldPlaneTransform = (t as WireArcadVisual3D).Plane.Transform;
                if (t.ParentTheModel.Arch == arch)
                {
                    FileList.Models.Remove(t.ParentTheModel);
                    var disposable = t as IDisposable;
                    disposable?.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the first wire of the arch as JSON to "WirePoints&lt;arch&gt;.txt" in the case's
        /// AViewer temp folder, the form LoadWirePoints reads back. It does nothing when the arch
        /// has no wire.
        /// </summary>
        public void SaveWire(Arches arch)
        {
            var wire = AllVisuals.OfType<WireArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == arch);
            if (wire == null)
                return;
            // The points of either arch go into UpperWire; the arch is carried only in Name, e.g.
            // "WirePointsLower".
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

            // The Select calls above are lazy and run here, so the points saved are the
            // manipulator centers at this moment.
            string output = JsonConvert.SerializeObject(wireData);
            StreamWriter sw = new StreamWriter(Path.GetTempPath() + "\\AViewer\\" + mainWindow.caseid + "\\" + wireData.Name + ".txt");
            sw.Write(output);
            sw.Close();
        }

        /// <summary>
        /// Aligns the bracket of every tooth that has one to the wire, then applies its torque
        /// unless only the attachment point is wanted. Teeth without a bracket are skipped.
        /// </summary>
        public void AlignAllTeethToWire(bool onlyBrackets, bool attachToPointOnly = false)
        {
            // MoveTo(100) runs before any bracket is aligned.
            MoveTo(100);
            foreach (var currentToothVisual3D in Tooths.Where(item => item.MyBracket != null))
            {
                currentToothVisual3D.MyBracket.AlignToWire(onlyBrackets, attachToPointOnly);
                if (!attachToPointOnly)
                    currentToothVisual3D.MyBracket.ApplyTorque();
            }
        }

        /// <summary>
        /// Runs MoveTo(100), then ApplyTorque on every bracket in Brackets.
        /// </summary>
        public void ApplyTorque()
        {
            MoveTo(100);
            foreach (var currentToothVisual3D in Brackets)
                currentToothVisual3D.ApplyTorque();
        }

        /// <summary>
        /// Links the tooth and bracket both ways, shows both and flags the bracket as coupled. A
        /// null argument makes the call do nothing.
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

        /// <summary>
        /// Writes the case's models back as the case file the load reads ("1 A U 0.ver1.arc": the GalronexCase JSON,
        /// one AlbFile per visual with its mesh, texture coordinates, ids, name, arch and links), zipped as the entry
        /// "1 A U 0.alb" into the case blob at the root of the case container; the case listing downloads and
        /// unpacks it back to that file. Returns false (logged) on failure.
        /// </summary>
        public async Task<bool> SaveAlbFile()
        {
            try
            {
                var files = new List<AlbFile>();
                // Only the model types LoadChilds builds visuals for, so the file loads back.
                var types = new[] { ModelTypes.Base, ModelTypes.Bracket, ModelTypes.Tooth, ModelTypes.Jig, ModelTypes.Root,
                    ModelTypes.TemporaryRoot, ModelTypes.Print, ModelTypes.PostTreatmentSetup };
                // GroupBy on Visual3D keeps one entry per visual, so a visual listed under several
                // children is written once; children with no visual are left out.
                foreach (var child in FileList.Models.Where(m => m.Models != null && types.Contains(m.ModelType))
                             .SelectMany(m => m.Models.Childrens).Where(c => c.Visual3D != null).GroupBy(c => c.Visual3D).Select(g => g.First()))
                {
                    var visual = child.Visual3D;
                    // A visual without any MeshGeometry3D in its content has no geometry to write
                    // and is skipped.
                    var mesh = FirstMesh(visual.Content);
                    if (mesh == null)
                        continue;
                    var saved = visual.ParentTheModel.ALBFile;
                    files.Add(new AlbFile
                    {
                        ParentTheModel = visual.ParentTheModel,
                        Index = visual.Index,
                        ObjectId = visual.ObjectId,
                        // An imported model is named as the readers need it: a tooth by its file ("<prefix>_<number>",
                        // TheModelBuilder), a jaw by its arch, as the load names unnamed jaws.
                        ObjectName = saved?.ObjectName ?? visual.ObjectName ?? (visual is BaseGalronexVisual3D
                            ? $"Tooth_{visual.ParentTheModel.Arch}Jaw" : visual is ToothGalronexVisual3D ? child.Name : null),
                        CatalogId = (visual as BracketGalronexVisual3D)?.CatalogId ?? saved?.CatalogId,
                        // Tooth -> its bracket, bracket -> its tooth, jig -> its bracket, as UpdateMyObject links them back.
                        MyObject = ((visual as ToothGalronexVisual3D)?._myBracket ?? (visual as BracketGalronexVisual3D)?._myTooth
                                    ?? (GalronexVisual3D)(visual as JigGalronexVisual3D)?._myBracket)?.ObjectId ?? saved?.MyObject,
                        Geometry = ToCaseGeometry(mesh)
                    });
                }
                // An empty list means nothing is uploaded, and the call reports false.
                if (files.Count == 0)
                {
                    _logger.Log("SaveAlbFile: no models to save", LoggingLevel.WARNING);
                    return false;
                }
                // Marks a file written by the program, so the load skips the treatment-plan check of untouched files.
                var albCase = new GalronexCase { CaseId = mainWindow.caseid, Files = files, HasModification = true };
                // The predicate picks the existing blob whose name without its last extension is
                // exactly "1 A U 0", e.g. "1 A U 0.zip"; "1 A U 0.ver1.zip" does not match.
                return await SaveCaseFileToCloud(albCase, "1 A U 0", name => Path.GetFileNameWithoutExtension(name) == "1 A U 0");
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel => SaveAlbFile", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes the CBCT bone and root meshes with their placement (fine-tuned by TranslateCbct/RotateCbct) as the
        /// CBCT case file "1 C U 0.ver1.arc" the CBCT load reads, and uploads it as the case's "1 C U" blob.
        /// </summary>
        public async Task<bool> SaveCBCTModels()
        {
            try
            {
                var files = new List<AlbFileCbct2>();
                // Only CBCT bone and root visuals are written; each keeps its type name, arch, the
                // object id of a root's tooth, and its pre-treatment transform, or the identity
                // when it has none.
                foreach (var visual in AllVisuals2.Where(p => p is CbctBoneVsiVisual || p is CbctRootVsiVisual))
                {
                    var mesh = FirstMesh(visual.Content);
                    if (mesh == null)
                        continue;
                    files.Add(new AlbFileCbct2
                    {
                        Geometry = ToCaseGeometry(mesh),
                        ObjectType = visual.GetType().ToString(),
                        Arch = visual.Arch,
                        MyToothObjectId = (visual as CbctRootVsiVisual)?.MyTooth?.ObjectId,
                        Tranformation = ((ITransformable)visual).PreTreatmentTransform3D?.Value ?? Matrix3D.Identity
                    });
                }
                if (files.Count == 0)
                {
                    _logger.Log("SaveCBCTModels: no CBCT models to save", LoggingLevel.WARNING);
                    return false;
                }
                // Here any blob name containing "1 C U" is taken as the CBCT case blob, the first
                // such one listed.
                return await SaveCaseFileToCloud(new GalronexCbctCase2 { Files = files }, "1 C U 0", name => name.Contains("1 C U"));
            }
            catch (Exception ex)
            {
                _logger.LogException("MainViewModel => SaveCBCTModels", ex);
                return false;
            }
        }

        /// <summary>
        /// Searches the model tree depth first and returns the first MeshGeometry3D in child order;
        /// an empty group, any other model type or other geometry gives null.
        /// </summary>
        private static MeshGeometry3D FirstMesh(Model3D model)
        {
            if (model is Model3DGroup group)
                return group.Children.Select(FirstMesh).FirstOrDefault(m => m != null);
            // A model that is neither a group nor a GeometryModel3D, or has a non-mesh geometry,
            // gives null.
            return (model as GeometryModel3D)?.Geometry as MeshGeometry3D;
        }

        /// <summary>Frozen copies, so the file can be written off the UI thread.</summary>
        private static MainWindow.GalronexGeometry ToCaseGeometry(MeshGeometry3D mesh)
        {
            // Normals and texture coordinates may be null and stay null; positions and triangle
            // indices are read without a null check.
            return new MainWindow.GalronexGeometry
            {
                Positions = (Point3DCollection)mesh.Positions.GetAsFrozen(),
                Normals = (Vector3DCollection)mesh.Normals?.GetAsFrozen(),
                TextureCoordinates = (PointCollection)mesh.TextureCoordinates?.GetAsFrozen(),
                Triangles = (Int32Collection)mesh.TriangleIndices.GetAsFrozen()
            };
        }

        /// <summary>
        /// Writes caseFile as JSON to "&lt;stem&gt;.ver1.arc" in the case folder, zips it as the entry "&lt;stem&gt;.alb" and
        /// uploads the zip to the root of the case container, over the case blob isCaseBlob finds there (else
        /// "&lt;stem&gt;.zip"). The blob's MD5 is written beside the file as the unzip does, so the next load keeps it.
        /// </summary>
        private async Task<bool> SaveCaseFileToCloud(object caseFile, string stem, Func<string, bool> isCaseBlob)
        {
            // The folder and container name are read on the calling thread, before Task.Run, and
            // are only captured by the background work.
            var folder = CaseFolder;
            // Lower-cased because Azure Storage container names must be lower case.
            var containerName = mainWindow.caseid.ToString().ToLower();
            return await Task.Run(() =>
            {
                // Creates the case folder when it is missing; the file is written there even if
                // the upload later fails.
                Directory.CreateDirectory(folder);
                var arcPath = Path.Combine(folder, stem + ".ver1.arc");
                var zipPath = Path.Combine(folder, stem + ".zip");
                // Overwrites any earlier file of the same stem; an exception here or in the upload
                // reaches the caller through the awaited task.
                using (var writer = new StreamWriter(arcPath))
                    new JsonSerializer().Serialize(writer, caseFile);
                using (var zip = new Ionic.Zip.ZipFile())
                {
                    // The empty archive directory puts the entry at the zip root, renamed from
                    // ".ver1.arc" to ".alb".
                    zip.AddFile(arcPath, "").FileName = stem + ".alb";
                    zip.Save(zipPath);
                }

                var container = cloudHelper.Client.GetContainerReference(containerName);
                container.CreateIfNotExists();
                // Lists the container's top level and keeps block blobs only, so the upload goes
                // over the first blob the predicate accepts, or to "<stem>.zip" when none matches.
                var blobName = container.ListBlobs().OfType<CloudBlockBlob>().Select(b => b.Name).FirstOrDefault(isCaseBlob)
                               ?? stem + ".zip";
                var blob = container.GetBlockBlobReference(blobName);
                blob.UploadFromFile(zipPath);
                File.Delete(zipPath);
                // Refreshes the blob's properties so the MD5 stored by the service can be read;
                // when it is null no MD5 file is written.
                blob.FetchAttributes();
                if (blob.Properties.ContentMD5 != null)
                    File.WriteAllText(Path.Combine(folder, stem + ".ver1.MD5"), blob.Properties.ContentMD5);
                _logger.Log($"Saved {stem} to {containerName}/{blobName}", LoggingLevel.INFO);
                return true;
            });
        }

        /// <summary>
        /// Cuts the two teeth of a stripper with the two X faces of its box and returns stripValue
        /// unchanged. Each tooth's geometry before its first strip is kept in OriginalGeometry, and
        /// the stripped state is reset before the new cut.
        /// </summary>
        public double StripTeeth(Stripper stripper, double stripValue, bool minimalStrip)
        {
            if (stripper.Tooth1.OriginalGeometry == null)
                stripper.Tooth1.OriginalGeometry = stripper.Tooth1.Content.ToGeometryModel3D().Geometry;
            if (stripper.Tooth2.OriginalGeometry == null)
                stripper.Tooth2.OriginalGeometry = stripper.Tooth2.Content.ToGeometryModel3D().Geometry;
            // StripStage -1 marks the teeth as not stripped until Strip sets a new stage on
            // success.
            stripper.Tooth1.StrippedGeometry = null;
            stripper.Tooth1.StripStage = -1;
            stripper.Tooth2.StrippedGeometry = null;
            stripper.Tooth2.StripStage = -1;
            // The box is resized before the faces are computed, so the cut planes use the Size
            // this call leaves.
            stripper.ChangeBoxSize(stripValue);
            // Transforming a vector ignores translation, so this is the box's local +X direction
            // in scene space and serves as the cut plane's normal.
            Vector3D vec = new Vector3D(1, 0, 0);
            vec = stripper.Visual3D.Transform.Transform(vec);
            // Centre of the +X face. Example: with the center at local X 0 and Size 0.4 the plane
            // passes through local X 0.2; the -X face below goes through X -0.2.
            Point3D cpos = stripper.Visual3D.Transform.Transform(new Point3D(stripper.Center.X + stripper.Size / 2.0, stripper.Center.Y, stripper.Center.Z));
            // The +X face cuts Tooth1 when Tooth1 lies on the right of Tooth2, otherwise Tooth2;
            // the -X face cuts the other tooth.
            Strip(stripper.Tooth1.IsRightSideOf(stripper.Tooth2) ? stripper.Tooth1 : stripper.Tooth2, cpos, vec, minimalStrip);
            vec = new Vector3D(-1, 0, 0);
            vec = stripper.Visual3D.Transform.Transform(vec);
            cpos = stripper.Visual3D.Transform.Transform(new Point3D(stripper.Center.X - stripper.Size / 2.0, stripper.Center.Y, stripper.Center.Z));
            Strip(stripper.Tooth1.IsRightSideOf(stripper.Tooth2) ? stripper.Tooth2 : stripper.Tooth1, cpos, vec, minimalStrip);
            return stripValue;
        }

        /// <summary>
        /// Cuts one tooth's mesh with a plane given in scene space. A full strip replaces the
        /// displayed geometry; a minimal strip cuts only a fresh copy of the contact mesh. Any
        /// exception ends the cut for this tooth without a report.
        /// </summary>
        private void Strip(ToothArcadVisual3D tooth, Point3D center, Vector3D vector, bool minimalStrip)
        {
            try
            {
                // The geometry before the first strip is kept once and not overwritten by later
                // strips.
                if (tooth.BackupGeometry == null)
                    tooth.BackupGeometry = tooth.Content.ToGeometryModel3D().Geometry;
                MeshGeometry3D meshgeo;
                if (!minimalStrip)
                    meshgeo = tooth.Geometry;
                else
                {
                    // A minimal strip starts again from ContactPositionsBk each time, so repeated
                    // calls don't cut an already cut contact mesh.
                    tooth.ContactPositions = new MeshGeometry3D
                    {
                        Positions = new Point3DCollection(tooth.ContactPositionsBk.Positions),
                        TriangleIndices = new Int32Collection(tooth.ContactPositionsBk.TriangleIndices)
                    };
                    meshgeo = tooth.ContactPositions;
                }
                // Moves the positions into scene space with the tooth's final transform, so they
                // share a frame with the plane; indices and normals are copied over unchanged.
                var geo = Visual3DHelper.TransformGeometry(meshgeo.Positions.ToList(), tooth.GetFinalTransform3D());
                geo.Geometry.ToMeshGeometry3D().TriangleIndices = meshgeo.TriangleIndices;
                geo.Geometry.ToMeshGeometry3D().Normals = meshgeo.Normals;
                var cutGeo = MeshGeometryHelper.Cut(geo.Geometry.ToMeshGeometry3D(), center, vector);
                var newGeo = GarroTor.GarroTors.MeshPlaneCut(cutGeo, geo.Geometry.ToMeshGeometry3D(), new Plane3D(center, vector));
                // Brings the cut mesh back into the tooth's local frame with the inverse of the
                // same transform.
                geo = Visual3DHelper.TransformGeometry(newGeo.Positions.ToList(), tooth.GetFinalTransform3D().Inverse);
                geo.Geometry.ToMeshGeometry3D().TriangleIndices = newGeo.TriangleIndices;
                geo.Geometry.ToMeshGeometry3D().Normals = newGeo.Normals;
                // Only a full strip changes the visible tooth and its stage; both modes store the
                // result in ContactPositions.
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
        /// Places a stripper box halfway between the closest ends of two teeth, or at savedCenter,
        /// and adds it with its manipulator to the cutting-plane children. Returns null, with
        /// nothing added, when either tooth has no axis transform.
        /// </summary>
        public Stripper AddStripper(ToothArcadVisual3D tooth1, ToothArcadVisual3D tooth2, Point3D? savedCenter)
        {
            var meshBuilder = new MeshBuilder();
            var axisTransform3D = tooth1.GetAxisTransform3D();
            if (axisTransform3D == null)
                return null;
            // Tooth positions in the tooth's axis frame, where the lowest and highest Z points are
            // the tooth's two ends along its axis.
            var tt1 = Visual3DHelper.TransformGeometry(tooth1.Geometry.Positions.ToList(),
                axisTransform3D.Inverse).Geometry.ToMeshGeometry3D().Positions;
            var axisTransform3D1 = tooth2.GetAxisTransform3D();
            if (axisTransform3D1 == null)
                return null;
            var tt2 = Visual3DHelper.TransformGeometry(tooth2.Geometry.Positions.ToList(),
                axisTransform3D1.Inverse).Geometry.ToMeshGeometry3D().Positions;

            // Each end goes back through the axis transform and then the tooth's final transform
            // into scene space.
            var p11 = tooth1.GetFinalTransform3D().Transform(axisTransform3D.Transform(tt1.OrderBy(p => p.Z).First()));
            var p12 = tooth1.GetFinalTransform3D().Transform(axisTransform3D.Transform(tt1.OrderByDescending(p => p.Z).First()));

            var p21 = tooth2.GetFinalTransform3D().Transform(axisTransform3D1.Transform(tt2.OrderBy(p => p.Z).First()));
            var p22 = tooth2.GetFinalTransform3D().Transform(axisTransform3D1.Transform(tt2.OrderByDescending(p => p.Z).First()));

            // Of the four end pairs the closest one wins. Example: if p12 and p21 lie 1 apart and
            // every other pair lies farther apart, the center is the midpoint of p12 and p21.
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
            if (savedCenter != null)
                center = savedCenter.Value;

            // A box 0.5 along X and 10 along Y and Z, so its two X faces are the cut planes
            // StripTeeth uses.
            meshBuilder.AddBox(center, 0.5, 10, 10);

            var modelVisual30 = meshBuilder.ToModelVisual3D(MaterialHelper.CreateMaterial(Colors.AliceBlue, 0.3));

            mainWindow.ViewPort1.CuttingPlaneChildrens.Add(modelVisual30);

            // Y translation is turned off, and the manipulator moves the box's own transform about
            // the center.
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

            // Size starts as 0.5, then ChangeBoxSize(0.05) runs before the stripper is stored.
            stripper.ChangeBoxSize(0.05);

            // Strippers has to be set before the first call; nothing here creates it.
            Strippers.Add(stripper);
            return stripper;
        }

        /// <summary>
        /// Shows the bracket checkbox and turns ShowBrackets on when any bracket visual exists;
        /// with none, both are left as they are.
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
        /// Loads each arch's print model from its "1 P U 0"/"1 P L 0" file in the case temp folder
        /// when that file exists, otherwise from the content of the arch's first base visual.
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
                // When no base visual exists, or its content is not a Model3DGroup, the property
                // keeps its old value or becomes null, in that order.
                var fileItem = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Upper);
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
                var fileItem = AllVisuals.OfType<BaseArcadVisual3D>().FirstOrDefault(p => p.ParentTheModel.Arch == Arches.Lower);
                if (fileItem != null)
                    LowerPrintModel = fileItem.Content as Model3DGroup;
            }
        }

        public Model3DGroup UpperPrintModel { get; set; }
        public Model3DGroup LowerPrintModel { get; set; }

        /// <summary>
        /// Set from outside this file; no method here reads it.
        /// </summary>
        public List<VsiVisual> VsiList { get; set; }

        public List<Stripper> Strippers { get; set; }
    }
}

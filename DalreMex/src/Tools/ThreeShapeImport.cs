/*
 * Downloads the 3Shape STL files for one case from cloud storage and imports each one into the
 * main window as a tooth or base visual. It then calculates gums, draws tooth textures and either
 * saves new revisions or links the visuals to the newest stored revision, then saves the ALB file.
 * Process drives the whole sequence and reports progress through the queue-message and
 * store-status APIs, with NotifyImportFailed as its failure path. The constructor must run first:
 * it builds the shared queue message and status request that Process keeps changing and resending.
 * Each imported file is handled by Import3ShapeFiles, which may shrink base meshes on disk through
 * ReduceModel before loading them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Accord.Video.FFMPEG;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Artemis.Core.Structs;
using GarroTor;
using GarroLix.Models;
using GarroLix.Tools;
using TorviLio;
using DigitalRune.Geometry.Meshes;
using g3;
using HelixToolkit.Wpf;
using Ionic.Zip;
using Newtonsoft.Json;
using GarroTor.Artemis.Models;
using Microsoft.WindowsAzure.Storage;
using DalreMex.Modeling.CloudModels;

namespace DalreMex.Tools
{
    /// <summary>
    /// Imports one case at a time. An instance keeps the case number, the queue message and the
    /// store-status request, so it is meant for a single Process run.
    /// </summary>
    public class ThreeShapeImport
    {
        private readonly MainWindow _mainWindow;
        private readonly GalronexLog _logger = GalronexLog.Instance;
        private AzureCloudHelper _downloader;
        private readonly int _caseNumber;
        private readonly string _conString;
        /// <summary>
        /// Per-tooth axis angles, loaded once in the constructor and passed to every ToothIndexer
        /// built during import.
        /// </summary>
        private readonly int[] _axisAngles;
        /// <summary>
        /// Reused for each queue update. Process changes only its Status, while NotifyImportFailed
        /// replaces the whole object.
        /// </summary>
        private QueueMessageRequest _queueMessage;
        /// <summary>
        /// Maps each exact vertex position to its index in the mesh currently being built, so
        /// shared vertices are stored once. Process clears it before each file, because its indices
        /// are only valid for one mesh.
        /// </summary>
        readonly Dictionary<Point3D, int> _verticesIndexesHashSet;
        private readonly ValritixApiRequest _valritixNotify;

        public bool CloseWhenFinished { get; set; }

        /// <summary>
        /// The case number is also written into RevisionCommentsTb, and Process later parses that
        /// text back into the main window's caseid. The queue message starts with status "3shape"
        /// and print job -1.
        /// </summary>
        public ThreeShapeImport(MainWindow mainWindow, int caseNumber, string conectionString)
        {
            CloseWhenFinished = true;
            _mainWindow = mainWindow;
            _mainWindow.ApprovePanel1.RevisionCommentsTb.Text = $"{caseNumber}";
            _caseNumber = caseNumber;
            _conString = conectionString;
            _verticesIndexesHashSet = new Dictionary<Point3D, int>();
            _axisAngles = ReadAxisConfig();
            _queueMessage = new QueueMessageRequest()
            {
                ComputerName = Environment.MachineName,
                OrderNumber = caseNumber,
                PatientName = mainWindow.PatientName,
                PrintJobNumber = -1,
                QueueName = "threeshape",
                Status = "3shape"
            };
            _valritixNotify = new ValritixApiRequest()
            {
                ValritixApiUrl = Properties.Settings.Default.ValriTixApi,
                ApiRootURL = Properties.Settings.Default.ApiRootURL,
                CaseId = caseNumber,
                QueueMessagesUrl = Properties.Settings.Default.QueueMessagesUrl,
                ValritixStoreStatus = "Autoprep Started"
            };
        }

        /// <summary>
        /// Reads ToothAxis.config from the working directory as a JSON array of integers. Any
        /// failure (missing file, bad JSON, or a literal null that makes ToArray throw) is logged,
        /// and the built-in 32-entry table is returned instead. The length of a configured array is
        /// not checked here.
        /// </summary>
        private int[] ReadAxisConfig()
        {
            try
            {
                string s = File.ReadAllText("ToothAxis.config");
                return JsonConvert.DeserializeObject<List<int>>(s).ToArray();
            }
            catch (Exception e)
            {
                _logger.LogException("ThreeShapeImport=>ReadAxisConfig", e);
                _logger.Log("Reading angles from config file failed. Using default values", LoggingLevel.WARNING);
            }
            return new[] {0, 20, 23, 25, 28, 48, 54, 87, -73, -48, -37, -24, -28, -5, -14, 0, 0, 26, 20, 19, 17, 43, 68, 80, -87, -68, -43, -27, -16, -27, -26, 0};
        }

        /// <summary>
        /// Runs the full import and returns false only when an exception escapes the main block,
        /// which also sends the "3shapefailed" status. A failed download is only logged, so the
        /// import still goes ahead with whatever the download folder holds.
        /// </summary>
        public async Task<bool> Process()
        {
            var dtStart = DateTime.Now;
            // The same "Autoprep Started" request is sent a second time only when the first call
            // reports success.
            if(await _mainWindow.UpdateValritixStoreStatus(_valritixNotify))
            {
                _valritixNotify.ValritixStoreStatus = "Autoprep Started";
                await _mainWindow.UpdateValritixStoreStatus(_valritixNotify);
            }
            _queueMessage.PatientName = _mainWindow.PatientName;
            await _mainWindow.UpdateQueueMessageAsync(_queueMessage).ConfigureAwait(true);
            // The timer restarts here, so the later "Importing 3Shape files took" figure includes
            // the download time.
            dtStart = DateTime.Now;
            _mainWindow.CaseIdTextBox.Content = _caseNumber;
            _downloader = new AzureCloudHelper(_conString);
            _mainWindow.StatusTb.Text = "Downloading 3Shape Files.";
            var downloadResult = await _downloader.DownloadFromContainerFolder(_caseNumber, "3Shape");
            _logger.Log(downloadResult ? "Downloading Files finished OK" : "Downloading Files Failed", LoggingLevel.INFO);

            try
            {
                // int.Parse throws on non-numeric text. That exception reaches the outer catch and
                // marks the import as failed.
                if (_mainWindow.ApprovePanel1.RevisionCommentsTb.Text.Length > 0)
                    _mainWindow.caseid = int.Parse(_mainWindow.ApprovePanel1.RevisionCommentsTb.Text);

                _mainWindow.CleanScreenBn_OnClick(null, null);
                _mainWindow.MainViewModel.CloudRevisions = null;
                var files = Directory.GetFiles(_downloader.DownloadedPath);
                _mainWindow.StatusTb.Text = "Importing 3Shape Files.";
                foreach (var file in files)
                {
                    var fileStart = DateTime.Now;
                    // The vertex lookup must start empty for each file, because indices from a
                    // previous mesh would point into the wrong Positions collection.
                    _verticesIndexesHashSet.Clear();
                    Import3ShapeFiles(file);
                    _logger.Log($"Importing file \"{file}\" took {(DateTime.Now - fileStart):G}.", LoggingLevel.INFO, true);
                }
                _logger.Log($"Importing 3Shape files took {(DateTime.Now - dtStart):G}.", LoggingLevel.INFO, true);
                Tools.DoEvents();


                #region CalcGums
                dtStart = DateTime.Now;
                _logger.Log("Calculating Gums", LoggingLevel.INFO);
                var dtInit = DateTime.Now;
                _mainWindow.StatusTb.Text = "Calculating Gums.";
                Tools.DoEvents();
                _mainWindow.CalculateGum(null, null);
                _logger.Log($"Calculating Gums took {(DateTime.Now - dtInit):G}.", LoggingLevel.INFO, true);
                #endregion

                #region GenerateTeethTextures
                dtInit = DateTime.Now;
                _logger.Log("Generating Textures on Bases", LoggingLevel.INFO, true);
                _mainWindow.GenerateTextures = true;
                _logger.Log($"Drawing Textures on Teeth", LoggingLevel.INFO, true);
                // Textures are drawn only on tooth visuals here. Each tooth gets a fresh, empty
                // coordinate collection before DrawTexture fills it.
                var toothsList = _mainWindow.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>();

                foreach (var item in toothsList)
                {
                    item.Geometry.TextureCoordinates = new PointCollection();
                    item.DrawTexture();
                }
                _logger.Log($"Importing Models and Generating Teeth Textures took {(DateTime.Now - dtStart):G}.", LoggingLevel.INFO, true);
                Tools.DoEvents();
                #endregion

                HttpResponseMessage response = null;
                try
                {
                    PortalCoreHttpClient client = new PortalCoreHttpClient();
                    // Any failure, whether a thrown exception or a non-success status from
                    // EnsureSuccessStatusCode, leaves response null. The code then takes the
                    // branch that saves new revisions instead of reusing an existing one.
                    response = await client.GetAsync($"/api/SetupRevision/FindLastActiveRevision?caseId={_mainWindow.caseid}");
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception)
                {
                    response = null;
                }

                if (response == null)
                {
                    var saveResult = await _mainWindow.MainViewModel.SaveRevisions(false);
                    Tools.DoEvents();
                    _logger.Log(saveResult ? "Finish Saving Revisions" : "Save Revisions Failed", LoggingLevel.INFO);
                }
                else
                {
                    try
                    {
                        var contentAsync = await response.Content.ReadAsStringAsync();
                        IDictionary<string, CloudRevision> revisions = _mainWindow.MainViewModel.ReadRevisions(contentAsync);
                        // Takes the key of the revision with the latest SavedDate. Any exception
                        // in this block, including a failed lookup here, falls through to the
                        // catch below, which saves new revisions.
                        var revisionId = revisions.OrderByDescending(p => p.Value.SavedDate).Select(p => p.Key).FirstOrDefault();
                        var revision = revisions[revisionId];

                        #region ObjectID
                        var visuals = _mainWindow.MainViewModel.AllVisuals.Where(p => p.GetType() == typeof(ToothGalronexVisual3D) || p.GetType() == typeof(BaseGalronexVisual3D));
                        foreach (var visual in visuals)
                        {
                            // When any stored item carries a "CENTER" id, every tooth and base is
                            // matched by geometry position. Otherwise teeth are matched by tooth
                            // id and bases by cut points.
                            if (revision.CloudItemRevisions.Any(p => p.UniqueId != null && p.UniqueId.Contains("CENTER")))
                            {
                                var center = Point3D.Parse(visual.GetGeometryId().Replace("CENTER", ""));
                                CloudItemRevision closest = null;
                                // Only items closer than 1000 units to the visual's center can
                                // match. Among those, the nearest one wins, and a visual with none
                                // in range keeps its ObjectId.
                                var distance = 1000.0;
                                foreach (var obj in revision.CloudItemRevisions.Where(p => p.UniqueId != null))
                                {
                                    // Every non-null UniqueId is parsed as a point. One unparsable
                                    // id throws and sends the whole block to the save-revisions
                                    // fallback.
                                    var aux = Point3D.Parse(obj.UniqueId.Replace("CENTER", ""));
                                    var d = aux.DistanceTo(center);
                                    if (d < distance)
                                    {
                                        closest = obj;
                                        distance = d;
                                    }
                                }
                                if (closest != null)
                                    visual.ObjectId = closest.ObjectID;
                            }
                            else if (visual is ToothGalronexVisual3D)
                            {
                                var tooth = visual as ToothGalronexVisual3D;
                                // Looks for the tooth id in quotes inside the serialized revision
                                // text. If no item contains it, id is null, and the following line
                                // throws into the fallback.
                                var id = revision.CloudItemRevisions.FirstOrDefault(p => Convert.ToString(p.Revision).Contains("\"" + tooth.ToothId + "\""));
                                tooth.ObjectId = id.ObjectID;
                            }
                            else if (visual is BaseGalronexVisual3D)
                            {
                                var base1 = visual as BaseGalronexVisual3D;
                                var query = revision.CloudItemRevisions.Where(p => Convert.ToString(p.Revision).Contains("CutPoint"));
                                foreach (var cloudpoint in query)
                                {
                                    var pointStr = cloudpoint.UniqueId.Replace("CENTER", "");
                                    if (pointStr.Contains(";"))
                                    {
                                        // Handles ids written with comma decimals and semicolon
                                        // separators. For example, "1,5;2;3" becomes "1.5,2,3",
                                        // which Point3D.Parse accepts.
                                        pointStr = pointStr.Replace(',', '.').Replace(';', ',');
                                    }
                                    // Fallback text drops everything up to the first '-', counted
                                    // by its position in the original UniqueId. It is parsed only
                                    // when the full string fails.
                                    var pointStr1 = pointStr.Remove(0, cloudpoint.UniqueId.IndexOf('-') + 1);
                                    Point3D centerPoint;

                                    try
                                    {
                                        centerPoint = Point3D.Parse(pointStr);
                                    }
                                    catch (Exception)
                                    {
                                        centerPoint = Point3D.Parse(pointStr1);
                                    }

                                    cloudpoint.LocationPoint3D = centerPoint;

                                }
                                // Ordered by Y, highest first. The upper arch takes the cut point
                                // with the largest Y and the lower arch the smallest. With no cut
                                // points, First or Last throws into the fallback.
                                query = query.OrderByDescending(p => p.LocationPoint3D.Y);
                                if (base1.ParentTheModel.Arch == Arches.Upper)
                                {
                                    visual.ObjectId = query.First().ObjectID;
                                }
                                else
                                {
                                    visual.ObjectId = query.Last().ObjectID;
                                }
                            }
                        }
                        #endregion
                        // An existing revision was found and linked, so nothing new is saved for
                        // this case.
                        _logger.Log($"Not saving revision. Order {_caseNumber} already has it", LoggingLevel.INFO);
                    }
                    catch (Exception)
                    {
                        var saveResult = await _mainWindow.MainViewModel.SaveRevisions(false);
                        Tools.DoEvents();
                        _logger.Log(saveResult ? "Finish Saving Revisions" : "Save Revisions Failed", LoggingLevel.INFO);
                    }
                }


                _mainWindow.StatusTb.Text = "Saving Models to Cloud.";

                // The ALB file is saved here and again further down. The queue status moves from
                // "3shapeimported" to "calcgumsfinished" between the two saves.
                var albFileResult = await _mainWindow.MainViewModel.SaveAlbFile();
                _logger.Log(albFileResult ? "Finish Saving ALB" : "Save ALB Failed", LoggingLevel.INFO);

                _mainWindow.StatusTb.Text = "Ready";
                _logger.Log($"Notify API of the status change on order {_caseNumber}", LoggingLevel.INFO);
                _queueMessage.Status = "3shapeimported";
                var sendbackResult = await _mainWindow.UpdateQueueMessageAsync(_queueMessage).ConfigureAwait(true);
                _logger.Log(sendbackResult ? $"Update Queue Status to {_queueMessage.Status} succeded" : $"Update Queue Status to {_queueMessage.Status} failed", LoggingLevel.INFO);
                Tools.DoEvents();

                // Blocks on the HTTP call. The status-change request is sent only when the
                // returned text contains "AutoPrep", otherwise result stays true.
                var orderStatus = GetOrderStatus(_caseNumber);

                var result = true;
                if(orderStatus.Contains("AutoPrep"))
                    result = await NotifyStatusToApi(_caseNumber);

                var basesList = _mainWindow.MainViewModel.AllVisuals.OfType<BaseGalronexVisual3D>();

                // Base visuals get their texture coordinates reset to an empty collection after
                // the tooth textures are drawn.
                foreach (var item in basesList)
                {
                    item.Geometry.TextureCoordinates = new PointCollection();
                    var tex = item.Material;
                }

                Tools.DoEvents();

                // dtInit was last set at the start of texture generation, so this span also covers
                // the revision handling, the first save and the status updates.
                _logger.Log($"Generating Textures took {(DateTime.Now - dtInit):G}.", LoggingLevel.INFO, true);

                _logger.Log($"Importing Models and Generating Textures took {(DateTime.Now - dtStart):G}.", LoggingLevel.INFO, true);
                _mainWindow.StatusTb.Text = "Saving Models to Cloud.";
                Tools.DoEvents();

                albFileResult = await _mainWindow.MainViewModel.SaveAlbFile();
                _logger.Log(albFileResult ? "Finish Saving ALB" : "Save ALB Failed", LoggingLevel.INFO);

                _mainWindow.StatusTb.Text = "Ready";
                _logger.Log($"Notify API of the status change on order {_caseNumber}", LoggingLevel.INFO);
                _queueMessage.Status = "calcgumsfinished";
                sendbackResult = await _mainWindow.UpdateQueueMessageAsync(_queueMessage).ConfigureAwait(true);
                _logger.Log(sendbackResult ? $"Update Queue Status to {_queueMessage.Status} succeded" : $"Update Queue Status to {_queueMessage.Status} failed", LoggingLevel.INFO);
                Tools.DoEvents();

                _valritixNotify.ValritixStoreStatus = "Autoprep Completed";

                var sendbackvalritix = await _mainWindow.UpdateValritixStoreStatus(_valritixNotify);

                _logger.Log($"NotifyStatusToAPI {(result ? "succeded" : "failed")}", result ? LoggingLevel.INFO : LoggingLevel.WARNING);
                _logger.Log($"UpdateValritixStoreStatus {(sendbackvalritix ? "succeded" : "failed")}", sendbackvalritix ? LoggingLevel.INFO : LoggingLevel.WARNING);
            }
            catch (Exception e)
            {
                _logger.Log($"3shape Import failed. Updating status.", LoggingLevel.WARNING);
                _logger.LogException("ThreeShapeImport => Process", e);
                NotifyImportFailed();
                return false;
            }

            _logger.Log($"Processing stl files from 3Shape took {(DateTime.Now - dtStart):G}.", LoggingLevel.INFO, true);

            return true;
        }

        /// <summary>
        /// Asks the portal whether the order can be approved, using the public order id. It waits
        /// synchronously on both the request and the body, and returns the raw body whatever the
        /// HTTP status was.
        /// </summary>
        private string GetOrderStatus(int caseNumber)
        {
            using (PortalCoreHttpClient client = new PortalCoreHttpClient())
            {
                var response =
                    client.GetAsync($"/api/Verify/CanBeApproved?order={Utils.GetOrderPublicId(caseNumber)}").Result
                        .Content.ReadAsStringAsync().Result;

                return response;
            }
        }

        /// <summary>
        /// Rotates every visual's mesh positions in place about the center of cuttingGroup's
        /// bounds: -91.8 degrees about X and -2.4 degrees about Z, combined into one transform.
        /// </summary>
        private void ThreeShapeOrientation()
        {
            var center = _mainWindow.cuttingGroup.FindBounds(Transform3D.Identity).GetCenter();
            var _2770Rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -91.8), center);
            var _3111Rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), -2.4), center);
            var transform3D = Transform3DHelper.CombineTransform(_2770Rotation, _3111Rotation);
            foreach (GalronexVisual3D visual in _mainWindow.MainViewModel.AllVisuals)
            {
                for (var i = 0; i < visual.ToMeshGeometry3D().Positions.Count; i++)
                {
                    visual.ToMeshGeometry3D().Positions[i] = transform3D.Transform(visual.ToMeshGeometry3D().Positions[i]);
                }
                // A base's stored original STL is rotated the same way, so it stays aligned with
                // the displayed mesh.
                if (visual is BaseGalronexVisual3D baseVisual && baseVisual.OriginalStl != null)
                {
                    for (var i = 0; i < baseVisual.OriginalStl.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions.Count; i++)
                    {
                        baseVisual.OriginalStl.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions[i] = transform3D.Transform(baseVisual.OriginalStl.ToGeometryModel3D().Geometry.ToMeshGeometry3D().Positions[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The log line uses the old message's numbers: the order number when it is positive,
        /// otherwise the print job. The message is then rebuilt with status "nofiles" or
        /// "3shapefailed".
        /// </summary>
        public void NotifyImportFailed(bool nofiles = false)
        {
            _logger.Log($"Updating status of  " + (_queueMessage.OrderNumber > 0 ? $"order {_queueMessage.OrderNumber}": $"print job {_queueMessage.PrintJobNumber}") + " to 3shapefailed", LoggingLevel.WARNING);
            _queueMessage = new QueueMessageRequest
            {
                ComputerName = Environment.MachineName,
                OrderNumber = _caseNumber,
                PatientName = _mainWindow.PatientName,
                PrintJobNumber = -1,
                QueueName = "threeshape",
                Status = nofiles ? "nofiles" : "3shapefailed"
            };
            // The update is started but not awaited, so this method returns before the API call
            // finishes and its result is discarded.
            _mainWindow.UpdateQueueMessageAsync(_queueMessage).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads an STL with g3 and, if it has more than maxTrianglesPerTooth triangles, simplifies
        /// it and overwrites the file on disk. A read that does not return Ok leaves model null,
        /// and the validity check then throws into the catch. Load or validity problems only log
        /// and leave the file untouched.
        /// </summary>
        private void ReduceModel(string path, int maxTrianglesPerTooth)
        {
            DMesh3 model = null;
            DMesh3Builder builder = new DMesh3Builder();
            StandardMeshReader reader = new StandardMeshReader() { MeshBuilder = builder };

            try
            {
                if (reader.Read(path, g3.ReadOptions.Defaults).code == IOCode.Ok)
                {
                    model = builder.Meshes[0];
                }
                if (!model.CheckValidity(true, FailMode.ReturnOnly))
                {
                    _logger.Log("Loading Model failed. Model " + path + " is not valid", LoggingLevel.WARNING, true);
                    model = null;
                }
            }
            catch (Exception e)
            {
                _logger.Log("Loading Model failed", LoggingLevel.WARNING, true);
                _logger.LogException("AlignerProcessor => LoadModel", e);
                model = null;
                return;
            }

            if (model != null)
            {
                if (model.TriangleCount > maxTrianglesPerTooth)
                {
                    _logger.Log($"Model has {model.TriangleCount} triangles. Reducing to {maxTrianglesPerTooth}. ", LoggingLevel.INFO, true);
                    _logger.Log("Reducing number of triangles", LoggingLevel.INFO, true);
                    Reducer r = new Reducer(model);
                    // Boundary edges are fixed before reducing, so open mesh borders keep their
                    // shape while interior triangles are collapsed.
                    r.SetExternalConstraints(new MeshConstraints());
                    MeshConstraintUtil.FixAllBoundaryEdges(r.Constraints, model);
                    r.ReduceToTriangleCount(maxTrianglesPerTooth);
                    _logger.Log("Write model back to disk. Overwriting original.", LoggingLevel.INFO, true);
                    if (File.Exists(path))
                        File.Delete(path);
                    // Copying with compaction removes the gaps left by deleted vertices and
                    // triangles before the mesh is written back as binary STL.
                    model = new DMesh3(model, true);
                    StandardMeshWriter.WriteFile(path, new List<WriteMesh> { new WriteMesh(model) }, WriteOptions.BinaryStl);
                }
            }
        }

        /// <summary>
        /// Turns one downloaded file into a visual, with the file name deciding how. Names without
        /// '_' are skipped. The second '_' segment is read as a tooth number, and a non-numeric
        /// segment marks a base that is reduced first. For example, "x_11" is tooth 11, and
        /// "upper_jaw" is a base.
        /// </summary>
        private void Import3ShapeFiles(string file)
        {
            var dtStart = DateTime.Now;
            var modelId = Path.GetFileNameWithoutExtension(file);

            if (string.IsNullOrEmpty(modelId))
            {
                _logger.Log($"3shape import failed on {file}. {modelId} is empty.", LoggingLevel.WARNING);
                return;
            }

            if (!modelId.Contains("_")) return;
            var dtInit = DateTime.Now;

            int toothNumber;
            if (!int.TryParse(modelId.Split('_')[1], out toothNumber))
            {
                _logger.Log($"Importing Base from 3Shape file. {file}", LoggingLevel.INFO, true);
                toothNumber = -1; // For Base Models
                // Base meshes above this triangle count are reduced on disk before import. The
                // lower limit applies only to the case id checked below.
                var maxTrianglesPerTooth = 60000;
                if (_mainWindow.caseid == 2073374)
                {
                    maxTrianglesPerTooth = 30000;
                }
                ReduceModel(file, maxTrianglesPerTooth);
                _logger.Log($"Reduce Model took: " + (DateTime.Now - dtInit).ToString("g"), LoggingLevel.INFO);
            }
            else
            {
                _logger.Log($"Importing Tooth from 3Shape file. {file}", LoggingLevel.INFO, true);

            }

            ToothIndexer theIndexer = toothNumber.ToGalronexToothIndexer(_axisAngles);

            // The model type depends only on "jaw" appearing in the name, separately from the
            // tooth-number parse above.
            var type = modelId.ToLower().Contains("jaw") ? ModelTypes.Base : ModelTypes.Tooth;

            // The file is read twice. HelixToolkit's reader supplies the model passed as the last
            // argument to AddGalronexVisual, and the g3 mesh supplies the displayed geometry.
            var importResult = new StLReader().Read(file);

            if (type == ModelTypes.Base)
            {
                var openEdges = GarroTors.GetOpenMeshEdges(importResult.Children[0].ToGeometryModel3D().Geometry.ToMeshGeometry3D().ToMeshGeometry3D())
                    .Distinct().ToList();
            }

            var dMesh3 = new DMesh3(StandardMeshReader.ReadMesh(file), true);
            var modelGroup = new Model3DGroup();
            var geometryModel3D = new GeometryModel3D(
                GarroTors.DMesh3ToGeometry3D(dMesh3), Materials.ToothNormal);
            modelGroup.Children.Add(geometryModel3D);

            // "lower" in the name forces the lower arch. Without "upper", any tooth number above
            // 16 also means lower, so "t_23" is lower and "t_11" is upper. Bases, which have tooth
            // number -1, default to upper unless named lower.
            Arches arch = Arches.Upper;
            if (modelId.ToLower().Contains("lower"))
            {
                arch = Arches.Lower;
            }
            else if (!modelId.ToLower().Contains("upper") && toothNumber > 16)
            {
                arch = Arches.Lower;
            }

            _mainWindow.MainViewModel.AddGalronexVisual(modelId, arch, type, _mainWindow.ViewPort1,
                modelGroup.Children[0], null, theIndexer, importResult.Children[0]);

            _logger.Log(
                $"Processing file: {modelId} took {(DateTime.Now - dtStart):G}. {dMesh3.TriangleCount} triangles added.",
                LoggingLevel.INFO, true);
        }

        /// <summary>
        /// Appends one triangle, reusing existing vertices, so two triangles sharing an edge add
        /// four positions rather than six.
        /// </summary>
        private void AddTriangle(MeshGeometry3D mesh, Point3D point1, Point3D point2, Point3D point3)
        {
            var index1 = IndexOf(mesh.Positions, point1);
            var index2 = IndexOf(mesh.Positions, point2);
            var index3 = IndexOf(mesh.Positions, point3);
            mesh.TriangleIndices.Add(index1);
            mesh.TriangleIndices.Add(index2);
            mesh.TriangleIndices.Add(index3);
        }

        /// <summary>
        /// Returns the stored index for an exact position match, or appends the point and records
        /// its new index. It relies on points being the same collection the dictionary was filled
        /// from since the last Clear.
        /// </summary>
        private int IndexOf(Point3DCollection points, Point3D point)
        {
            if (_verticesIndexesHashSet.ContainsKey(point))
                return _verticesIndexesHashSet[point];
            points.Add(point);
            var index = points.Count - 1;
            _verticesIndexesHashSet.Add(point, index);
            return index;
        }
        /// <summary>
        /// Sends a GET that sets the order's status to SetupPrep, using the public order id. A
        /// non-success response or any exception is logged and returns false instead of throwing.
        /// </summary>
        private async Task<bool> NotifyStatusToApi(int caseNumber)
        {
            try
            {
                caseNumber = Utils.GetOrderPublicId(caseNumber);

                HttpClient client = new HttpClient();
                var url = Properties.Settings.Default.ApiRootURL;
                var uri = $"{url}/api/Verify/ChangeOrderStatus?id={caseNumber}&status=SetupPrep";
                _logger.Log("NotifyStatusToApi: " + uri, LoggingLevel.INFO);
                var response = await client.GetAsync(new Uri(uri));
                response.EnsureSuccessStatusCode();
                _logger.Log("Response: " + response.ToString(), LoggingLevel.INFO);
                return true;
            }
            catch (Exception e)
            {
                _logger.Log("NotifyStatusToApi failed", LoggingLevel.WARNING);
                _logger.LogException("ThreShapeImport => NotifyStatusToApi", e);
                return false;
            }

        }
    }
}

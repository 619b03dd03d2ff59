using GarroTor;
using GarroTor.Portals;
using GarroLix.Modeling;
using GarroLix.Tools;
using TorviLio;
using DalreMex.Aligners;
using DalreMex.Extensions;
using DalreMex.Tools;
using g3;
using HelixToolkit.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling
{
    /// <summary>
    /// GetCloudRevision and LoadCloudRevision carry the cut point, tag, trim line and marker data.
    /// Gum weights travel separately through the gum file, and the mesh snapshots are not part of
    /// the revision.
    /// </summary>
    public sealed class BaseGalronexVisual3D : GalronexVisual3D, ICloudSaveable
    {
        public IDictionary<string, IDictionary<int, Vector3d>> TeethContour { get; set; }

        /// <summary>
        /// Built from the revision's BaseTagTransform in LoadCloudRevision. GetCloudRevision saves
        /// its matrix unless TagVisual has a non-identity transform, and RemoveCloudRevision sets
        /// it to null.
        /// </summary>
        public MatrixTransform3D TagMatrixTransform { get; set; }

        /// <summary>
        /// Created lazily by BuildGumManipulator and added to ViewPort1. Its drags move MyContainer
        /// and write GumTransformation into the aligners. RemoveManipulator takes it off the
        /// viewport and nulls it, so the next build creates and positions a new one.
        /// </summary>
        public CombinedManipulator GumManipulator { get; set; }

        /// <summary>
        /// Set by the first click on a cut base while BarTagBaseID is at least 1. While it is
        /// non-null, further clicks place no new tag.
        /// </summary>
        public PointMarkerTagBaseVsiVisual TagBasePointManipulator { get; set; }

        /// <summary>
        /// Only its FinalTransform3D is used here, saved as TrimlineLocatorKeyTransform in the
        /// revision; a null locator saves null.
        /// </summary>
        public TrimlineLocatorKeyVsiVisual TrimlineLocatorKey { get; set; }

        /// <summary>
        /// When non-null, GetCloudRevision saves these markers as the revision's LaserMarkers in
        /// place of DualLaserMarkers.
        /// </summary>
        public List<PointMarkerToothInfo> PointMarkerToothInfoVsiVisuals { get; set; }

        /// <summary>
        /// Saved as LaserMarkers when PointMarkerToothInfoVsiVisuals is null, and replaced from the
        /// revision's LaserMarkers on load when those are present.
        /// </summary>
        public IDictionary<string, PointMarker> DualLaserMarkers { get; set; }

        /// <summary>
        /// Filled on load from the revision's ReferenceDataNew.
        /// </summary>
        public IDictionary<string, Point3D> LaserMarkers { get; set; }

        /// <summary>
        /// Control points of the trim line in drawing order; the Bezier curve in RefreshTrimLine
        /// follows this order. A linked list lets a click insert a point between two neighbours. On
        /// load the revision's own list object becomes this list.
        /// </summary>
        public LinkedList<PointData> TrimLinePoints { get; set; }

        /// <summary>
        /// Saved and restored as-is with the revision; a load without reference data keeps the
        /// current list.
        /// </summary>
        public List<PointData> ReferenceData { get; set; }

        /// <summary>
        /// Saved as the revision's ReferenceDataNew. On load that field is written into
        /// LaserMarkers, not back into this list.
        /// </summary>
        public List<ToothMeasurementMarkerVsiVisual> BaseReferencePoints { get; set; }

        /// <summary>
        /// Copied alongside OriginalPositions so RestoreGum can undo a cut, which changes the
        /// triangle list as well as the vertices.
        /// </summary>
        public Int32Collection OriginalTriangleIndices { get; set; }

        /// <summary>
        /// Refreshed together with CurrentPositions by UpdateCurrentPositions and
        /// BackupCurrentPositions.
        /// </summary>
        public Int32Collection CurrentTriangleIndices { get; set; }

        public string GumFileName
        {
            // Each arch has its own fixed gum file name. GumDiskPath and the upload in
            // CalculateAndSaveGumPoints both build on this name.
            get { return ParentTheModel.Arch == Arches.Lower ? "1 G L 0.ver1.arc" : "1 G U 0.ver1.arc"; }
        }

        /// <summary>
        /// The folder is the user temp path, then AViewer, then the case id.
        /// CalculateAndSaveGumPoints writes into the same folder, but under a .json name.
        /// </summary>
        public string GumDiskPath
        {
            get { return Path.GetTempPath() + "\\AViewer\\" + MainViewModel.CaseID.ToString() + "\\" + GumFileName; }
        }

        /// <summary>
        /// Reads the gum weights from GumDiskPath, registers every weighted vertex on the teeth
        /// that drive it, copies per-tooth edge data out of the reserved record, and then switches
        /// the base on. The file holds a JSON dictionary from base vertex index to GumPoint lists,
        /// in the layout CalculateAndSaveGumPoints writes.
        /// </summary>
        public void LoadGumPointsFromFile()
        {
            var filePath = GumDiskPath;

            // Loading happens only once. A second call does nothing while GumData is already set,
            // and also when the file is absent.
            if (GumData == null && File.Exists(filePath))
            {
                // The mesh positions are snapshotted before any deformation. Every later gum
                // update transforms from these copies, not from the live mesh.
                BackupOriginalPositions();
                // CurrentPositions is the base every later gum transform is applied to, so it has
                // to match the mesh before the first refresh.
                UpdateCurrentPositions();

                // The reader stays open while the teeth are resolved and the edge records are
                // copied; it is closed only after both loops.
                var reader = new StreamReader(filePath);
                // Keys are base mesh vertex indices; each list holds the teeth that influence that
                // vertex together with their distances.
                GumData =
                    JsonConvert.DeserializeObject<Dictionary<int, List<GumPoint>>>(reader.ReadToEnd());

                try
                {
                    // The reserved key 1000000000 holds per-tooth edge records, not a vertex
                    // index, so it is kept out of the vertex-to-tooth registration.
                    foreach (var data in GumData.Where(p => p.Key != 1000000000))
                    {
                        foreach (var gumPoint in data.Value)
                        {
                            try
                            {
                                // Each gum vertex index is registered on every tooth that
                                // influences it. UpdateGum later walks these lists to find the
                                // vertices a moved tooth drives.
                                gumPoint.GetToothGalronexVisual3D(MainViewModel).GumPoints.Add(data.Key);
                            }
                            catch (Exception)
                            {
                                // Rethrowing hands control to the outer handler. One unresolvable
                                // tooth therefore drops the whole gum data set, not just that
                                // point.
                                throw;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // With GumData null the edge-record block below is skipped and the base shows
                    // without gum deformation.
                    GumData = null;
                }

                // A file without the reserved key leaves the teeth's EdgePoints and the shared
                // ReChargedTeethEdgePoints as they were.
                if (GumData != null && GumData.ContainsKey(1000000000))
                {
                    // Edge points are grouped per base ObjectId and then per tooth ObjectId.
                    // NewUpdateGum reads them back through that same two-level key.
                    if (!MainViewModel.ReChargedTeethEdgePoints.ContainsKey(ObjectId))
                    {
                        // One inner dictionary per base ObjectId. An existing one is reused, so a
                        // later load adds to it.
                        MainViewModel.ReChargedTeethEdgePoints.Add(ObjectId,
                            new Dictionary<string, IDictionary<int, Vector3d>>());
                    }

                    foreach (var edgePoint in GumData[1000000000])
                    {
                        // A tooth that cannot be resolved is skipped here. In the registration
                        // loop above, the same null would make the GumPoints access throw and
                        // discard all gum data.
                        var toothGalronexVisual3D = edgePoint.GetToothGalronexVisual3D(MainViewModel);

                        if (toothGalronexVisual3D != null)
                        {
                            // Both edge sets are taken from the file, replacing whatever the tooth
                            // held before.
                            toothGalronexVisual3D.EdgePoints = edgePoint.EdgePoints;
                            toothGalronexVisual3D.ReChargedEdgePoints = edgePoint.ReChargedEdgePoints;

                            if (toothGalronexVisual3D.ReChargedEdgePoints != null)
                            {
                                // Keys are vertex indices of the tooth mesh; NewUpdateGum passes
                                // them to GetVertex on the tooth model. Values are converted from
                                // Point3D to Vector3d.
                                var reChargedToothEdge = toothGalronexVisual3D.ReChargedEdgePoints
                                    .ToDictionary(p => p.Key, p => p.Value.ToVector3d());

                                // Dictionary.Add throws if the same tooth appears twice in the
                                // edge records for this base.
                                MainViewModel.ReChargedTeethEdgePoints[ObjectId].Add(toothGalronexVisual3D.ObjectId,
                                    reChargedToothEdge);
                            }
                        }
                    }

                    // The reserved record is removed after use so that only real vertex indices
                    // remain in GumData.
                    GumData.Remove(1000000000);
                }

                reader.Close();
                reader.Dispose();

                // A successful load switches the base display on and moves the view to show it.
                MainWindow.control.ShowBaseCb.IsChecked = true;
                MainWindow.control.ShowBaseCb.Visibility = Visibility.Visible;
                MainViewModel.MoveTo(showbase: true);
            }
        }

        /// <summary>
        /// Base vertex index to the teeth that weight it. LoadGumPointsFromFile removes the
        /// reserved 1000000000 record after use, while CalculateAndSaveGumPoints stores the
        /// serialized dictionary itself, so there the record stays in. Null means no gum
        /// deformation: UpdateGum, NewUpdateGum, GumInitialData and ClonePreviousSection all return
        /// early.
        /// </summary>
        public Dictionary<int, List<GumPoint>> GumData { get; set; }

        /// <summary>
        /// The undeformed, uncut mesh. RestoreGum returns false without it, and GetMaxPoint takes
        /// the arch's extreme Y from it.
        /// </summary>
        public Point3DCollection OriginalPositions { get; set; }

        /// <summary>
        /// The positions UpdateGumPosition transforms from. UpdateCurrentPositions and
        /// BackupCurrentPositions retake it from the live mesh, after which every stored transform
        /// is applied relative to the new snapshot.
        /// </summary>
        public Point3DCollection CurrentPositions { get; set; }

        /// <summary>
        /// Computes gum weights from the current mesh and the arch's teeth, stores them as GumData,
        /// writes them to a temporary .json file, snapshots the mesh and uploads the file. For each
        /// tooth the vertices near its center are tested against its edge points, and each vertex
        /// keeps at most its two nearest teeth that lie within 6 units.
        /// </summary>
        public async void CalculateAndSaveGumPoints()
        {
            // Indices in this list are the mesh vertex indices, which become the dictionary keys
            // that UpdateGum and the texture lookup use.
            var geometryPositions = this.ToMeshGeometry3D().Positions.ToList();
            var GumPoints = new Dictionary<int, List<GumPoint>>();
            // Teeth come from MainViewModel.Tooths filtered to this arch, while the edge records
            // further down come from AllVisuals.
            foreach (var tooth in MainViewModel.Tooths.Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {
                var toothVector = tooth.PreTreatmentCenter;
                for (var i = 0; i < geometryPositions.Count(); i++)
                {
                    // Only vertices within 12 units of the tooth's pre-treatment center are
                    // considered. This bounds the search before the per-edge-point distance is
                    // computed.
                    if (geometryPositions[i].DistanceTo(toothVector) > 12) continue;
                    // The distance is taken to the nearest edge point of the tooth, not to its
                    // center.
                    var attdis = tooth.EdgePoints.Min(p => p.DistanceTo(geometryPositions[i]));

                    // Vertices 6 or more units from every edge point are not tied to this tooth.
                    // The 6 here matches the falloff in UpdateGum, where a distance of 6 gives
                    // zero influence.
                    if (attdis >= 6) continue;
                    // Teeth are visited in order, so for a vertex near teeth A, B and C, A creates
                    // the list, B is appended as the second entry, and only C goes through the
                    // replacement test.
                    if (!GumPoints.ContainsKey(i))
                    {
                        var newgumPoint = new List<GumPoint>();
                        GumPoints.Add(i, newgumPoint);
                        GumPoints[i].Add(new GumPoint
                        {
                            Distance = attdis,
                            Index = i,
                            ToothIndex = tooth.ToothIdIndex,
                            ToothObjectId = tooth.ObjectId
                        });
                        continue;
                    }
                    // A vertex keeps at most the two closest teeth. A third, closer tooth replaces
                    // the farther of the two; a farther one is ignored.
                    if (GumPoints[i].Count == 2)
                    {
                        // Example: the vertex holds A at 3 and B at 5. Tooth C at 4 gives max 5 >
                        // 4, so B is removed and C added, leaving A at 3 and C at 4. C at 5.5
                        // would fail the test and be ignored.
                        var max = GumPoints[i].Max(p => p.Distance);
                        if (max > attdis)
                        {
                            // When both entries share the maximum distance, the first one in the
                            // list is the one removed.
                            var minToRemove = GumPoints[i].First(p => p.Distance == max);
                            GumPoints[i].Remove(minToRemove);
                            GumPoints[i].Add(new GumPoint
                            {
                                Distance = attdis,
                                Index = i,
                                ToothIndex = tooth.ToothIdIndex,
                                ToothObjectId = tooth.ObjectId
                            });
                        }
                        continue;
                    }

                    // Reached only when the list has exactly one entry, so this makes it two.
                    GumPoints[i].Add(new GumPoint
                    {
                        Distance = attdis,
                        Index = i,
                        ToothIndex = tooth.ToothIdIndex,
                        ToothObjectId = tooth.ObjectId
                    });
                }
            }

            // One record per tooth visual of this arch, holding only the ids and edge points;
            // Distance and Index keep their defaults.
            var edgePoints = new List<GumPoint>();
            foreach (var tooth in AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {
                edgePoints.Add(new GumPoint
                {
                    ToothIndex = tooth.ToothIdIndex,
                    ToothObjectId = tooth.ObjectId,
                    EdgePoints = tooth.EdgePoints
                });
            }

            // The reserved key carries every tooth's edge points inside the same JSON, so one file
            // restores both the vertex weights and the edges.
            GumPoints.Add(1000000000, edgePoints);

            // GumData is the same dictionary that is serialized, reserved record included.
            GumData = GumPoints;
            // The same temp folder that GumDiskPath points into.
            var tempFolder = Path.GetTempPath() + "\\";
            tempFolder += "AViewer" + "\\" + MainViewModel.CaseID + "\\";
            var fixext = JsonConvert.SerializeObject(GumPoints);
            // The upload goes out as .json, while the disk path read by LoadGumPointsFromFile uses
            // the .ver1.arc name.
            var filePath = tempFolder + GumFileName.Replace(".ver1.arc", ".json");
            // A StreamWriter opened with only a path overwrites any existing file there.
            var writer = new StreamWriter(filePath);
            writer.Write(fixext);
            writer.Close();
            // The undeformed mesh is recorded as the baseline right after the weights are computed
            // against it.
            BackupOriginalPositions();
            UpdateCurrentPositions();

            // The status text names the gum file while the upload runs.
            MainViewModel.DownloadingStatus = "Uploading Gum File" + GumFileName;
            MainWindow.StatusTb.Text = MainViewModel.DownloadingStatus;
            // The upload and the deletion of the temporary file run off the UI thread. The status
            // text is set before and after on the UI thread.
            await System.Threading.Tasks.TaskEx.Run(() =>
            {
                // Deleting right after the upload removes only the .json copy; a .ver1.arc file at
                // GumDiskPath is not touched.
                MainViewModel.cloudHelper.UploadFileToCloud(filePath, "viewer", true);
                File.Delete(filePath);
            });
            // The status returns to the localized Ready text once the upload task has finished.
            MainViewModel.DownloadingStatus = MainWindow.FindResource("Ready").ToString();
            MainWindow.StatusTb.Text = MainViewModel.DownloadingStatus;
        }

        /// <summary>
        /// Chosen on every read, so the base switches color as soon as the first tooth visual
        /// appears.
        /// </summary>
        public override Color Color
        {
            get
            {
                // Once any tooth visual exists, the base takes the base color; otherwise it uses
                // the normal tooth color.
                if (MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Any())
                {
                    return BaseColor;
                }

                return ToothNormal;
            }
        }

        /// <summary>
        /// Builds a textured material whose U coordinate per vertex comes from the gum distance, so
        /// vertices near teeth pick a different part of BaseTexture.png. A new ImageBrush and
        /// material group are created on every read; only the texture coordinates are cached in the
        /// geometry.
        /// </summary>
        public override Material Material
        {
            get
            {
                // Texture coordinates are built only once. Because the method returns early
                // afterwards, changing GumData later does not recolor the base.
                if (Geometry.TextureCoordinates.Count == 0)
                {
                    if (MainWindow.GenerateTextures)
                    {
                        var pc = new PointCollection();
                        // Starting at 0 means 0% is never logged. With 1000 vertices, i = 10 gives
                        // (10 × 100) / 1000 = 1, the first logged value.
                        var lastEdited = 0;
                        for (var i = 0; i < Geometry.Positions.Count; i++)
                        {
                            // Integer division gives whole percentages, so the log is written at
                            // most about once per percent, not once per vertex.
                            var percentage = (i * 100) / Geometry.Positions.Count;
                            if (percentage != lastEdited)
                            {
                                lastEdited = percentage;
                                GalronexLog.Instance.Log($"Generating Texture for Base: {ParentTheModel.Arch.ToString()}, Percentage: {lastEdited}%");
                            }

                            // For a vertex tied to several teeth, the smallest distance decides
                            // its color.
                            var gum = GumData?.Where(p => p.Value.Any(x => x.Index == i))
                                .SelectMany(p => p.Value).OrderBy(p => p.Distance).FirstOrDefault();


                            // Vertices with no gum record use distance 1000, the far end of the
                            // color mapping.
                            var distance = 1000.0;

                            if (gum != null)
                            {
                                distance = gum.Distance;
                            }

                            // GetBaseTextureColor turns the distance into the U coordinate; V is
                            // always 0, so only U varies across the mesh.
                            pc.Add(new Point(distance.GetBaseTextureColor(), 0));
                        }

                        // Once assigned, Count is non-zero and later reads skip straight to the
                        // brush.
                        Geometry.TextureCoordinates = pc;
                    }
                    else
                    {
                        // Without texture generation every vertex maps to the same texel, so the
                        // base has a uniform color.
                        var pc = new PointCollection();
                        for (var i = 0; i < Geometry.Positions.Count; i++)
                        {
                            pc.Add(new Point(0, 0));
                        }

                        // These coordinates also count as cached, so turning GenerateTextures on
                        // later does not rebuild them.
                        Geometry.TextureCoordinates = pc;
                    }
                }

                // The texture is loaded from an Images folder next to the executing assembly,
                // through an absolute file URI.
                var ib =
                    new ImageBrush
                    {
                        ImageSource =
                            new BitmapImage(new Uri(
                                System.IO.Path.Combine(
                                    System.IO.Path.GetDirectoryName(
                                        System.Reflection.Assembly.GetExecutingAssembly()
                                            .Location),
                                    "Images/BaseTexture.png"), UriKind.Absolute))
                    };

                // Fixed at 1500, so the specular layer below is always added on top of the diffuse
                // texture.
                var specularIntensity = 1500;

                var mg = new MaterialGroup();
                mg.Children.Add(new DiffuseMaterial(ib));
                if (specularIntensity > 0)
                    mg.Children.Add(new SpecularMaterial(Brushes.White, specularIntensity));
                // Absolute viewport units keep the texture lookup in texel coordinates, which the
                // U values from GetBaseTextureColor index into.
                ib.ViewportUnits = BrushMappingMode.Absolute;
                // The material is frozen because it is rebuilt on every get and is never changed
                // afterward.
                mg.Freeze();

                return mg;
            }
        }

        /// <summary>
        /// Copies are deep, so later edits to the mesh do not change the snapshot.
        /// </summary>
        public void BackupCurrentPositions()
        {
            // Performs the same copy as UpdateCurrentPositions.
            CurrentPositions = new Point3DCollection();
            foreach (var point3D in this.ToMeshGeometry3D().Positions)
            {
                CurrentPositions.Add(new Point3D(point3D.X, point3D.Y, point3D.Z));
            }
            // Indices are copied too because CutBase replaces the geometry, and positions and
            // indices must describe the same mesh.
            CurrentTriangleIndices = new Int32Collection();
            foreach (var geometryTriangleIndex in this.ToMeshGeometry3D().TriangleIndices)
            {
                CurrentTriangleIndices.Add(geometryTriangleIndex);
            }
        }

        /// <summary>
        /// Used by SimpleClone. Unlike the other constructor it sets up no collections, so
        /// TrimLinePoints and the gum dictionaries stay null.
        /// </summary>
        public BaseGalronexVisual3D()
        {
        }

        /// <summary>
        /// Sets up the trim line and gum dictionaries, paints the base and adds a flat bounding box
        /// for it to the cutting plane group. GumData stays null until gum weights are loaded.
        /// </summary>
        public BaseGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content)
            : base(index, parentTheModel, galronexViewPort, content)
        {
            TrimLinePoints = new LinkedList<PointData>();
            GumDataTransformations = new Dictionary<int, IDictionary<int, Transform3D>>();
            GumLastRefreshDatas = new Dictionary<int, List<GumLastRefreshData>>();
            NewGumLastRefreshDatas = new Dictionary<int, List<GumLastRefreshData>>();
            Paint();
            var meshBuilder = new MeshBuilder();
            // The bounding box is built with near-zero thickness and placed in the cutting plane
            // group, so that group has the base's bounds without a visible solid.
            meshBuilder.AddBoundingBox(content.ToGeometryModel3D().Bounds, 0.0000000000001);
            var modelVisual3D = meshBuilder.ToModelVisual3D(Materials.LightGray);
            // The name lets the box be found among the cutting plane children.
            AttachedProperties.SetName(modelVisual3D, "BaseBoundingBox");

            galronexViewPort.CuttingPlaneGroup.Children.Add(modelVisual3D);
        }

        /// <summary>
        /// Creates and places the gum manipulator on first use and, on every call, points it at
        /// MyContainer's current transform.
        /// </summary>
        private void BuildGumManipulator()
        {
            if (GumManipulator == null)
            {
                // The manipulator is created only once per base. Later calls only retarget it to
                // the container's current transform.
                GumManipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1.0);

                // Subscribed once per manipulator instance, since this runs only inside the null
                // check.
                GumManipulator.Transform3DTransformed += GumManipulator_Transform3DTransformed;
                // The rotate ring's inner diameter is 5 less than its outer diameter, which keeps
                // the ring thin.
                GumManipulator.InnerDiameter = GumManipulator.Diameter - 5;
                // Each translate arm is 50 long and 1 thick.
                GumManipulator.translateXManipulator.Length = 50;
                GumManipulator.translateXManipulator.Diameter = 1;
                GumManipulator.translateYManipulator.Length = 50;
                GumManipulator.translateYManipulator.Diameter = 1;
                GumManipulator.translateZManipulator.Length = 50;
                GumManipulator.translateZManipulator.Diameter = 1;
                if (ParentTheModel.Arch == Arches.Lower)
                {
                    // The lower base takes the upper base's Y, so both pivots sit at the same
                    // height. First throws if no upper base exists.
                    var other = MainViewModel.Bases.First(p => p.ParentTheModel.Arch == Arches.Upper);
                    GumManipulator.Pivot = new Point3D(Center.X, other.Center.Y, Center.Z - 30);
                    GumManipulator.Position = new Point3D(Center.X, other.Center.Y, Center.Z - 30);
                }
                else
                {
                    // The pivot is placed 30 units below the base center on Z.
                    GumManipulator.Pivot = new Point3D(Center.X, Center.Y, Center.Z - 30);
                    GumManipulator.Position = new Point3D(Center.X, Center.Y, Center.Z - 30);
                }

                // The X rotate ring is drawn at 30% opacity.
                MaterialHelper.ChangeOpacity(GumManipulator.rotateXManipulator.Material, 0.30);

                // Keeps the same manipulator from being added twice; ShowManipulator repeats this
                // check.
                if (!MainWindow.ViewPort1.Children.Contains(GumManipulator))
                {
                    MainWindow.ViewPort1.Children.Add(GumManipulator);
                }
            }

            // Retargeting on every call keeps the manipulator tied to the container after the drag
            // handler assigns a new MyContainer.Transform.
            GumManipulator.TargetTransform = MyContainer.Transform;
        }

        /// <summary>
        /// Applies a drag to the whole base, copies it into the aligners from the current section
        /// on, and shows or hides the bite-jump buttons.
        /// </summary>
        private void GumManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            // The container transform moves the base and everything inside MyContainer together,
            // the trim line visuals included.
            var transform = GumManipulator.Transform;
            MyContainer.Transform = transform;
            // The current section is compared with the aligner keys below.
            var currAligner = MainViewModel.ModelStatus.Section;
            var otherteeth = MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch);
            foreach (var toothGalronexVisual3D in otherteeth)
            {
                // The gum transform is written into the current aligner and every later aligner
                // that is set up. Earlier aligners keep their own transform.
                foreach (var aligner in toothGalronexVisual3D.Aligners.Where(p => p.IsSetup && p.Key >= currAligner))
                {
                    // Every tooth of the arch receives the same matrix, so all teeth in one
                    // aligner share one gum transformation.
                    aligner.Value.GumTransformation = GumManipulator.Transform.Value;
                }
            }

            // The bite-jump buttons are shown only while the container has a non-identity
            // transform.
            if (MyContainer.Transform.Value != Transform3D.Identity.Value)
            {
                MainWindow.ResetBiteJumpBn.Visibility = Visibility.Visible;
                MainWindow.SetBiteJumpStartBn.Visibility = Visibility.Visible;
            }
            else
            {
                MainWindow.ResetBiteJumpBn.Visibility = Visibility.Collapsed;
                MainWindow.SetBiteJumpStartBn.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clearing the selection before Show lets UpdateManipulator see IsSelected false and
        /// remove the manipulator.
        /// </summary>
        public override void galronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            Show();
        }

        /// <summary>
        /// Dropping the reference makes the next BuildGumManipulator create, place and subscribe a
        /// new manipulator.
        /// </summary>
        public void RemoveManipulator()
        {
            if (GumManipulator != null)
            {
                if (MainWindow.ViewPort1.Children.Contains(GumManipulator))
                {
                    MainWindow.ViewPort1.Children.Remove(GumManipulator);
                }
                GumManipulator = null;
            }
        }

        /// <summary>
        /// Copies only a cloned parent model and the ObjectId, through the parameterless
        /// constructor; geometry, gum data, trim line and cut point are not carried over.
        /// </summary>
        public override object SimpleClone()
        {
            return new BaseGalronexVisual3D
            {
                ParentTheModel = (TheModel)ParentTheModel.Clone(),
                ObjectId = ObjectId
            };
        }

        /// <summary>
        /// Builds the initial Transformation Dictionary
        /// with an identity transform for every gum point
        /// </summary>
        private void GumInitialData(int section)
        {
            // With no gum data there are no vertices to initialise, so the section is left absent.
            if (GumData == null) return;
            // Existing entries in a section are overwritten key by key, and keys that are not in
            // GumData stay.
            if (!GumDataTransformations.ContainsKey(section))
            {
                GumDataTransformations.Add(section, new Dictionary<int, Transform3D>());
            }
            foreach (var gumPoints in GumData.Keys)
            {
                    // Every gum vertex starts at identity, so a new section leaves the mesh
                    // unchanged until teeth move.
                    GumDataTransformations[section][gumPoints] = Transform3D.Identity;
            }
        }

        /// <summary>
        /// UpdateGum and NewUpdateGum check the same conditions apart from IsDummy, so a hidden
        /// base stops them as well.
        /// </summary>
        public override bool ShouldBeOnScreen
        {
            get
            {
                // Dummy bases are never shown, even when the base display is on.
                if (MainViewModel.ModelStatus.ShowBase &&
                    base.ShouldBeOnScreen && !IsDummy)
                {
                    var section = MainViewModel.ModelStatus.Section;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Overridden with an empty body, so this visual builds no context menu here.
        /// </summary>
        protected override void CreateContextMenu()
        {
            return;
        }

        /// <summary>
        /// Taken by LoadGumPointsFromFile and CalculateAndSaveGumPoints before any gum transform
        /// runs; RestoreGum copies it back and GetMaxPoint reads it.
        /// </summary>
        public void BackupOriginalPositions()
        {
            OriginalPositions = new Point3DCollection();
            foreach (var point3D in this.ToMeshGeometry3D().Positions)
            {
                OriginalPositions.Add(new Point3D(point3D.X, point3D.Y, point3D.Z));
            }
            OriginalTriangleIndices = new Int32Collection();
            foreach (var geometryTriangleIndex in this.ToMeshGeometry3D().TriangleIndices)
            {
                OriginalTriangleIndices.Add(geometryTriangleIndex);
            }
        }

        /// <summary>
        /// Retaking this after a cut or deformation makes later gum transforms start from that
        /// state instead of from the undeformed mesh.
        /// </summary>
        public void UpdateCurrentPositions()
        {
            CurrentPositions = new Point3DCollection();
            foreach (var point3D in this.ToMeshGeometry3D().Positions)
            {
                CurrentPositions.Add(new Point3D(point3D.X, point3D.Y, point3D.Z));
            }
            CurrentTriangleIndices = new Int32Collection();
            foreach (var geometryTriangleIndex in this.ToMeshGeometry3D().TriangleIndices)
            {
                CurrentTriangleIndices.Add(geometryTriangleIndex);
            }
        }

        /// <summary>
        /// Returns false when no snapshot exists. CutBase treats this as "gum not found".
        /// </summary>
        public bool RestoreGum()
        {

            if (OriginalPositions == null)
                return false;

            // New collections are assigned rather than cleared, so the restored mesh shares no
            // collection with OriginalPositions.
            this.ToMeshGeometry3D().Positions = new Point3DCollection();
            foreach (var point3D in OriginalPositions)
            {
                this.ToMeshGeometry3D().Positions.Add(new Point3D(point3D.X, point3D.Y, point3D.Z));
            }
            // Triangle indices are restored together with positions, because a cut changes both.
            this.ToMeshGeometry3D().TriangleIndices = new Int32Collection();
            foreach (var geometryTriangleIndex in OriginalTriangleIndices)
            {
                this.ToMeshGeometry3D().TriangleIndices.Add(geometryTriangleIndex);
            }

            return true;
        }

        /// <summary>
        /// Moves every tooth of this arch to its post-treatment pose through SimulatePost.
        /// </summary>
        public void AllTeethToPost()
        {
            foreach (var toothGalronexVisual3D in AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {
                toothGalronexVisual3D.SimulatePost();
            }
        }

        /// <summary>
        /// With removeAll the whole line is cleared; otherwise the last point is dropped. Example:
        /// three points become two, while two points are cleared outright.
        /// </summary>
        internal void RemoveTrimLine(bool removeAll = false)
        {
            if (removeAll)
            {
                {
                    TrimLinePoints.Clear();
                    RefreshTrimLine();
                }

                return;
            }

            // Two points are the minimum for a line. At two or fewer, removing one more would
            // leave a single point, so the list is cleared instead.
            if (TrimLinePoints.Count > 2)
            {
                TrimLinePoints.RemoveLast();
                RefreshTrimLine();
            }
            else
            {
                TrimLinePoints.Clear();
                RefreshTrimLine();
            }
        }
        /// <summary>
        /// Called at the end of UpdateGum and NewUpdateGum, after the teeth's simulated transforms
        /// have been read.
        /// </summary>
        public void AllTeethToPre()
        {
            foreach (var toothGalronexVisual3D in AllVisuals.OfType<ToothGalronexVisual3D>()
                .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {
                toothGalronexVisual3D.SimulatePre();
            }
        }

        /// <summary>
        /// Replaces the reference; the caller's dictionary is kept as it is, not copied.
        /// </summary>
        public void UpdateContour(IDictionary<string, IDictionary<int, Vector3d>> _contours)
        {
            TeethContour = _contours;
        }

        /// <summary>
        /// Rebuilds GumData from the model manager's base of the given arch, relinks every GumPoint
        /// to its tooth visual, and refreshes each tooth's vertex list and
        /// MainViewModel.TeethGumPoints. It ends by flagging the gum points for upload.
        /// </summary>
        public void UpdateGumData(Arches arch)
        {
            // The first model-manager base whose Arch matches supplies the source gum data.
            var basec = MainViewModel.MainModelManager.Bases.Where(p => p.Value.Arch == arch).FirstOrDefault();
            var gums = basec.Value.GumData;
            // An existing dictionary is cleared in place, so anything holding this GumData
            // reference sees the new contents.
            if (GumData != null)
            {
                GumData.Clear();
            }
            else
            {
                GumData = new Dictionary<int, List<GumPoint>>();
            }

            // The lookup covers teeth of both arches; only the loop further down filters by arch.
            Dictionary<string, ToothGalronexVisual3D> toothLookup = new Dictionary<string, ToothGalronexVisual3D>();
            foreach (var avis in this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>())
            {
                // The first visual seen for each ObjectId wins. Visuals with a null id are skipped
                // because they cannot be looked up.
                if (avis.ObjectId != null && !toothLookup.ContainsKey(avis.ObjectId))
                {
                    toothLookup[avis.ObjectId] = avis;
                }
            }

            foreach (var kv in gums)
            {

                var ls = new List<GumPoint>();


                kv.Value.ForEach((p) =>
                {
                    ToothGalronexVisual3D temp = null;
                    // An unknown tooth id leaves the link null and sets ToothIndex to 0, rather
                    // than failing.
                    toothLookup.TryGetValue(p.ToothObjectId, out temp);
                    ls.Add(new GumPoint()
                    {
                        Distance = p.Distance,
                        EdgePointIndex = p.EdgePointIndex,
                        MasterPointIndex = p.MasterPointIndex,
                        Percentage = p.Percentage,
                        EdgePoints = p.ToothEdge?.Select(q => new Vector3d(q.x, q.y, q.z).ToPoint3D()).ToList(),
                        ReChargedEdgePoints = p.ReChargedToothEdge?.ToDictionary(q => q.Key, q => q.Value.ToPoint3D()),
                        Index = p.Index,
                        MainViewModel = this.MainViewModel,
                        ToothObjectId = p.ToothObjectId,
                        _toothGalronexVisual3D = temp,
                        ToothIndex = temp?.ToothIdIndex ?? 0
                    }
                        );
                });

                this.GumData.Add(kv.Key, ls);
            }

            // For every tooth make sure the loaded GumPoints match observed model;
            foreach (var tooth in toothLookup.Values.Where(q => q.ParentTheModel.Arch == arch && q.Extracted == false))
            {
                Tooth t;
                // A tooth missing from MainModelManager.Teeth keeps its previous vertex list,
                // while one found there with null GumPoints gets a null list.
                if (this.MainViewModel.MainModelManager.Teeth.TryGetValue(tooth.ObjectId, out t))
                {
                    // A tooth's vertex list is replaced with the vertex keys from the model
                    // manager, which UpdateGum uses to find affected vertices.
                    tooth.GumPoints = t.GumPoints?.Select(h => h.Key).ToList();
                }
                

                // TeethGumPoints ends up with exactly one dictionary per tooth, keyed by the
                // tooth's ObjectId.
                if (this.MainViewModel.TeethGumPoints != null && this.MainViewModel.TeethGumPoints.ContainsKey(tooth.ObjectId))
                {
                    // Existing per-tooth entries are cleared and refilled, so stale vertices from
                    // an earlier load do not remain.
                    this.MainViewModel.TeethGumPoints[tooth.ObjectId].Clear();
                }
                else
                {
                    this.MainViewModel.TeethGumPoints.Add(tooth.ObjectId, new Dictionary<int, GumPoint>());
                }
                // The copies reuse the vertex index as key, so each tooth's dictionary maps vertex
                // index to its GumPoint.
                if(this.MainViewModel.MainModelManager.Teeth.TryGetValue(tooth.ObjectId, out t) && t.GumPoints != null)
                    foreach (var kv in t.GumPoints)
                    {
                        this.MainViewModel.TeethGumPoints[tooth.ObjectId].Add(kv.Key, new GumPoint()
                        {
                            Distance = kv.Value.Distance,
                            EdgePointIndex = kv.Value.EdgePointIndex,
                            MasterPointIndex = kv.Value.MasterPointIndex,
                            Percentage = kv.Value.Percentage,
                            EdgePoints = kv.Value.ToothEdge?.Select(q => new Vector3d(q.x, q.y, q.z).ToPoint3D()).ToList(),
                            ReChargedEdgePoints = kv.Value.ReChargedToothEdge?.ToDictionary(q => q.Key, q => q.Value.ToPoint3D()),
                            Index = kv.Value.Index,
                            ToothObjectId = kv.Value.ToothObjectId,
                            _toothGalronexVisual3D = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(q => q.ObjectId == kv.Value.ToothObjectId).FirstOrDefault(),
                            ToothIndex = this.MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(q => q.ObjectId == kv.Value.ToothObjectId).FirstOrDefault()?.ToothIdIndex ?? 0
                        });


                    }
            }

            // Setting this flag marks the freshly rebuilt gum data for a later cloud upload.
            this.MainViewModel.UpdateGumPointsToCloud = true;

        }

        /// <summary>
        /// Weighted gum deformation: for every vertex driven by a tooth that moved, each
        /// influencing tooth adds part of its simulated transform, scaled by distance, and the
        /// result is stored for section lastAligner. Loop vertices paired with a tooth are then
        /// given that tooth's full transform. The mesh itself is written by RefreshGumSection or
        /// RefreshGumSectionAligner, not in this method.
        /// </summary>
        public void UpdateGum(int? section, bool updateVisual = true, HashSet<string> excludeTeethIds = null)
        {
            // Without aligner controls everything is computed for section 100, the end of
            // treatment.
            var s = this.MainWindow.ShowAlignerControls ? section ?? MainViewModel.ModelStatus.GetSection(this) : 100;
            // This return, and the ones for section 0, missing gum data and no changed teeth, all
            // leave before the GumTimer start at the end.
            if (!this.MainViewModel.ModelStatus.ShowBase || !base.ShouldBeOnScreen)
                return;
            // Past the check above, ShouldBeOnScreen can only be false for a dummy base, so a
            // non-dummy base always enters; a dummy base enters only while section s has no stored
            // transforms.
            if (ShouldBeOnScreen || GumDataTransformations.Count == 0 ||
                !GumDataTransformations.ContainsKey(s) || GumDataTransformations[s].Count == 0)
            {
                // Section 0 is the untouched start, so there is nothing to compute.
                if (s == 0) return;

                // Sections from 100 upward are seeded from the nearest lower section before they
                // are refreshed.
                if (s >= 100 && !GumDataTransformations.ContainsKey(s))
                {
                    ClonePreviousSection(s);
                }

                // Change detection below reads GumLastRefreshDatas[lastAligner]; this creates the
                // list for sections from 100 up.
                if (s >= 100 && !GumLastRefreshDatas.ContainsKey(s))
                {
                    GumLastRefreshDatas.Add(s, new List<GumLastRefreshData>());
                }

                if (GumData == null) return;

                var teethToChange = new List<ToothGalronexVisual3D>();
                // Outside aligner mode all results go to section 100, no matter which section was
                // requested.
                var lastAligner = this.MainWindow.Aligner ? s : 100;
                // Extracted teeth neither count as changed nor get a snapshot.
                var teeth = AllVisuals.OfType<ToothGalronexVisual3D>()
                    .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch && !p.Extracted).ToList();

                foreach (var item in teeth)
                {
                    // A tooth counts as changed when it has no snapshot yet, or when its transform
                    // for this section differs from the snapshot by more than 0.01 per matrix
                    // element.
                    var lastGumRefresh = GumLastRefreshDatas[lastAligner].FirstOrDefault(p=> object.Equals(p.ToothGalronexVisual3D, item));
                    // Example: a snapshot matrix with OffsetX 1.000 against a current 1.005 is
                    // within 0.01 and counts as unchanged; a current 1.02 counts as moved.
                    if(lastGumRefresh == null || !(lastGumRefresh.ToothGalronexVisual3D.SimulatedPreTreatmenTransform3D(lastAligner).Value.MatrixEquals(lastGumRefresh.Transform3D.Value, 0.01)))
                    {
                        teethToChange.Add(item);
                    }
                }

                if (teethToChange.Count == 0)
                {
                    return;
                }

                // Excluded teeth still count as changed above, but their vertices are not
                // recomputed.
                var toothChange = (excludeTeethIds != null)
                    ? teethToChange.Where(t => !excludeTeethIds.Contains(t.ObjectId)).ToList()
                    : teethToChange;

                // Each changed tooth contributes its registered vertex indices; Distinct keeps a
                // vertex shared by two changed teeth from being computed twice.
                var masterPoints = toothChange
                    .SelectMany(p => p.GumPoints).Distinct();

                System.Console.WriteLine($"[UpdateGum] Processing {toothChange.Count} teeth: {string.Join(", ", toothChange.Select(t => t.ObjectId))}");

                // Setting this to -1 forces the next RefreshGumSection or RefreshGumSectionAligner
                // call to reapply positions.
                LastGumSectionRefreshed = -1;

                foreach (var masterPoint in masterPoints)
                {
                    // Vertices registered on a tooth but absent from GumData are skipped.
                    if (GumData.ContainsKey(masterPoint))
                    {
                        var gums = GumData[masterPoint];
                        var tg = new Transform3DGroup();
                        // The sum of the vertex's tooth distances normalises the weights. Example:
                        // distances 2 and 4 give a sum of 6.
                        var sum = gums.Sum(p => p.Distance);
                        try
                        {
                            var maxPoint = this.GetMaxPoint();
                            foreach (var gum in gums)
                            {
                                // Example on the lower arch with a lowest original Y of -20: a
                                // vertex at Y -19.4 passes, since -19.9 > -20, while one at -19.6
                                // gives -20.1 and is skipped. The test reads CurrentPositions
                                // against an extreme taken from OriginalPositions.
                                try
                                {
                                    // Only vertices past the arch's extreme Y by more than 0.5
                                    // move: above the lowest Y on the lower arch, below the
                                    // highest Y on the upper arch. An index that throws is caught
                                    // and that point is skipped.
                                    if (!(gum.Index <= CurrentPositions.Count &&
                                    ((CurrentPositions[gum.Index].Y - 0.5 > maxPoint
                                    && ParentTheModel.Arch == Arches.Lower)
                                    || (CurrentPositions[gum.Index].Y + 0.5 < maxPoint
                                        && ParentTheModel.Arch == Arches.Upper))))
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                    continue;
                                }



                                // The tooth is resolved from the gum point for each contribution.
                                var tooth = gum.GetToothGalronexVisual3D(this.MainViewModel);
                                // For two teeth at distances 2 and 4 (sum 6), the weight t for the
                                // nearer tooth is 100 - 33.3 = 66.7. With a single tooth t is 100.
                                var t = 100 - (gum.Distance * 100 / sum);

                                // A lone tooth gets t = d × 100 / d = 100. At distance 0 this is
                                // 0/0 and gives NaN, which the 0.01 override below replaces by
                                // setting n to 100.
                                if (gums.Count == 1)
                                {
                                    t = gum.Distance * 100 / sum;
                                }

                                // The falloff is linear and reaches 0 at distance 6. Distance 2
                                // gives 66.7; a shared vertex raises this by half, to 100 after
                                // the cap.
                                var value = ((6 - gum.Distance) * 100) / 6;

                                // The boost is half of the value before the cap. Example: distance
                                // 3 gives 50, raised to 75 for a shared vertex.
                                if (gums.Count != 1)
                                    value += value / 2;

                                // Only shared vertices closer than 2 exceed 100 and get capped;
                                // for a lone tooth at a distance of 0 or more the value is at most
                                // 100.
                                if (value > 100)
                                {
                                    value = 100;
                                }
                                // In the example, n = (100 / 100) × 66.7 = 66.7, so the vertex
                                // follows 66.7% of that tooth's movement.
                                var n = (value / 100) * t;

                                // Vertices within 0.01 of a tooth edge follow the tooth
                                // completely.
                                if (gum.Distance <= .01)
                                {
                                    n = 100;
                                }

                                var tg2 = section == 100
                                    ? tooth.SimulatedPreTreatmenTransform3D(lastAligner)
                                    : tooth
                                        .SimulatedPreTreatmenTransform3D(lastAligner);


                                var dt = tg2;
                                // The tooth transform is scaled to n percent of the way from
                                // identity, and the contributions of both teeth are chained in one
                                // group.
                                var divt = GarroTors.GetDividedTransform3DGroup(Transform3D.Identity, dt, 100, n);
                                tg.Children.Add(divt);
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // The group is flattened to a single matrix so that later sections can
                        // clone it cheaply.
                        var mg = new MatrixTransform3D(tg.Value);

                        // Results land in section lastAligner, which ClonePreviousSection or an
                        // earlier call must already have created.
                        this.GumDataTransformations[lastAligner][masterPoint] = mg;
                    }
                }

                // The loop-pair override needs a model manager that reports well-formed teeth
                // loops or a well-formed contour, plus a manager base for this ObjectId with at
                // least one pairing.
                if (this.MainViewModel.MainModelManager != null)
                    if (this.MainViewModel.MainModelManager.WellFormedTeethLoops ||
                        this.MainViewModel.MainModelManager.WellFormedContour)
                    {
                        if (this.MainViewModel.MainModelManager.Bases.ContainsKey(this.ObjectId))
                        {
                            if (this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum.Count > 0)
                            {

                                // Loop vertices paired with a tooth take that tooth's full
                                // transform. This overrides the weighted result computed above for
                                // the same vertex.
                                foreach (var toothGalronexVisual3D in
                                                    AllVisuals.OfType<ToothGalronexVisual3D>()
                                                    .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch).ToList())
                                {
                                    if (!toothGalronexVisual3D.Extracted && this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum.ContainsKey(toothGalronexVisual3D.ObjectId))
                                    {
                                        var tg2 =
                                            toothGalronexVisual3D
                                       .SimulatedPreTreatmenTransform3D(lastAligner);

                                        // One transform object is built per tooth and shared by
                                        // all of its loop vertices.
                                        var divt = new MatrixTransform3D(
                                            new Matrix3D(
                                                tg2.Value.M11, tg2.Value.M12, tg2.Value.M13, tg2.Value.M14,
                                                tg2.Value.M21, tg2.Value.M22, tg2.Value.M23, tg2.Value.M24,
                                                tg2.Value.M31, tg2.Value.M32, tg2.Value.M33, tg2.Value.M34,
                                                tg2.Value.OffsetX, tg2.Value.OffsetY, tg2.Value.OffsetZ, tg2.Value.M44));


                                        foreach (var item in this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum[toothGalronexVisual3D.ObjectId].Vertices)
                                        {
                                            try
                                            {

                                                // Writing by index cannot fail on this dictionary.
                                                // The empty catch only guards the lookup of the
                                                // section.
                                                this.GumDataTransformations[lastAligner][item] = divt;
                                            }
                                            catch (Exception)
                                            {
                                            }

                                        }

                                    }
                                }

                            }
                        }
                    }

                // The snapshot is rebuilt after the computation, so the next call only recomputes
                // teeth that have moved since.
                this.GumLastRefreshDatas[lastAligner] = new List<GumLastRefreshData>();
                // Snapshots are taken for every non-extracted tooth of the arch, excluded ones
                // included, so an excluded tooth that moved is not seen as changed on the next
                // call.
                foreach (var toothGalronexVisual3D in teeth.Where(p=> !p.Extracted))
                {
                    this.GumLastRefreshDatas[lastAligner].Add(new GumLastRefreshData()
                    {
                        ToothGalronexVisual3D = toothGalronexVisual3D,
                        Transform3D = new MatrixTransform3D(toothGalronexVisual3D.SimulatedPreTreatmenTransform3D(lastAligner).Value)
                    });
                }
                // Teeth are returned to their pre-treatment pose after their simulated transforms
                // were read.
                this.AllTeethToPre();
                // With updateVisual false the view is left for the caller to update.
                if (updateVisual)
                    this.MainViewModel.Update(false);
            }

            // The gum timer is restarted even when nothing changed, so the visual refresh still
            // runs.
            this.MainViewModel.GumTimer.Start();
        }

        /// <summary>
        /// Edge-snapping gum deformation. Master vertices follow their tooth's X and Z rotation
        /// about its original center plus the center's shift, then a partial translation that
        /// brings the tooth edge point onto the nearest recharged edge point. Other vertices take a
        /// Percentage of their master's stored transform. Change detection uses
        /// NewGumLastRefreshDatas, kept apart from the snapshots of UpdateGum.
        /// </summary>
        public void NewUpdateGum(int? section, bool updateVisual = true, HashSet<string> toothFilter = null)
        {
            var s = this.MainWindow.ShowAlignerControls ? section ?? MainViewModel.ModelStatus.GetSection(this) : 100;
            if (!this.MainViewModel.ModelStatus.ShowBase || !base.ShouldBeOnScreen)
                return;
            if (ShouldBeOnScreen || GumDataTransformations.Count == 0 ||
                !GumDataTransformations.ContainsKey(s) || GumDataTransformations[s].Count == 0)
            {
                if (s == 0) return;

                if (s >= 100 && !GumDataTransformations.ContainsKey(s))
                {
                    ClonePreviousSection(s);
                }

                // This snapshot store is separate from GumLastRefreshDatas, so running UpdateGum
                // does not make this method see teeth as unchanged, or the reverse.
                if (s >= 100 && !NewGumLastRefreshDatas.ContainsKey(s))
                {
                    NewGumLastRefreshDatas.Add(s, new List<GumLastRefreshData>());
                }

                if (GumData == null) return;

                var teethToChange = new List<ToothGalronexVisual3D>();

                // Used as a set of changed tooth ids; key and value are the same string.
                IDictionary<string, string> dteethList = new Dictionary<string, string>();

                var lastAligner = this.MainWindow.Aligner ? s : 100;
                var teeth = AllVisuals.OfType<ToothGalronexVisual3D>()
                    .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch && !p.Extracted).ToList();

                // With a filter, only the listed teeth are checked and snapshotted. Other teeth
                // keep their earlier snapshots.
                if (toothFilter != null)
                {
                    teeth = teeth.Where(p => toothFilter.Contains(p.ObjectId)).ToList();
                }

                foreach (var item in teeth)
                {
                    // Same 0.01 matrix test as UpdateGum, against this method's own snapshots.
                    var lastGumRefresh = NewGumLastRefreshDatas[lastAligner].FirstOrDefault(p => object.Equals(p.ToothGalronexVisual3D, item));
                    if (lastGumRefresh == null || !(lastGumRefresh.ToothGalronexVisual3D.SimulatedPreTreatmenTransform3D(lastAligner).Value.MatrixEquals(lastGumRefresh.Transform3D.Value, 0.01)))
                    {
                        teethToChange.Add(item);
                        dteethList.Add(item.ObjectId, item.ObjectId);
                    }
                }

                if (teethToChange.Count == 0)
                {
                    return;
                }

                // Collects every vertex with at least one gum point on a changed tooth, masters
                // and dependents alike.
                var masterPoints = new List<int>();
                System.Console.WriteLine($"[NewUpdateGum] Processing {teethToChange.Count} teeth: {string.Join(", ", teethToChange.Select(t => t.ObjectId))}");

                // Collect all of the gum points that refer to the changed teeth, looking at every
                // visual of this base in case gum points are shared.

                foreach (var baseVisual in AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ObjectId == ObjectId))
                {
                    foreach (var gumPointsList in baseVisual.GumData)
                    {
                        if (gumPointsList.Value.Any(p => dteethList.ContainsKey(p.ToothObjectId)))
                        {
                            masterPoints.Add(gumPointsList.Key);
                        }
                    }
                }
                LastGumSectionRefreshed = -1;

                // Master vertices are processed first because the vertices that depend on them
                // read the master's freshly stored transform.
                foreach (var masterPoint in masterPoints.Where(l => GumData[l].Any(p => p.IsMaster())))
                {
                    var gums = GumData[masterPoint];
                    var tg = new Transform3DGroup();

                    foreach (var gum in gums)
                    {
                        // Here tg2 is the tooth visual for the gum point's ToothObjectId, not a
                        // transform.
                        var tg2 = AllVisuals.OfType<ToothGalronexVisual3D>()
                            .Where(p => p.ObjectId == gum.ToothObjectId).FirstOrDefault();

                        // t0 is that tooth's simulated transform for lastAligner.
                        var t0 = tg2.SimulatedPreTreatmenTransform3D(lastAligner);
                        // A tooth that has not moved adds nothing, so the vertex keeps whatever
                        // the other teeth contribute.
                        if (!t0.Value.IsIdentity)
                        {
                            // An EdgePointIndex of -1 means the vertex has no tooth edge to snap
                            // to.
                            if (gum.EdgePointIndex != -1)
                            {
                                try
                                {
                                    // formula to align a tooth edge into a point in gum.

                                    // I = Identity
                                    // M = The tooth Translation
                                    // T = New Transform
                                    // P = Point on Gum Mesh
                                    // P' = Transformed Point according to Tooth Rotation
                                    // E = Edge of tooth on the closest point in gum.
                                    // D = Distance between P and E

                                    // M * T(I) = Tooth at start
                                    // M * T(I, P') = Tooth in transition (new transformation)
                                    // M * T(I, P') = M * T(P' - E - D)
                                    // T(I, P') = T(P' - E - D)
                                    // [T(I, P') / P'] = [T(P' - E - D) / P']
                                    // T(I, P') / P' = I
                                    // T(I, P') = P'
                                    // P' = T(P' - E - D)
                                    // I = T(-E - D)

                                    // Point P' should match T(- E - D)



                                    var baseTr = t0.Value;


                                    // T is the full tooth transform, used below to place the
                                    // recharged edge points.
                                    var T = new MatrixTransform3D(baseTr);


                                    Vector3d angles = new Vector3d();


                                    // Angles in radians: x about X, y about Y and z about Z; only
                                    // x and z are used.
                                    angles = ColumnMatrixToRadians(baseTr);

                                    var originalCenter = tg2.OriginalCenter;
                                    // The displacement of the tooth's original center under the
                                    // full transform. Example: a center at (1, 2, 3) moved to
                                    // (1.5, 2, 3) gives dCenter (0.5, 0, 0).
                                    var dCenter = baseTr.Transform(originalCenter) - originalCenter;

                                    // The g3 axis-angle quaternion constructor takes degrees, so
                                    // the radians are converted back.
                                    Quaternionf xAngle = new Quaternionf(new Vector3f(1, 0, 0), (float)(angles.x * 180 / Math.PI));
                                    Quaternionf zAngle = new Quaternionf(new Vector3f(0, 0, 1), (float)(angles.z * 180 / Math.PI));

                                    Matrix4f t01 = xAngle.getMatrix();
                                    Matrix4f t02 = zAngle.getMatrix();

                                    // The g3 matrix is copied entry by entry, row index first,
                                    // into a WPF Matrix3D.
                                    var angleTf1 = new Matrix3D(t01[0, 0], t01[0, 1], t01[0, 2], t01[0, 3],t01[1, 0], t01[1, 1], t01[1, 2], t01[1, 3], t01[2, 0], t01[2, 1], t01[2, 2],t01[2, 3],t01[3, 0], t01[3, 1], t01[3, 2], t01[3, 3]);

                                    var angleTf2 = new Matrix3D(t02[0, 0], t02[0, 1], t02[0, 2], t02[0, 3],t02[1, 0], t02[1, 1], t02[1, 2], t02[1, 3], t02[2, 0], t02[2, 1], t02[2, 2],t02[2, 3],t02[3, 0], t02[3, 1], t02[3, 2], t02[3, 3]);

                                    var rotateX = new MatrixTransform3D(angleTf1);
                                    var rotateZ = new MatrixTransform3D(angleTf2);

                                    // A pure translation by dCenter; WPF keeps translation in the
                                    // fourth row.
                                    var dCTF = new MatrixTransform3D(new Matrix3D(1, 0, 0, 0,
                                                                                  0, 1, 0, 0,
                                                                                  0, 0, 1, 0,
                                                                        dCenter.X, dCenter.Y, dCenter.Z, 1));

                                    // Rotations about X and Z, about the tooth's original center,
                                    // are applied first and the center offset last. Rotation about
                                    // Y is left out, so the vertex does not swing around the
                                    // vertical axis.
                                    tg.Children.Add(new TranslateTransform3D(-(Vector3D)originalCenter));
                                    tg.Children.Add(rotateX);
                                    tg.Children.Add(rotateZ);
                                    tg.Children.Add(new TranslateTransform3D((Vector3D)originalCenter));
                                    tg.Children.Add(dCTF);
                                    // now we have final transform that aligns the normal of Point Before
                                    // applying transform.

                                    var moved = new Point3D();
                                    // Smallest distance found so far; starting at MaxValue lets
                                    // the first recharged point always win.
                                    double cross = double.MaxValue;
                                    // The tooth model is cast to DMesh3, and EdgePointIndex is a
                                    // vertex index in it.
                                    var edge = ((DMesh3)MainViewModel.MainModelManager.Teeth[tg2.ObjectId].Model)
                                        .GetVertex(gum.EdgePointIndex);

                                    var teethPointe = new Point3D(edge.x, edge.y, edge.z);

                                    // The tooth edge point is moved by the partial transform,
                                    // which takes out the X/Z rotation and the center shift.
                                    teethPointe = tg.Transform(teethPointe);

                                    // The target is the recharged edge point, moved by the full
                                    // tooth transform, that lies closest to the partially moved
                                    // edge point.
                                    foreach (var kv in MainViewModel.ReChargedTeethEdgePoints[ObjectId][gum.ToothObjectId])
                                    {
                                        // The loop reads the entries that LoadGumPointsFromFile
                                        // stored for this base and tooth in
                                        // ReChargedTeethEdgePoints; each key is a vertex of the
                                        // tooth mesh.
                                        var gep = ((DMesh3)MainViewModel.MainModelManager.Teeth[tg2.ObjectId].Model)
                                                .GetVertex(kv.Key);
                                        var tboep = T.Transform(new Point3D(gep.x, gep.y, gep.z));

                                        var nc = teethPointe.DistanceTo(tboep);

                                        // With a strict comparison, the first of several equally
                                        // near points is kept.
                                        if (nc < cross)
                                        {
                                            cross = nc;
                                            moved = tboep;
                                        }
                                    }

                                    // The gap left after the partial transform is closed by a pure
                                    // translation, scaled below by the vertex percentage.
                                    var nvec = new Vector3d(moved.X, moved.Y, moved.Z) - new Vector3d(teethPointe.X, teethPointe.Y, teethPointe.Z);
                                    // get the transform3D to apply.
                                    var transN = new MatrixTransform3D(new Matrix3D(1,0,0,0,
                                                                                    0,1,0,0,
                                                                                    0,0,1,0,
                                                                          nvec.x, nvec.y, nvec.z,1));

                                    // Percentage sets how much of the gap translation is kept, as
                                    // a share of 100. Example: nvec (0.4, 0.2, 0) at Percentage 50
                                    // adds about (0.2, 0.1, 0).
                                    var divt = GarroTors.GetDividedTransform3DGroup(Transform3D.Identity, transN, 100,
                                            gum.Percentage);

                                    // The vertex transform is the partial rotation and center
                                    // shift followed by this gap translation.
                                    tg.Children.Add(divt);
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }
                        }
                    }

                    // With no moved teeth the group is empty and its Value is identity, so the
                    // master is stored unmoved.
                    var asddD = new MatrixTransform3D(tg.Value);

                    // Stored before the dependents run, because they read it back through
                    // MasterPointIndex.
                    this.GumDataTransformations[lastAligner][masterPoint] = asddD;
                }

                // Non-master vertices reuse a fraction of their master's stored transform. Their
                // master must already exist in this section, or the lookup throws.
                foreach (var gumPoints in masterPoints.Where(l => !GumData[l].Any(p => p.IsMaster())))
                {
                    // Each dependent may list several gum points, and each moved tooth among them
                    // adds one scaled copy of a master's transform.
                    var gums = GumData[gumPoints];
                    var tg = new Transform3DGroup();
                    foreach (var p in gums)
                    {
                        var tg2 = AllVisuals.OfType<ToothGalronexVisual3D>()
                            .Where(q => q.ObjectId == p.ToothObjectId).FirstOrDefault()
                            .SimulatedPreTreatmenTransform3D(lastAligner);

                        // Contributions from teeth that have not moved are skipped.
                        if (tg2.Value.IsIdentity)
                            continue;

                        // p.MasterPointIndex picks the master whose transform is reused. Example:
                        // a master moved 1 along X and a Percentage of 30 give the dependent about
                        // 0.3 along X.
                        var v = this.GumDataTransformations[lastAligner][p.MasterPointIndex];
                        var mt = new MatrixTransform3D(v.Value);
                        var divt = GarroTors.GetDividedTransform3DGroup(Transform3D.Identity, mt,
                            100, p.Percentage);
                        tg.Children.Add(divt);

                    }

                    var asddD1 = new MatrixTransform3D(tg.Value);
                    this.GumDataTransformations[lastAligner][gumPoints] = asddD1;
                }

                if (this.MainViewModel.MainModelManager != null)
                    if (this.MainViewModel.MainModelManager.WellFormedTeethLoops ||
                        this.MainViewModel.MainModelManager.WellFormedContour)
                    {
                        if (this.MainViewModel.MainModelManager.Bases.ContainsKey(this.ObjectId))
                        {
                            if (this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum.Count > 0)
                            {


                                // Unlike UpdateGum, this loop walks the possibly filtered teeth
                                // list, so a filtered run overrides only the loop vertices of the
                                // listed teeth.
                                foreach (var toothGalronexVisual3D in teeth)
                                {
                                    if (!toothGalronexVisual3D.Extracted && this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum.ContainsKey(toothGalronexVisual3D.ObjectId))
                                    {
                                        var tg2 =
                                            toothGalronexVisual3D
                                       .SimulatedPreTreatmenTransform3D(lastAligner);

                                        var divt = new MatrixTransform3D(
                                            new Matrix3D(
                                                tg2.Value.M11, tg2.Value.M12, tg2.Value.M13, tg2.Value.M14,
                                                tg2.Value.M21, tg2.Value.M22, tg2.Value.M23, tg2.Value.M24,
                                                tg2.Value.M31, tg2.Value.M32, tg2.Value.M33, tg2.Value.M34,
                                                tg2.Value.OffsetX, tg2.Value.OffsetY, tg2.Value.OffsetZ, tg2.Value.M44));

                                        foreach (var item in this.MainViewModel.MainModelManager.Bases[this.ObjectId].LoopTeethPairsInGum[toothGalronexVisual3D.ObjectId].Vertices)
                                        {
                                            try
                                            {

                                                this.GumDataTransformations[lastAligner][item] = divt;
                                            }
                                            catch (Exception)
                                            {
                                            }

                                        }

                                    }
                                }

                            }
                        }
                    }

                if (toothFilter != null)
                {
                    // A filtered run replaces snapshots only for the filtered teeth and keeps the
                    // rest, which matches how the check above was limited.
                    var filteredIds = new HashSet<string>(teeth.Where(p => !p.Extracted).Select(p => p.ObjectId));
                    // The removed snapshots are replaced just below, so the other teeth keep
                    // theirs.
                    this.NewGumLastRefreshDatas[lastAligner].RemoveAll(p => filteredIds.Contains(p.ToothGalronexVisual3D.ObjectId));
                }
                else
                {
                    this.NewGumLastRefreshDatas[lastAligner] = new List<GumLastRefreshData>();
                }


                // Snapshots are added for the checked teeth, the same set the change test used.
                foreach (var toothGalronexVisual3D in teeth.Where(p => !p.Extracted))
                {
                    this.NewGumLastRefreshDatas[lastAligner].Add(new GumLastRefreshData()
                    {
                        ToothGalronexVisual3D = toothGalronexVisual3D,
                        Transform3D = new MatrixTransform3D(toothGalronexVisual3D.SimulatedPreTreatmenTransform3D(lastAligner).Value)
                    });

                }
                this.AllTeethToPre();
                if (updateVisual)
                    this.MainViewModel.Update(false);
            }

            this.MainViewModel.GumTimer.Start();
        }

        /// <summary>
        /// Decomposes the rotation part as Z·Y·X, with M31 holding -sin of the Y angle. Results are
        /// written in degrees.
        /// </summary>
        public void columnMatrixToAngles(Vector3d angles, Matrix3D colMatrix)
        {
            // stheta is the sine of the Y angle. Example: M31 = -0.5 gives stheta 0.5, ctheta
            // about 0.866 and a Y angle of 30°.
            double stheta = -colMatrix.M31;
            // ctheta is the non-negative root, so the Y angle stays between -90° and 90°.
            double ctheta = Math.Sqrt(1.0 - stheta * stheta);
            double sphi, cphi, spsi, cpsi;

            // Near ±90° about Y, cos of the Y angle approaches 0 and the division would blow up,
            // so the Z angle is fixed at 0 and X is read from other entries.
            if (Math.Abs(ctheta) > 0.00001)
            {
                sphi = colMatrix.M32 / ctheta;
                cphi = colMatrix.M33 / ctheta;
                spsi = colMatrix.M21 / ctheta;
                cpsi = colMatrix.M11 / ctheta;
            }
            else
            {		// special case where theta is pi/2
                    // we can't determine the difference between phi 
                    // and psi, so we assume psi = 0
                sphi = -colMatrix.M23;
                cphi = colMatrix.M22;
                spsi = 0.0;
                cpsi = 1.0;
            }

            // Atan2 takes sine and cosine separately, so the X and Z angles keep their full -180°
            // to 180° range.
            angles.z = Math.Atan2(spsi, cpsi) * 180 / Math.PI;
            angles.y = Math.Atan2(stheta, ctheta) * 180 / Math.PI;
            angles.x = Math.Atan2(sphi, cphi) * 180 / Math.PI;

        }

        /// <summary>
        /// Same Z·Y·X decomposition as columnMatrixToAngles, returned in radians. A WPF matrix
        /// acts on row vectors, so its entries are read transposed.
        /// </summary>
        private Vector3d ColumnMatrixToRadians(Matrix3D colMatrix)
        {
            // Example: a WPF rotation of 90° about Z has M11 0, M12 1, M13 0, M23 0 and M33 1.
            // Then stheta is 0 and ctheta 1, the X angle is Atan2(0, 1) = 0 and the Z angle
            // Atan2(1, 0) = π/2.
            var stheta = -colMatrix.M13;
            var ctheta = Math.Sqrt(1.0 - stheta * stheta);
            // Below 0.00001 the Y angle is within about 0.0006° of ±90°, and the fallback entries
            // are used.
            var regular = Math.Abs(ctheta) > 0.00001;
            var sphi = regular ? colMatrix.M23 / ctheta : -colMatrix.M32;
            var cphi = regular ? colMatrix.M33 / ctheta : colMatrix.M22;
            var spsi = regular ? colMatrix.M12 / ctheta : 0.0;
            var cpsi = regular ? colMatrix.M11 / ctheta : 1.0;
            return new Vector3d(Math.Atan2(sphi, cphi), Math.Atan2(stheta, ctheta), Math.Atan2(spsi, cpsi));
        }

        /// <summary>
        /// Cache for GetMaxPoint, recomputed only while null.
        /// </summary>
        public double? MaxPoint { get; set; }

        /// <summary>
        /// The value is cached after the first call. The upper arch uses the highest Y of the
        /// original mesh and the lower arch the lowest; OriginalPositions must already exist.
        /// </summary>
        private double GetMaxPoint()
        {
            if (MaxPoint != null)
            {
                return MaxPoint.Value;
            }
            if (ParentTheModel.Arch == Arches.Upper)
            {
                // The recursive call returns at once through the cache check.
                MaxPoint = OriginalPositions.OrderByDescending(p => p.Y).First().Y;
                return GetMaxPoint();
            }

            MaxPoint = OriginalPositions.OrderBy(p => p.Y).First().Y;
            return GetMaxPoint();
        }

        /// <summary>
        /// Section number to base vertex index to the transform for that vertex. Transforms are
        /// applied to CurrentPositions, never stacked on the live mesh.
        /// </summary>
        public IDictionary<int, IDictionary<int, Transform3D>> GumDataTransformations { get; set; }

        /// <summary>
        /// Applies stored gum transforms to the mesh for the current section, handing off to
        /// RefreshGumSectionAligner when aligner controls are shown.
        /// </summary>
        public void RefreshGumSection()
        {
            var section = this.MainViewModel.ModelStatus.GetSection(this);
            if (this.MainWindow.ShowAlignerControls)
            {
                this.RefreshGumSectionAligner();
                return;
            }
            // Without aligner controls only section 100 is stored. An intermediate section gets
            // that percentage of it: section 50 moves each vertex half way.
            if (MainViewModel.ModelStatus.ShowBase &&
                base.ShouldBeOnScreen && LastGumSectionRefreshed != section && GumDataTransformations.ContainsKey(100))
            {
                foreach (var transformation in GumDataTransformations[100])
                {
                    // Section 0 keeps identity, which puts every listed vertex back at its
                    // CurrentPositions value.
                    var ot = Transform3D.Identity;
                    if (section == 100)
                    {
                        ot = transformation.Value;
                    }
                    else if (section != 0)
                    {
                        ot = GarroTors.GetDividedTransform3DGroup(
                            Transform3D.Identity, transformation.Value, 100.0, section);
                    }

                    UpdateGumPosition(transformation.Key, ot);
                }

                LastGumSectionRefreshed = section;
            }
        }

        /// <summary>
        /// Applies the stored transforms of the current section directly, without scaling. Nothing
        /// happens when the base is off screen or the section was the last one applied.
        /// </summary>
        public void RefreshGumSectionAligner()
        {

            var section = this.MainViewModel.ModelStatus.GetSection(this);
            if (!ShouldBeOnScreen || LastGumSectionRefreshed == section)
                return;

            if (section == 0 && GumDataTransformations.Count > 0)
            {
                // Section 0 resets every vertex listed in the highest section back to its original
                // position.
                foreach (var transformation in GumDataTransformations[GumDataTransformations.Keys.Max()])
                {
                    var ot = Transform3D.Identity;
                    UpdateGumPosition(transformation.Key, ot);
                }
                LastGumSectionRefreshed = section;
            }
            else if (GumDataTransformations.ContainsKey(section))
            {
                foreach (var transformation in GumDataTransformations[section])
                {
                    var tt = transformation.Value;
                    UpdateGumPosition(transformation.Key, tt);
                }

                LastGumSectionRefreshed = section;
            }
        }

        /// <summary>
        /// The section last written into the mesh; -1 means the next refresh must rewrite it.
        /// </summary>
        public int LastGumSectionRefreshed { get; set; }

        /// <summary>
        /// Transforms always start from the CurrentPositions snapshot, never from the live mesh, so
        /// repeated refreshes do not compound.
        /// </summary>
        private void UpdateGumPosition(int position, Transform3D transform3D)
        {
            try
            {

                if (CurrentPositions != null)
                    if (position < CurrentPositions.Count)
                    {
                        var pt = transform3D.Transform(CurrentPositions[position]);

                        // A NaN result leaves the vertex at its previous position rather than
                        // corrupting the mesh.
                        if (double.IsNaN(pt.X))
                        {
                            return;
                        }

                        // The vertex is written in place into the live Positions collection.
                        this.ToMeshGeometry3D().Positions[position] = pt;
                    }
            }
            catch (Exception)
            {
                GalronexLog.Instance.Log("BaseGalronexVisual3D => UpdateGumPosition Exception");
            }
        }

        /// <summary>
        /// Per section, each tooth's simulated transform at UpdateGum's last run; a tooth is
        /// recomputed only when it differs from this.
        /// </summary>
        public IDictionary<int, List<GumLastRefreshData>> GumLastRefreshDatas { get; set; }

        /// <summary>
        /// NewUpdateGum's own per-section snapshots, used the same way.
        /// </summary>
        public IDictionary<int, List<GumLastRefreshData>> NewGumLastRefreshDatas { get; set; }

        /// <summary>
        /// A new section is copied from the nearest lower stored section. A result of 0 means no
        /// lower section exists, so identity is used.
        /// </summary>
        public void ClonePreviousSection(int id)
        {
            if (id < 100 || GumData == null) return;
            // FirstOrDefault gives 0 when no lower key exists. Example: keys 100, 105 and 110 with
            // id 108 give 105; with no keys, 0 leads to identity transforms. A stored section 0
            // reads the same as none.
            var pSection = GumDataTransformations.Keys.OrderByDescending(p => p).Where(p => p < id)
                .FirstOrDefault();
            if (pSection != 0)
            {
                if (!GumDataTransformations.ContainsKey(id))
                {
                    GumDataTransformations.Add(id, new Dictionary<int, Transform3D>());
                }
                else
                {
                    // An existing section is replaced wholesale.
                    GumDataTransformations[id] = new Dictionary<int, Transform3D>();
                }

                foreach (var transform3D in GumDataTransformations[pSection])
                {
                    // The transforms are cloned, so changing the new section does not alter the
                    // one it came from.
                    GumDataTransformations[id].Add(transform3D.Key, transform3D.Value.Clone());
                }
            }
            else
            {
                GumInitialData(id);
            }

            // Show runs in both branches, which also updates the manipulator.
            Show();
        }

        /// <summary>
        /// On selection, cuts the base in cutting mode and sets the bite-jump buttons; on
        /// deselection, drops the manipulator. A click on this visual then adds a trim line point
        /// in trim line mode, or places the base tag once cut bases exist.
        /// </summary>
        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            base.GalronexViewPort_VisualSelected(sender, e);

            if (IsSelected)
            {
                // The button caption decides whether base cutting mode is on. A click in that mode
                // cuts at the clicked point.
                if (MainWindow.CutBasesBn.Content.ToString() == "Disable Base Cutting")
                {
                    CutBase(e.Point, true);
                }

                MainWindow.ThreeViewsGrid.Visibility = Visibility.Collapsed;

                if (MainWindow.Aligner)
                {
                    // The first tooth of the arch stands for all; its aligner at the model section
                    // supplies the gum transformation to test.
                    var section = MainViewModel.ModelStatus.Section;
                    var currAligner =
                        MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                            .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch).FirstOrDefault()
                            .Aligners[section];
                    if (currAligner.GumTransformation != Transform3D.Identity.Value)
                    {
                        MainWindow.ResetBiteJumpBn.Visibility = Visibility.Visible;
                        MainWindow.SetBiteJumpStartBn.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MainWindow.ResetBiteJumpBn.Visibility = Visibility.Collapsed;
                        MainWindow.SetBiteJumpStartBn.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                RemoveManipulator();
            }

            // The remaining steps need a hit on this visual with both a point and a mesh position
            // index.
            if (e.SelectedVisual == this)
            {
                if (e.Point != null)
                {
                    if (e.PositionIndex != null)
                    {
                        var section = MainViewModel.ModelStatus.GetSection(this);

                        // The aligner vertex index found by the search is stored in the point as
                        // positionIndex.
                        var dist = double.MaxValue;
                        var index = 0;

                        // Trim line mode takes precedence; tags are placed only when it is off.
                        if (MainViewModel.ShowTrimLine)
                        {
                            var positionIndex = 0;

                            // The nearest aligner vertex is found by linear search over the
                            // completed aligner mesh for this section.
                            foreach (var v in
                                         MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].VertexIndices())
                            {
                                // CompletedAligners is keyed by the arch's ALB file ObjectId and
                                // then by section.
                                var p =
                                    MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].GetVertex(v);

                                var pp = new Point3D(p.x, p.y, p.z);

                                var ds = e.Point.Value.DistanceTo(pp);
                                if (ds < dist)
                                {
                                    dist = ds;
                                    index = v;
                                }
                            }

                            positionIndex = index;

                            // The point keeps the hit triangle's vertex indices and weights, the
                            // aligner vertex index, this visual and the camera's look direction.
                            var pointData = new PointData(e.PositionIndex.Value, e.Point.Value,
                                this.ToMeshGeometry3D(),
                                new BracketHit()
                                {
                                    VertexIndex1 = e.Hit.VertexIndex1,
                                    VertexIndex2 = e.Hit.VertexIndex2,
                                    VertexIndex3 = e.Hit.VertexIndex3,
                                    VertexWeight1 = e.Hit.VertexWeight1,
                                    VertexWeight2 = e.Hit.VertexWeight2,
                                    VertexWeight3 = e.Hit.VertexWeight3,
                                }, ParentTheModel.ALBFile.ObjectId, positionIndex, this,
                                MainWindow.ViewPort1.Camera.LookDirection);


                            // Tilt and color follow the trim line section chosen in the view
                            // model, not the model section.
                            pointData.Section = MainViewModel.TrimlineSection;

                            // Normal of the base near the clicked point, searched within 2.0
                            // units.
                            var normal = MainViewModel.MainModelManager.GetNormalNearPointInNeigborhood(ParentTheModel.Arch,
                                new Vector3d(pointData.Point3D.X, pointData.Point3D.Y, pointData.Point3D.Z), (2.0));

                            // The normal is projected onto the XZ plane, and the rotation axis is
                            // perpendicular to both vectors. Turning about it tilts the normal in
                            // its vertical plane.
                            var normal2d = new Vector3d(normal.x, 0, normal.z);
                            var axisOfRotation = normal.Cross(normal2d);
                            axisOfRotation.Normalize();
                            // angleBetween is the normal's elevation from the horizontal plane in
                            // degrees. Example: the normal (0, 1, 1)/√2 has horizontal part (0, 0,
                            // 1)/√2 and an angle of 45°.
                            var angleBetween = 180 * normal.AngleBetween2Vectors((normal2d)) / Math.PI;

                            var add = normal;

                            // Sections 0 and 2 tilt the normal by 20° and 45° from horizontal,
                            // with the direction mirrored between arches. Other sections keep the
                            // raw normal.
                            if (ParentTheModel.Arch == Arches.Lower)
                            {
                                if (pointData.Section == 0)
                                {
                                    // Example, lower arch, section 0: a normal 30° above
                                    // horizontal gives -(20 - 30) = 10; one 30° below gives 20 +
                                    // 30 = 50.
                                    var degree = 0d;

                                    if (normal.y > 0)
                                    {
                                        degree = -1 * (20 - angleBetween);
                                    }
                                    else
                                    {
                                        degree = 20 + angleBetween;
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);
                                    // This is the Rodrigues rotation matrix about the unit axis
                                    // for the given angle.
                                    add = new Matrix3d(
                                                new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                    axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                    axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                                new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                    cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                    axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                                new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                    axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                    cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                                true) * normal;
                                }
                                else if (pointData.Section == 2)
                                {
                                    // Section 2 follows the same rule with 45: 30° above gives
                                    // -(45 - 30) = 15, and 30° below gives 75.
                                    var degree = 0d;

                                    if (normal.y > 0)
                                    {
                                        degree = -1 * (45 - angleBetween);
                                    }
                                    else
                                    {
                                        degree = 45 + angleBetween;
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);
                                    add = new Matrix3d(
                                                new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                    axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                    axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                                new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                    cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                    axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                                new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                    axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                    cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                                true) * normal;
                                }
                            }
                            else if (ParentTheModel.Arch == Arches.Upper)
                            {
                                if (pointData.Section == 0)
                                {
                                    // The upper arch swaps the two formulas: a normal 30° above
                                    // gives 20 + 30 = 50, and one 30° below gives -(20 - 30) = 10.
                                    var degree = 0d;

                                    if (normal.y > 0)
                                    {
                                        degree = 20 + angleBetween;
                                    }
                                    else
                                    {
                                        degree = -1 * (20 - angleBetween);
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);
                                    add = new Matrix3d(
                                                new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                    axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                    axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                                new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                    cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                    axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                                new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                    axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                    cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                                true) * normal;
                                }
                                else if (pointData.Section == 2)
                                {
                                    // Example: 30° above gives 45 + 30 = 75; 30° below gives -(45
                                    // - 30) = 15.
                                    var degree = 0d;

                                    if (normal.y > 0)
                                    {
                                        degree = 45 + angleBetween;
                                    }
                                    else
                                    {
                                        degree = -1 * (45 - angleBetween);
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);
                                    add = new Matrix3d(
                                                new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                    axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                    axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                                new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                    cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                    axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                                new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                    axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                    cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                                true) * normal;
                                }
                            }

                            // Normalised so the stored vector has length 1 whatever the tilt.
                            add.Normalize();
                            // The stored vector points opposite to the tilted normal.
                            pointData.Vector = new Vector3D(-add.x, -add.y, -add.z);

                            // Holding the 1 key inserts the point after whichever of the two
                            // nearest existing points comes first in the list. Otherwise the point
                            // is appended to the end.
                            if (Keyboard.IsKeyDown(Key.D1))
                            {
                                // Ties in distance keep list order, since OrderBy is stable.
                                var before = TrimLinePoints.OrderBy(p => p.Point3D.DistanceTo(e.Point.Value)).FirstOrDefault();
                                var after = TrimLinePoints.OrderBy(p => p.Point3D.DistanceTo(e.Point.Value)).Skip(1).FirstOrDefault();
                                // With fewer than two existing points and the key held, nothing is
                                // inserted, and the click only triggers a redraw.
                                if (before != null && after != null)
                                {
                                    var beforeIndex = TrimLinePoints.IndexOf(before);
                                    var afterIndex = TrimLinePoints.IndexOf(after);

                                    // Inserting after the earlier of the two puts the new point
                                    // right after it; when the two neighbours are adjacent, that
                                    // is between them.
                                    if (beforeIndex < afterIndex)
                                    {
                                        var beforeNode = TrimLinePoints.Find(before);
                                        TrimLinePoints.AddAfter(beforeNode, pointData);
                                    }
                                    else
                                    {
                                        var afterNode = TrimLinePoints.Find(after);
                                        TrimLinePoints.AddAfter(afterNode, pointData);
                                    }
                                }
                            }
                            else
                            {
                                TrimLinePoints.AddLast(pointData);
                            }

                            // The curve is rebuilt from scratch for every added point.
                            RefreshTrimLine();
                        }
                        else if (MainViewModel.MainModelManager.CuttedBasesComputed)
                        {
                            if (TagBasePointManipulator == null)
                            {
                                // A base tag is placed only when none exists yet and a tag id of
                                // at least 1 is set.
                                if (BarTagBaseID >= 1)
                                {
                                    var mb = new MeshBuilder();

                                    // A small blue ellipsoid of radius 0.5 at the click is the
                                    // marker geometry.
                                    mb.AddEllipsoid(e.Point.Value, 0.5, 0.5, 0.5, 20, 10);
                                    var mv = mb.ToModelVisual3D(Materials.Blue);

                                    TagBasePointManipulator = new PointMarkerTagBaseVsiVisual(this, MainViewModel.mainWindow.ViewPort1, mv.GetGeometryModel3D());
                                    TagBasePointManipulator.CurrentPosition = e.Point.Value;
                                    TagBasePointManipulator.Children.Clear();
                                    TagBasePointManipulator.MeshIdFromPosition();

                                    // The default tag name is the order id, the arch initial and
                                    // "00". A configured pattern replaces it.
                                    var newName = $"{TorviLio.Utils.GetOrderPublicId(this.MainWindow.caseid)}-{this.ParentTheModel.Arch.ToString()[0]}00";

                                    // Example: on the upper arch the default name is the order id
                                    // followed by -U00.
                                    if (!string.IsNullOrEmpty(this.MainWindow._portalConfig.GumTagPatern))
                                    {
                                        var parseName = GarroTors.ParseAlignerNamePattern(TorviLio.Utils.GetOrderPublicId(this.MainWindow.caseid), this.MainWindow._portalConfig.OrderReferenceNumber, this.MainWindow._portalConfig.GumTagPatern, "Aligner", "00", this.ParentTheModel.Arch, "stl", this.MainWindow._portalConfig.DoctorName, this.MainWindow.PatientName);
                                        newName = parseName.FileName;
                                    }

                                    // The name, the configured text size and the fixture flag are
                                    // passed on to the tag visual.
                                    TagBasePointManipulator.Update(newName, this.MainWindow._portalConfig.GumTextSize, 0.01, this.MainWindow._portalConfig.Fixture == PortalFixture.Pelrevan);
                                    TagBasePointManipulator.Show();
                                }
                            }
                        }
                    }
                }
            }

            // Runs on every selection event, so the manipulator follows any change in selection or
            // mode.
            UpdateManipulator();
        }

        /// <summary>
        /// Showing the base also reconsiders whether the manipulator belongs on screen.
        /// </summary>
        public override void Show()
        {
            base.Show();

            UpdateManipulator();
        }

        /// <summary>
        /// Called from UpdateManipulator only when ShouldManipulatorBeOnScreen is true.
        /// </summary>
        private void ShowManipulator()
        {
            // The manipulator is built only while bite-jump and edit mode are both on.
            if (MainWindow.BiteJumpButtonBn.IsChecked && MainWindow.edit_mode)
            {
                BuildGumManipulator();

                if (!MainWindow.ViewPort1.Children.Contains(GumManipulator))
                {
                    MainWindow.ViewPort1.Children.Add(GumManipulator);
                }
            }
        }

        /// <summary>
        /// All of these must hold: aligner mode, bite-jump on, movements allowed, the base on
        /// screen and selected, and the current section's aligner set up.
        /// </summary>
        public bool ShouldManipulatorBeOnScreen
        {
            get
            {
                // The first tooth visual stands in for all of them when checking whether the
                // current section's aligner is set up.
                return MainWindow.Aligner && MainWindow.BiteJumpButtonBn.IsChecked &&
                       MainWindow.CanMakeMovements &&
                       OnScreen && IsSelected &&
                       MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault().Aligners.ContainsKey(MainViewModel.ModelStatus.Section)
                       && MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().FirstOrDefault().Aligners[MainViewModel.ModelStatus.Section].IsSetup;
            }
        }

        /// <summary>
        /// Removes the control point nearest to the given point, however far away it is, and
        /// redraws.
        /// </summary>
        internal void RemoveTrimLinePoint(Point3D point)
        {
            var rePoint = FindTrimLinePoint(point);
            if (rePoint != null)
            {
                TrimLinePoints.Remove(rePoint);
                RefreshTrimLine();
            }
        }

        /// <summary>
        /// Returns null only for an empty list.
        /// </summary>
        internal LinkedListNode<PointData> FindTrimLinePoint(Point3D point)
        {
            // The nearest point is chosen by value, and Find then returns the first node holding
            // that object.
            var nodeToRemove = TrimLinePoints.OrderBy(p => p.Point3D.DistanceTo(point)).FirstOrDefault();

            if (nodeToRemove != null)
            {
                var rePoint = TrimLinePoints.Find(nodeToRemove);
                return rePoint;
            }

            return null;
        }

        /// <summary>
        /// Where the last cut plane passed. GetCloudRevision saves a null value as the default
        /// point, which CutBase then declines to reuse.
        /// </summary>
        public Point3D? CutPoint { get; set; }

        /// <summary>
        /// Moves the visual named TAG plus the upper-case arch name so that its bounding-box center
        /// sits on the given point; a null point or a missing tag does nothing.
        /// </summary>
        private void TranslateTag(Point3D? point)
        {
            if (point != null)
            {
                var basetag = GalronexViewPort.Children
                    .FirstOrDefault(p => AttachedProperties.GetName(p) == "TAG " + ParentTheModel.Arch.ToString().ToUpper());

                if (basetag != null)
                {
                    var center = new Point3D();

                    if (basetag.ToMeshGeometry3D() != null)
                    {
                        // With a mesh, the bounds come from its positions under the tag's
                        // transform; otherwise from the visual itself.
                        center = Visual3DHelper.FindBounds2(basetag, basetag.Transform,
                            basetag.ToMeshGeometry3D().Positions.ToList()).GetCenter();
                    }
                    else
                    {
                        center = Visual3DHelper.FindBounds(basetag, basetag.Transform).GetCenter();
                    }

                    // The tag's bounding-box center is moved to the given point, added on top of
                    // its existing transform.
                    var translate = new TranslateTransform3D(point.Value - center);
                    basetag.Transform = Transform3DHelper.CombineTransform(basetag.Transform, translate);
                }
            }
        }

        /// <summary>
        /// Model section at the time of the last cut.
        /// </summary>
        public int LastCut { get; set; }

        /// <summary>
        /// Cuts the base with a horizontal plane at cutPoint, or at the stored or default height,
        /// and keeps the part on the arch's side. The mesh is first restored from
        /// OriginalPositions, teeth and gum are re-posed for the current section, and the result
        /// replaces the geometry.
        /// </summary>
        public void CutBase(Point3D? cutPoint, bool apply)
        {
            // Every cut starts from the uncut snapshot, so successive cuts replace each other
            // instead of stacking.
            if (!RestoreGum())
            {
                if (MainWindow.AutomaticProces)
                {
                    GalronexLog.Instance.Log("Gum Not Found");
                    MainWindow.ReportToQueue("Gum Not Found");
                    return;
                }

                MessageBox.Show("Gum Not Found");
                return;
            }

            // Reapplying a cut without a point reuses the stored cut point, unless that point is
            // the default origin.
            if (cutPoint == null && apply)
                if (CutPoint != null && CutPoint != default(Point3D))
                    cutPoint = CutPoint;

            // Section 0 needs no re-posing, since the restored mesh is already the start state.
            var s = MainViewModel.ModelStatus.Section;
            if (s != 0)
            {
                // Moving to 0 and back to the section reapplies the tooth and gum state on the
                // restored mesh.
                MainViewModel.MoveTo(0);
                MainViewModel.MoveTo(s);
                RefreshGumSectionAligner();
            }

            // Default cut point: the base center in X and Z at the height from GetCuttingHeight.
            var point = new Point3D(Center.X, GetCuttingHeight(), Center.Z);
            if (cutPoint != null)
            {
                point = cutPoint.Value;
            }

            CutPoint = point;

            LastCut = MainViewModel.ModelStatus.Section;

            // Side 2 is kept for the upper arch and side 1 for the lower, so each keeps the part
            // on its own side of the plane.
            var side = ParentTheModel.Arch == Arches.Upper ? 2 : 1;

            // The base is converted to a g3 DMesh3 so the plane cut can run on it.
            var triangulated = GarroTors.Visual3DToDMesh3V1(this);
            var splitable = new DMesh3Splitteable(triangulated);
            // a to f are plain copies of the cut point, so v1 and v2 both start there.
            var a = CutPoint.Value.X + 0d;
            var b = (CutPoint.Value.Y + 0d);
            var c = CutPoint.Value.Z + 0d;

            var d = CutPoint.Value.X + 0d;
            var e = CutPoint.Value.Y + 0d;
            var f = CutPoint.Value.Z + 0d;

            var v1 = new Vector3d(a, b, c);
            var v2 = new Vector3d(d, e, f);

            // Fixed at 1, so the switch takes case 1: v1 is shifted 0.5 along X and v2 0.5 along
            // Z.
            var axisSelected = 1;

            switch (axisSelected)
            {
                case 0:
                    v1.y += 0.5;
                    v2.z += 0.5;
                    break;
                case 1:
                    v1.x += 0.5;
                    v2.z += 0.5;
                    break;
                default:
                    v1.x += 0.5;
                    v2.y += 0.5;
                    break;
            }

            // The plane passes through P, P+(0.5,0,0) and P+(0,0,0.5), so it is horizontal at the
            // cut point's Y.
            var plane = new Plane3d(new Vector3d(CutPoint.Value.X, CutPoint.Value.Y, CutPoint.Value.Z),
            v1, v2);

            // The mesh is split where the plane crosses it.
            splitable.CutByPlane(plane);

            // The extracted mesh keeps the original vertex indices, so the gum vertex indices
            // still apply after a cut.
            triangulated = splitable.ExtractMeshKeepingIndexs(side);

            // The model's geometry is replaced while the snapshots are untouched, so RestoreGum
            // can undo this cut.
            Content.ToGeometryModel3D().Geometry = triangulated.DMesh3ToGeometry3D();
            CutPoint = point;
        }

        /// <summary>
        /// Saved and restored with the revision.
        /// </summary>
        public int TagBaseIndex { get; set; }

        /// <summary>
        /// A value of at least 1 is needed before a click places the base tag; saved and restored
        /// with the revision.
        /// </summary>
        public int BarTagBaseID { get; set; }

        #region Non Synched Savable Items

        /// <summary>
        /// When its transform is not identity, that matrix is saved as the base tag transform in
        /// place of TagMatrixTransform.
        /// </summary>
        public ModelVisual3D TagVisual { get; set; }

        public ModelVisual3D ToothTagVisual { get; set; }

        #endregion

        public Model3D OriginalStl { get; set; }

        /// <summary>
        /// When set, RefreshTrimLine also draws each control point as a small ellipsoid.
        /// </summary>
        public bool TrimLinePointsManip { get; set; }

        /// <summary>
        /// The samples RefreshTrimLine drew last: surface-snapped samples when aligner data was
        /// ready, otherwise the raw curve.
        /// </summary>
        public List<Point3DVector> TrimlinePath { get; set; }

        /// <summary>
        /// Restored from the revision; GetCloudRevision saves the locator key's transform instead
        /// of this value.
        /// </summary>
        public Matrix3D? TrimlineLocatorKeyTransform { get; set; }

        public List<Point3D> Contour { get; set; }

        /// <summary>
        /// A dummy base is never on screen; the flag is saved and restored with the revision.
        /// </summary>
        public bool IsDummy { get; set; }

        /// <summary>
        /// The upper arch uses the highest gingival height plus the setting, the lower arch the
        /// lowest minus it. Either way the cut lies beyond every tooth.
        /// </summary>
        public double GetCuttingHeight()
        {
            // Starts from the first tooth of the arch; the loop keeps the highest height on the
            // upper arch and the lowest on the lower. Example: upper heights 5, 7 and 6 with a
            // setting of 3 give 10; lower heights -5, -7 and -6 give -10.
            var lowest =
                    MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>()
                        .Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch).First()
                        .ToothGingivalHeight;

            foreach (var toothGalronexVisual3D in
                MainViewModel.AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {
                if (ParentTheModel.Arch == Arches.Upper)
                {
                    if (toothGalronexVisual3D.ToothGingivalHeight > lowest)
                    {
                        lowest = toothGalronexVisual3D.ToothGingivalHeight;
                    }
                }
                else
                {
                    if (toothGalronexVisual3D.ToothGingivalHeight < lowest)
                    {
                        lowest = toothGalronexVisual3D.ToothGingivalHeight;
                    }
                }
            }


            // The offset comes from the user setting DefaulCutBasePoint.
            var currentValue = Properties.Settings.Default.DefaulCutBasePoint;

            if (ParentTheModel.Arch == Arches.Upper)
            {
                return lowest + currentValue;
            }

            return lowest - currentValue;
        }

        internal void RefreshReferencePoints()
        {
        }

        /// <summary>
        /// Clears the drawn trim line and its markers. Then, with at least two points and the line
        /// enabled, it snaps each control point to the section's aligner, recomputes its tilted
        /// vector, draws the markers, fits a Bezier curve and snaps its samples before drawing them
        /// as a tube.
        /// </summary>
        internal void RefreshTrimLine()
        {
            // Remove the trim line and its points
            var children =
            MyContainer.Children.FirstOrDefault(p => AttachedProperties.GetName(p) == ParentTheModel.Arch.ToString() + "TrimLine")
                as Visual3D;

            if (children != null)
                MyContainer.Children.Remove(children);

            // Markers are gathered first and removed afterwards, outside the enumeration of
            // Children.
            var removal = new List<Visual3D>();

            foreach (var visual3D in MyContainer.Children.Where(p => AttachedProperties.GetName(p) == ParentTheModel.Arch.ToString() + "TrimLinePoint"))
            {
                removal.Add(visual3D);
            }

            foreach (var visual3D in removal)
            {
                MyContainer.Children.Remove(visual3D);
            }

            // At least two points are needed for a curve. With fewer, the old line is removed and
            // nothing is drawn.
            if (TrimLinePoints.Count > 1)
            {
                // An off-screen base or a hidden trim line ends with nothing drawn, since the old
                // visuals are already gone.
                if (!ShouldBeOnScreen) return;
                if (!MainViewModel.ShowTrimLine) return;

                var points = new List<Point3D>();
                var section = MainViewModel.ModelStatus.GetSection(this);



                foreach (var pointData in TrimLinePoints)
                {
                    // Points keep their current position and vector when aligner data is not ready
                    // or this section has no completed aligner.
                    if (this.MainViewModel.MainModelManager.DataStReady && this.MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId].ContainsKey(section))
                    {
                        Point3D? nativePoint = new Point3D(pointData.Point3D.X, pointData.Point3D.Y, pointData.Point3D.Z);

                        // With TrimLineSurface set, the point keeps its raw position.
                        if (!MainViewModel.TrimLineSurface)
                        {
                            if (MainViewModel.MainModelManager.DataStReady)
                            {
                                // Index 0, or an index missing from the current aligner, triggers
                                // a nearest-vertex search so the point snaps to this section's
                                // aligner.
                                if (pointData.PointMeshIndex == 0 || !MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].IsVertex(pointData.PointMeshIndex))
                                {
                                    var pDis = double.MaxValue;
                                    var pIndex = 0;

                                    foreach (var v in
                                                 MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].VertexIndices())
                                    {
                                        var p =
                                            MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].GetVertex(v);

                                        var pp = new Point3D(p.x, p.y, p.z);

                                        var ds = pointData.Point3D.DistanceTo(pp);
                                        if (ds < pDis)
                                        {
                                            pDis = ds;
                                            pIndex = v;
                                        }
                                    }

                                    // The found index is stored, so later refreshes reuse it while
                                    // it stays a vertex of the section's aligner.
                                    pointData.PointMeshIndex = pIndex;
                                    pointData.PointObjectId = ParentTheModel.ALBFile.ObjectId;
                                }

                                var psts = MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId][section].GetVertex(pointData.PointMeshIndex);

                                var pstss = new Point3D(psts.x, psts.y, psts.z);

                                var pstsb = new Vector3d(pstss.X, pstss.Y, pstss.Z);

                                nativePoint = new Point3D(pstsb.x, pstsb.y, pstsb.z);
                            }
                        }

                        // The control point itself is moved to the aligner vertex, so its stored
                        // position changes.
                        pointData.Point3D = nativePoint.Value;

                        // The normal is sought on the aligner of the point's own object id for
                        // this section.
                        var normalT = GarroTors.GetNormalNearPointInNeigborhood(this.MainViewModel.MainModelManager.DataSearchStruct[pointData.PointObjectId][section].spatialQAligner,
                            this.MainViewModel.MainModelManager.DataSearchStruct[pointData.PointObjectId][section].alignerMesh,
                            new Vector3d(pointData.Point3D.X, pointData.Point3D.Y, pointData.Point3D.Z));

                        var normal2d = new Vector3d(normalT.x, 0, normalT.z);
                        var axisOfRotation = normalT.Cross(normal2d);
                        axisOfRotation.Normalize();
                        var angleBetween = 180 * normalT.AngleBetween2Vectors((normal2d)) / Math.PI;

                        var add = normalT;


                        // Same tilt rules as in the click handler, using the control point's own
                        // section.
                        if (ParentTheModel.Arch == Arches.Lower)
                        {
                            if (pointData.Section == 0)
                            {
                                var degree = 0d;

                                if (normalT.y > 0)
                                {
                                    degree = -1 * (20 - angleBetween);
                                }
                                else
                                {
                                    degree = 20 + angleBetween;
                                }

                                var angle = degree * Math.PI / 180;
                                var sin = Math.Sin(angle);
                                var cos = Math.Cos(angle);
                                add = new Matrix3d(
                                            new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                            new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                            new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                            true) * normalT;
                            }
                            else if (pointData.Section == 2)
                            {
                                var degree = 0d;

                                if (normalT.y > 0)
                                {
                                    degree = -1 * (45 - angleBetween);
                                }
                                else
                                {
                                    degree = 45 + angleBetween;
                                }

                                var angle = degree * Math.PI / 180;
                                var sin = Math.Sin(angle);
                                var cos = Math.Cos(angle);
                                add = new Matrix3d(
                                            new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                            new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                            new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                            true) * normalT;
                            }
                        }
                        else if (ParentTheModel.Arch == Arches.Upper)
                        {
                            if (pointData.Section == 0)
                            {
                                var degree = 0d;

                                if (normalT.y > 0)
                                {
                                    degree = 20 + angleBetween;
                                }
                                else
                                {
                                    degree = -1 * (20 - angleBetween);
                                }

                                var angle = degree * Math.PI / 180;
                                var sin = Math.Sin(angle);
                                var cos = Math.Cos(angle);
                                add = new Matrix3d(
                                            new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                            new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                            new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                            true) * normalT;
                            }
                            else if (pointData.Section == 2)
                            {
                                var degree = 0d;

                                if (normalT.y > 0)
                                {
                                    degree = 45 + angleBetween;
                                }
                                else
                                {
                                    degree = -1 * (45 - angleBetween);
                                }

                                var angle = degree * Math.PI / 180;
                                var sin = Math.Sin(angle);
                                var cos = Math.Cos(angle);
                                add = new Matrix3d(
                                            new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                                axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                                axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                            new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                                cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                                axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                            new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                                axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                                cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)),
                                            true) * normalT;
                            }
                        }

                        add.Normalize();

                        // Stored pointing opposite to the tilted normal, as in the click handler.
                        pointData.Vector = new Vector3D(-add.x, -add.y, -add.z);
                    }
                }

                foreach (var pointData in TrimLinePoints)
                {
                    try
                    {
                        // One builder per point, so each marker is its own named visual that the
                        // next refresh can remove.
                        var builderpoint = new MeshBuilder();
                        var pnt = pointData.Point3D;
                        points.Add(pnt);
                        if (TrimLinePointsManip)
                            builderpoint.AddEllipsoid(pnt, .4, .4, .4, 20, 10);
                        pointData.Vector.Value.Normalize();
                        // Arrows are drawn only for one portal value. Since Vector is the negated
                        // normal, pnt - 4 × Vector lies about 4 units along the tilted normal.
                        if (App.Portal == "drarafen")
                            builderpoint.AddArrow(pnt, pnt - (4.0 * pointData.Vector.Value),
                              0.3,
                              3, 18);
                        // The marker color comes from TrimlineSectionColors for the point's
                        // section.
                        var mv = builderpoint.ToModelVisual3D(new DiffuseMaterial(new SolidColorBrush(MainViewModel.TrimlineSectionColors[pointData.Section])));
                        AttachedProperties.SetName(mv, ParentTheModel.Arch.ToString() + "TrimLinePoint");
                        MyContainer.Children.Add(mv);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The Bezier curve passes through the control points in list order, so the list
                // order defines the shape of the line.
                var bz = new Bezier3DMath(points);
                bz.calculateBezier3DCurve(2.5);

                var pts2 = bz.InterpolatedPoints;

                var point3DVector = new List<Point3DVector>();

                for (var i = 0;
                    i < pts2.Count();
                    i++)
                {
                    point3DVector.Add(new Point3DVector(new Point3D(pts2[i].X, pts2[i].Y, pts2[i].Z)));
                }

                var finalSamples = new List<Point3DVector>();

                // Samples before the first matched control point take the section of the first
                // point.
                var lask = TrimLinePoints.First();

                foreach (var pnt in point3DVector)
                {
                    if (this.MainViewModel.MainModelManager.DataStReady && this.MainViewModel.MainModelManager.CompletedAligners[ParentTheModel.ALBFile.ObjectId].ContainsKey(section))
                    {


                        // The section of the most recently passed control point, matched by
                        // rounded position, colors and tilts the following samples.
                        var cpctok = TrimLinePoints.FirstOrDefault(p => p.Point3D.Round() == pnt.Point3D.Round());
                        if (cpctok != null)
                        {
                            lask = cpctok;
                        }

                        // With TrimLineSurface set, the sample keeps its raw position and the
                        // vector it came with.
                        Vector3D? normalVector = pnt.Vector3D;
                        Point3D? nativePoint = new Point3D(pnt.Point3D.X, pnt.Point3D.Y, pnt.Point3D.Z);



                        if (!MainViewModel.TrimLineSurface)
                        {
                            var p = new Vector3d(pnt.Point3D.X, pnt.Point3D.Y, pnt.Point3D.Z);
                            // Each sample is snapped to the nearest position on the section's
                            // aligner mesh and then tilted with the same rules as the control
                            // points.
                            var k = g3.MeshUtil.FindNearPosition(
                        MainViewModel.MainModelManager.DataSearchStruct[ParentTheModel.ALBFile.ObjectId][section].spatialQAligner,
                        MainViewModel.MainModelManager.DataSearchStruct[ParentTheModel.ALBFile.ObjectId][section].alignerMesh, p);

                            nativePoint = new Point3D(k.x, k.y, k.z);



                            var normalt = GarroTors.GetNormalNearPointInNeigborhood(
                    this.MainViewModel.MainModelManager.DataSearchStruct[ParentTheModel.ALBFile.ObjectId][section].spatialQAligner,
                    this.MainViewModel.MainModelManager.DataSearchStruct[ParentTheModel.ALBFile.ObjectId][section].alignerMesh,
                    new Vector3d(
                        nativePoint.Value.X, nativePoint.Value.Y, nativePoint.Value.Z));

                            var normal2d = new Vector3d(normalt.x, 0, normalt.z);

                            var axisOfRotation = normalt.Cross(normal2d);

                            axisOfRotation.Normalize();



                            var angleBetween = 180 * normalt.AngleBetween2Vectors((normal2d)) / Math.PI;

                            var otherTransformCal = normalt;

                            if (ParentTheModel.Arch == Arches.Lower)
                            {
                                if (lask.Section == 0)
                                {
                                    var degree = 0d;

                                    if (normalt.y > 0)
                                    {
                                        degree = -1 * (20 - angleBetween);
                                    }
                                    else
                                    {
                                        degree = 20 + angleBetween;
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);

                                    otherTransformCal = new Matrix3d(
                                        new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                            axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                            axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                        new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                            cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                            axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                        new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                            axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                            cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)), true) *
                                normalt;

                                }
                                else if (lask.Section == 2)
                                {
                                    var degree = 0d;

                                    if (normalt.y > 0)
                                    {
                                        degree = -1 * (45 - angleBetween);
                                    }
                                    else
                                    {
                                        degree = 45 + angleBetween;
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);

                                    otherTransformCal = new Matrix3d(
                                        new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                            axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                            axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                        new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                            cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                            axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                        new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                            axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                            cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)), true) *
                                normalt;


                                }
                            }
                            else if (ParentTheModel.Arch == Arches.Upper)
                            {
                                if (lask.Section == 0)
                                {
                                    var degree = 0d;

                                    if (normalt.y > 0)
                                    {
                                        degree = 20 + angleBetween;
                                    }
                                    else
                                    {
                                        degree = -1 * (20 - angleBetween);
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);

                                    otherTransformCal = new Matrix3d(
                                        new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                            axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                            axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                        new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                            cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                            axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                        new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                            axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                            cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)), true) * normalt;
                                }
                                else if (lask.Section == 2)
                                {
                                    var degree = 0d;

                                    if (normalt.y > 0)
                                    {
                                        degree = 45 + angleBetween;
                                    }
                                    else
                                    {
                                        degree = -1 * (45 - angleBetween);
                                    }

                                    var angle = degree * Math.PI / 180;
                                    var sin = Math.Sin(angle);
                                    var cos = Math.Cos(angle);

                                    otherTransformCal = new Matrix3d(
                                        new Vector3d(cos + axisOfRotation.x * axisOfRotation.x * (1 - cos),
                                            axisOfRotation.x * axisOfRotation.y * (1 - cos) - axisOfRotation.z * sin,
                                            axisOfRotation.x * axisOfRotation.z * (1 - cos) + axisOfRotation.y * sin),
                                        new Vector3d(axisOfRotation.y * axisOfRotation.x * (1 - cos) + axisOfRotation.z * sin,
                                            cos + axisOfRotation.y * axisOfRotation.y * (1 - cos),
                                            axisOfRotation.y * axisOfRotation.z * (1 - cos) - axisOfRotation.x * sin),
                                        new Vector3d(axisOfRotation.z * axisOfRotation.x * (1 - cos) - axisOfRotation.y * sin,
                                            axisOfRotation.z * axisOfRotation.y * (1 - cos) + axisOfRotation.x * sin,
                                            cos + axisOfRotation.z * axisOfRotation.z * (1 - cos)), true) * normalt;


                                }

                            }

                            otherTransformCal.Normalize();

                            normalVector = new Vector3D(-otherTransformCal.x, -otherTransformCal.y,
                                -otherTransformCal.z);
                        }

                        // Each sample carries the section that colored and tilted it.
                        finalSamples.Add(new Point3DVector(nativePoint.Value, normalVector, lask.Section));
                    }
                }

                // Light gray diffuse with a faint specular and emissive layer, used on both faces
                // of the tube.
                var c2 = new MaterialGroup();
                c2.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(255, 230, 230, 230))));
                c2.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)), 5));
                c2.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(5, 200, 200, 200))));

                // The tube carries the arch's TrimLine name, so the next refresh finds and removes
                // it.
                var points3D = new HalfRectangularTubeVisual3D(0.4826, 0.635);

                AttachedProperties.SetName(points3D, ParentTheModel.Arch.ToString() + "TrimLine");

                // When no aligner data is ready, the raw curve is used without surface snapping.
                TrimlinePath = finalSamples.Count == 0 ? point3DVector : finalSamples;

                points3D.Path = new Point3DCollection(
                    TrimlinePath.Select(
                        p => p.Point3D)
                        .ToList());
                points3D.Material = c2;
                points3D.BackMaterial = c2;
                points3D.Diameter = 0.65;

                MyContainer.Children.Add(points3D);
            }
        }

        /// <summary>
        /// Packs the cut point, tag data, trim line, reference data, markers and distances into a
        /// BaseRevision. The -999999 only stands in for a missing cut point in the log text.
        /// </summary>
        public CloudItemRevision GetCloudRevision()
        {
            GalronexLog.Instance.Log($"Saving Cut Point of {GumFileName} with Y value of Y:{CutPoint?.Y ?? -999999}");
            // A non-identity tag visual transform overrides the stored tag matrix. The matrix is
            // saved with the revision and logged.
            Matrix3D meshMatrix = TagMatrixTransform?.Value ?? Matrix3D.Identity;
            Matrix3D toothMatrix = TagVisual?.Transform.Value ?? Matrix3D.Identity;
            if (toothMatrix != Matrix3D.Identity)
                meshMatrix = toothMatrix;
            var cloudItemRevision = new CloudItemRevision
            {
                ObjectID = ObjectId,
                UniqueId = GetGeometryId(),
                Revision = new BaseRevision()
                {
                    CutPoint = CutPoint.GetValueOrDefault(),
                    BaseTagTransform = meshMatrix,
                    TagBaseIndex = TagBaseIndex,
                    BarTagBaseID = BarTagBaseID,
                    TrimLineData = TrimLinePoints,
                    ReferenceData = ReferenceData,
                    ReferenceDataNew = BaseReferencePoints != null ? BaseReferencePoints.ToDPointMarkers() : null,
                    TrimlineLocatorKeyTransform = TrimlineLocatorKey?.FinalTransform3D.Value,
                    IsDummy = IsDummy,
                    Distances = MainViewModel.CurrentDistances.ContainsKey(ParentTheModel.Arch) ? MainViewModel.CurrentDistances[ParentTheModel.Arch].ToDTeethDistances() : null,
                    LaserMarkers = PointMarkerToothInfoVsiVisuals != null ? PointMarkerToothInfoVsiVisuals.ToDPointMarkers() : DualLaserMarkers
                }
            };

            GalronexLog.Instance.Log("Saving TagVisual Transform Matrix for " + GumFileName);
            GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", meshMatrix.M11, meshMatrix.M12, meshMatrix.M13, meshMatrix.M14));
            GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", meshMatrix.M21, meshMatrix.M22, meshMatrix.M23, meshMatrix.M24));
            GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", meshMatrix.M31, meshMatrix.M32, meshMatrix.M33, meshMatrix.M34));
            GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", 0, 0, 0, meshMatrix.M44));
            
            return cloudItemRevision;
        }

        /// <summary>
        /// Restores a BaseRevision passed either as the object or as its JSON text. Any exception
        /// is logged and the load stops, leaving whatever fields were already assigned.
        /// </summary>
        public void LoadCloudRevision(object revision, string objectId = null)
        {
            try
            {

                // Input that is not a BaseRevision must yield its JSON from ToString to be
                // deserialized.
                var rev = revision as BaseRevision ?? JsonConvert.DeserializeObject<BaseRevision>(revision.ToString());
                if (rev != null)
                {
                    // When no tag transform was saved, the core revision's data is used, but this
                    // revision's distances are kept.
                    if (rev.BaseTagTransform == null || rev.BaseTagTransform == Matrix3D.Identity)
                    {
                        var other = this.MainViewModel.GetBaseTagFromCoreRevision(this);
                        if (other != null)
                        {
                            var cutDt = rev.Distances;
                            rev = other;
                            rev.Distances = cutDt;
                        }
                    }

                    Matrix3D messcale = rev.BaseTagTransform ?? Matrix3D.Identity;

                    // Distances for this arch are always replaced, with an empty dictionary when
                    // the revision has none.
                    this.MainViewModel.CurrentDistances[ParentTheModel.Arch] =
                            rev.Distances != null
                        ? rev.Distances.ToTeethDistances()
                        : new Dictionary<int, IDictionary<Tuple<int, int>, Tuple<_distanceInformation, Matrix3D, Matrix3D>>>();
                    // A cut point saved from null arrives as (0, 0, 0), which CutBase will not
                    // reuse.
                    CutPoint = rev.CutPoint;
                    TagBaseIndex = rev.TagBaseIndex;
                    BarTagBaseID = rev.BarTagBaseID;
                    TagMatrixTransform = new MatrixTransform3D { Matrix = messcale };


                    if (rev.TrimLineData != null)
                    {
                        // The revision's own list is relinked here and then becomes
                        // TrimLinePoints.
                        foreach (var item in rev.TrimLineData)
                        {

                            // Trim points are re-linked to their owner visual by id, and fall back
                            // to this base when the owner is missing.
                            if (item.GalronexVisual3DObjectId != null)
                            {
                                var found = AllVisuals.OfType<ICloudSaveable>()
                                    .FirstOrDefault(p => p.ObjectId == item.GalronexVisual3DObjectId);
                                if (found != null)
                                {
                                    item.GalronexVisual3D = found as GalronexVisual3D;
                                }
                                else
                                {
                                    item.GalronexVisual3D = this;
                                }
                            }
                            else
                            {
                                item.GalronexVisual3D = this;
                            }


                            // Each point's geometry is retaken from its owner's current mesh, and
                            // its owner id is rewritten to match the owner actually used.
                            item.Geometry3D = item.GalronexVisual3D.ToMeshGeometry3D();
                            item.GalronexVisual3DObjectId = item.GalronexVisual3D.ObjectId;
                        }
                    }

                    if (rev.TrimLineData != null)
                        TrimLinePoints = rev.TrimLineData;

                    if (rev.ReferenceData != null)
                        ReferenceData = rev.ReferenceData;

                    if (rev.ReferenceDataNew != null)
                        LaserMarkers = rev.ReferenceDataNew;

                    if (rev.LaserMarkers != null)
                        DualLaserMarkers = rev.LaserMarkers;

                    TrimlineLocatorKeyTransform = rev.TrimlineLocatorKeyTransform;
                    IsDummy = rev.IsDummy;
                    GalronexLog.Instance.Log(string.Format("Restoring Cut Point of {0} with Y value of Y:{1}", GumFileName, CutPoint.Value.Y));
                    GalronexLog.Instance.Log("Restoring TagVisual Transform Matrix for " + GumFileName);
                    GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", messcale.M11, messcale.M12, messcale.M13, messcale.M14));
                    GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", messcale.M21, messcale.M22, messcale.M23, messcale.M24));
                    GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", messcale.M31, messcale.M32, messcale.M33, messcale.M34));
                    GalronexLog.Instance.Log(string.Format("{0:F}, {1:F}, {2:F}, {3:F}", 0, 0, 0, messcale.M44));
                }
            }
            catch (Exception ex)
            {
                GalronexLog.Instance.LogException("BaseGalronexVisual3D => LoadCloudRevision", ex);
            }

        }

        public void RemoveCloudRevision()
        {
            // Only the tag matrix and cut point are cleared; trim line and markers stay.
            TagMatrixTransform = null;
            // With CutPoint null, a later CutBase without a point cuts at the default height.
            CutPoint = null;
        }

        internal void ChangeTrimlineSection()
        {
        }

        /// <summary>
        /// Called after every selection and Show; removes or builds the manipulator to match
        /// ShouldManipulatorBeOnScreen.
        /// </summary>
        internal void UpdateManipulator()
        {
            if (!ShouldManipulatorBeOnScreen)
                RemoveManipulator();
            else
                ShowManipulator();
        }
    }
}

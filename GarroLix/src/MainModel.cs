/*
 * Builds and holds the in-memory dental case model. The model is the upper and lower jaw bases and
 * the individual teeth, each keyed by object id, plus gum points, bounding boxes, aligner meshes
 * and cloud revision data. The main constructor calls LoadCaseAsync, which turns each downloaded
 * geometry into a mesh and sorts it into Bases or Teeth by its object name. It then opens the
 * newest revision when it is fetched, and computes boxes and mesh orientation. The constructor
 * then runs the contour, gum-point and texture steps in a fixed order, and each step depends on
 * the flags the earlier steps set. ComputeLastTeethPositionsByPosition later reads the orientation
 * fields and boxes to name the outermost tooth on each side of each arch.
 */
using TorviLio;
using g3;
using GarroLix.Common;
using GarroLix.Modeling;
using GarroLix.Revision;
using GarroLix.Tools;
using SyviNor.Models.ApiTools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace GarroLix
{
    public partial class MainModel
    {
        #region Internal Setting
        
        int _lower_aligner_count;
        int _upper_aligner_count;
        public CaseMetaData CaseInfo { get; set; } = null;
        /// <summary>
        /// Keyed by the geometry's ObjectId, as filled in LoadCaseAsync; GetTooth searches the
        /// values by Index instead of using the key.
        /// </summary>
        public IDictionary<string, Tooth> Teeth { get; set; }
        public int UpperToothPosition { get; set; }
        public int LowerToothPosition { get; set; }
        
        /// <summary>
        /// Keyed by ObjectId. LoadCaseAsync adds at most one entry per file whose name contains
        /// "Lower" or "Upper", so both arches may share the map with no ordering guarantee.
        /// </summary>
        public IDictionary<string, Base> Bases { get; set; }        
        public List<JawModel> LoadedAligners { get; set; }
        public List<DMesh3> AlignersBar { get; set; }
        public bool HasAligners { get; set; }
        public Matrix4f UpperBarTransform { get; set; }
        public Matrix4f LowerBarTransform { get; set; }
        public List<DMesh3Splitteable> BaseAligners { get; set; }
        public List<DMesh3Splitteable> HollowedAligners { get; set; }
        public AxisAlignedBox3d UpperTeethBox { get; set; }
        public AxisAlignedBox3d LowerTeethBox { get; set; }

        public AxisAlignedBox3d LowerBaseBox { get; set; }
        public AxisAlignedBox3d UpperBaseBox { get; set; }
        public AxisAlignedBox3d LowerJawBox { get; set; }
        public AxisAlignedBox3d UpperJawBox { get; set; }
        public AxisAlignedBox3d UpperSafetyBox { get; set; }
        public AxisAlignedBox3d LowerSafetyBox { get; set; }

        /// <summary>
        /// Status flags. WellFormedContour and WellFormedTeethLoops gate SetTeethEdge and
        /// RemoveContourfromGumPoints in the constructor. PositionFounded gates
        /// ComputeLastTeethPositionsByPosition, which retries GetMeshPosition when it is false.
        /// </summary>
        public bool WellFormedContour { get; set; }
        public bool WellFormedTeethLoops { get; set; }
        public bool PositionFounded { get; set; }
        public bool BoxesComputed { get; set; }
        public bool AlignersComputed { get; set; }
        public bool CompletedAlignersComputed { get; set; }
        public bool CuttedAlignersComputed { get; set; }
        public bool CuttedBasesComputed { get; set; }
        public Vector3d LowerCuttedPoint { get; set; }
        public Vector3d UpperCuttedPoint { get; set; }



        // model position ax
        public int xu_pos { get; set; }
        public int yu_pos { get; set; }
        public int zu_pos { get; set; }

        public int xl_pos { get; set; }
        public int yl_pos { get; set; }
        public int zl_pos { get; set; }
        /// <summary>
        /// axis picks the branch in ComputeLastTeethPositionsByPosition: 1, 0, or anything else.
        /// The xu/yu/zu and xl/yl/zl values are only tested there for zero and for sign, separately
        /// for the upper and lower arch.
        /// </summary>
        public int axis { get; set; }

        /// <summary>
        /// Hold tooth Name values, not object ids. They are written only by
        /// ComputeLastTeethPositionsByPosition and keep their previous value when an arch has no
        /// teeth.
        /// </summary>
        public string lastRigthUpperTooth { get; set; }
        public string lastLeftUpperTooth { get; set; }
        public string lastRigthLowerTooth { get; set; }
        public string lastLeftLowerTooth { get; set; }

        /// <summary>
        /// Outer key is the jaw Base object itself, so lookups depend on the same Base instance
        /// that sits in Bases.
        /// </summary>
        public IDictionary<Base, IDictionary<int, List<GumPoint>>> GumPoints { get; set; }

        public IDictionary<Base, IDictionary<int, List<GumPoint>>> OriginalGumPoints { get; set; }

        /// <summary>
        /// Key = upper/lower
        /// </summary>
        public IDictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>> GumDataTransformations { get; set; } = new Dictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>>();
       
        /// <summary>
        /// Keyed by revision name. Version reads SavedDate to pick the newest entry and Version for
        /// its number. In the main constructor it stays null unless the revision fetch in
        /// LoadCaseAsync runs.
        /// </summary>
        public IDictionary<string, CloudRevision> CloudRevisions { get; set; }
        public IDictionary<int, List<DMesh3>> Marks { get; set; }
        public bool AllDataComputed { get; set; }
        public bool LastDataComputed { get; set; }
        public bool DataStReady { get; set; }
        public bool AlignersReady { get; set; }

        #endregion Internal Setting

        #region Data Structures for Revision

        public IDictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>> GumOriginalDataTransformations { get; set; } = new Dictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>>();

        public IDictionary<string, IDictionary<int, DMesh3>> CompletedAligners { get; set; }
        public IDictionary<string, IDictionary<int, DMesh3>> Retains { get; set; }
        public IDictionary<string, IDictionary<int, StTrimLineToSearch>> DataSearchStruct { get; set; }
        public IDictionary<string, IDictionary<int, List<Point3DVector3G>>> TrimlinePath { get; set; }
        public IDictionary<string, List<Point3DVector3G>> BaseReferencePoints { get; set; }
        public IDictionary<string, List<AttachmentModel>> Attachments { get; set; }
        /// <summary>
        /// Written only by Version(), so it reflects the last call to that method, not the last
        /// revision opened.
        /// </summary>
        public string LastSetupName { get; internal set; }
        public List<IndexArcDuplex> AlignersToPrint { get; set; }

        #endregion Data Structures for Revision

        GalronexLog _logger = GalronexLog.Instance;
        /// <summary>
        /// Linear scan over all teeth comparing Index. When no tooth matches it still returns a
        /// tooth rather than null, so callers cannot detect a miss from the result.
        /// </summary>
        public Tooth GetTooth(int i)
        {
            foreach (var t in Teeth.Values)
            {
                if (t.Index == i)
                {
                    return t;
                }
            }
            // Fallback: the first value the dictionary enumerates. First() throws
            // InvalidOperationException when Teeth is empty.
            return Teeth.Values.First();

        }
        /// <summary>
        /// Same pattern as GetTooth: the first base whose Arch matches, otherwise the first base
        /// enumerated. It throws when Bases is empty.
        /// </summary>
        public Base GetBase(Arches arch)
        {
            foreach (var b in Bases)
            {
                if (b.Value.Arch == arch)
                {
                    return b.Value;
                }
            }
            return Bases.First().Value;
        }
        /// <summary>
        /// Picks the revision with the newest SavedDate, stores its key in LastSetupName, and
        /// returns its version number. It returns 0 when there are no revisions or the version
        /// string is blank. The version is parsed with the invariant culture, so "1.5" parses the
        /// same on every machine.
        /// </summary>
        public double Version()
        {
            // The ?. makes a null CloudRevisions give null here, and so 0. With equal SavedDate
            // values the stable sort keeps the entry enumerated first.
            var versions = CloudRevisions?.OrderByDescending(p => p.Value.SavedDate).Select(p => p.Key).FirstOrDefault();
            LastSetupName = versions;
            if (string.IsNullOrWhiteSpace(LastSetupName))
            {
                return 0;
            }
            var str = CloudRevisions[LastSetupName].Version;
            if (string.IsNullOrWhiteSpace(str))
            {
                return 0;
            }
            else
            {
                // double.Parse throws FormatException when the stored version is not blank but not
                // a number.
                return double.Parse(CloudRevisions[LastSetupName].Version, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Converts a mesh into a sampled signed distance field. The cell size is the longest
        /// bounding-box side divided by numcells. The exact band covers maxOffset plus one cell:
        /// for a 60-unit mesh and numcells 128 the cell is 0.46875, and maxOffset 2 gives
        /// (int)(4.27) + 1 = 5 cells.
        /// </summary>
        private readonly Func<DMesh3, int, double, BoundedImplicitFunction3d> meshToImplicitF = 
            (meshIn, numcells, maxOffset) => 
        {
            var ccCell = meshIn.CachedBounds.MaxDim / numcells;
            var mesh_solidls = new MeshSignedDistanceGrid(meshIn, ccCell) { ExactBandWidth = ((int)(maxOffset / ccCell) + 1) };
            mesh_solidls.Compute();
            // Wraps the grid with trilinear interpolation so it can be evaluated at any point and
            // fed to generateMeshF.
            var solid = new DenseGridTrilinearImplicit(mesh_solidls.Grid, mesh_solidls.GridOrigin, mesh_solidls.CellSize);
            return solid;
        };

        /// <summary>
        /// Extracts a surface mesh from an implicit function with marching cubes over the
        /// function's own bounds, then computes vertex normals on the result.
        /// </summary>
        private readonly Func<BoundedImplicitFunction3d, int, DMesh3> generateMeshF = 
            (root, numcells) => 
        {
            var mc = new MarchingCubes
            {
                Implicit = root,
                RootMode = MarchingCubes.RootfindingModes.LerpSteps,  // cube-edge convergence method
                RootModeSteps = 5,                            // number of iterations
                Bounds = root.Bounds()
            };
            // do tiny expand, so that if a mesh face is aligned with a cube face, 
            // we don't end up with zero-thickness situation
            mc.CubeSize = mc.Bounds.MaxDim / numcells;
            // CubeSize is fixed before the expansion, so the grid grows by three cubes on each
            // side: bounds of 50 with numcells 100 give cube 0.5, a 1.5 margin per side, and 106
            // cubes along the longest axis.
            mc.Bounds.Expand(3 * mc.CubeSize);
            mc.Generate();
            MeshNormals.QuickCompute(mc.Mesh); // generate normals
            return mc.Mesh;
        };

        /// <summary>
        /// Set from the download helper in LoadCaseAsync; it is not read in the code shown here.
        /// </summary>
        string _casePath;
        string _exportPath = null;
        int _jobId;
        /// <summary>
        /// Creates empty containers and the export folder without loading any case, so the
        /// geometry, boxes and revision data stay unset.
        /// </summary>
        public MainModel()
        {
            Bases = new Dictionary<string, Base>();
            Teeth = new Dictionary<string, Tooth>();
            // In this constructor _jobId has not been assigned and is 0, so the folder without a
            // job number is chosen.
            if (_jobId > 0)
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", "Jobs", $"{_jobId}");
            else
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", $"{"00000000"}", "AlignExport");
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(_exportPath);
            GumPoints = new Dictionary<Base, IDictionary<int, List<GumPoint>>>();
            CloudRevisions = new Dictionary<string, CloudRevision>();
            Marks = new Dictionary<int, List<DMesh3>>();
            GumDataTransformations = new Dictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>>();
            Attachments = new Dictionary<string, List<AttachmentModel>>();
            AllDataComputed = false;
            LastDataComputed = false;
            DataStReady = false;
            AlignersReady = false;
            
        }


        DMesh3 GebissRequirement;
        public DMesh3 Text3DBase;
        double internal_width;
        /// <summary>
        /// Replaces the whole CloudRevisions map from the API for the given revision. A blank
        /// revision leaves the current map untouched, and no merge with earlier entries takes
        /// place.
        /// </summary>
        public void UpdateCloudRevisions(string revision)
        {
            var client = new ApiHelper();

            if (!string.IsNullOrWhiteSpace(revision))
            {
                CloudRevisions = client.ReadRevisions(revision);
            }
        }
        /// <summary>
        /// Loads the case, then runs the processing steps in a fixed order. Each step reads state
        /// left by the previous ones, so reordering them changes the results. Unlike the
        /// parameterless constructor it does not itself create GumPoints, CloudRevisions or Marks;
        /// they hold whatever the called steps assign.
        /// </summary>
        public MainModel(GalronexCase galronex, CaseMetaData info, string revision, int jobId = -1)
        {
            Bases = new Dictionary<string, Base>();
            Teeth = new Dictionary<string, Tooth>();
            CaseInfo = info;
            _jobId = jobId;
            // _jobId must be set before this call and before the export path below, which both
            // depend on it.
            LoadCaseAsync(galronex, CaseInfo.CaseNumber, revision);

            
                               
            var sw = new Stopwatch();
            sw.Start();
            WellFormedContour = SetToothContour();
            // The loop-based fallback runs only when the contour step fails. When the contour
            // succeeds WellFormedTeethLoops keeps its default false.
            if(!WellFormedContour) WellFormedTeethLoops = SetToothLoop();
            sw.Stop();
            Console.WriteLine($"SetToothContour time: {sw.ElapsedMilliseconds}");

            
            sw.Restart();
            UpdateModifiedModel();
            sw.Stop();
            Console.WriteLine($"Updating gums time: {sw.ElapsedMilliseconds}");

            sw.Restart();
            // Teeth edges are set only when one of the two methods produced usable outlines;
            // otherwise gum points are recomputed without them.
            if(WellFormedTeethLoops || WellFormedContour)
                SetTeethEdge();
            ReComputeGumPoints();
            // Gum points are recomputed twice, once with the default argument and once with true,
            // after UpdateModifiedModel has run.
            ReComputeGumPoints(true);
            sw.Stop();
            Console.WriteLine($"Recompute gums points time: {sw.ElapsedMilliseconds}");
            
            
            sw.Restart();
            // Textures are computed after the gum points so they see the recomputed data; the
            // timings only go to the console.
            CalcTexturesCoords(false);
            sw.Stop();
            Console.WriteLine($"Computing textures time: {sw.ElapsedMilliseconds}");
            
            // Uses the same gate as SetTeethEdge, so contour points are removed only when a
            // contour or loop was found.
            if (WellFormedTeethLoops || WellFormedContour)
            {
                RemoveContourfromGumPoints();
            }

            // Export folder under the system temp path: per job when a positive jobId was given,
            // otherwise per case number.
            if (_jobId > 0)
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", "Jobs", $"{_jobId}");
            else
                _exportPath = Path.Combine(Path.GetTempPath(), "AViewer", $"{CaseInfo.CaseNumber}", "AlignExport");
            Directory.CreateDirectory(_exportPath);
            // Set to a new empty map after all loading steps, replacing anything those steps left
            // in Attachments.
            Attachments = new Dictionary<string, List<AttachmentModel>>();
            AllDataComputed = false;
            LastDataComputed = false;            
            AlignersReady = false;
        }
        /// <summary>
        /// Despite its name this runs synchronously. It rebuilds the aligner lists, downloads the
        /// case revision, turns each file into a Base or Tooth, optionally opens the newest cloud
        /// revision, then computes gum assignment, boxes and orientation in that order.
        /// </summary>
        public void LoadCaseAsync(GalronexCase galronex, int caseId, string revision)
        {
            // New lists on every call, so aligners from an earlier load are dropped.
            BaseAligners = new List<DMesh3Splitteable>();
            HollowedAligners = new List<DMesh3Splitteable>();
            AzureHelpers helper = new AzureHelpers(caseId);

            _casePath = helper.DownloadDirectory;
            // Cloud revisions are fetched further down only when this returns true.
            bool isNotInTemp = helper.DownloadCaseRevision(revision);
            var wo = new WriteOptions
            {
                bWriteBinary = true
            };
            foreach (var f in galronex.Files )
            {
                var pos = f.Geometries.Positions;
                // Normals are used only when there is one per position; otherwise null goes to the
                // builder.
                var normals = (f.Geometries?.Normals.Count > 0 && f.Geometries.Normals.Count == pos.Count) ? f.Geometries.Normals : null;
                var tris = f.Geometries.Triangles;
                var text_coord = f.Geometries.TextureCoordinates;
                Util.EnableDebugBreak = false;
                // The same mesh object becomes Model of the Base or Tooth created below.
                DMesh3Splitteable dsp = new DMesh3Splitteable(DMesh3Builder.Build(pos, tris, normals));

                               // Contains is case-sensitive. "Lower" is tested before "Upper", so
                               // a name holding both becomes the lower jaw, and files with a null
                               // name are skipped entirely.
                               if ( f.ObjectName != null && f.ObjectName.Contains("Lower"))
                {
                    // Lower jaw gets Index 0 and the upper jaw Index 1. OriginalModel and
                    // ModifiedModel are each built from dsp with their own DMesh3Splitteable
                    // constructor call.
                    var b = new Base
                        {
                            Arch = Arches.Lower,
                            Index = 0,
                            Model = dsp,
                            OriginalModel = new DMesh3Splitteable(dsp),
                            ModifiedModel = new DMesh3Splitteable(dsp),
                            Name = "Tooth_LowerJaw",
                            CaseId = galronex.CaseId,
                            ObjectId = f.ObjectId,
                            TexturesCoordinates = text_coord
                        };
                    b.LoadGumDataFromFile();
                    // Dictionary.Add throws ArgumentException if two files share an ObjectId.
                    Bases.Add(b.ObjectId, b); 
                } else if ( f.ObjectName != null  && f.ObjectName.Contains("Upper"))
                {
                    var b = new Base
                    {
                        Arch = Arches.Upper,
                        Index = 1,
                        Model = dsp,
                        OriginalModel = new DMesh3Splitteable(dsp),
                        ModifiedModel = new DMesh3Splitteable(dsp),
                        Name = "Tooth_UpperJaw",
                        CaseId = galronex.CaseId,
                        ObjectId = f.ObjectId,
                        TexturesCoordinates = text_coord
                    };
                    b.LoadGumDataFromFile();
                    Bases.Add(b.ObjectId, b);
                } else if (f.ObjectName != null)
                {
                    // The tooth position is the second underscore-separated part of the file name
                    // without extension: "Tooth_14.stl" gives "Tooth_14", then 14. A name without
                    // an underscore throws IndexOutOfRangeException and a non-numeric part throws
                    // FormatException.
                    var fname = System.IO.Path.GetFileNameWithoutExtension(f.ObjectName);
                    var sp = fname.Split('_');
                    var toothPos = int.Parse(sp[1]);
                    Reducer r = new Reducer(new DMesh3(dsp));
                    // Target is an eighth of the triangles with integer division: 40000 triangles
                    // gives 5000.
                    r.ReduceToTriangleCount(dsp.TriangleCount / 8);
                    Teeth.Add(f.ObjectId, new Tooth()
                    {
                        Index = toothPos,
                        Name = fname,
                        Model = dsp,
                        ReducedModel = r.Mesh,
                        Arch = f.Arch,
                        ObjectId = f.ObjectId,
                        CaseId = galronex.CaseId,
                        TexturesCoordinates = text_coord
                    });
                }
             }
            


            // Any exception from fetching or opening revisions propagates to the caller unchanged;
            // the steps below it do not run.
            try
            {
                if (isNotInTemp)
                {
                    CloudRevisions = helper.GetRevisions();
                    OpenLastRevision();
                }
            }
            catch (Exception)
            {
               
                    throw;
            }
            // Runs after every file is loaded and any revision opened, so it sees all bases and
            // teeth.
            AssingGumPointsToTooth();
            BoxesComputed = ComputeBoxes();
            
            // Reset before GetMeshPosition so a value from an earlier load is not kept if that
            // call leaves it unchanged.
            axis = -1;
            PositionFounded = GetMeshPosition();

            // Both aligner flags are cleared because the loaded geometry has replaced whatever
            // they described.
            CompletedAlignersComputed = false;
            AlignersComputed = false;


        }
        
        /// <summary>
        /// Bases are checked before teeth; null is returned when neither map has the id.
        /// </summary>
        public ModelCommon GetModelByObjectId(string objId)
        {
            if (Bases.ContainsKey(objId))
            {
                return Bases[objId];
            } else if (Teeth.ContainsKey(objId))
            {
                return Teeth[objId];
            }

            return null;
        }

        //this function update last_... string
        public void ComputeLastTeethPositionsByPosition()
        {
            // The two minima are restarted before the lower arch, so each arch picks its own teeth
            // independently.
            var min_distance = double.MaxValue;
            var min_distance_left = double.MaxValue;
            // Retries orientation detection once. When it still fails nothing below runs and the
            // four names keep their old values.
            if (!PositionFounded) PositionFounded = GetMeshPosition();
            if (PositionFounded)
            {
                // axis picks which pair of box corners is used. Each pair holds the two ends of
                // one box edge: Min and a corner differing only in x, y or z, or Max and its
                // opposite on the same axis. The sign of the arch's position values picks between
                // the Min edge and the Max edge.
                switch (axis)
                {
                    case 1:

                        Vector3d pointRight;
                        Vector3d pointLeft;
                        // Example: with xu_pos 0 and zu_pos 1 and a box from (-30,-10,0) to
                        // (30,10,20), pointRight is (-30,-10,0) and pointLeft is (30,-10,0), the
                        // two ends of the bottom x edge.
                        if (xu_pos == 0)
                        {
                            if (zu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Min.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Max.y, UpperTeethBox.Max.z);
                            }
                        } else
                        {
                            if (xu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                            }
                        }
                        
                        // For each upper tooth the centre of its bounds is measured against both
                        // corners. The tooth nearest pointRight is stored as lastLeftUpperTooth
                        // and the tooth nearest pointLeft as lastRigthUpperTooth. One tooth may
                        // win both.
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Upper)
                            {
                                // Bounds are recomputed from the full mesh for every tooth on
                                // every call, so the cost grows with tooth mesh size.
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                // Strict less-than: with equal distances the first tooth
                                // enumerated keeps the name.
                                if (dist < min_distance_left)
                                {
                                    lastLeftUpperTooth = t.Name;
                                    min_distance_left = dist;
                                }

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthUpperTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        // The lower arch uses its own xl_pos and zl_pos, so its corners can come
                        // from a different edge than the upper arch.
                        if (xl_pos == 0)
                        {
                            if (zl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Min.y, LowerTeethBox.Min.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Max.y, LowerTeethBox.Max.z);
                            }
                        } else
                        {
                            if (xl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                            }
                        }
                        min_distance = double.MaxValue;
                        min_distance_left = double.MaxValue;
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Lower)
                            {
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                if (dist < min_distance_left)
                                {
                                    lastLeftLowerTooth = t.Name;
                                    min_distance_left = dist;
                                } 

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthLowerTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        break;
                    // axis 0 tests y instead of x: the corner pairs differ in y when yu_pos is 0
                    // and in z otherwise, with zu_pos or the sign of yu_pos choosing the Min or
                    // Max edge.
                    case 0:

                        if (yu_pos == 0)
                        {
                            if (zu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                            }
                        } else
                        {
                            if (yu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                            }
                        }
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Upper)
                            {
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                if (dist < min_distance_left)
                                {
                                    lastLeftUpperTooth = t.Name;
                                    min_distance_left = dist;
                                }

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthUpperTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        if (yl_pos == 0)
                        {
                            if (zl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                            }
                        } else
                        {
                            if (yl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                            }
                        }
                        min_distance = double.MaxValue;
                        min_distance_left = double.MaxValue;
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Lower)
                            {
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                if (dist < min_distance_left)
                                {
                                    lastLeftLowerTooth = t.Name;
                                    min_distance_left = dist;
                                }

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthLowerTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        break;
                    // Covers every other axis value, including the -1 set before GetMeshPosition.
                    // Here x and y are tested and the corners differ in x or in y.
                    default:

                        // With xu_pos 0 the sign of yu_pos picks the Min or Max edge along x.
                        // Otherwise the sign of xu_pos picks an edge along y.
                        if (xu_pos == 0)
                        {
                            if (yu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Min.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Max.y, UpperTeethBox.Max.z);
                            }
                        } else
                        {
                            if (xu_pos > 0)
                            {
                                pointRight = UpperTeethBox.Min;
                                pointLeft = new Vector3d(UpperTeethBox.Min.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                            } else
                            {
                                pointRight = UpperTeethBox.Max;
                                pointLeft = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                            }
                        }
                        // Same nearest-centre selection as in the other cases: nearest to
                        // pointRight gives the left name, nearest to pointLeft gives the right
                        // name.
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Upper)
                            {
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                if (dist < min_distance_left)
                                {
                                    lastLeftUpperTooth = t.Name;
                                    min_distance_left = dist;
                                }

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthUpperTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        if (xl_pos == 0)
                        {
                            if (yl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Min.y, LowerTeethBox.Min.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Max.y, LowerTeethBox.Max.z);
                            }
                        } else
                        {
                            if (xl_pos > 0)
                            {
                                pointRight = LowerTeethBox.Min;
                                pointLeft = new Vector3d(LowerTeethBox.Min.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                            } else
                            {
                                pointRight = LowerTeethBox.Max;
                                pointLeft = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                            }
                        }
                        min_distance = double.MaxValue;
                        min_distance_left = double.MaxValue;
                        foreach (var t in Teeth.Values)
                        {
                            if (t.Arch == Arches.Lower)
                            {
                                var sp = BoundsUtil.Bounds(t.Model);
                                var dist = pointRight.Distance(sp.Center);
                                if (dist < min_distance_left)
                                {
                                    lastLeftLowerTooth = t.Name;
                                    min_distance_left = dist;
                                }

                                dist = pointLeft.Distance(sp.Center);
                                if (dist < min_distance)
                                {
                                    lastRigthLowerTooth = t.Name;
                                    min_distance = dist;
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
}

/*
 * Keeps the contours between gum bases and teeth of a dental model, where each base and tooth
 * belongs to an arch, and uses them to fill the holes left by extracted teeth. SetToothContour
 * turns each base's open boundary edges into closed polygons, matches each non-extracted tooth to
 * its nearest polygon in parallel, and stores the matched vertex loops in LoopTeethPairsInGum.
 * SetToothEdge maps each stored loop to the nearest tooth-mesh vertices, and ExtractTooth and
 * UpdateModifiedModel fill or rebuild gum holes from the same loops. ReComputeGumPoints gathers
 * per-tooth gum points into per-key lists of at most two entries. Bases, Teeth and the loops are
 * shared by all these calls, so contour assignment has to run before any step that reads
 * LoopTeethPairsInGum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using GarroLix.Common;
using GarroLix.Modeling;

using g3;
using gs;

using System.Collections.Concurrent;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Update the mesh structures for the gums
        /// Puts a gum fill by hole method provided by g3 class.
        /// </summary>
        /// <param name="restore_original">When true, only restores the original gum meshes without filling holes</param>
        /// <returns>Triangles added by the hole fills</returns>
        public List<int> UpdateModifiedModel(bool restore_original = false)
        {
            // Collects triangles from every base into one list, so the ids it holds are not tied
            // to a single mesh.
            var fillTriangles = new List<int>();

            foreach (var gum in Bases)
            {
                // Rebuilding ModifiedModel from OriginalModel discards every earlier fill, so the
                // holes of all teeth still marked extracted are filled again from scratch; with
                // restore_original the gum ends as a plain copy.
                gum.Value.ModifiedModel = new DMesh3Splitteable(gum.Value.OriginalModel);
                if (!restore_original)
                {
                    // Only teeth of this gum's arch that are flagged as extracted get a fill.
                    foreach (var tooth in from p in Teeth where p.Value.Arch == gum.Value.Arch && p.Value.Extracted select p)
                    {
                        // A tooth with no stored loop, for example when contour assignment failed
                        // for this base, is skipped without a fill.
                        if (gum.Value.LoopTeethPairsInGum.ContainsKey(tooth.Value.ObjectId))
                        {
                            var tc = tooth.Value.Center;
                            var up = tc + Vector3d.AxisY;
                            var down = tc - Vector3d.AxisY;
                            // Upper-arch holes are offset toward -Y and lower-arch holes toward
                            // +Y; for a center at (0,10,0) on the upper arch, down is (0,9,0) and
                            // the offset direction becomes (0,-1,0).
                            var fillDirection = tooth.Value.Arch == Tools.Arches.Upper ? down : up;


                            // The loop is rebuilt field by field so that it refers to the freshly
                            // copied ModifiedModel rather than to the mesh the stored loop was
                            // created on.
                            var boundary = new EdgeLoop(gum.Value.ModifiedModel);
                            boundary.Vertices = gum.Value.LoopTeethPairsInGum[tooth.Value.ObjectId].Vertices;
                            boundary.Edges = gum.Value.LoopTeethPairsInGum[tooth.Value.ObjectId].Edges;
                            boundary.BowtieVertices = gum.Value.LoopTeethPairsInGum[tooth.Value.ObjectId].BowtieVertices;
                            gs.DirectionalSmoothedHoleFill fill = new gs.DirectionalSmoothedHoleFill(gum.Value.ModifiedModel, boundary);
                            // These fill settings match the ones in ExtractTooth; if only one copy
                            // changes, a fill made by extracting a tooth and one made by
                            // rebuilding the gum will differ.
                            fill.TargetEdgeLength = 0.5;
                            fill.SmoothAlpha = 0.5;
                            fill.ConstrainToHoleInterior = true;
                            fill.OffsetDistance = 1;
                            fill.OffsetDirection = (fillDirection - tc).Normalized;
                            fill.OffsetDirectionCentroid = fill.OffsetDirection;
                            fill.OffsetDistanceCentroid = 1;
                            fill.Apply();
                            fillTriangles.AddRange(fill.FillTriangles.ToList());
                        }
                    }
                }
                // Called once per base, after all of its fills or on the plain copy.
                gum.Value.ModifiedModel.ResetInternalData();
            }
            // Empty when restore_original is set, when there are no bases, or when no extracted
            // tooth has a loop.
            return fillTriangles;
        }

        /// <summary>
        /// Extracts tooth from computer model mesh.
        /// </summary>
        /// <param name="objectId">Global Identifier</param>
        /// <returns>True if everything went right</returns>
        public bool ExtractTooth(string objectId)
        {
            List<int> triangles = new List<int>();

            if (Teeth.ContainsKey(objectId))
            {
                // The flag is toggled, so a second call for the same id puts the tooth back.
                Teeth[objectId].Extracted = !Teeth[objectId].Extracted;

                // A newly extracted tooth gets a single incremental fill on the current
                // ModifiedModel instead of a full rebuild.
                if (Teeth[objectId].Extracted)
                {
                    var gummodel = Bases.FirstOrDefault(p => p.Value.Arch == Teeth[objectId].Arch);
                    if (gummodel.Value.LoopTeethPairsInGum.ContainsKey(objectId))
                    {
                        #region Basic fill without gestures

                        var tc = Teeth[objectId].Center;
                        // Uses the same direction rule as UpdateModifiedModel: toward -Y on the
                        // upper arch and toward +Y on the lower arch.
                        var fillDirection = Teeth[objectId].Arch == Tools.Arches.Upper ? tc - Vector3d.AxisY : tc + Vector3d.AxisY;

                        // These repeated lookups resolve the same first base of the arch as
                        // gummodel.
                        DMesh3Splitteable model = Bases.FirstOrDefault(p => p.Value.Arch == Teeth[objectId].Arch).Value.ModifiedModel;
                        var boundary = new EdgeLoop(model);
                        boundary.Vertices = Bases.FirstOrDefault(p => p.Value.Arch == Teeth[objectId].Arch).Value.LoopTeethPairsInGum[objectId].Vertices;
                        boundary.Edges = Bases.FirstOrDefault(p => p.Value.Arch == Teeth[objectId].Arch).Value.LoopTeethPairsInGum[objectId].Edges;
                        boundary.BowtieVertices = Bases.FirstOrDefault(p => p.Value.Arch == Teeth[objectId].Arch).Value.LoopTeethPairsInGum[objectId].BowtieVertices;
                        gs.DirectionalSmoothedHoleFill fill = new gs.DirectionalSmoothedHoleFill(model, boundary);
                        fill.TargetEdgeLength = 0.5;
                        fill.SmoothAlpha = 0.5;
                        fill.ConstrainToHoleInterior = true;
                        fill.OffsetDistance = 1;
                        fill.OffsetDirection = (fillDirection - tc).Normalized;
                        fill.OffsetDirectionCentroid = fill.OffsetDirection;
                        fill.OffsetDistanceCentroid = 1;
                        // The result is whatever the fill's Apply reports.
                        return fill.Apply();

                        #endregion
                    }
                }
                else
                {
                    // A single fill can't be undone in place, so putting a tooth back rebuilds the
                    // gum and refills the other extracted teeth. Putting back the last extracted
                    // tooth adds no triangles and returns false even though the gum is restored.
                    triangles = UpdateModifiedModel();
                    return triangles.Count > 0;
                }
            }
            // Reached for an unknown id and for a newly extracted tooth that has no loop; in the
            // second case the Extracted flag stays toggled.
            return false;
        }

        /// <summary>
        /// Execute the complex algorithm to get the gum points and determinate the needed distance to compute the gum.
        /// </summary>
        /// <param name="baseObjectId">Identifier of gum to compute</param>
        /// <param name="teethObjectIDs">Identifiers of the teeth whose gum points are wanted.</param>
        /// <returns>Keys of the gum points related to the given teeth</returns>
        private List<int> GetGumPoints(string baseObjectId, IDictionary<string, string> teethObjectIDs)
        {
            List<int> gpcollection = new List<int>();
            // Only bases with a matching ObjectId are searched, and a key can appear more than
            // once if several bases share that id.
            foreach (var gum in Bases.Where(p => p.Value.ObjectId == baseObjectId))
            {
                foreach (var gumPoint in gum.Value.GumData)
                {
                    // Only the keys of teethObjectIDs are checked; its values are ignored.
                    if (gumPoint.Value.Any(p => teethObjectIDs.ContainsKey(p.ToothObjectId)))
                        gpcollection.Add(gumPoint.Key);
                }
            }

            return gpcollection;
        }

        /// <summary>
        /// Selects the poligonal contours in cad mesh open edges.
        /// </summary>
        /// <returns>True if every base got a contour for each tooth</returns>
        public bool SetToothContour()
        {
            // Shared by all base tasks; every access takes the lock because Dictionary is not
            // thread-safe.
            IDictionary<string, bool> keyValues = new Dictionary<string, bool>();
            List<Task> tasks = new List<Task>();

            foreach (var b in Bases)
            {
                // Each base gets its own task, and the loop variable b is captured separately on
                // each iteration.
                Task task = TaskEx.Run(() => assignContoursByBase(b, keyValues));
                tasks.Add(task);
            }
            TimeSpan mtimeOut = new TimeSpan(0, 1, 0);
            // Waits at most one minute for all bases together, and a timeout is not reported.
            Task.WaitAll(tasks.ToArray(), (int)mtimeOut.TotalMilliseconds);

            bool response;
            // Read under the lock because tasks that are still running may add entries.
            lock (keyValues)
                response = keyValues.All(p => p.Value);
            return response;
        }

        private void assignContoursByBase(KeyValuePair<string, Base> b, IDictionary<string, bool> keyValues)
        {
            Console.WriteLine(b.Key);
            List<Task> tasks = new List<Task>();

            // The open edges are the boundary edges of the gum mesh where teeth meet it.
            List<g3.Edge> edges = b.Value.Model.GetOpenMeshEdges();
            // Duplicate edges are removed with EdgesComparer before they are chained into
            // polygons.
            var edgesScalpel = edges.Distinct(new EdgesComparer());
            // This out variable is a new local that is thrown away; it does not set the
            // WellFormedContour member read by SetToothEdge.
            var polygons = MathUtil.SetPolygons(edgesScalpel.ToList(), out bool WellFormedContour);
            // Only closed polylines count as tooth contours.
            polygons = polygons.Where(p => p.IsClosed).ToList();

            // Maps a position to the first vertex id found with it. Polygon points are later
            // looked up by exact Vector3d equality, so they must be unchanged mesh coordinates.
            var auxD = new Dictionary<g3.Vector3d, int>();
            foreach (var vid in b.Value.Model.VertexIndices())
            {
                var v = b.Value.Model.GetVertex(vid);
                if (!auxD.ContainsKey(v))
                {
                    auxD.Add(v, vid);
                }
            }

            // Contours are assigned only when the closed polygon count equals the number of teeth
            // of this base's arch that are not extracted; otherwise this base is recorded as false and
            // LoopTeethPairsInGum is left untouched.
            if (polygons.Count == Teeth.Where(p => !p.Value.Extracted && p.Value.Arch == b.Value.Arch).Count())
            {
                foreach (var tooth in Teeth.Where(p => !p.Value.Extracted && p.Value.Arch == b.Value.Arch))
                {
                    // Every non-extracted tooth of this base's arch is matched against this base
                    // and writes its own ToothEdge and ReChargedToothEdge.
                    Task task = TaskEx.Run(() => assignContoursByTooth(b, tooth, polygons, auxD));
                    // The tooth tasks of one base share polygons and auxD for reading only, and
                    // each writes only to its own tooth.
                    tasks.Add(task);
                }
                // All tooth tasks must finish before their ReChargedToothEdge values are read
                // below.
                Task.WaitAll(tasks.ToArray());

                foreach (var tooth in Teeth.Where(p => !p.Value.Extracted && p.Value.Arch == b.Value.Arch))
                {
                    // The loop follows the enumeration order of the tooth's id dictionary.
                    List<int> contour = tooth.Value.ReChargedToothEdge.Select(p => p.Key).ToList();
                    // Add throws if the tooth already has a loop, so LoopTeethPairsInGum has to be
                    // cleared before contours are assigned again.
                    b.Value.LoopTeethPairsInGum.Add(tooth.Key, EdgeLoop.FromVertices(b.Value.ModifiedModel, contour));
                }
            }

            lock (keyValues)
                keyValues.Add(b.Key, polygons.Count == Teeth.Where(p => !p.Value.Extracted && p.Value.Arch == b.Value.Arch).Count());
        }

        private void assignContoursByTooth(KeyValuePair<string, Base> b, KeyValuePair<string, Tooth> tooth, List<PolyLine3d> polygons, IDictionary<Vector3d, int> auxD)
        {
            // Nothing stops two teeth from selecting the same nearest polygon.
            PolyLine3d ps = MathUtil.NearestPolygon(polygons, tooth.Value.Center);
            IDictionary<int, Vector3d> dicIDs = new Dictionary<int, Vector3d>();
            foreach (var p in ps)
            {
                // The indexer throws KeyNotFoundException if a polygon point does not match a mesh
                // vertex position exactly.
                var ti = auxD[p];
                // A closed polyline can repeat a point, so keying by vertex id keeps only its
                // first occurrence.
                if (!dicIDs.ContainsKey(ti))
                {
                    dicIDs.Add(ti, p);
                }
            }
            List<Vector3d> edge = new List<Vector3d>();
            dicIDs.Values.ForEach(p => edge.Add(new Vector3d(p.x, p.y, p.z)));
            // ToothEdge holds copied positions, and ReChargedToothEdge maps gum vertex ids to
            // those positions.
            tooth.Value.ToothEdge = edge;
            tooth.Value.ReChargedToothEdge = dicIDs;
        }

        /// <summary>
        /// Set the edge in the cad mesh between teeth and gum, in parrallel way.
        /// </summary>
        public void SetTeethEdge()
        {
            List<Task> tasks = new List<Task>();
            foreach (var tooth in Teeth)
            {
                // Each task writes only to its own tooth; the wait has no timeout.
                Task task = TaskEx.Run(() => SetToothEdge(tooth.Value));
                tasks.Add(task);
            }
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Set the edge in the cad mesh between a single tooth and gum.
        /// </summary>
        /// <param name="tooth">Tooth to compute.</param>
        public void SetToothEdge(Tooth tooth)
        {
            try
            {
                // Edge data is recomputed when it is missing or when the WellFormedContour member
                // is true; otherwise the existing values are kept.
                if (tooth.ToothEdge == null || tooth.ToothEdge.Count == 0 ||
                    tooth.ReChargedToothEdge == null || tooth.ReChargedToothEdge.Count == 0 ||
                    WellFormedContour)
                {
                    // Cleared before the lookup, so a tooth whose base has no loop for it ends up
                    // with empty edge data.
                    tooth.ToothEdge = new List<Vector3d>();
                    tooth.ReChargedToothEdge = new Dictionary<int, Vector3d>();

                    // First throws when no base has this arch; the catch below only prints the
                    // message.
                    var b = Bases.First(p => p.Value.Arch == tooth.Arch).Value;
                    if (b != null)
                    {
                        if (b.LoopTeethPairsInGum.ContainsKey(tooth.ObjectId))
                        {
                            var contour = b.LoopTeethPairsInGum[tooth.ObjectId];

                            ConcurrentDictionary<int, Vector3d> ip = ParallelRechargerEdgePointComposer(contour, b.Model, tooth.Model);

                            // Here the keys are tooth-mesh vertex ids, unlike the gum vertex ids
                            // stored by assignContoursByTooth.
                            var aux = ip.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                            tooth.ReChargedToothEdge = aux;
                            // Follows the ConcurrentDictionary's enumeration order, not the order
                            // of the contour.
                            var vectors = ip.Select(kvp => kvp.Value).ToList();
                            tooth.ToothEdge = vectors;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only printed, so the tooth may be left with the emptied edge data set
                // above.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Set teeth and gum poligonal contours, processing the contour vertices in parallel.
        /// </summary>
        /// <param name="contour">Gum contour</param>
        /// <param name="gumMesh">Gum mesh</param>
        /// <param name="toothMesh">Tooth mesh</param>
        /// <returns>Nearest tooth vertices to the gum contour, by tooth vertex id</returns>
        public ConcurrentDictionary<int, Vector3d> ParallelRechargerEdgePointComposer(EdgeLoop contour, DMesh3 gumMesh, DMesh3 toothMesh)
        {
            ConcurrentDictionary<int, Vector3d> resultCollection = new ConcurrentDictionary<int, Vector3d>();

            // Each contour vertex is handled independently by a brute-force scan, so the cost is
            // the contour length times the tooth vertex count.
            Parallel.ForEach(contour.Vertices, vid =>
            {
                Vector3d closest = new Vector3d();
                // Starting at MaxValue lets the first vertex always win; if the tooth mesh is
                // empty, id 0 is stored with a zero vector.
                double tmpDst = double.MaxValue;
                int cid = 0;
                Vector3d gum = gumMesh.GetVertex(vid);

                foreach (var tid in toothMesh.VertexIndices())
                {
                    Vector3d v = toothMesh.GetVertex(tid);
                    var d = v.Distance(gum);
                    // The strict comparison keeps the first of several equally distant vertices.
                    if (d < tmpDst)
                    {
                        closest = v;
                        tmpDst = d;
                        cid = tid;
                    }
                }
                // TryAdd drops duplicates, so if three gum vertices have nearest tooth ids 5, 5
                // and 8, the result holds only {5, 8}.
                resultCollection.TryAdd(cid, closest);
            }
            );
            return resultCollection;
        }

        /// <summary>
        /// Re-computations the Gum depdening of distance value.
        /// </summary>
        public void ReComputeGumPoints(bool original_model = false, double distance = 6)
        {
            // Only the targeted collection is replaced; the other one keeps its previous contents.
            if (original_model)
                OriginalGumPoints = new Dictionary<Base, IDictionary<int, List<GumPoint>>>();
            else
                GumPoints = new Dictionary<Base, IDictionary<int, List<GumPoint>>>();

            foreach (var gum in Bases)
            {
                List<Task> tasks = new List<Task>();
                // Original mode includes extracted teeth; modified mode skips them.
                var teethOnGum = original_model ? Teeth.Where(p => p.Value.Arch == gum.Value.Arch).ToList()
                                                : Teeth.Where(p => p.Value.Arch == gum.Value.Arch && !p.Value.Extracted);
                foreach (var tooth in teethOnGum)
                {
                    // In modified mode a tooth with a gum loop uses the loop-based computation,
                    // and every other case uses ComputeToothGumPoints on the model selected by the
                    // mode.
                    if (!original_model && gum.Value.LoopTeethPairsInGum.ContainsKey(tooth.Key))
                    {
                        Task task = TaskEx.Run(() => MasterComputeToothGumPoints(tooth.Value, gum.Value.ModifiedModel, distance, gum.Value.LoopTeethPairsInGum[tooth.Key]));
                        tasks.Add(task);
                    }
                    else
                    {
                        Task task = TaskEx.Run(() => ComputeToothGumPoints(tooth.Value, original_model ? gum.Value.OriginalModel : gum.Value.ModifiedModel, distance, original_model));
                        tasks.Add(task);
                    }
                }
                // Each base's teeth finish, with no timeout, before the next base starts.
                Task.WaitAll(tasks.ToArray());
            }
            // The second pass merges each tooth's gum points, one per key, into per-key lists.
            foreach (var gum in Bases)
            {
                IDictionary<int, List<GumPoint>> gumApexCollection = new Dictionary<int, List<GumPoint>>();
                var teethOnGum = original_model ? Teeth.Values.Where(p => p.Arch == gum.Value.Arch).ToList()
                                                : Teeth.Values.Where(p => p.Arch == gum.Value.Arch && !p.Extracted).ToList();
                foreach (var tooth in teethOnGum)
                {
                    var dict = original_model ? tooth.OriginalGumPoints : tooth.GumPoints;
                    foreach (var e in dict)
                    {
                        if (!gumApexCollection.ContainsKey(e.Key))
                        {
                            List<GumPoint> n = new List<GumPoint>();
                            n.Add(e.Value);
                            gumApexCollection.Add(e.Key, n);
                        }
                        else
                        {
                            // Keeps at most two points per key, preferring the smaller Distance;
                            // with distances 3 and 5 stored, a new 4 replaces 5, but a new 6 is
                            // dropped.
                            if (gumApexCollection[e.Key].Count == 2)
                            {
                                var max = gumApexCollection[e.Key].Max(p => p.Distance);
                                if (max > e.Value.Distance)
                                {
                                    // When distances tie, First removes just one of them.
                                    var tmax = gumApexCollection[e.Key].First(p => p.Distance == max);
                                    gumApexCollection[e.Key].Remove(tmax);
                                    gumApexCollection[e.Key].Add(e.Value);
                                }
                            }
                            else
                            {
                                gumApexCollection[e.Key].Add(e.Value);
                            }
                        }
                    }
                }
                if (original_model)
                {
                    OriginalGumPoints.Add(gum.Value, gumApexCollection);
                    // The new dictionary still shares its List instances with the
                    // OriginalGumPoints entry.
                    gum.Value.OriginalGumData = new Dictionary<int, List<GumPoint>>(gumApexCollection);
                }
                else
                {
                    // Lists are passed to updateGPfinalPercent only in modified mode, before they
                    // are stored.
                    foreach (var gumPoint in gumApexCollection)
                        updateGPfinalPercent(gumPoint.Value);

                    GumPoints.Add(gum.Value, gumApexCollection);
                    // The new dictionary shares its List instances with the GumPoints entry.
                    gum.Value.GumData = new Dictionary<int, List<GumPoint>>(gumApexCollection);
                }
            }
        }
    }
}

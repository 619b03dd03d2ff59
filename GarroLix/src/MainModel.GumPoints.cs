/*
 * Finds which gum-mesh vertices lie near each tooth, merges them per gum base and turns their
 * distances into percentage weights; it also loads, hollows and exports aligner meshes.
 * ReComputeGumPoints runs one task per tooth of an arch. Each task writes only that tooth's own
 * point map, keyed by gum vertex id. Once every task has finished, the tooth maps are merged per
 * base, keeping the closest two teeth for each vertex. The shared state is the partial class's
 * Bases, Teeth, GumPoints and OriginalGumPoints maps. The aligner methods share LoadedAligners and
 * AlignersBar, so LoadAligners has to run before MakeHollowToAligners, ExportAligners or
 * PrepareImpresion.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using g3;
using System.Threading.Tasks;
using System.IO;
using TorviLio;
using GarroLix.Common;
using System.Windows;
using GarroLix.Tools;
using GarroLix.Csv;
using GarroLix.Low_Molars_Relationship;
using System.Collections.Concurrent;
using GarroLix.Modeling;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// distance is the largest gum-to-tooth gap that is kept. Its default of 6 matches the
        /// constant that updateGPfinalPercent uses when scaling weights.
        /// </summary>
        public void ReComputeGumPoints(Arches arch, bool original_model, double distance = 6){
            foreach(var gum in Bases.Where(p => p.Value.Arch == arch)){
                
                // The flag picks both the gum mesh being measured and the maps that receive the
                // results. The gum-level map cleared here is replaced outright by the merge below.
                var model = (original_model) ? gum.Value.OriginalModel : gum.Value.ModifiedModel; 
                if(original_model)
                    OriginalGumPoints[gum.Value].Clear();
                else
                    GumPoints[gum.Value].Clear();

                List<Task> tasks = new List<Task>();
                // The original model includes extracted teeth. The modified model leaves them out,
                // so they add no points.
                IEnumerable<KeyValuePair<string, Tooth>> teeth = (original_model) ? Teeth.Where(p => p.Value.Arch == gum.Value.Arch).ToList() : Teeth.Where(p => p.Value.Arch == gum.Value.Arch && !p.Value.Extracted);
                foreach (var tooth in teeth){
                    // In the modified model, a tooth that has a boundary loop on this gum uses the
                    // loop-based method. Every other tooth, and every tooth in the original model,
                    // uses the plain nearest-distance method.
                    if (!original_model && gum.Value.LoopTeethPairsInGum.ContainsKey(tooth.Key)){
                        Task t1 = TaskEx.Run(() =>{
                            MasterComputeToothGumPoints(tooth.Value, model, distance, gum.Value.LoopTeethPairsInGum[tooth.Key]);
                        });
                        tasks.Add(t1);
                    }
                    else{
                        Task t1 = TaskEx.Run(() =>{
                           ComputeToothGumPoints(tooth.Value, model, distance, original_model);
                        });
                        tasks.Add(t1);
                    }
                }
                // This blocks until every tooth map of this gum is filled. The merge below reads
                // those maps, so it must not start earlier.
                Task.WaitAll(tasks.ToArray());
            }
            foreach (var base_item in Bases.Where(p => p.Value.Arch == arch)){
                // Maps a gum vertex id to the candidate points from the teeth nearest to it, at
                // most two per vertex.
                IDictionary<int, List<GumPoint>> maxp = new Dictionary<int, List<GumPoint>>();

                var Ts = (original_model) ? Teeth.Values.Where(p => p.Arch == base_item.Value.Arch).ToList() : Teeth.Values.Where(p => p.Arch == base_item.Value.Arch && !p.Extracted).ToList();

                foreach (var tooth in Ts){
                    IDictionary<int, GumPoint> aligned_tooth = (original_model) ? tooth.OriginalGumPoints : tooth.GumPoints;
                    foreach(var gp in aligned_tooth){
                        if(!maxp.ContainsKey(gp.Key)){
                            List<GumPoint> l = new List<GumPoint>();
                            l.Add(gp.Value);
                            maxp.Add(gp.Key, l);
                        }
                        else{

                            // Once two candidates are held, a new point replaces the farther one
                            // only if it is strictly closer. Example: distances 3 then 1 fill the
                            // list; a third point at 2 replaces the 3, giving [1, 2]; a third
                            // point at 3 would be dropped.
                            if (maxp[gp.Key].Count == 2){
                                double max = maxp[gp.Key].Max(pp => pp.Distance);
                                if (max > gp.Value.Distance){
                                    var od = maxp[gp.Key].First(p => p.Distance == max);
                                    maxp[gp.Key].Remove(od);
                                    maxp[gp.Key].Add(gp.Value);
                                }
                            }
                            else{
                                maxp[gp.Key].Add(gp.Value);
                            }
                        }
                    }
                }

                if (original_model){
                    OriginalGumPoints[base_item.Value] = maxp;
                    base_item.Value.OriginalGumData = new Dictionary<int, List<GumPoint>>(maxp);
                }
                else{

                    // Only the modified model gets percentages. Each vertex's candidate list is
                    // weighted on its own.
                    foreach (var item in maxp)
                        updateGPfinalPercent(item.Value);

                    GumPoints[base_item.Value] = maxp;
                    // GumData is a new dictionary holding the same lists as GumPoints. Percentage
                    // changes on a list therefore show through both, but removing a key from
                    // GumPoints leaves GumData untouched.
                    base_item.Value.GumData = new Dictionary<int, List<GumPoint>>(maxp);
                }
            }
        }

        /// <summary>
        /// Each base's texture coordinates are computed on their own task, and the call returns
        /// only after all of them finish.
        /// </summary>
        public void CalcTexturesCoords(bool original_model){
            List<Task> tasks = new List<Task>();
            foreach (var b in Bases){
                Task t1 = TaskEx.Run(() => { b.Value.SetTextureCoords(original_model); });
                tasks.Add(t1);
            }
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Same as above, limited to the bases whose ObjectId matches.
        /// </summary>
        public void CalcTexturesCoords(string objectId, bool original_model){
            List<Task> tasks = new List<Task>();
            foreach (var b in Bases.Where(p => p.Value.ObjectId.Equals(objectId))){
                Task t1 = TaskEx.Run(() => { b.Value.SetTextureCoords(original_model); });
                tasks.Add(t1);
            }
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Same as above, limited to the bases on the given arch.
        /// </summary>
        public void CalcTexturesCoords(Arches arch, bool original_model){
            List<Task> tasks = new List<Task>();
            foreach (var b in Bases.Where(p => p.Value.Arch == arch)){
                Task t1 = TaskEx.Run(() => { b.Value.SetTextureCoords(original_model); });
                tasks.Add(t1);
            }
            Task.WaitAll(tasks.ToArray());

        }

        /// <summary>
        /// Returns the texture coordinate list of the first base found on the arch.
        /// </summary>
        public List<Vector2f> getTextures(Arches arch)
        {
            var b = Bases.Where(p => p.Value.Arch == arch).FirstOrDefault();
            return b.Value.TexturesCoordinates;
        }

        /// <summary>
        /// Collects the gum vertices within gumDistance of the tooth into a fresh map keyed by
        /// vertex id. The distance comes from ToothEdge when that list has entries. Otherwise it is
        /// the distance to the nearest tooth-mesh vertex found through an AABB tree, which on a
        /// coarse mesh can be larger than the gap to the surface.
        /// </summary>
        private void ComputeToothGumPoints(Tooth tooth, DMesh3 gumModel, double gumDistance, bool original_model)
        {
            if (original_model)
                tooth.OriginalGumPoints = new Dictionary<int, GumPoint>();
            else
                tooth.GumPoints = new Dictionary<int, GumPoint>();

            // In the modified model an extracted tooth is left with an empty dictionary so that the
            // merge sees no points for it.
            if (tooth.Extracted && !original_model)
                return;


            // The tree is built only when there is no edge list, since only that branch uses it.
            DMeshAABBTree3 spatial = null;
            if(tooth.ToothEdge == null || tooth.ToothEdge.Count == 0)
                spatial = new DMeshAABBTree3((DMesh3)tooth.Model, true);

            var teeth_box = BoundsUtil.Bounds(tooth.Model);
            var teeth_center = teeth_box.Center;

            foreach (int vid in gumModel.VertexIndices()){
                double distance = 0.0f;

                // A gum vertex more than 12 units from the tooth's bounding-box centre is never
                // measured. As a result, a vertex within gumDistance of a large tooth's edge but
                // beyond that radius is never collected.
                if (teeth_center.Distance(gumModel.GetVertex(vid)) > 12){
                    continue;
                }

                if ((tooth.ToothEdge == null || tooth.ToothEdge.Count == 0) && spatial != null){
                    var p = spatial.FindNearestVertex(gumModel.GetVertex(vid));
                    distance = (float)tooth.Model.GetVertex(p).Distance(gumModel.GetVertex(vid));
                }
                else{
                    distance = FindNearestDistanceInList(tooth.ToothEdge, new Vector3f(gumModel.GetVertex(vid)));
                }
                // The comparison is inclusive, so a vertex exactly at gumDistance is kept.
                if (distance <= gumDistance){
                    GumPoint gp = new GumPoint(vid, distance, tooth.ObjectId);
                    if (original_model)
                        tooth.OriginalGumPoints.Add(vid, gp);
                    else
                        tooth.GumPoints.Add(vid, gp);
                }
            }

            tooth.MaxDistanceGumPoints = gumDistance;
        }

        /// <summary>
        /// This is the loop-based variant and always writes GumPoints. Two Parallel.ForEach passes
        /// write into a ConcurrentDictionary so the concurrent writers need no locks. Unlike
        /// ComputeToothGumPoints, it applies no 12-unit radius cut.
        /// </summary>
        private void MasterComputeToothGumPoints(Tooth tooth, DMesh3 gumModel, double gumDistance, EdgeLoop loop)
        {
            tooth.GumPoints = new Dictionary<int, GumPoint>();
            if (tooth.Extracted)
                return;


            ConcurrentDictionary<int, GumPoint> resultCollection = new ConcurrentDictionary<int, GumPoint>();

            // First pass: each gum vertex on the tooth's loop is measured against
            // ReChargedToothEdge, and the index of the nearest edge entry is stored in the point.
            Parallel.ForEach(loop.Vertices, (vid) =>
            {
                double distance = -1;
                int edge_distance_index = -1;
                distance = FindNearestDistanceInList(tooth.ReChargedToothEdge, gumModel.GetVertex(vid), ref edge_distance_index);
                if (distance <= gumDistance)
                {
                    GumPoint gp = new GumPoint(vid, edge_distance_index, distance, tooth.ObjectId, edge_distance_index);
                    resultCollection.TryAdd(vid, gp);
                }
            });
            // The second pass has to follow the first, because it skips the vertices already
            // stored. It measures every other gum vertex against the loop itself and records the
            // nearest loop index with -1 in the edge slot. Loop vertices that were farther than
            // gumDistance from the edge were not stored in the first pass, so they are measured
            // here against the loop.
            Parallel.ForEach(gumModel.VertexIndices(), (vid) =>
            {
                if (resultCollection.ContainsKey(vid))
                    return;
                double distance = -1;
                int min_index = -1;
                distance = FindNearestDistanceInLoop(gumModel, loop, gumModel.GetVertex(vid), ref min_index);
                if (distance <= gumDistance)
                {
                    GumPoint gp = new GumPoint(vid, -1, distance, tooth.ObjectId, min_index);
                    resultCollection.TryAdd(vid, gp);
                }
            });

            // Copied into a plain dictionary on the calling thread after both passes have
            // finished.
            var gps = resultCollection.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            foreach (var gp in gps)
                tooth.GumPoints.Add(gp.Key, gp.Value);

            tooth.MaxDistanceGumPoints = gumDistance;
        }

        /// <summary>
        /// Turns the candidate distances for one gum vertex into weights. If any candidate is a
        /// master point, masters get 100 and the rest get 0. Otherwise each weight is a distance
        /// factor times a length share.
        /// </summary>
        private void updateGPfinalPercent(List<GumPoint> gps){
            double total = gps.Sum(p => p.Distance);

            foreach (var item in gps)
            {
                if (gps.Any(p => p.IsMaster()))
                {
                    gps.Where(p => p.IsMaster()).ForEach((p) => p.Percentage = 100);
                    gps.Where(p => !p.IsMaster()).ForEach(p => p.Percentage = 0);
                }
                else{
                    // The length share is the complement of the point's fraction of the summed
                    // distance. Example: distances 1 and 3 give a total of 4, so the shares are 75
                    // and 25. A single point uses its own fraction instead, which is 100 when its
                    // distance is non-zero.
                    double length_percent = (100 - ((item.Distance * 100) / total));
                    if (gps.Count == 1)
                    {
                        length_percent = (item.Distance * 100) / total;
                    }

                    // The distance factor falls linearly from 100 at distance 0 to 0 at distance
                    // 6, and goes negative beyond 6. With two or more candidates it is raised by
                    // half and capped at 100. Trace for 1 and 3: 83.3 becomes 125, capped to 100,
                    // giving 75; 50 becomes 75, giving 0.75 × 25 = 18.75. A single point at
                    // distance 2 gets 66.7.
                    double distance_percent = ((6 - item.Distance) * 100) / 6;

                    if(!(gps.Count == 1))
                    {
                        distance_percent += (distance_percent / 2);
                    }
                    if (distance_percent > 100)
                        distance_percent = 100;

                    item.Percentage = (distance_percent / 100) * length_percent;

                    // A near-zero distance overrides the formula. A lone point at distance 0 makes
                    // the total 0, so the division above gives NaN, which this assignment replaces
                    // with 100.
                    if (item.Distance <= 0.01)
                    {
                        item.Percentage = 100;
                        gps.Where(p => p.Index != item.Index).ForEach(p => p.Percentage = 0);

                    }
                }
            }
        }

		public void RemoveContourfromGumPoints()
		{

		}

		/// <summary>
		/// Acts only when WellFormedTeethLoops is set. For each gum on the arch, it removes from
		/// the merged GumPoints map every vertex lying on a non-extracted tooth's loop. GumData
		/// still keeps those vertices.
		/// </summary>
		public void RemoveContourfromGumPoints(Arches arch)
        {
            if (WellFormedTeethLoops)
            {
                foreach (var gum in Bases.Where(p => p.Value.Arch == arch))
                {
                    if (GumPoints.ContainsKey(gum.Value) && GumPoints[gum.Value].Values.Count > 0)
                    {
                        foreach (var pairs in gum.Value.LoopTeethPairsInGum)
                        {
                            if (!Teeth[pairs.Key].Extracted)
                            {
                                foreach (var vertex in pairs.Value.Vertices)
                                {
                                    if (GumPoints[gum.Value].ContainsKey(vertex))
                                    {
                                        GumPoints[gum.Value].Remove(vertex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works on the first base of the arch; with no base, the default pair has a null key and
        /// nothing is cleared. Clearing keeps the entry itself, so the result is true whenever that
        /// base had an entry.
        /// </summary>
        public bool ClearGumTransformations(Arches arch){
            string objectId = Bases.Where(p => p.Value.Arch == arch).FirstOrDefault().Key;
            if (objectId != null && GumDataTransformations.ContainsKey(objectId))
                GumDataTransformations[objectId].Clear();
            return objectId != null && GumDataTransformations.ContainsKey(objectId);
        }
        
        /// <summary>
        /// Replaces both lists, then reads only the .stl files directly inside the directory. Paths
        /// containing "Aligner" are loaded, and those that also contain "Bar" go to AlignersBar as
        /// plain meshes. Matching is case-sensitive and runs on the full path, so a folder name
        /// containing these words affects every file.
        /// </summary>
        public void LoadAligners(string directoryName){
            LoadedAligners = new List<JawModel>();
            AlignersBar = new List<DMesh3>();
            string[] filePaths = Directory.GetFiles(directoryName, "*.stl");
            foreach (var file in filePaths){
                Console.WriteLine("Processing " + file);
                if (file.Contains("Aligner")){
                    if (file.Contains("Bar")){
                        DMesh3 bar_aligner = StandardMeshReader.ReadMesh(file);
                        AlignersBar.Add(bar_aligner);
                    }
                    else{

                        JawModel jw = new JawModel(file);
                        LoadedAligners.Add(jw);
                    }
                }
            }
        }

        /// <summary>
        /// Hollows every aligner first, then rebuilds each model by appending it into a new mesh.
        /// When join is set, the bar at the same list position is appended too, so pairing follows
        /// load order and AlignersBar needs at least as many entries as LoadedAligners.
        /// </summary>
        public void MakeHollowToAligners(bool join){
            WriteOptions writeOptions = new WriteOptions();

                        writeOptions.bWriteBinary = true;
            foreach (var aligner in LoadedAligners){
                // Passes the same 2.0 and 0.1 that PrepareImpresion uses as its default offset and
                // thickness.
                aligner.Model = new DMesh3Splitteable(aligner.CutHollow(2.0, 0.1, true), true);
            }

            int index = 0;
            foreach (var aligner in LoadedAligners){
                DMesh3 output = new DMesh3();
                MeshEditor editor = new MeshEditor(output);


                editor.AppendMesh(aligner.Model);
                if(join)
                editor.AppendMesh(AlignersBar[index]);

                LoadedAligners[index++].Model = new DMesh3Splitteable(output);
            }
        }

        /// <summary>
        /// Writes each aligner's current model as binary STL into an AlignExportToPrint subfolder,
        /// named after its source file plus "_ready". The first failed write throws, leaving the
        /// later aligners unwritten.
        /// </summary>
        public void ExportAligners(string directoryName){
            WriteOptions writeOptions = new WriteOptions();
            writeOptions.bWriteBinary = true;

            string directory = Path.Combine(directoryName, "AlignExportToPrint");
            Directory.CreateDirectory(directory);

            foreach (var aligner in LoadedAligners){
                string filename = Path.GetFileNameWithoutExtension(aligner.FileName);
                string file = Path.Combine(directory, filename + "_ready.stl");
                DMesh3 mesh = aligner.Model;
                var writeResult = StandardMeshWriter.WriteMesh(file, mesh, writeOptions);
                if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
            }
        }

        /// <summary>
        /// Every aligner gets the same fixed label text and the two positions. Its resulting model
        /// is then written as binary STL into an Impresions subfolder, and the time each aligner
        /// takes is logged.
        /// </summary>
        public void PrepareImpresion(string directoryName, MeshPosition textPosition, MeshPosition impressionPosition, 
                                    bool makeHollow=true, double offset = 2.0, double thickness = 0.1){
            WriteOptions writeOptions = new WriteOptions();
            writeOptions.bWriteBinary = true;

            string directory = Path.Combine(directoryName, "Impresions");
            Directory.CreateDirectory(directory);

            foreach (var aligner in LoadedAligners){
                Console.WriteLine("Processing " + aligner.FileName);
                var dateTimeStart = DateTime.Now;
                string text = "J Sample - 000001 - 00";
                aligner.PrepareImpresion(text, textPosition, impressionPosition, true, makeHollow, offset, thickness);

                string filename = Path.GetFileNameWithoutExtension(aligner.FileName);
                // The text position is part of the file name, so runs with different positions
                // don't overwrite each other's output.
                string file = Path.Combine(directory, string.Format("{0}_ready{1}.stl", filename, textPosition));
                DMesh3 mesh = aligner.Model;
                var writeResult = StandardMeshWriter.WriteMesh(file, mesh, writeOptions);
                if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
                var timeTaken = DateTime.Now - dateTimeStart;
                Console.WriteLine(string.Format("Processing {0} took: {1:c}", aligner.FileName, timeTaken));
            }
        }

        public void PrintGumPoints(){
            foreach (var item in GumPoints){
                foreach (var gp in item.Value){
                    foreach (var gpp in gp.Value){
                        Vector3d vertexPosition = item.Key.Model.GetVertex(gpp.Index);
                         
                    }
                }
            }
        }
    }
}

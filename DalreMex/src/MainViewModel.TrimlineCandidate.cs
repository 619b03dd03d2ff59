/*
 * Builds a closed trimline around the teeth on each gum mesh and lets the user edit it, storing it
 * per arch as a linked list of (vertex id, section tag) pairs. ClassifyingTeethLoops must run
 * first: it splits each tooth's loop in the gum into side runs, fills teeth_loops and
 * classifying_teeth_loops, creates the per-arch trimline lists and sets first_time_computed.
 * FillingTrimlineCandidate and MovingTrimline both check that flag. FillingTrimlineCandidate
 * chains chosen runs from the lowest to the highest tooth index on one side and back on the other,
 * joining them with geodesic paths, then closes and thins the loop. MovingTrimline writes a copy
 * moved up or down into result_trimline_candidate, while AddTrimlinePoint and RemoveTrimlinePoint
 * edit trimline_candidate by vertex id.
 */
using GarroTor;
using GarroLix;
using GarroLix.Data;
using GarroLix.DataAccess;
using GarroLix.IOManagers;
using GarroLix.Modeling;
using GarroLix.Tools;
using GarroLix.Tools.EventsArgs;
using DalreMex.Command;
using DalreMex.Extensions;
using DalreMex.Machine;
using DalreMex.Modeling;
using DalreMex.Renderer;
using DalreMex.Tools;
using Microsoft.Win32;
using g3;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using DalreMex.Item3D.EventManager.Args;
using GarroLix.Data.AzureData;
using DalreMex.Item3D.Models;
using WF = System.Windows.Forms;
using GarroLix.Modeling.ModelProperty;
using DigitalRune.Collections;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace DalreMex
{
    public partial class MainViewModel : Observable, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared logger, read once from the singleton when the class is initialised.
        /// </summary>
        private static TorviLio.GalronexLog _logger = TorviLio.GalronexLog.Instance;
        /// <summary>
        /// Windows property-system name for a photo's orientation metadata.
        /// </summary>
        private static string _orientationQuery = "System.Photo.Orientation";

        /// <summary>
        /// Rebuilds trimline_candidate for each matching gum from the runs made by
        /// ClassifyingTeethLoops. Point order: the longest run of the lowest-index tooth, the
        /// first-side runs going up, the longest run of the highest-index tooth, the other-side
        /// runs going down, then a closing path. Tags: 1 for the two end-tooth runs, 2 for the
        /// first side and the path into the last tooth, 0 for the other side and the closing path.
        /// </summary>
        public void FillingTrimlineCandidate(Arches arch)
        {
            List<int> ordered_indexes = new List<int>();

            List<Vector3d> vertexes = new List<Vector3d>();

            Polygon2dHalf two = new Polygon2dHalf();
            foreach (var baseVisual in (arch == Arches.Both
                    ? AllVisuals.OfType<BaseGalronexVisual3D>()
                             : AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch)))
            {
                // Proceeds only after ClassifyingTeethLoops has created the result list, set
                // first_time_computed and classified at least one tooth for this arch.
                if (result_trimline_candidate.ContainsKey(baseVisual.ParentTheModel.Arch) && first_time_computed && classifying_teeth_loops[baseVisual.ParentTheModel.Arch].Count > 0)
                {
                    //---------- New Algo for calculating trimline candidate ----------
                    List<ToothGalronexVisual3D> selected_visuals = AllVisuals.OfType<ToothGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == baseVisual.ParentTheModel.Arch && MainModelManager.Bases[baseVisual.ObjectId].LoopTeethPairsInGum.ContainsKey(p.ObjectId) && p.Extracted == false).ToList().OrderBy(p => p.ADAToothIdIndex).ToList();

                    // The selected teeth are sorted by ADAToothIdIndex, so these are the lowest
                    // and highest indices; First() throws if no tooth qualifies.
                    int first_tooth = selected_visuals.First().ADAToothIdIndex;
                    int last_tooth = selected_visuals.Last().ADAToothIdIndex;
                    DMesh3Splitteable mesh = MainModelManager.Bases[baseVisual.ObjectId].Model;

                    // Cleared before refilling, so each call replaces the line rather than adding
                    // to it.
                    trimline_candidate[baseVisual.ParentTheModel.Arch].Clear();
                    int second_section = 0;
                    Tuple<int, int, double, double> left_candidate = null;
                    // Run begin and end values are loop positions, and GetPoints and LengthLoop
                    // use them as indexes into this key list.
                    ordered_indexes = teeth_loops[baseVisual.ParentTheModel.Arch][first_tooth].Keys.ToList();
                    ordered_indexes.ForEach(id => vertexes.Add(mesh.GetVertex(id)));
                    Polygon2dHalf p_two = new Polygon2dHalf(vertexes, 1, true);
                    int last_point, first_point;
                    List<Tuple<int, int>> points = new List<Tuple<int, int>>();
                    List<Tuple<int, int, Vector3d>> path = new List<Tuple<int, int, Vector3d>>();
                    // Keeps the run with the most steps, and the earlier run wins a tie because
                    // the test is strict. Example on a 12-vertex loop: run (2,8) gives 6 and run
                    // (9,1) gives 12+1-9=4, so (2,8) is chosen.
                    foreach (var coord in classifying_teeth_loops[baseVisual.ParentTheModel.Arch][first_tooth])
                    {
                        int count = LengthLoop(ordered_indexes, coord.Item1, coord.Item2);
                        if (count > second_section)
                        {
                            left_candidate = new Tuple<int, int, double, double>(coord.Item1, coord.Item2, coord.Item3, coord.Item4);
                            second_section = count;
                        }
                    }

                    // Reversing walks the run from its end position back to its begin, so the line
                    // enters the next tooth from that end.
                    points = GetPoints(ordered_indexes, left_candidate.Item1, left_candidate.Item2, 1);
                    points.Reverse();
                    CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], points);

                    // Teeth between the first and the last one, first side
                    for (int tooth = first_tooth + 1; tooth < last_tooth; tooth++)
                    {
                        // Each middle tooth takes the run whose angle to the outer axis (Item3,
                        // degrees) is smallest and below 90. A tooth with no entry or no such run
                        // is skipped, and the next geodesic path bridges the gap.
                        left_candidate = null;
                        double min_angle = double.MaxValue;
                        if (classifying_teeth_loops[baseVisual.ParentTheModel.Arch].ContainsKey(tooth))
                        {
                            ordered_indexes = teeth_loops[baseVisual.ParentTheModel.Arch][tooth].Keys.ToList();
                            foreach (var coord in classifying_teeth_loops[baseVisual.ParentTheModel.Arch][tooth])
                            {
                                if (coord.Item3 < min_angle && coord.Item3 < 90)
                                {
                                    left_candidate = new Tuple<int, int, double, double>(coord.Item1, coord.Item2, coord.Item3, coord.Item4);
                                    min_angle = coord.Item3;
                                }
                            }

                            if (left_candidate != null)
                            {
                                ordered_indexes.ForEach(id => vertexes.Add(mesh.GetVertex(id)));
                                p_two = new Polygon2dHalf(vertexes, 1, true);
                                // Joins the current end of the line to the first point of the
                                // reversed run, which is the vertex at the run's end position.
                                last_point = trimline_candidate[baseVisual.ParentTheModel.Arch].Last().Item1;
                                points = GetPoints(ordered_indexes, left_candidate.Item1, left_candidate.Item2, 2);
                                points.Reverse();
                                first_point = points.First().Item1;
                                path = GeodesicTools.GetPath(mesh, last_point, first_point);
                                // Only the vertex id of each path entry is kept, tagged 2 like the
                                // run that follows.
                                CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], path.Select(p => new Tuple<int, int>(p.Item1, 2)).ToList());
                                CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], points);
                            }
                        }
                    }

                    // Last tooth
                    second_section = 0;
                    // The highest-index tooth is chosen like the first one, by longest run, and is
                    // tagged 1.
                    ordered_indexes = teeth_loops[baseVisual.ParentTheModel.Arch][last_tooth].Keys.ToList();
                    ordered_indexes.ForEach(id => vertexes.Add(mesh.GetVertex(id)));
                    p_two = new Polygon2dHalf(vertexes, 1, true);
                    foreach (var coord in classifying_teeth_loops[baseVisual.ParentTheModel.Arch][last_tooth])
                    {
                        int count = LengthLoop(ordered_indexes, coord.Item1, coord.Item2);
                        if (count > second_section)
                        {
                            left_candidate = new Tuple<int, int, double, double>(coord.Item1, coord.Item2, coord.Item3, coord.Item4);
                            second_section = count;
                        }
                    }

                    // The path into the last tooth is tagged 2, but its run keeps tag 1.
                    last_point = trimline_candidate[baseVisual.ParentTheModel.Arch].Last().Item1;
                    points = GetPoints(ordered_indexes, left_candidate.Item1, left_candidate.Item2, 1);
                    points.Reverse();
                    first_point = points.First().Item1;
                    path = GeodesicTools.GetPath(mesh, last_point, first_point);
                    CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], path.Select(p => new Tuple<int, int>(p.Item1, 2)).ToList());
                    CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], points);

                    // Teeth between the last and the first one, other side
                    for (int tooth = last_tooth - 1; tooth > first_tooth; tooth--)
                    {
                        // Walking back down, each tooth takes the run with the smallest angle to
                        // the inner axis (Item4) below 90. The run and its joining path are tagged
                        // 0.
                        left_candidate = null;
                        double min_angle = double.MaxValue;
                        if (classifying_teeth_loops[baseVisual.ParentTheModel.Arch].ContainsKey(tooth))
                        {
                            ordered_indexes = teeth_loops[baseVisual.ParentTheModel.Arch][tooth].Keys.ToList();
                            foreach (var coord in classifying_teeth_loops[baseVisual.ParentTheModel.Arch][tooth])
                            {
                                if (coord.Item4 < min_angle && coord.Item4 < 90)
                                {
                                    left_candidate = new Tuple<int, int, double, double>(coord.Item1, coord.Item2, coord.Item3, coord.Item4);
                                    min_angle = coord.Item4;
                                }
                            }

                            if (left_candidate != null)
                            {
                                ordered_indexes.ForEach(id => vertexes.Add(mesh.GetVertex(id)));
                                p_two = new Polygon2dHalf(vertexes, 1, true);
                                last_point = trimline_candidate[baseVisual.ParentTheModel.Arch].Last().Item1;
                                points = GetPoints(ordered_indexes, left_candidate.Item1, left_candidate.Item2, 0);
                                points.Reverse();
                                first_point = points.First().Item1;
                                path = GeodesicTools.GetPath(mesh, last_point, first_point);
                                CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], path.Select(p => new Tuple<int, int>(p.Item1, 0)).ToList());
                                CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], points);
                            }
                        }
                    }

                    // Closing the loop
                    last_point = trimline_candidate[baseVisual.ParentTheModel.Arch].Last().Item1;
                    // Closes the loop with a geodesic path from the last point back to the very
                    // first one, tagged 0.
                    first_point = trimline_candidate[baseVisual.ParentTheModel.Arch].First().Item1;
                    path = GeodesicTools.GetPath(mesh, last_point, first_point);
                    CollectionHelper.AddRange(trimline_candidate[baseVisual.ParentTheModel.Arch], path.Select(p => new Tuple<int, int>(p.Item1, 0)).ToList());

                    // Drops repeated (vertex, section) pairs. Tuple equality compares both items,
                    // so one vertex that appears with two different tags stays twice.
                    List<Tuple<int, int>> distinct_points = trimline_candidate[baseVisual.ParentTheModel.Arch].Distinct().ToList();
                    trimline_candidate[baseVisual.ParentTheModel.Arch].Clear();
                    trimline_candidate[baseVisual.ParentTheModel.Arch].AddLast(distinct_points[0]);
                    // Thins the line by walking the distinct points and comparing each with the
                    // last point kept.
                    for (int index = 1; index < distinct_points.Count; index++)
                    {
                        Vector3d last_vertex = mesh.GetVertex(trimline_candidate[baseVisual.ParentTheModel.Arch].Last().Item1);
                        Vector3d current_vertex = mesh.GetVertex(distinct_points[index].Item1);
                        // The threshold is looked up by the method's arch argument, not the base's
                        // arch. Example with threshold 1: points 0, 0.4, 0.8 and 1.2 away from the
                        // kept point; at 1.2 the test passes and the 0.8 point is kept.
                        if (last_vertex.Distance(current_vertex) > threshold_point_distance[arch])
                        {
                            // Appends the predecessor, the last point still within the threshold,
                            // so kept points are spaced just under the threshold apart.
                            trimline_candidate[baseVisual.ParentTheModel.Arch].AddLast(distinct_points[index - 1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits each tooth's loop in the gum into runs of vertices on the outer (buccal) and
        /// inner (lingual) side of the tooth, seen from the arch centre in the horizontal plane
        /// (Y is up). Each run keeps its begin and end positions in the loop and its angles to the
        /// outer (Item3) and inner (Item4) axis, which FillingTrimlineCandidate picks from.
        /// </summary>
        public void ClassifyingTeethLoops(Arches arch)
        {
            foreach (var baseVisual in (arch == Arches.Both
                    ? AllVisuals.OfType<BaseGalronexVisual3D>()
                    : AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch)).ToList())
            {
                var baseArch = baseVisual.ParentTheModel.Arch;
                // Bases with no gum entry are skipped before any state is reset, so their earlier
                // results stay.
                if (!MainModelManager.Bases.TryGetValue(baseVisual.ObjectId, out var gum))
                    continue;
                DMesh3 mesh = gum.Model;
                // Classification is rebuilt from scratch on each call, but the trimline lists are
                // only created when missing and keep their contents.
                teeth_loops[baseArch] = new Dictionary<int, IDictionary<int, int>>();
                classifying_teeth_loops[baseArch] = new Dictionary<int, List<Tuple<int, int, double, double>>>();
                if (!trimline_candidate.ContainsKey(baseArch))
                    trimline_candidate[baseArch] = new LinkedList<Tuple<int, int>>();
                if (!result_trimline_candidate.ContainsKey(baseArch))
                    result_trimline_candidate[baseArch] = new LinkedList<Tuple<int, int>>();

                // Keyed by ADA index, so two non-extracted teeth with the same index make
                // ToDictionary throw.
                var loops = AllVisuals.OfType<ToothGalronexVisual3D>()
                    .Where(p => p.ParentTheModel.Arch == baseArch && !p.Extracted && gum.LoopTeethPairsInGum.ContainsKey(p.ObjectId))
                    .ToDictionary(p => p.ADAToothIdIndex, p => gum.LoopTeethPairsInGum[p.ObjectId].Vertices.ToList());
                // An arch with no tooth loops keeps an empty classification, which makes
                // FillingTrimlineCandidate skip it.
                if (loops.Count == 0)
                    continue;
                // Centroid of the given vertex ids, converted to the WPF vector type so the dot
                // products and angles below can use it.
                Func<List<int>, Vector3D> centre = ids =>
                {
                    var sum = Vector3d.Zero;
                    ids.ForEach(id => sum += mesh.GetVertex(id));
                    sum /= ids.Count;
                    return new Vector3D(sum.x, sum.y, sum.z);
                };
                // Arch centre is the plain mean of the tooth centroids, so each tooth counts once
                // whatever its vertex count. Example: centroids (0,0,10) and (0,0,-10) give
                // (0,0,0).
                var archCentre = new Vector3D();
                foreach (var loop in loops.Values)
                    archCentre += centre(loop);
                archCentre /= loops.Count;

                foreach (var loop in loops)
                {
                    var ordered = loop.Value.Distinct().ToList();
                    var toothCentre = centre(ordered);
                    // Setting Y to zero makes the outer axis horizontal, pointing from the arch
                    // centre out through this tooth.
                    var outer = toothCentre - archCentre;
                    outer.Y = 0;
                    outer.Normalize();
                    // Maps each vertex id to its position in the de-duplicated loop.
                    teeth_loops[baseArch][loop.Key] = ordered.Select((id, position) => new { id, position })
                        .ToDictionary(p => p.id, p => p.position);

                    // A vertex is on the outer side when it lies ahead of the tooth centre along
                    // the outer axis. Runs start where the side changes, wrapping round the loop.
                    var side = ordered.Select(id =>
                    {
                        var v = mesh.GetVertex(id);
                        return Vector3D.DotProduct(new Vector3D(v.x, v.y, v.z) - toothCentre, outer) >= 0;
                    }).ToList();
                    // start is the first position whose side differs from the one before it.
                    // Example: sides [T,T,F,F,T] give start 2. If every vertex is on one side,
                    // FirstOrDefault returns 0 and a single run (0, n-1) results.
                    int n = ordered.Count, start = Enumerable.Range(0, n).FirstOrDefault(i => side[i] != side[(i + n - 1) % n]);
                    var runs = new List<Tuple<int, int, double, double>>();
                    // Walks all n positions from start and closes a run where the side changes or
                    // at the final step. With [T,T,F,F,T] this gives runs (2,3) and (4,1), the
                    // second wrapping past the end.
                    for (int i = 0, begin = start; i < n; i++)
                    {
                        int at = (start + i) % n, next = (at + 1) % n;
                        if (i == n - 1 || side[next] != side[at])
                        {
                            // Stores both angles in degrees, against the outer axis and its
                            // reverse, so the two passes of FillingTrimlineCandidate can each pick
                            // by their own side.
                            runs.Add(new Tuple<int, int, double, double>(begin, at,
                                MashingAxis(mesh, ordered, begin, at, outer, toothCentre),
                                MashingAxis(mesh, ordered, begin, at, -outer, toothCentre)));
                            begin = next;
                        }
                    }
                    classifying_teeth_loops[baseArch][loop.Key] = runs;
                }
            }
            // Set even when every base was skipped, which lets the other methods go on to their
            // per-arch checks.
            first_time_computed = true;
        }

        public void MovingTrimline(Arches arch)
        {
            foreach (var baseVisual in (arch == Arches.Both
                    ? AllVisuals.OfType<BaseGalronexVisual3D>()
                     : AllVisuals.OfType<BaseGalronexVisual3D>().Where(p => p.ParentTheModel.Arch == arch)))
            {

                // Reads trimline_candidate and replaces the whole result list for this arch; the
                // candidate itself is not changed.
                if (result_trimline_candidate.ContainsKey(baseVisual.ParentTheModel.Arch) && first_time_computed)
                {
                    DMesh3Splitteable mesh = MainModelManager.Bases[baseVisual.ObjectId].Model;
                    // Lower arch moves toward +Y, and any other arch value toward -Y.
                    var n = baseVisual.ParentTheModel.Arch == Arches.Lower ? Vector3d.AxisY : -Vector3d.AxisY;
                    // Distance threshold is looked up by the method's arch argument, so a call
                    // with Both uses the Both entry.
                    result_trimline_candidate[baseVisual.ParentTheModel.Arch] = MovingToWard(mesh, trimline_candidate[baseVisual.ParentTheModel.Arch], n, threshold_gum_distance[arch]);
                }
            }
        }

        /// <summary>
        /// Maps each trimline point to one vertex from the selection built around it with the given
        /// distance, keeping the section tag. The chosen vertex is the one nearest to a target 1000
        /// units along direction, which for a target that far is roughly the vertex furthest along
        /// direction.
        /// </summary>
        public static LinkedList<Tuple<int, int>> MovingToWard(DMesh3 mesh, LinkedList<Tuple<int, int>> indexes, Vector3d direction, double distance)
        {
            LinkedList<Tuple<int, int>> result = new LinkedList<Tuple<int, int>>();
            MeshVertexSelection preview_trimline_candidate = new MeshVertexSelection(mesh);

            var direction_point = direction * 1000;
            foreach (var p in indexes)
            {
                // Cleared on each pass, so each point's neighbourhood is chosen on its own.
                preview_trimline_candidate.Clear();
                preview_trimline_candidate.Select(p.Item1, distance);

                var preview_list = preview_trimline_candidate.ExtractSelected();
                double mini;
                double mini_dist = double.MaxValue;
                // If the selection is empty, vertex id 0 is stored for this point.
                int index_min = 0;
                foreach (var v in preview_list)
                {
                    mini = v.Item2.Distance(direction_point);

                    if (mini_dist > mini)
                    {
                        mini_dist = mini;
                        index_min = v.Item1;
                    }
                }

                // Output keeps the input order and count, one entry per input point.
                result.AddLast(new Tuple<int, int>(index_min, p.Item2));
            }
            return result;
        }

        /// <summary>
        /// Inserts (mesh_index, section) after whichever of the two matched entries comes first in
        /// the list. That puts it between them when they are neighbours, in whichever order the
        /// caller passes them. Nothing happens if either vertex id is absent.
        /// </summary>
        public void AddTrimlinePoint(Arches arch, int mesh_index, int before_mesh_index, int after_mesh_index, int section)
        {
            // Match on vertex id only, taking the first occurrence. Find below locates that same
            // node because Tuple equality compares values.
            Tuple<int, int> selected_tuple = trimline_candidate[arch].FirstOrDefault(p => p.Item1 == before_mesh_index);
            Tuple<int, int> next_tuple = trimline_candidate[arch].FirstOrDefault(p => p.Item1 == after_mesh_index);

            if (selected_tuple != null && next_tuple != null)
            {
                int first_element_index = trimline_candidate[arch].IndexOf(selected_tuple);
                int second_element_index = trimline_candidate[arch].IndexOf(next_tuple);

                Tuple<int, int> temp_tuple;

                // Positions come from IndexOf, and the lower one marks the earlier entry.
                if (first_element_index < second_element_index)
                {
                    LinkedListNode<Tuple<int, int>> node = trimline_candidate[arch].Find(selected_tuple);
                    temp_tuple = new Tuple<int, int>(mesh_index, section);
                    trimline_candidate[arch].AddAfter(node, temp_tuple);
                }
                else
                {
                    LinkedListNode<Tuple<int, int>> node = trimline_candidate[arch].Find(next_tuple);
                    temp_tuple = new Tuple<int, int>(mesh_index, section);
                    trimline_candidate[arch].AddAfter(node, temp_tuple);
                }
            }
        }

        public void RemoveTrimlinePoint(Arches arch, int mesh_index)
        {
            // Only the first entry with this vertex id is removed; later entries with the same id
            // stay.
            Tuple<int, int> selected_tuple = trimline_candidate[arch].FirstOrDefault(p => p.Item1 == mesh_index);

            if (selected_tuple != null)
            {
                trimline_candidate[arch].Remove(selected_tuple);
            }
        }

        /// <summary>
        /// Writes one "x y z" line per vertex id, each coordinate rounded to 6 decimals, replacing
        /// any existing file at that path.
        /// </summary>
        public static void save_xyz_points(DMesh3 mesh, List<int> points, string name)
        {
            using (StreamWriter file = new StreamWriter(name))
            {
                foreach (var p in points)
                {
                    var v = mesh.GetVertex(p);
                    file.WriteLine($"{Math.Round(v.x, 6)} {Math.Round(v.y, 6)} {Math.Round(v.z, 6)}");
                }
            }
        }

        /// <summary>
        /// Number of forward steps from begin to end, wrapping past the end of the list. Example
        /// with 10 entries: begin 8, end 2 gives 10+2-8=4, one less than the 5 vertices in the run.
        /// </summary>
        private int LengthLoop(List<int> indexes, int begin, int end)
        {
            int the_end = end < begin ? indexes.Count + end : end;
            return the_end - begin;
        }

        /// <summary>
        /// Averages the run's vertices, begin to end inclusive with wrap, and returns the angle in
        /// degrees (0 to 180) between the axis and the direction from the tooth centre to that
        /// average.
        /// </summary>
        private double MashingAxis(DMesh3 mesh, List<int> vertexes_indexes, int begin, int end, Vector3D axis, Vector3D center_tooth)
        {
            int the_end = end < begin ? vertexes_indexes.Count + end : end;
            Vector3d total = Vector3d.Zero;
            int count_total = 0;

            for (int i = begin; i <= the_end; i++)
            {
                var v = mesh.GetVertex(vertexes_indexes[i % (vertexes_indexes.Count)]);
                total += v;
                count_total++;
            }

            total /= count_total;

            // Unlike the outer axis, this vector is not flattened, so height differences affect
            // the angle.
            Vector3D vector = new Vector3D(total.x, total.y, total.z) - center_tooth;
            vector.Normalize();
            return Vector3D.AngleBetween(axis, vector);
        }

        /// <summary>
        /// Returns the vertex ids from begin to end inclusive, wrapping, each tagged with section.
        /// Example with 10 entries: begin 8, end 2 gives positions 8, 9, 0, 1, 2.
        /// </summary>
        private List<Tuple<int, int>> GetPoints(List<int> vertexes_indexes, int begin, int end, int section)
        {
            var restult = new List<Tuple<int, int>>();
            int the_end = end < begin ? vertexes_indexes.Count + end : end;
            for (int j = begin; j <= the_end; j++)
            {
                restult.Add(new Tuple<int, int>(vertexes_indexes[j % (vertexes_indexes.Count)], section));
            }

            return restult;
        }

        private void FrontViewAfterDelay()
        {
            // Thread.Sleep blocks whichever thread calls this method. The view change itself is
            // run on the window's dispatcher thread, and Invoke waits until it completes.
            Thread.Sleep(1000);
            mainWindow.Dispatcher.Invoke(new Action(() =>
            {
                mainWindow.FrontView(mainWindow.ViewPort1, 800, 0);
            }), new object[0]);
        }

        private void DrawOcclussogramAfterDelay()
        {
            // Same pattern as above with a 500 ms wait before DrawOcclussogram runs on the
            // dispatcher thread.
            Thread.Sleep(500);
            mainWindow.Dispatcher.Invoke(new Action(DrawOcclussogram), new object[0]);
        }
    }
}

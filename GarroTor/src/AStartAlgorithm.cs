/*
 * Finds shortest paths over a g3 DMesh3 triangle mesh with A*. FindPath steps from vertex to
 * vertex along mesh edges. FindExactPath also uses sample points along edges, so a step can cross
 * a triangle from one edge to another. Both pop the node with the lowest CurrentCost +
 * EstimateCost from an interval heap ordered by PathPointComparer, close it, and relax its
 * neighbours; an improved node is changed in place and the heap is rebuilt. Each call resets the
 * heap and lookup dictionaries, but the per-edge sample cache stays for the life of the instance.
 * The result is a list of (vertex index or -1, edge id or -1, position) tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using C5;
using g3;

namespace GarroTor
{
    /// <summary>
    /// Gives C5's IntervalHeap priority-queue names; with PathPointComparer its minimum is the node
    /// with the lowest CurrentCost + EstimateCost.
    /// </summary>
    public class C5IntervalHeap<T> : IntervalHeap<T>
    {
        public C5IntervalHeap(IComparer<T> comparer) : base(comparer)
        {
        }

        public T First()
        {
            return FindMin();
        }

        public void Insert(T value)
        {
            Add(value);
        }

        public int Size()
        {
            return Count;
        }

        /// <summary>
        /// Drops the current minimum, so a pop is First() then Remove(); the search loops check
        /// Size() before either.
        /// </summary>
        public void Remove()
        {
            DeleteMin();
        }
    }

    /// <summary>
    /// Orders nodes by total cost g + h; equal totals return 0, so ties come out in whatever order
    /// the heap yields.
    /// </summary>
    public class PathPointComparer : IComparer<PathPoint>
    {
        public int Compare(PathPoint point_1, PathPoint point_2)
        {
            double cost1 = point_1.CurrentCost + point_1.EstimateCost;
            double cost2 = point_2.CurrentCost + point_2.EstimateCost;

            if (cost1 < cost2) return -1;
            else if (cost1 > cost2) return 1;
            else return 0;
        }
    }

    public class AStarAlgorithm
    {
        public DMesh3 Mesh1 { get; private set; }

        /// <summary>
        /// Every node created in the current FindPath run, keyed by vertex index, closed ones
        /// included; relaxation reads and mutates these same objects that sit in open_set.
        /// </summary>
        private IDictionary<int, PathPoint> internal_list = new Dictionary<int, PathPoint>();
        /// <summary>
        /// Same role for FindExactPath, keyed by position, because sample points inside an edge
        /// carry VertexIndex -1 and can't be told apart by index.
        /// </summary>
        private IDictionary<Vector3d, PathPoint> _internal_list = new Dictionary<Vector3d, PathPoint>();

        private C5IntervalHeap<PathPoint> open_set = new C5IntervalHeap<PathPoint>(new PathPointComparer());

        /// <summary>
        /// Sample points per edge id for FindExactPath. It is never cleared, so samples made in one
        /// call are reused by later calls on this instance, whatever accurancy those calls pass.
        /// </summary>
        private IDictionary<int, List<Vector3d>> open_set_edges_search = new Dictionary<int, List<Vector3d>>();
        private Dictionary<int, PathPoint> open_set_points_search = new Dictionary<int, PathPoint>();
        private Dictionary<int, PathPoint> close_set_search = new Dictionary<int, PathPoint>();

        /// <summary>
        /// Open and closed membership for FindExactPath, matched by Vector3d key equality on the
        /// sample positions.
        /// </summary>
        private Dictionary<Vector3d, PathPoint> _open_set_points_search = new Dictionary<Vector3d, PathPoint>();
        private Dictionary<Vector3d, PathPoint> _close_set_search = new Dictionary<Vector3d, PathPoint>();

        public AStarAlgorithm(DMesh3 mesh)
        {
            Mesh1 = mesh;
        }

        /// <summary>
        /// A* from vertex start to vertex goal, with edge length as step cost and straight-line
        /// distance to goal as estimate. Returns the goal node's Path list: first (start, -1, start
        /// position), then one (vertex, edge used, vertex position) per step. Returns an empty list
        /// if the open set runs out first.
        /// </summary>
        public List<Tuple<int, int, Vector3d>> FindPath(int start, int goal)
        {
            // The heap is replaced rather than emptied; the dictionaries are cleared so nodes from
            // a previous run can't be matched.
            open_set = new C5IntervalHeap<PathPoint>(new PathPointComparer());
            open_set_points_search.Clear();
            close_set_search.Clear();
            internal_list.Clear();


            PathPoint goalPath = new PathPoint(goal, Mesh1.GetVertex(goal));
            goalPath.Point = Mesh1.GetVertex(goal);

            PathPoint startPath = new PathPoint(start, Mesh1.GetVertex(start));
            startPath.Point = Mesh1.GetVertex(start);
            startPath.CurrentCost = 0;
            startPath.EstimateCost = EuclideanHeuristic(startPath, goalPath);

            internal_list.Add(startPath.VertexIndex, startPath);
            open_set.Insert(startPath);
            open_set_points_search.Add(startPath.VertexIndex, startPath);

            while (open_set.Size() > 0)
            {
                startPath = open_set.First();
                open_set.Remove();

                // The goal is tested when popped, not when pushed, so a cheaper route still
                // waiting in the heap can reach it first.
                if (startPath.VertexIndex == goalPath.VertexIndex)
                {
                    return startPath.Path;
                }

                open_set_points_search.Remove(startPath.VertexIndex);
                if (!close_set_search.ContainsKey(startPath.VertexIndex))
                    close_set_search.Add(startPath.VertexIndex, startPath);
                else
                    close_set_search[startPath.VertexIndex] = startPath;

                // GetEdge returns (a, b, t0, t1); the neighbour is whichever endpoint is not the
                // popped vertex.
                foreach (int eId in Mesh1.VtxEdgesItr(startPath.VertexIndex))
                {
                    Index4i edgeIndex = Mesh1.GetEdge(eId);
                    int id = edgeIndex.a;
                    if (edgeIndex.b != startPath.VertexIndex)
                        id = edgeIndex.b;

                    // Closed vertices are final and are skipped.
                    if (close_set_search.ContainsKey(id)) continue;

                    if (!open_set_points_search.ContainsKey(id))
                    {
                        PathPoint newPathPoint = new PathPoint();
                        newPathPoint.VertexIndex = id;
                        newPathPoint.Path = new List<Tuple<int, int, Vector3d>>(startPath.Path);
                        newPathPoint.Path.Add(new Tuple<int, int, Vector3d>(id, eId, Mesh1.GetVertex(id)));

                        newPathPoint.Point = Mesh1.GetVertex(id);
                        // g grows by the straight edge length, e.g. current g = 3 at (0,0,0),
                        // neighbour at (0,4,0) gives g = 7.
                        newPathPoint.CurrentCost = startPath.CurrentCost + startPath.Point.Distance(newPathPoint.Point);
                        newPathPoint.EstimateCost = EuclideanHeuristic(newPathPoint, goalPath);

                        open_set.Insert(newPathPoint);
                        internal_list.Add(newPathPoint.VertexIndex, newPathPoint);
                        open_set_points_search.Add(newPathPoint.VertexIndex, newPathPoint);
                    }
                    else
                    {
                        // The neighbour's estimate doesn't change, so this compares g values.
                        // Example: stored g = 5 and h = 3 (Cost 8); via the current vertex with g
                        // = 2 and edge 2 the total is 7, so the node is updated.
                        var costTempValue = (startPath.CurrentCost + internal_list[id].Point.Distance(startPath.Point) + EuclideanHeuristic(internal_list[id], goalPath));
                        if (internal_list[id].Cost > costTempValue)
                        {
                            internal_list[id].CurrentCost = startPath.CurrentCost + internal_list[id].Point.Distance(startPath.Point);
                            internal_list[id].EstimateCost = EuclideanHeuristic(internal_list[id], goalPath);
                            internal_list[id].Path = new List<Tuple<int, int, Vector3d>>(startPath.Path);
                            internal_list[id].Path.Add(new Tuple<int, int, Vector3d>(id, eId, Mesh1.GetVertex(id)));
                            // The heap placed this node by its old cost and doesn't re-sift after
                            // the change, so it is rebuilt.
                            _reorder_open_set();
                        }
                    }
                }
            }
            return new List<Tuple<int, int, Vector3d>>();
        }

        /// <summary>
        /// A* like FindPath, but nodes include points that GeodesicTools.SplitSegment produces
        /// along each edge, with accurancy passed through. Path entries for steps are (-1, edge id,
        /// point); the last one is rewritten to (goal, -1, point).
        /// </summary>
        public List<Tuple<int, int, Vector3d>> FindExactPath(int start, int goal, int accurancy)
        {
            open_set = new C5IntervalHeap<PathPoint>(new PathPointComparer());
            _open_set_points_search.Clear();
            _close_set_search.Clear();
            _internal_list.Clear();

            PathPoint goalPath = new PathPoint(goal, Mesh1.GetVertex(goal));
            goalPath.Point = Mesh1.GetVertex(goal);

            PathPoint startPath = new PathPoint(start, Mesh1.GetVertex(start));
            startPath.Point = Mesh1.GetVertex(start);
            startPath.CurrentCost = 0;
            startPath.EstimateCost = EuclideanHeuristic(startPath, goalPath);

            // The start is keyed by its position, like every node in this search.
            _internal_list.Add(startPath.Point, startPath);
            open_set.Insert(startPath);
            _open_set_points_search.Add(startPath.Point, startPath);

            while (open_set.Size() > 0)
            {
                startPath = open_set.First();
                open_set.Remove();

                // Only the start and edge-endpoint samples carry a vertex index, so only those can
                // match the goal.
                if (startPath.VertexIndex == goalPath.VertexIndex)
                {
                    // Marks the final entry with the goal vertex and no edge, keeping its
                    // position.
                    startPath.Path[startPath.Path.Count - 1] = new Tuple<int, int, Vector3d>(goal, -1, startPath.Path[startPath.Path.Count - 1].Item3);
                    return startPath.Path;
                }

                _open_set_points_search.Remove(startPath.Point);
                if (!_close_set_search.ContainsKey(startPath.Point))
                    _close_set_search.Add(startPath.Point, startPath);
                else
                    _close_set_search[startPath.Point] = startPath;

                // A vertex node (PointType 0) looks across each incident triangle. Exactly one of
                // a triangle's three edges avoids the vertex, so one branch fires and only the
                // opposite edge is sampled. For triangle (v, p, q) from v, that is edge pq.
                if (startPath.PointType == 0)
                {
                    foreach (int tId in Mesh1.VtxTrianglesItr(startPath.VertexIndex))
                    {
                        Index3i edgeIndex = Mesh1.GetTriEdges(tId);
                        if (Mesh1.edge_has_v(edgeIndex.a, startPath.VertexIndex) == false)
                        {
                            _search_edge_best_path(edgeIndex.a, startPath, goalPath, accurancy);
                        }
                        else if (Mesh1.edge_has_v(edgeIndex.b, startPath.VertexIndex) == false)
                        {
                            _search_edge_best_path(edgeIndex.b, startPath, goalPath, accurancy);
                        }
                        else if (Mesh1.edge_has_v(edgeIndex.c, startPath.VertexIndex) == false)
                        {
                            _search_edge_best_path(edgeIndex.c, startPath, goalPath, accurancy);
                        }
                    }
                }
                else
                {
                    // An edge-interior node expands into the two triangles on its edge. GetEdgeT
                    // gives their ids, and the other edges of each, up to four, are sampled;
                    // points on the node's own edge are not reached from here.
                    Index2i ids = Mesh1.GetEdgeT(startPath.EdgeIndex);
                    Index3i edgeIndex;
                    List<int> edgesIds = new List<int>();

                    // IsTriangle lets only sides that are valid triangles add edges.
                    if (Mesh1.IsTriangle(ids.a))
                    {
                        edgeIndex = Mesh1.GetTriEdges(ids.a);
                        if (edgeIndex.a != startPath.EdgeIndex) edgesIds.Add(edgeIndex.a);
                        if (edgeIndex.b != startPath.EdgeIndex) edgesIds.Add(edgeIndex.b);
                        if (edgeIndex.c != startPath.EdgeIndex) edgesIds.Add(edgeIndex.c);
                    }

                    if (Mesh1.IsTriangle(ids.b))
                    {
                        edgeIndex = Mesh1.GetTriEdges(ids.b);
                        if (edgeIndex.a != startPath.EdgeIndex) edgesIds.Add(edgeIndex.a);
                        if (edgeIndex.b != startPath.EdgeIndex) edgesIds.Add(edgeIndex.b);
                        if (edgeIndex.c != startPath.EdgeIndex) edgesIds.Add(edgeIndex.c);
                    }
                    _search_edge_best_path(edgesIds, startPath, goalPath, accurancy);
                }
            }

            return new List<Tuple<int, int, Vector3d>>();
        }

        /// <summary>
        /// Samples edge eId once, caching the points. Each sample not yet closed becomes a new open
        /// node, or has its cost and path lowered through current.
        /// </summary>
        private void _search_edge_best_path(int eId, PathPoint current, PathPoint end, int accurancy)
        {
            if (!open_set_edges_search.ContainsKey(eId))
            {
                Index2i indexEdge = Mesh1.GetEdgeV(eId);
                List<Vector3d> points = GeodesicTools.SplitSegment(Mesh1.GetVertex(indexEdge.a), Mesh1.GetVertex(indexEdge.b), accurancy);
                open_set_edges_search.Add(eId, points);
            }
            // n is the sample's position in the list. It advances for closed samples too, so the
            // endpoint test below stays aligned.
            int n = 0;
            foreach (var point in open_set_edges_search[eId])
            {
                PathPoint newPathPoint = new PathPoint();
                if (_close_set_search.ContainsKey(point))
                {
                    n++;
                    continue;
                }

                if (!_open_set_points_search.ContainsKey(point))
                {
                    // The first and last samples are taken as the edge's vertices and the rest as
                    // interior. With 5 samples, n = 1..3 get PointType 1, VertexIndex -1 and this
                    // edge id; n = 0 and n = 4 map to vertices.
                    if (n != 0 && n != (open_set_edges_search[eId].Count - 1))
                    {
                        newPathPoint.PointType = 1;
                        newPathPoint.VertexIndex = -1;
                        newPathPoint.EdgeIndex = eId;
                    }
                    else
                    {
                        // Matches the endpoint sample to vertex a within 1e-8; otherwise it is
                        // taken as vertex b. These nodes keep PointType 0, so when popped they
                        // expand as vertices.
                        Index2i indexEdge = Mesh1.GetEdgeV(eId);
                        if (Mesh1.GetVertex(indexEdge.a).EpsilonEqual(point, 0.00000001))
                            newPathPoint.VertexIndex = indexEdge.a;
                        else
                            newPathPoint.VertexIndex = indexEdge.b;
                    }
                    newPathPoint.Path = new List<Tuple<int, int, Vector3d>>(current.Path);
                    newPathPoint.Path.Add(new Tuple<int, int, Vector3d>(-1, eId, point));
                    newPathPoint.Point = point;
                    // g adds the straight distance from current, which crosses a triangle face
                    // when current lies on another edge.
                    newPathPoint.CurrentCost = current.CurrentCost + current.Point.Distance(newPathPoint.Point);
                    newPathPoint.EstimateCost = EuclideanHeuristic(newPathPoint, end);
                    open_set.Insert(newPathPoint);
                    _internal_list.Add(newPathPoint.Point, newPathPoint);
                    _open_set_points_search.Add(newPathPoint.Point, newPathPoint);
                }
                else
                {
                    // As in FindPath, the estimate of the same point is unchanged, so this
                    // compares g values.
                    var costTempValue = (current.CurrentCost + _internal_list[point].Point.Distance(current.Point) + EuclideanHeuristic(_internal_list[point], end));
                    if (_internal_list[point].Cost > costTempValue)
                    {
                        _internal_list[point].CurrentCost = current.CurrentCost + _internal_list[point].Point.Distance(current.Point);
                        _internal_list[point].EstimateCost = EuclideanHeuristic(_internal_list[point], end);
                        _internal_list[point].Path = new List<Tuple<int, int, Vector3d>>(current.Path);
                        _internal_list[point].Path.Add(new Tuple<int, int, Vector3d>(-1, eId, point));
                        _reorder_open_set();
                    }
                }
                n++;
            }
        }

        /// <summary>
        /// Runs the same per-edge steps as the single-edge overload for each id in eIds, in order.
        /// </summary>
        private void _search_edge_best_path(List<int> eIds, PathPoint current, PathPoint end, int accurancy)
        {
            foreach (var eId in eIds)
            {

                if (!open_set_edges_search.ContainsKey(eId))
                {
                    Index2i indexEdge = Mesh1.GetEdgeV(eId);
                    List<Vector3d> points = GeodesicTools.SplitSegment(Mesh1.GetVertex(indexEdge.a), Mesh1.GetVertex(indexEdge.b), accurancy);
                    open_set_edges_search.Add(eId, points);
                }
                int n = 0;
                foreach (var point in open_set_edges_search[eId])
                {
                    PathPoint newPathPoint = new PathPoint();
                    if (_close_set_search.ContainsKey(point))
                    {
                        n++;
                        continue;
                    }

                    if (!_open_set_points_search.ContainsKey(point))
                    {
                        if (n != 0 && n != (open_set_edges_search[eId].Count - 1))
                        {
                            newPathPoint.PointType = 1;
                            newPathPoint.VertexIndex = -1;
                            newPathPoint.EdgeIndex = eId;
                        }
                        else
                        {
                            Index2i indexEdge = Mesh1.GetEdgeV(eId);
                            if (Mesh1.GetVertex(indexEdge.a).EpsilonEqual(point, 0.00000001))
                                newPathPoint.VertexIndex = indexEdge.a;
                            else
                                newPathPoint.VertexIndex = indexEdge.b;
                        }
                        newPathPoint.Path = new List<Tuple<int, int, Vector3d>>(current.Path);
                        newPathPoint.Path.Add(new Tuple<int, int, Vector3d>(-1, eId, point));
                        newPathPoint.Point = point;
                        newPathPoint.CurrentCost = current.CurrentCost + current.Point.Distance(newPathPoint.Point);
                        newPathPoint.EstimateCost = EuclideanHeuristic(newPathPoint, end);
                        open_set.Insert(newPathPoint);
                        _internal_list.Add(newPathPoint.Point, newPathPoint);
                        _open_set_points_search.Add(newPathPoint.Point, newPathPoint);
                    }
                    else
                    {
                        var costTempValue = (current.CurrentCost + _internal_list[point].Point.Distance(current.Point) + EuclideanHeuristic(_internal_list[point], end));
                        if (_internal_list[point].Cost > costTempValue)
                        {
                            _internal_list[point].CurrentCost = current.CurrentCost + _internal_list[point].Point.Distance(current.Point);
                            _internal_list[point].EstimateCost = EuclideanHeuristic(_internal_list[point], end);
                            _internal_list[point].Path = new List<Tuple<int, int, Vector3d>>(current.Path);
                            _internal_list[point].Path.Add(new Tuple<int, int, Vector3d>(-1, eId, point));
                            _reorder_open_set();
                        }
                    }
                    n++;
                }
            }
        }

        /// <summary>
        /// Reinserts every open node into a fresh heap so ordering reflects costs changed in place;
        /// each call costs a full rebuild of the open set.
        /// </summary>
        private void _reorder_open_set()
        {
            C5IntervalHeap<PathPoint> rebuilt = new C5IntervalHeap<PathPoint>(new PathPointComparer());
            foreach (PathPoint p in open_set)
                rebuilt.Insert(p);
            open_set = rebuilt;
        }

        /// <summary>
        /// Sum of absolute axis differences, e.g. (0,0,0) to (1,-2,2) gives 5, where the straight
        /// line is 3.
        /// </summary>
        private double ManhattanHeuristic(PathPoint start, PathPoint goal)
        {
            double dx = goal.Point.x - start.Point.x;
            double dy = goal.Point.y - start.Point.y;
            double dz = goal.Point.z - start.Point.z;
            return Math.Abs(dx) + Math.Abs(dy) + Math.Abs(dz);
        }

        /// <summary>
        /// Straight-line distance never exceeds the length of any path between the points, so it
        /// doesn't overstate the remaining cost.
        /// </summary>
        private double EuclideanHeuristic(PathPoint start, PathPoint goal)
        {
            return start.Point.Distance(goal.Point);
        }
    }
}

/*
 * A search node holding mesh vertex or edge, position, cost so far, estimate to goal and the route
 * taken. Cost is their sum and is what the search compares; PointType 0 marks a vertex node, 1 a
 * point inside an edge.
 */
using System;
using System.Collections.Generic;
using g3;

namespace GarroTor
{
    public class PathPoint
    {
        public int VertexIndex { get; set; }
        public int EdgeIndex { get; set; }
        public Vector3d Point { get; set; }
        public int PointType { get; set; }
        public double CurrentCost { get; set; }
        public double EstimateCost { get; set; }
        public List<Tuple<int, int, Vector3d>> Path { get; set; }
        public double Cost { get { return CurrentCost + EstimateCost; } }

        public PathPoint() { Path = new List<Tuple<int, int, Vector3d>>(); PointType = 0; }
        /// <summary>
        /// Seeds Path with (index, -1, point) but doesn't set Point, so callers assign Point
        /// themselves.
        /// </summary>
        public PathPoint(int index, Vector3d point)
        {
            VertexIndex = index;
            if (Path == null)
                Path = new List<Tuple<int, int, Vector3d>>();
            Path.Add(new Tuple<int, int, Vector3d>(index, -1, point));
            PointType = 0;
        }
    }
}

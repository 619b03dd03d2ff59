/*
 * Plain data holders with no behaviour of their own. GumLastRefreshData pairs a tooth visual with
 * a transform. BaseRevision bundles a cut point, tag base identifiers, optional transforms,
 * trim-line and reference point sets, laser markers and nested distance records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace DalreMex.Modeling {
    public class GumLastRefreshData {
        public ToothGalronexVisual3D ToothGalronexVisual3D { get; set; }
        public Transform3D Transform3D { get; set; }
    }

    public class BaseRevision {
        public Point3D CutPoint { get; set; }
        public int TagBaseIndex { get; set; }
        public int BarTagBaseID { get; set; }
        public Matrix3D? BaseTagTransform { get; set; }
        public LinkedList<PointData> TrimLineData { get; set; }
        public List<PointData> ReferenceData { get; set; }
        public IDictionary<string, Point3D> ReferenceDataNew { get; set; }
        public IDictionary<string, PointMarker> LaserMarkers { get; set; }

        public Matrix3D? TrimlineLocatorKeyTransform { get; set; }

        public bool IsDummy { get; set; }

        /// <summary>
        /// The outer key is an int and the inner key a string, and each entry is a
        /// _distanceInformation paired with two matrices.
        /// </summary>
        public IDictionary<int, IDictionary<string, Tuple<_distanceInformation, Matrix3D, Matrix3D>>> Distances { get; set; }
    }
}

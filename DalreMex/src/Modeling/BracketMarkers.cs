/*
 * Builds a bracket's marker points from a text file of vertex indices into a mesh, then derives
 * direction vectors and rotation data from them. The constructor reads five mesh positions. The
 * first four become the directions of markers 0–3 and the fifth becomes marker 0's origin. Markers
 * 1–3 get origins shifted by the same offset, and a center marker midway between markers 0 and 2
 * is appended. GetRotationAngle later reads the center marker's angle and picks, among the derived
 * vectors, an axis near perpendicular to its translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public class BracketMarkers
    {
        /// <summary>
        /// Stays the zero vector until GetRotationAngle finds an axis; when no candidate qualifies,
        /// the previous value is kept.
        /// </summary>
        private Vector3D _rotationAxis;

        public List<MarkerPoint> MarkerPoints { get; private set; }
        public bool HasMarkers { get; private set; }
        public Vector3D Up;
        public Vector3D Down;

        public Vector3D Left;
        public Vector3D Right;
        /// <summary>
        /// Filled by FindRotationVectors: _vector1 is marker 0's direction minus marker 1's,
        /// _vector2 is marker 0's minus marker 3's, and _vector3 is marker 0's direction minus its
        /// origin.
        /// </summary>
        private Vector3D _vector1;
        private Vector3D _vector2;
        private Vector3D _vector3;
        private MeshGeometry3D MeshGeometry3D;

        /// <summary>
        /// Copied from the center marker each time GetRotationAngle gets a nonzero angle, then
        /// tested against the three vectors.
        /// </summary>
        private Vector3D _translationVector;

        public BracketMarkers(string filePath, MeshGeometry3D meshGeometry3D)
        {
            // When the file is missing, MarkerPoints stays null and HasMarkers false, so callers
            // must check HasMarkers before touching the list.
            if (File.Exists(filePath))
            {
                MarkerPoints = new List<MarkerPoint>();
                MeshGeometry3D = meshGeometry3D;
                // Loading must come first because it sets HasMarkers and the origins that
                // FindCenterPoints averages.
                LoadMarkerPoints2(filePath);
                 FindCenterPoints();
            }
            else
                HasMarkers = false;
        }
        private void FindCenterPoints()
        {
            if (!HasMarkers) return;
            var centerft = MarkerPoints[0].Origin;
            var centerek = MarkerPoints[2].Origin;

            var centerDirft = MarkerPoints[0].Direction;
            var centerDirek = MarkerPoints[2].Direction;


            var centerMarker = new MarkerPoint()
            {
                IsCenter = true
            };


            // Midpoint of the two origins; for example (0,0,0) and (4,2,0) give (2,1,0). The
            // direction point below is averaged the same way.
            Point3D center = new Point3D((centerft.X + centerek.X) / 2.0, (centerft.Y + centerek.Y) / 2.0, (centerft.Z + centerek.Z) / 2.0);
            centerMarker.SetOrigin(center);

            Point3D direction = new Point3D((centerDirft.X + centerDirek.X) / 2.0, (centerDirft.Y + centerDirek.Y) / 2.0, (centerDirft.Z + centerDirek.Z) / 2.0);
            centerMarker.Direction = direction;

            // The center marker lands at index 4, after the four loaded ones; GetRotationAngle
            // finds it by IsCenter rather than by index.
            MarkerPoints.Add(centerMarker);
        }
        private void LoadMarkerPoints2(string filePath)
        {
            MarkerPoints = new List<MarkerPoint>();
            if (!File.Exists(filePath)) return;

            StreamReader streamReader = new StreamReader(filePath);
            string line;
            List<Point3D> savePoints = new List<Point3D>();
            while ((line = streamReader.ReadLine()) != null)
            {
                // Each line must be an integer index into the mesh positions; a non-numeric line
                // or an out-of-range index throws here.
                var point = MeshGeometry3D.Positions[int.Parse(line)];
                savePoints.Add(point);
            }
            streamReader.Close();
            streamReader.Dispose();
            // Any count other than five leaves an empty list and HasMarkers false, which also
            // makes FindCenterPoints do nothing.
            if (savePoints.Count != 5)
            {
                HasMarkers = false;
                return;
            }

            int counter = 0;
            foreach (var point in savePoints)
            {
                counter++;
                // The fifth point is not a marker of its own; it only supplies marker 0's origin.
                if (counter == 5)
                {
                    MarkerPoints[0].SetOrigin(point);
                }
                else
                {
                    var markerPoint = new MarkerPoint
                    {
                        IsCenter = false,
                        Direction = point
                    };
                    MarkerPoints.Add(markerPoint);
                }
            }
            HasMarkers = true;
            // Runs only after marker 0 has both a direction and an origin, since the offset it
            // applies comes from that pair.
            Find3MissingMarkers();
        }
        private void Find3MissingMarkers()
        {
            FindRotationVectors();

            // Each origin is its direction moved by marker 0's offset. With marker 0 at direction
            // (10,0,0) and origin (10,0,-2), the offset is (0,0,2), so direction (12,0,0) gets
            // origin (12,0,-2).
            MarkerPoints[1].SetOrigin(MarkerPoints[1].Direction - _vector3);
            MarkerPoints[2].SetOrigin(MarkerPoints[2].Direction - _vector3);
            MarkerPoints[3].SetOrigin(MarkerPoints[3].Direction - _vector3);
        }

        public double GetRotationAngle()
        {
            if (!HasMarkers) return 0.0;
            // First finds a match whenever HasMarkers is true, because the constructor appends the
            // center marker right after loading succeeds.
            MarkerPoint centerMarker = MarkerPoints.First(p => p.IsCenter);
            // A zero angle, which includes an unset history, returns 0 without updating the
            // translation vector or the axis.
            if (!centerMarker.GetRotationReady()) return 0.0;
            _translationVector = centerMarker.TraslationVector;
            FindRotationAxis();
            // Reading RotationAngle resets the center marker's direction counter as a side effect.
            return centerMarker.RotationAngle;
        }
        public Vector3D GetRotationAxis()
        {
            return this._rotationAxis;
        }
        private void FindRotationVectors()
        {
            if (!HasMarkers) return;
            _vector1 = MarkerPoints[0].Direction - MarkerPoints[1].Direction;
            _vector2 = MarkerPoints[0].Direction - MarkerPoints[3].Direction;
            _vector3 = MarkerPoints[0].Direction - MarkerPoints[0].Origin;
            Right = _vector1;
            // Left and Down are the exact negations of Right and Up.
            Left = new Vector3D(_vector1.X * -1.0, _vector1.Y * -1.0, _vector1.Z * -1.0);

            Up = _vector2;
            Down = new Vector3D(_vector2.X * -1.0, _vector2.Y * -1.0, _vector2.Z * -1.0);
        }
        private void FindRotationAxis()
        {
            if (!HasMarkers) return;
            // Candidates are tried in the order _vector1, _vector2, _vector3, and the first
            // near-perpendicular one wins.
            if (ArePenpendicular(_translationVector, _vector1))
            {
                _rotationAxis = _vector1;
                return;
            }
            if (ArePenpendicular(_translationVector, _vector2))
            {
                _rotationAxis = _vector2;
                return;
            }
            if (ArePenpendicular(_translationVector, _vector3))
            {
                _rotationAxis = _vector3;
                return;
            }

        }
        static bool ArePenpendicular(Vector3D v1, Vector3D v2)
        {
            // The threshold is absolute and unnormalized: (1,0,0)·(0,1,0.05) = 0 passes, while
            // (1,0,0)·(0.2,1,0) = 0.2 fails. Longer vectors therefore need a smaller deviation
            // from 90° to pass.
            return Math.Abs(Vector3D.DotProduct(v1, v2)) < 0.1;
        }
    }
}

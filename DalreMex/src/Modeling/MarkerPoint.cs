/*
 * Holds a marker's origin and a short history of its direction point, from which it derives a
 * translation and a rotation angle. Each assignment to Direction shifts the two earlier values
 * into _point1 and _point2 and bumps a counter. The second assignment records a translation
 * vector, and the third and later ones enable rotation. The angle is computed on demand from the
 * three latest points, and reading it resets the counter.
 */
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    public class MarkerPoint
    {
        /// <summary>
        /// _point1 holds the previous direction value and _point2 the one before it.
        /// </summary>
        private Point3D _point1;
        private Point3D _point2;
        private Point3D _direction;
        private Vector3D _translationVector;
        
        public bool IsCenter { get; set; }
        private Point3D _origin;
        private double _rotationAngle;
        private bool _doRotation;
        /// <summary>
        /// Counts Direction assignments since the last read of RotationAngle.
        /// </summary>
        private int _directionsPointsCounter;

        public Point3D Origin { get { return _origin; } }
        public Point3D Direction
        {
            get { return _direction; }
            set
            {
                _directionsPointsCounter++;
                _point2 = _point1;
                 _point1 = _direction;
                _direction = value;
                if (_directionsPointsCounter > 2)
                {
                    _doRotation = true;
                }
                else if (_directionsPointsCounter == 2)
                {
                    // Previous position minus new one; for example (5,0,0) followed by (3,0,0)
                    // gives (2,0,0).
                    _translationVector = _point1 - _direction;
                    _doRotation = false;
                }
                else
                    _doRotation = false;
                
            }
        }

        public double RotationAngle { get
        {
            // Only the counter resets and the stored points stay, so the next assignment counts as
            // the first while the history is still filled.
            _directionsPointsCounter = 0;
            return _rotationAngle;
        }
            private set
            {
                _rotationAngle = value;
            }
        }
        public Vector3D Vector3D
        {
            get
            {
                return this.Direction - Origin;
            }
        }

        public Vector3D TraslationVector
        {
            get { return _translationVector; }
        }

        public double Distance
        {
            get
            {
                return Origin.DistanceTo(Direction);
            }
        }
        public bool PrepareRotation()
        {
            if (_doRotation)
            {

                FindRotationAngle();
            }
            // The result is true once three or more directions have been set since the last reset;
            // the angle is refreshed only in that case.
            return _doRotation;
        }

        public bool GetRotationReady()
        {
            FindRotationAngle();
            // AngleBetween ranges from 0 to 180, so this rejects only a zero angle.
            return _rotationAngle > 0;
        }

        private void FindRotationAngle()
        {
            // An all-zero _point2 is treated as no history, so a real point at the origin also
            // yields 0.
            if (_point2 == new Point3D(0, 0, 0))
            {
                _rotationAngle = 0;
                return;
            }

            var a = this._point1 - _point2;
            var b = this._point1 - this._direction;
            // Angle in degrees between the vectors pointing to _point1 from _point2 and from the
            // new direction. With _point2 at (1,0,0), _point1 at (2,0,0) and direction (2,1,0) it
            // gives 90, while moving straight on to (3,0,0) gives 180.
            _rotationAngle = Vector3D.AngleBetween(a, b);
        }

        public void SetOrigin(Point3D p)
        {
            _origin = p;
        }
    }
}

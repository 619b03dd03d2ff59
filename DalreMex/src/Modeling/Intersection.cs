/*
 * Data holders for an intersection: texture coordinates and a transform, plus a list that pairs
 * each opposite visual with its own transform.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows.Media;

namespace DalreMex.Modeling {
    public class Intersection {
        public PointCollection TextureCoordinates { get; set; }
        public Transform3D Transform3D { get; set; }

        public List<VisualTransformation> OpositVisualTransformation { get; set; }
    }

    public class VisualTransformation {
        public GalronexVisual3D GalronexVisual3D { get; set; }
        public Transform3D Transform3D { get; set; }
    }
}

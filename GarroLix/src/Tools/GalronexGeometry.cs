/*
 * Holds mesh data as lists: triangle indices plus float normals, positions and texture
 * coordinates.
 */
using g3;
using TorviLio.Math;
using System.Collections.Generic;
namespace GarroLix.Tools
{
    public class GalronexGeometry
    {

        public List<int> Triangles { get; set; }
        public List<Vector3f> Normals { get; set; }
        public List<Vector3f> Positions { get; set; }
        public List<Vector2f> TextureCoordinates { get; set; }

    }
}

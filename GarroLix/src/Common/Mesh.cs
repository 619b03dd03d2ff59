/*
 * Data bag for a render mesh: vertex, normal and UV arrays, face indices with their per-face
 * count, material, visibility flag and name.
 */
using g3;
using TorviLio.Math;

namespace GarroLix.Common
{
    public class Mesh
    {
        public Vector3d[] Vertices { get; set; }
        public Vector3d[] Normals { get; set; }
        public Vector2d[] Uvs { get; set; }
        public uint[] Indices { get; set; }
        public int IndicesPerFace { get; set; }
        public Material Material { get; set; }
        public bool IsVisible { get; set; }
        public string Name { get; set; }
    }
}

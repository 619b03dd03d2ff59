using System.Linq;
using g3;

static class Meshes
{
    public static DMesh3 Box(Vector3d min, Vector3d max) =>
        new GridBox3Generator { Box = new Box3d((min + max) / 2, (max - min) / 2), EdgeVertices = 2 }.Generate().MakeDMesh();

    // Bounds of the vertices a method appended to a copy of source (their ids follow the source's).
    public static AxisAlignedBox3d Appended(DMesh3 result, DMesh3 source) =>
        BoundsUtil.Bounds(result.VertexIndices().Where(v => v >= source.MaxVertexID).Select(result.GetVertex));

    // A point through a placement matrix (row vectors: p * M).
    public static Vector3d Apply(Matrix4f m, Vector3d p) =>
        new Vector3d(p.x * m[0, 0] + p.y * m[1, 0] + p.z * m[2, 0] + m[3, 0],
                     p.x * m[0, 1] + p.y * m[1, 1] + p.z * m[2, 1] + m[3, 1],
                     p.x * m[0, 2] + p.y * m[1, 2] + p.z * m[2, 2] + m[3, 2]);
}

using g3;
using TorviLio.Math;
using System.Collections.Generic;

namespace GarroLix.Tools
{
    /// <summary>
    /// Same layout as GalronexGeometry but with normals, positions and texture coordinates kept as
    /// strings before parsing.
    /// </summary>
    public class GalronexStringGeometry
    {

        public List<int> Triangles { get; set; }
        public List<string> Normals { get; set; }
        public List<string> Positions { get; set; }
        public List<string> TextureCoordinates { get; set; }

    }
}

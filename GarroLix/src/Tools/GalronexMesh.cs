/*
 * Pairs a splittable mesh with its texture coordinates and identifying data: an index, object
 * strings, a name and the Arches value it belongs to.
 */
using g3;
using gs;
using TorviLio.Math;
using System;
using System.Collections.Generic;
using System.IO.Compression;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarroLix.Tools
{
    public class GalronexMesh
    {

        public DMesh3Splitteable Mesh { get; set; }
        public List<Vector2f> TexturesCoordinates { get; set; }
        public int Index { get; set; } 
        public string MyObject { get; set; }
        public string ObjectId { get; set; }
        public string Name { get; set; }
        public Arches Arch { get; set; }
    }

}

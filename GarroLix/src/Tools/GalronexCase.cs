using g3;
using TorviLio.Math;
using System.Collections.Generic;
using System.IO.Compression;

// main case that contain all alb instance composing the case

namespace GarroLix.Tools
{
    /// <summary>
    /// A case groups all its alb files under one id.
    /// </summary>
    public class GalronexCase
    {
        public int CaseId { get; set; }
        public List<AlbFile> Files { get; set; }
    }
}

using System.Collections.Generic;
using System.Windows.Media.Media3D;
using DalreMex.Modeling;
using GarroLix.Tools;

namespace DalreMex
{
    /// <summary>
    /// One model of a case file (.arc/.alb, JSON): its geometry and the TheModel it belongs to. LoadAlbModels turns each into
    /// visuals, SaveBracketToDisk writes them.
    /// </summary>
    public class AlbFile
    {
        public TheModel ParentTheModel { get; set; }
        public int Index { get; set; }
        public MainWindow.GalronexGeometry Geometry { get; set; }
        public string CatalogId { get; set; }
        public string MyObject { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        /// <summary>The arch of the file's model, written for the geometry model (GarroLix reads each tooth's arch here).</summary>
        public Arches Arch => ParentTheModel.Arch;
    }

    /// <summary>A case as the window loads it (geometry in WPF collections).</summary>
    public class GalronexCase
    {
        public int CaseId { get; set; }
        public List<AlbFile> Files { get; set; }
        /// <summary>The treatment plan the case file was saved for; checked against the plan chosen in the window.</summary>
        public string TreatmentPlan { get; set; }
        public bool HasModification { get; set; }
    }

    /// <summary>A case as read from its file (ReadAlbAsync, DeserializeOldAlb), copied into a GalronexCase to load.</summary>
    public class GalronexCase2
    {
        public int CaseId { get; set; }
        public List<AlbFile> Files { get; set; }
    }

    /// <summary>A CBCT case file: bone and root meshes with their placement.</summary>
    public class GalronexCbctCase2
    {
        public List<AlbFileCbct2> Files { get; set; }
    }

    public class AlbFileCbct2
    {
        public MainWindow.GalronexGeometry Geometry { get; set; }
        public string ObjectType { get; set; }
        public Arches Arch { get; set; }
        public string MyToothObjectId { get; set; }
        public Matrix3D Tranformation { get; set; }
    }
}

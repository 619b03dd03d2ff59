/*
 * Holds per-arch model data: gum distance data read from a JSON file in the temp folder, revision
 * state restored from the cloud, and texture coordinates built from the gum data.
 * LoadGumDataFromFile gets the file path from Arch and CaseId through FindGumPath. It converts
 * each GumPointStr to a GumPoint and fills GumData and OriginalGumData with the same lists.
 * SetTextureCoords then reads one of those dictionaries, so the gum data has to be loaded first.
 * LoadCloudRevision sets CutPoint, TagTransform and TrimLinePoints independently of the gum data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarroLix.Common;
using GarroLix.Extensions;
using GarroLix.Revision;
using GarroLix.Revision.Interfaces;
using GarroLix.Tools;
using TorviLio;
using g3;
using Newtonsoft.Json;
using SyviNor.Models.ApiTools;

namespace GarroLix.Modeling
{
    [Serializable]
    public class Base: ModelCommon, ICloudSaveable
    {
        /// <summary>
        /// FindGumPath sets this on each load before it is read, and it is NonSerialized, so it is
        /// rebuilt rather than restored.
        /// </summary>
        [NonSerialized] private string _gumDiskPath;

        public IDictionary<string, EdgeLoop> LoopTeethPairsInGum { get; set; } = new Dictionary<string, EdgeLoop>();

        public Matrix4f TagTransform { get; set; }

        public IDictionary<int, List<GumPoint>> GumData { get; set; }
        public IDictionary<int, List<GumPoint>> OriginalGumData { get; set; }
        public List<int> GumDataKeys { get; set; }

        public string ObjectName { get; set; }

        public LinkedList<GalronexPointData3G> TrimLinePoints { get; set; }

        public Vector3d? CutPoint { get; private set; }

        /// <summary>
        /// Starts CurrentTransformation at identity rather than the type's default value, so a new
        /// base carries no transformation.
        /// </summary>
        public Base()
        {
            CurrentTransformation = Matrix4f.Identity;
        }

        private void FindGumPath()
        {
            // Arches.Upper selects the upper file; any other Arch value selects the lower one.
            var fileName = Arch == Arches.Upper ? "1 G U 0.ver1.arc" : "1 G L 0.ver1.arc";
            // Example: a lower arch with CaseId 42 gives the temp folder, then AViewer, then 42,
            // then "1 G L 0.ver1.arc".
            _gumDiskPath = Path.Combine(Path.GetTempPath(), "AViewer", CaseId.ToString(), fileName);
        }

        public void LoadGumDataFromFile()
        {
            // Both dictionaries are replaced first, so a missing file leaves them empty instead of
            // keeping an earlier case's data. GumDataKeys is refreshed only when a file is read.
            GumData = new Dictionary<int, List<GumPoint>>();
            OriginalGumData = new Dictionary<int, List<GumPoint>>();
            FindGumPath();
            if (string.IsNullOrWhiteSpace(_gumDiskPath) || !File.Exists(_gumDiskPath))
            {
            }
            else
            {
                var file = new StreamReader(_gumDiskPath);
                // The integer keys are used later by SetTextureCoords as vertex indices.
                var data = JsonConvert.DeserializeObject<Dictionary<int, List<GumPointStr>>>(file.ReadToEnd());
                foreach (var item in data)
                {
                    var val = new List<GumPoint>();
                    foreach (var gumPointStr in item.Value)
                    {
                        val.Add(gumPointStr.ToGumPoint());
                    }
                    GumData.Add(item.Key, val);
                    // The same list object goes into both dictionaries, so a change to a list
                    // through GumData also shows in OriginalGumData; only replacing a key's entry
                    // separates them.
                    OriginalGumData.Add(item.Key, val);
                }

                file.Close();
                file.Dispose();
                GumDataKeys = GumData.Keys.ToList();
            }
        }

        public CloudItemRevision GetCloudRevision()
        {
            return null;
        }

        
        /// <summary>
        /// Only GalronexBaseRevisionStrings is understood; other revision types change nothing.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        public void LoadCloudRevision(object revision)
        {
            try
            {
                GalronexBaseRevision3G visual3G = null;

                if (revision is GalronexBaseRevisionStrings)
                {
                    visual3G = (revision as GalronexBaseRevisionStrings).ToRevision3G();
                }

                if (visual3G != null)
                {
                    CutPoint = visual3G.CutPoint;
                    // A null or all-zero stored transform is treated as absent and replaced by
                    // identity.
                    if (visual3G.BaseTagTransform == null || visual3G.BaseTagTransform.Equals(Matrix4f.Zero))
                        TagTransform = Matrix4f.Identity;
                    else TagTransform = (Matrix4f)visual3G.BaseTagTransform;

                    // TrimLinePoints is replaced only when the revision carries a trim line, so an
                    // earlier one survives a revision without it. CutPoint, by contrast, is always
                    // overwritten and may become null.
                    if (visual3G.TrimLineData != null)
                    {
                        TrimLinePoints = visual3G.TrimLineData;
                    }
                }
            }
            catch (Exception e)
            {
                GalronexLog.Instance.LogException("BaseGalronexVisual3D => LoadCloudRevision", e);
            }
        }

        /// <summary>
        /// Each vertex gets a texture coordinate whose u comes from GetBaseTextureColor of a gum
        /// distance, and vertices without gum data get the value for 1000. The selected gum
        /// dictionary must be loaded, and each key must be below MaxVertexID or the list indexer
        /// throws.
        /// </summary>
        public void SetTextureCoords(bool original_model)
        {
            var maxDistance = 1000.0;
            var model = original_model ? OriginalModel : ModifiedModel;
            var coordinates = Enumerable.Repeat(new Vector2f(maxDistance.GetBaseTextureColor(), 0), model.MaxVertexID)
                .ToList();
            var gumData = original_model ? OriginalGumData : GumData;
            foreach (var list in gumData)
            {
                // maxDistance is not reset per key, so a key whose list is empty reuses the last
                // distance found. Example: key 5 with distances 3.0 and 1.5, followed by key 7
                // with none, gives both vertices the coordinate for 1.5.
                var minDistance = list.Value.OrderBy(p => p.Distance).FirstOrDefault();
                if (minDistance != null)
                    maxDistance = minDistance.Distance;
                coordinates[list.Key] = new Vector2f(maxDistance.GetBaseTextureColor(), 0);
            }

            TexturesCoordinates = coordinates;
        }

        public void RemoveCloudRevision()
        {
        }

        public string GetGeometryId()
        {
            return null;
        }
    }

    /// <summary>
    /// A gum vertex tied to a tooth by ToothObjectId, with its distance; points order by Distance.
    /// </summary>
    [Serializable]
    public class GumPoint : System.IComparable<GumPoint>
    {
        /// <summary>
        /// Binary serialization skips these public fields because they are marked NonSerialized.
        /// ToothEdge and ReChargedToothEdge read and write the same fields.
        /// </summary>
        [NonSerialized] public List<Vector3d> EdgePoints;
        [NonSerialized] public IDictionary<int, Vector3d> ReChargedEdgePoints;

        public int Index { get; set; }

        /// <summary>
        /// -1 marks an unset index, which IsMaster depends on.
        /// </summary>
        public int EdgePointIndex { get; set; } = -1;

        public int MasterPointIndex { get; set; } = -1;

        public double Distance { get; set; }

        public double Percentage { get; set; }

        public List<Vector3d> ToothEdge
        {
            get => EdgePoints;
            set => EdgePoints = value;
        }

        public IDictionary<int, Vector3d> ReChargedToothEdge
        {
            get => ReChargedEdgePoints;
            set => ReChargedEdgePoints = value;
        }

        public string ToothObjectId { get; set; }

        public GumPoint(int index, double d, string objId)
        {
            Index = index;
            Distance = d;
            ToothObjectId = objId;
        }

        public GumPoint(int index, int edgePointIndex, double d, string objId, int masterPointIndex)
        {
            Index = index;
            EdgePointIndex = edgePointIndex;
            Distance = d;
            ToothObjectId = objId;
            MasterPointIndex = masterPointIndex;
        }

        public GumPoint()
        {
        }

        /// <summary>
        /// True only when an edge index is set and equals the master index, so two -1 values do not
        /// count.
        /// </summary>
        public bool IsMaster()
        {
            return EdgePointIndex != -1 && EdgePointIndex == MasterPointIndex;
        }

        /// <summary>
        /// Orders ascending by Distance, with equal distances comparing as 0; other must not be
        /// null.
        /// </summary>
        public int CompareTo(GumPoint other)
        {
            if (Distance == other.Distance)
                return 0;
            return Distance > other.Distance ? 1 : -1;
        }

        public int Compare(GumPoint p1, GumPoint p2)
        {
            return p1.CompareTo(p2);
        }
    }

    /// <summary>
    /// JSON form of a gum point, with coordinates held as strings.
    /// </summary>
    public class GumPointStr
    {
        public List<string> EdgePoints { get; set; }

        public IDictionary<int, string> ReChargedEdgePoints { get; set; }

        public int Index { get; set; }

        public double Distance { get; set; }

        public int ToothIndex { get; set; }

        public string ToothObjectId { get; set; }

        /// <summary>
        /// Strings become vectors through the ToVector3d extension, and null collections stay null.
        /// EdgePointIndex and MasterPointIndex keep their -1 defaults, so IsMaster is false for
        /// each converted point; ToothIndex is not carried over.
        /// </summary>
        public GumPoint ToGumPoint()
        {
            var result = new GumPoint
            {
                Distance = Distance,
                EdgePoints = EdgePoints?.Select(p => p.ToVector3d()).ToList(),
                ReChargedEdgePoints = ReChargedEdgePoints?.ToDictionary(pair => pair.Key, pair => pair.Value.ToVector3d()),
                Index = Index,
                ToothObjectId = ToothObjectId
            };
            
            return result;
        }
    }
}

/*
 * Records a picked point on a mesh with its bracket hit, object ids, optional direction vector and
 * section, in a form Json.NET can save. The mesh is excluded from JSON, so a deserialized instance
 * keeps the stored Point3D but has no Geometry3D until one is assigned.
 */
using System;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using GarroLix.Revision;

namespace EvsaTro
{
    public class PointData
    {
        public int Index { get; set; }
        /// <summary>
        /// Reads the vertex at Index from the attached mesh; it needs Geometry3D set and Index
        /// inside Positions, or the lookup throws.
        /// </summary>
        [JsonIgnore]
        public Point3D IndexPoint3D => Geometry3D.Positions[Index];
        public Point3D Point3D { get; set; }
        public string PointObjectId { get; set; }
        public int PointMeshIndex { get; set; }
        [JsonIgnore]
        public MeshGeometry3D Geometry3D { get; set; }
        public BracketHit Hit { get; set; }
        public string GalronexVisual3DObjectId { get; set; }
        public Vector3D? Vector { get; set; }
        public int Section { get; set; }

        /// <summary>
        /// Takes the live mesh, so IndexPoint3D works at once.
        /// </summary>
        public PointData(int index, Point3D point3D, MeshGeometry3D geometry3D, BracketHit hit, string objId = null, int idxmesh = -1, string galronexVisual3DObjId = null, Vector3D? vector = null )
        {
            Index = index;
            Point3D = point3D;
            Geometry3D = geometry3D;
            PointObjectId = objId;
            // -1 is stored when no mesh index is passed.
            PointMeshIndex = idxmesh;
            Hit = hit;
            // A null id leaves GalronexVisual3DObjectId unset rather than overwriting it.
            if (galronexVisual3DObjId != null)
                GalronexVisual3DObjectId = galronexVisual3DObjId;
            Vector = vector;
        }

        /// <summary>
        /// Json.NET uses this constructor; Section and GalronexVisual3DObjectId are filled from
        /// their setters afterwards, if at all.
        /// </summary>
        [JsonConstructor]
        public PointData(int index, Point3D point3D, BracketHit hit, string objName, int idxmesh, Vector3D? vector = null)
        {
            Index = index;
            Point3D = point3D;
            Geometry3D = null;
            PointObjectId = objName;
            PointMeshIndex = idxmesh;
            Hit = hit;
            Vector = vector;
        }
    }
}

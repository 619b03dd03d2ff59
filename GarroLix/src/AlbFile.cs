/*
 * Holds one scene object's identity, its catalog and arch data, its contour points and its mesh
 * geometry. The geometry arrives as a string-based form in Geometry. The typed vector form in
 * Geometries is built from it only when first read. Only the string form is written to JSON; the
 * vector form is rebuilt from it on demand.
 */
using GarroLix.Revision;
using GarroLix.Tools;
using g3;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static GarroLix.Common.Enums;
using static GarroLix.Common.Extensions;
using Newtonsoft.Json;

namespace GarroLix
{
    public class AlbFile
    {
        public GalronexStringGeometry Geometry;
        private GalronexGeometry _geometries;
        public TheModel ParentTheModel { get; set; }
        public Arches Arch { get; set; }
        public int Index { get; set; }
        public string MyObject { get; set; }
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public string CatalogId { get; set; }
        public List<Vector3f> Contour { get; set; }
        [JsonIgnore]
        public GalronexGeometry Geometries
        {
            get
            {
                if (_geometries == null)
                    ParseGeometries();
                return _geometries;

            }
            set
            {
                _geometries = value;
            }
        }

        /// <summary>
        /// Each position, normal and texture-coordinate string is converted with Parse. A null
        /// input list stays null through the ?. operator instead of becoming empty. Triangles are
        /// passed on as they are.
        /// </summary>
        private void ParseGeometries()
        {
            if (Geometry != null)
            {
                _geometries = new GalronexGeometry{Triangles = Geometry.Triangles,
                Normals = Geometry.Normals?.Select(p => Vector3f.Parse(p)).ToList(),
                Positions = Geometry.Positions?.Select(p => Vector3f.Parse(p)).ToList(),
                TextureCoordinates = Geometry.TextureCoordinates?.Select(p => Vector2f.Parse(p)).ToList()};
            }
        }
    }
}

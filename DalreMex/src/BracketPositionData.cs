/*
 * Captures a bracket visual's position and distance totals plus three transformed mesh points.
 * Constructing from a visual also writes the raw mesh as JSON into a temp library file named from
 * those two totals. The parameterless constructor serves JSON deserialization and writes nothing.
 * Two brackets with equal totals share one file path, and the first file written is kept.
 */
using DalreMex.Modeling;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using Newtonsoft.Json;

namespace DalreMex
{
    public class BracketPositionData
    {
        public double TotalPositions { get; set; }
        public double TotalDistance { get; set; }
        public List<Point3D> GeometryPoints { get; set; }
        public TheModel ParentTheModel { get; set; }

        public bool ExistInTemp()
        {
            return File.Exists(FilePath);
        }

        [JsonConstructor]
        public BracketPositionData()
        {
        }

        public BracketPositionData(BracketGalronexVisual3D geometry)
        {
            TotalPositions = geometry.TotalPositions;
            TotalDistance = geometry.TotalDistance;

            //keep three key points, up range, down range and medium
            GeometryPoints = new List<Point3D>(3);
            ParentTheModel = geometry.ParentTheModel;
            var model = geometry.GetGeometryModel3D();
            var galronexGeometry = model.Geometry as MeshGeometry3D;
            // Points are gathered only when the model's geometry is a MeshGeometry3D.
            if (galronexGeometry != null)
            {
                //first position
                GeometryPoints.Add(geometry.OriginalTransform3D.Transform(galronexGeometry.Positions[0]));
                var totalPoints = galronexGeometry.Positions.Count;
                //last position
                GeometryPoints.Add(geometry.OriginalTransform3D.Transform(galronexGeometry.Positions[totalPoints -1]));
                //middle position
                GeometryPoints.Add(geometry.OriginalTransform3D.Transform(galronexGeometry.Positions[(totalPoints/2) - 1]));
            }

            SaveBracketToLocal(galronexGeometry);
        }

        /// <summary>
        /// The path is recomputed from the current totals on each access, so changing them points
        /// at a different file. For example, 12 and 3.5 give "12;3.5.brk", with the numbers
        /// formatted by the current culture.
        /// </summary>
        public string FilePath => Path.GetTempPath() + "\\AViewer\\BracketsLibrary\\" + TotalPositions + ";" + TotalDistance + ".brk";

        private void SaveBracketToLocal(MeshGeometry3D sourcegeometry)
        {
            var geometry = new MainWindow.GalronexGeometry
            {
                Normals = sourcegeometry.Normals,
                Positions = sourcegeometry.Positions,
                Triangles = sourcegeometry.TriangleIndices
            };

            var dir = Path.GetDirectoryName(FilePath);
            // The directory is created before the existence check, so it exists even when the
            // write is skipped.
            if (dir != null && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // An existing file is never overwritten.
            if (File.Exists(FilePath))
            {
                return;
            }

            var json = JsonConvert.SerializeObject(geometry);

            var writer = new StreamWriter(FilePath);
            writer.Write(json);
            writer.Close();
        }
    }
}

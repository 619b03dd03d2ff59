/*
 * Builds a fixed set of named bracket landmark points, from marker picks or from a file of vertex
 * indices, and derives two unit direction vectors and a base center from them. Both constructors
 * fill the landmarks in the same order, so marker index k and file line k+1 set the same property.
 * After construction the values are plain settable properties, and the two wing accessors map a
 * wing point through a caller's transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modifications;

namespace DalreMex.Modifications
{
    public class BracketPoints
    {
        public BracketPoints(List<GarroLix.Revision.MarkerPoint> item, Point3DCollection bracket, MeshGeometry3D mesh)
        {
            // With fewer than 11 markers nothing is assigned, so every point and vector keeps its
            // default of all zeros.
            if (item.Count >= 11)
            {
                // Each landmark uses the marker's BracketHit, resolved against mesh, when it is
                // set. Only when BracketHit is null is GeometryPosition used as an index into
                // bracket, and that index must then be in range.
                BasePoint1 = item[0].BracketHit == null
                    ? bracket[item[0].GeometryPosition]
                    : item[0].BracketHit.GetPoint3D(mesh);
                AxisPoint = item[1].BracketHit == null
                    ? bracket[item[1].GeometryPosition]
                    : item[1].BracketHit.GetPoint3D(mesh);
                BasePoint2 = item[2].BracketHit == null
                    ? bracket[item[2].GeometryPosition]
                    : item[2].BracketHit.GetPoint3D(mesh);

                // Indices 3 through 8 go to BasePoint12, BasePoint3, BasePoint23, BasePoint4,
                // BasePoint34 and BasePoint14, in that order. The file constructor reads its lines
                // in the same order.
                BasePoint12 = item[3].BracketHit == null
                    ? bracket[item[3].GeometryPosition]
                    : item[3].BracketHit.GetPoint3D(mesh);
                BasePoint3 = item[4].BracketHit == null
                    ? bracket[item[4].GeometryPosition]
                    : item[4].BracketHit.GetPoint3D(mesh);
                BasePoint23 = item[5].BracketHit == null
                    ? bracket[item[5].GeometryPosition]
                    : item[5].BracketHit.GetPoint3D(mesh);
                BasePoint4 = item[6].BracketHit == null
                    ? bracket[item[6].GeometryPosition]
                    : item[6].BracketHit.GetPoint3D(mesh);
                BasePoint34 = item[7].BracketHit == null
                    ? bracket[item[7].GeometryPosition]
                    : item[7].BracketHit.GetPoint3D(mesh);
                BasePoint14 = item[8].BracketHit == null
                    ? bracket[item[8].GeometryPosition]
                    : item[8].BracketHit.GetPoint3D(mesh);

                WingPoint1 = item[9].BracketHit == null
                    ? bracket[item[9].GeometryPosition]
                    : item[9].BracketHit.GetPoint3D(mesh);
                WingPoint2 = item[10].BracketHit == null
                    ? bracket[item[10].GeometryPosition]
                    : item[10].BracketHit.GetPoint3D(mesh);

                // AxisVector is the unit direction from BasePoint1 toward AxisPoint, so the two
                // points must differ for it to have a direction.
                var axisVector = AxisPoint - BasePoint1;
                axisVector.Normalize();
                AxisVector = axisVector;
                
                BaseAxisVector = BasePoint1 - BasePoint2;
                // The unit vector from BasePoint2 to BasePoint1.
                var v1 = BaseAxisVector;
                v1.Normalize();
                BaseAxisVector = v1;
                // By default the center is the midpoint of BasePoint1 and BasePoint3. With
                // BasePoint1 (0,0,0) and BasePoint3 (2,4,0), subtracting half of (-2,-4,0) from
                // BasePoint1 gives (1,2,0).
                BasePointCenter = Point3D.Subtract(BasePoint1, (BasePoint1 - BasePoint3) / 2);
                // A twelfth marker replaces that midpoint outright.
                if (item.Count > 11)
                {
                    BasePointCenter = item[11].BracketHit == null
                        ? bracket[item[11].GeometryPosition]
                        : item[11].BracketHit.GetPoint3D(mesh);
                }

                // A thirteenth marker moves the center to the midpoint of the twelfth marker's
                // point and the thirteenth's, so BasePoint1 and BasePoint3 then no longer affect
                // it.
                if (item.Count > 12)
                {
                    BasePointCenter = Point3D.Subtract(BasePointCenter, (BasePointCenter - (item[12].BracketHit == null
                        ? bracket[item[12].GeometryPosition]
                        : item[12].BracketHit.GetPoint3D(mesh))) / 2);
                }
            }
        }

        /// <summary>
        /// Each file line holds one vertex index into the bracket mesh's Positions. Eleven lines
        /// are required, and up to two optional lines follow that set the center like the twelfth
        /// and thirteenth markers.
        /// </summary>
        public BracketPoints(string path, Modeling.BracketGalronexVisual3D bracket)
        {
            // A missing file leaves everything at its defaults. A parse error, a short file or an
            // out-of-range index lands in the catch, which keeps whatever properties were set
            // before the failure.
            if (File.Exists(path))
                try
                {
                    var sr = new StreamReader(path);
                    BasePoint1 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    AxisPoint = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint2 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint12 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint3 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint23 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint4 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint34 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    BasePoint14 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];

                    WingPoint1 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];
                    WingPoint2 = bracket.ToMeshGeometry3D().Positions[int.Parse(sr.ReadLine())];

                    var axisVector = AxisPoint - BasePoint1;
                    axisVector.Normalize();
                    AxisVector = axisVector;

                    var baseAxisVector = BasePoint1 - BasePoint2;
                    baseAxisVector.Normalize();
                    BaseAxisVector = baseAxisVector;

                    BasePointCenter = Point3D.Subtract(BasePoint1, (BasePoint1 - BasePoint3) / 2);
                    // A null line means the file has ended, so the midpoint of BasePoint1 and
                    // BasePoint3 stays as the center.
                    var line = sr.ReadLine();
                    if (line != null) BasePointCenter = bracket.ToMeshGeometry3D().Positions[int.Parse(line)];

                    var readLine = sr.ReadLine();
                    if (readLine != null)
                        BasePointCenter = Point3D.Subtract(BasePointCenter,
                            (BasePointCenter - bracket.ToMeshGeometry3D().Positions[int.Parse(readLine)]) / 2);
                }
                catch (Exception)
                {
                }
        }

        public Vector3D BaseAxisVector { get; set; }

        public Point3D WingPoint2 { get; set; }

        public Point3D WingPoint1 { get; set; }

        public Point3D BasePoint4 { get; set; }

        public Point3D BasePoint3 { get; set; }

        public Point3D BasePoint2 { get; set; }

        public Point3D AxisPoint { get; set; }

        public Point3D BasePoint1 { get; set; }

        public Point3D BasePoint14 { get; set; }

        public Point3D BasePoint12 { get; set; }

        public Point3D BasePoint23 { get; set; }

        public Point3D BasePoint34 { get; set; }

        public Vector3D AxisVector { get; set; }
        public Point3D BasePointCenter { get; set; }

        /// <summary>
        /// Distal uses WingPoint1 and mesial uses WingPoint2. Only the transformed copy is
        /// returned, and the stored point is left unchanged.
        /// </summary>
        public Point3D GetWingDistal(Transform3D transform3D)
        {
            return transform3D.Transform(WingPoint1);
        }

        public Point3D GetWingMesial(Transform3D transform3D)
        {
            return transform3D.Transform(WingPoint2);
        }
    }
}

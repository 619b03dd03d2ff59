/*
 * Converts WPF mesh geometry into g3 DMesh3 meshes and back, turns WPF matrices into g3 Matrix4f
 * values and applies them to meshes, and finds a slot position on a jaw model. The export
 * overloads append transformed triangles to a DMesh3 the caller passes by ref, so calling them in
 * turn merges several models into one mesh. The slot search asks the model for its orientation
 * once and caches the answer in position_founded. It then starts a line just inside one face of
 * the model's bounding box and ends it 1000 units away along another axis. The midpoint of the two
 * intersection hits nearest that end point is taken as the slot position.
 */
using GarroLix.Tools;
using g3;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
namespace GarroTor
{
    public static partial class GarroTors
    {
        #region Export
        /// <summary>
        /// Appends every triangle of the model's MeshGeometry3D to out_mesh with three fresh
        /// vertices, so vertices shared in the source are duplicated and the output holds exactly
        /// three vertices per triangle. Positions go through the full transform t, translation
        /// included. A null model or a geometry that is not a MeshGeometry3D leaves out_mesh
        /// unchanged. An exception stops the loop, and the triangles already appended stay in
        /// out_mesh.
        /// </summary>
        private static void ExportModelToDMesh3(ref DMesh3 out_mesh, GeometryModel3D model, Transform3D t)
        {
            try
            {
                if (model == null)
                    return;

                MeshGeometry3D geometry = model.Geometry as MeshGeometry3D;
                if (geometry == null)
                    return;

                Vector3DCollection normals = geometry.Normals;
                if (normals == null || normals.Count != geometry.Positions.Count)
                    normals = HelixToolkit.Wpf.MeshGeometryHelper.CalculateNormals(geometry);


                // Zeroing the three offsets leaves only the linear part of t (rotation, scale,
                // shear) in this matrix; the positions below are still mapped with t itself.
                Matrix3D transformationMatrix = t.Clone().Value;
                transformationMatrix.OffsetX = 0;
                transformationMatrix.OffsetY = 0;
                transformationMatrix.OffsetZ = 0;
                var rotationMatrix = new MatrixTransform3D(transformationMatrix);
                // Turns on per-vertex UVs in out_mesh, giving (0,0) to vertices it already holds.
                out_mesh.EnableVertexUVs(new Vector2f(0, 0));

                // Reads indices in groups of three, so TriangleIndices.Count is expected to be a
                // multiple of three; a trailing partial group would index past the end and throw,
                // which the catch below ends.
                for (int i = 0; i < geometry.TriangleIndices.Count; i += 3)
                {
                    int i0 = geometry.TriangleIndices[i];
                    int i1 = geometry.TriangleIndices[i + 1];
                    int i2 = geometry.TriangleIndices[i + 2];

                    Point3D point_1 = t.Transform(geometry.Positions[i0]);
                    Point3D point_2 = t.Transform(geometry.Positions[i1]);
                    Point3D point_3 = t.Transform(geometry.Positions[i2]);

                    // The new vertex ids returned by AppendVertex replace the source indices, so
                    // the triangle below refers to out_mesh ids and not to positions in the WPF
                    // collection.
                    i0 = out_mesh.AppendVertex(new Vector3d(point_1.X, point_1.Y, point_1.Z));
                    i1 = out_mesh.AppendVertex(new Vector3d(point_2.X, point_2.Y, point_2.Z));
                    i2 = out_mesh.AppendVertex(new Vector3d(point_3.X, point_3.Y, point_3.Z));

                    // Group id -1 adds the triangle without a group; a negative result means g3
                    // did not add it, and the loop simply moves on to the next triangle.
                    int result = out_mesh.AppendTriangle(i0, i1, i2, -1);
                    if (result < 0)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Unlike the overload above, this one keeps shared vertices. It appends every position
        /// once, then adds triangles with the source indices used unchanged as vertex ids. Those
        /// indices match the new ids only when out_mesh has no vertices before the call, because
        /// AppendVertex keeps numbering from the mesh's existing ids.
        /// </summary>
        private static void ExportModelToDMesh3V1(ref DMesh3 out_mesh, GeometryModel3D model, Transform3D t)
        {
            try
            {
                if (model == null)
                    return;

                MeshGeometry3D geometry = model.Geometry as MeshGeometry3D;
                if (geometry == null)
                    return;

                Vector3DCollection normals = geometry.Normals;
                if (normals == null || normals.Count != geometry.Positions.Count)
                    normals = HelixToolkit.Wpf.MeshGeometryHelper.CalculateNormals(geometry);


                Matrix3D transformationMatrix = t.Clone().Value;
                transformationMatrix.OffsetX = 0;
                transformationMatrix.OffsetY = 0;
                transformationMatrix.OffsetZ = 0;
                var rotationMatrix = new MatrixTransform3D(transformationMatrix);

                // Vertices are appended in position order, so the k-th position receives the k-th
                // new id that the triangle loop below relies on.
                foreach (Point3D point in geometry.Positions)
                {
                    var pp = t.Transform(point);
                    out_mesh.AppendVertex(new Vector3d(pp.X, pp.Y, pp.Z));
                }

                for (int i = 0; i < geometry.TriangleIndices.Count; i += 3)
                {
                    int i0 = geometry.TriangleIndices[i];
                    int i1 = geometry.TriangleIndices[i + 1];
                    int i2 = geometry.TriangleIndices[i + 2];

                    // A negative result means the triangle was not added, for example when an
                    // index has no matching vertex; the loop continues with the next triangle.
                    int result = out_mesh.AppendTriangle(i0, i1, i2, -1);
                    if (result < 0)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Checks only the translation part of t: every offset's absolute value must be strictly
        /// below translation_limits, and rotation and scale are ignored. With a limit of 5, offsets
        /// (4.9, -3, 0) give true, while an OffsetX of 5 or -5 gives false.
        /// </summary>
        public static bool TransformationIntoLimits(Matrix3D t, double translation_limits)
        {
            return
                translation_limits > Math.Abs(t.OffsetX) &&
                translation_limits > Math.Abs(t.OffsetY) &&
                translation_limits > Math.Abs(t.OffsetZ);
        }

        /// <summary>
        /// Works like the first overload, appending three new vertices per triangle, but each
        /// corner goes through TransformPoint3DUnderLimits. A corner that the transform would push
        /// too far past the limit keeps its untransformed position. One output triangle can
        /// therefore mix transformed and untransformed corners.
        /// </summary>
        private static void ExportModelToDMesh3(ref DMesh3 out_mesh, GeometryModel3D model, Transform3D t, g3.Vector3d limits, int edge, int sign)
        {
            try
            {
                if (model == null)
                    return;

                MeshGeometry3D geometry = model.Geometry as MeshGeometry3D;
                if (geometry == null)
                    return;

                Vector3DCollection normals = geometry.Normals;
                if (normals == null || normals.Count != geometry.Positions.Count)
                    normals = HelixToolkit.Wpf.MeshGeometryHelper.CalculateNormals(geometry);


                Matrix3D transformationMatrix = t.Clone().Value;
                transformationMatrix.OffsetX = 0;
                transformationMatrix.OffsetY = 0;
                transformationMatrix.OffsetZ = 0;
                var rotationMatrix = new MatrixTransform3D(transformationMatrix);

                for (int i = 0; i < geometry.TriangleIndices.Count; i += 3)
                {
                    int i0 = geometry.TriangleIndices[i];
                    int i1 = geometry.TriangleIndices[i + 1];
                    int i2 = geometry.TriangleIndices[i + 2];

                    var pp_1 = TransformPoint3DUnderLimits(t, geometry.Positions[i0], limits, edge, sign);
                    var pp_2 = TransformPoint3DUnderLimits(t, geometry.Positions[i1], limits, edge, sign);
                    var pp_3 = TransformPoint3DUnderLimits(t, geometry.Positions[i2], limits, edge, sign);

                    i0 = out_mesh.AppendVertex(new Vector3d(pp_1.X, pp_1.Y, pp_1.Z));
                    i1 = out_mesh.AppendVertex(new Vector3d(pp_2.X, pp_2.Y, pp_2.Z));
                    i2 = out_mesh.AppendVertex(new Vector3d(pp_3.X, pp_3.Y, pp_3.Z));

                    int result = out_mesh.AppendTriangle(i0, i1, i2, -1);
                    if (result < 0)
                    {

                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Transforms p, then tests a single coordinate of the result against the matching
        /// component of limits: edge 1 tests Y, edge 2 tests Z, and any other value tests X. With
        /// sign &lt; 0 the untransformed p is returned when the result lies more than 1 unit below
        /// the limit. Otherwise it is returned when the result lies more than 1 unit above.
        /// Example: edge 1, sign -1, limits.y = 10; a transformed Y of 8.5 gives 10 - 8.5 = 1.5
        /// &gt; 1, so p is returned, while a Y of 9.5 gives 0.5 and the transformed point is kept.
        /// </summary>
        private static Point3D TransformPoint3DUnderLimits(Transform3D t, Point3D p, Vector3d limits, int edge, int sign)
        {
            Point3D result = t.Transform(p);
            switch (edge)
            {
                case 1:
                    if (sign < 0)
                    {
                        // The margin of 1 is a fixed tolerance in model units and is independent
                        // of limits, so a result up to one unit beyond the limit is still
                        // accepted.
                        if (limits.y - result.Y > 1)
                            result = p;
                    }
                    else if (result.Y - limits.y > 1)
                    {
                        result = p;
                    }
                    break;
                case 2:
                    if (sign < 0)
                    {
                        if (limits.z - result.Z > 1)
                            result = p;
                    }
                    else if (result.Z - limits.z > 1)
                    {
                        result = p;
                    }
                    break;
                default:
                    if (sign < 0)
                    {
                        if (limits.x - result.X > 1)
                            result = p;
                    }
                    else if (result.X - limits.x > 1)
                    {
                        result = p;
                    }
                    break;
            }
            return result;
        }
        #endregion
        //------------------------------------------------------------------------------------------------------------//
        #region Geometrical operation
        public static MeshGeometry3D DMesh3ToGeometry3D(DMesh3 mesh)
        {
            // The points are filled in the order the vertices are enumerated, and triangle
            // vertex ids are mapped to those point positions, so gaps left by removed vertices
            // are skipped.
            Point3DCollection points = new Point3DCollection();
            Int32Collection indices = new Int32Collection();
            // MaxVertexID is one past the largest id ever used, so every live id from
            // VertexIndices fits in this array; entries for removed ids are never written or read.
            int[] vertexMap = new int[mesh.MaxVertexID];

            foreach (int vid in mesh.VertexIndices())
            {
                vertexMap[vid] = points.Count;
                Vector3d point = mesh.GetVertex(vid);
                points.Add(new Point3D(point.x, point.y, point.z));
            }

            foreach (var triangleIndex in mesh.TriangleIndices())
            {
                var triangleVertex = mesh.GetTriangle(triangleIndex);

                // Every triangle of a DMesh3 refers to live vertices, so each lookup here hits an
                // entry set in the vertex loop above.
                indices.Add(vertexMap[triangleVertex[0]]);
                indices.Add(vertexMap[triangleVertex[1]]);
                indices.Add(vertexMap[triangleVertex[2]]);
            }

            // Make the mesh
            MeshBuilder meshBuilder = new MeshBuilder(false, false);
            // The builder is created without normals or texture coordinates, so the returned
            // MeshGeometry3D carries only the compacted positions and the remapped indices.
            meshBuilder.Append(points, indices);
            return meshBuilder.ToMesh();
        }

        /// <summary>
        /// Returns the index of a point exactly equal to the given one if the collection has it,
        /// otherwise appends the point and returns the new last index. The search is linear and
        /// uses exact equality, so points that differ only by rounding are added as separate
        /// entries.
        /// </summary>
        private static int AddPoint2(Point3DCollection points, Point3D point)
        {
            int i = points.IndexOf(point);
            if (i == -1)
            {
                points.Add(point);
                return points.Count - 1;
            }
            else
            {
                return i;
            }
        }

        /// <summary>
        /// Sorts all positions by distance to pnt and takes the first, which costs a full sort of
        /// the collection for every query. An empty Positions collection yields the default
        /// Point3D, (0,0,0), and not null.
        /// </summary>
        public static Point3D GetNearestPosition(MeshGeometry3D visual, Point3D pnt)
        {
            Point3D value = visual.Positions.OrderBy(p => p.DistanceTo(pnt)).FirstOrDefault();
            return (value);
        }

        #region Transformation
        /// <summary>
        /// Copies the WPF matrix element for element into a Matrix4f, narrowing each value to
        /// float. WPF keeps the translation in the fourth row (OffsetX, OffsetY, OffsetZ), and it
        /// lands in row 3 here, so the row-vector layout is preserved. TransformateMesh reads the
        /// elements back in this same order to rebuild a Matrix3D.
        /// </summary>
        public static Matrix4f GeneralTransform3DToMatrix4f(Matrix3D t)
        {
            var matrix4F = new Matrix4f();
            matrix4F[0, 0] = (float)t.M11; matrix4F[0, 1] = (float)t.M12; matrix4F[0, 2] = (float)t.M13; matrix4F[0, 3] = (float)t.M14;
            matrix4F[1, 0] = (float)t.M21; matrix4F[1, 1] = (float)t.M22; matrix4F[1, 2] = (float)t.M23; matrix4F[1, 3] = (float)t.M24;
            matrix4F[2, 0] = (float)t.M31; matrix4F[2, 1] = (float)t.M32; matrix4F[2, 2] = (float)t.M33; matrix4F[2, 3] = (float)t.M34;
            matrix4F[3, 0] = (float)t.OffsetX; matrix4F[3, 1] = (float)t.OffsetY; matrix4F[3, 2] = (float)t.OffsetZ; matrix4F[3, 3] = (float)t.M44;
            return matrix4F;
        }

        /// <summary>
        /// Same layout as the Matrix3D overload, read through t.Value; the translation goes into
        /// row 3.
        /// </summary>
        public static Matrix4f GeneralTransform3DToMatrix4f(Transform3D t)
        {
            var matrix4F = new Matrix4f();
            matrix4F[0, 0] = (float)t.Value.M11; matrix4F[0, 1] = (float)t.Value.M12; matrix4F[0, 2] = (float)t.Value.M13; matrix4F[0, 3] = (float)t.Value.M14;
            matrix4F[1, 0] = (float)t.Value.M21; matrix4F[1, 1] = (float)t.Value.M22; matrix4F[1, 2] = (float)t.Value.M23; matrix4F[1, 3] = (float)t.Value.M24;
            matrix4F[2, 0] = (float)t.Value.M31; matrix4F[2, 1] = (float)t.Value.M32; matrix4F[2, 2] = (float)t.Value.M33; matrix4F[2, 3] = (float)t.Value.M34;
            matrix4F[3, 0] = (float)t.Value.OffsetX; matrix4F[3, 1] = (float)t.Value.OffsetY; matrix4F[3, 2] = (float)t.Value.OffsetZ; matrix4F[3, 3] = (float)t.Value.M44;
            return matrix4F;
        }
        #endregion

        #region convert List<Point3DVector to List<Point3DVector3G>
        /// <summary>
        /// Converting List<Point3DVector> struct to List<Point3DVector3G> class
        /// </summary>
        /// <param name="path"> Input List<Point3DVector> collection</param>
        /// <returns> List<Point3DVector3G> collection</returns>
        public static List<Point3DVector3G> FromPoint3DvectorListTo(List<Point3DVector> path)
        {
            // A null list gives null. Entries whose nullable Vector3D has no value are skipped, so
            // the result can be shorter than the input, and Section is passed through unchanged.
            // An exception during conversion returns null, not a partly filled list.
            if (path != null)
            {
                try
                {
                    List<Point3DVector3G> result = new List<Point3DVector3G>();
                    foreach (var point in path)
                    {
                        if (point.Vector3D == null)
                            continue;
                        Point3DVector3G rnew = new Point3DVector3G(
                            new Vector3d(point.Point3D.X, point.Point3D.Y, point.Point3D.Z),
                            new Vector3d(point.Vector3D.Value.X, point.Vector3D.Value.Y, point.Vector3D.Value.Z),
                            point.Section);
                        result.Add(rnew);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
            else return null;
        }
        #endregion

        /// <summary>
        /// Builds a new mesh, leaving the source untouched: each live vertex position is mapped
        /// through the matrix and the triangles are copied through an id map. The Matrix3D is
        /// filled in the same row order that GeneralTransform3DToMatrix4f writes, so the
        /// translation is read from row 3. Only positions and triangles are copied. The result has
        /// vertex normals enabled, but the source's normals, UVs, colors and triangle groups are
        /// not carried over. Removed vertices in the source leave no gaps, because the result is
        /// numbered compactly.
        /// </summary>
        public static DMesh3 TransformateMesh(DMesh3 mesh, Matrix4f transform)
        {
            var result = new DMesh3(MeshComponents.VertexNormals);

            var t = new Matrix3D(
                transform[0, 0], transform[0, 1], transform[0, 2], transform[0, 3],
                transform[1, 0], transform[1, 1], transform[1, 2], transform[1, 3],
                transform[2, 0], transform[2, 1], transform[2, 2], transform[2, 3],
                transform[3, 0], transform[3, 1], transform[3, 2], transform[3, 3]);

            // Only live source vertex ids are visited, and each is mapped to its new id in the
            // result.
            int[] vertexMap = new int[mesh.MaxVertexID];
            foreach (int i in mesh.VertexIndices())
            {
                Vector3d vertexPos = mesh.GetVertex(i);
                vertexPos = TransformVertex(vertexPos, t);
                vertexMap[i] = result.AppendVertex(new NewVertexInfo(vertexPos));
            }

            // Triangles are copied through the same id map, so they refer to the new vertices.
            foreach (Index3i triangle in mesh.Triangles()) result.AppendTriangle(new Index3i(vertexMap[triangle.a], vertexMap[triangle.b], vertexMap[triangle.c]));
            return result;
        }

        /// <summary>
        /// Replaces the caller's point in place with its transformed value; the ref parameter is
        /// how the result comes back.
        /// </summary>
        public static void TransformatePoint3D(ref Point3D point, GeneralTransform3D t)
        {
            point = t.Transform(point);
        }

        /// <summary>
        /// Get the normal look from the mesh
        /// </summary>
        /// <param name="spatialQ"> Spatial index tree</param>
        /// <param name="mesh"> 3D</param>
        /// <param name="point"> 3D point</param>
        /// <returns> normal </returns>
        public static Vector3d GetNormalNearPointInNeigborhood(DMeshAABBTree3 spatialQ, DMesh3 mesh, Vector3d point)
        {
            // Starts from the normal of the triangle nearest to point in the AABB tree, then adds
            // the normals of the triangles sharing an edge with it, at most three. The unweighted
            // sum is normalized. Example: a nearest normal of (0,0,1) with neighbour normals
            // (0,0,1) and (1,0,0) sums to (1,0,2), which normalizes to about (0.447, 0, 0.894).
            // The tree is expected to have been built for this same mesh, since the triangle id it
            // returns is used to index mesh.
            Vector3d result_normal = Vector3d.Zero;
            var t0 = spatialQ.FindNearestTriangle(point);
            result_normal += mesh.GetTriNormal(t0);
            foreach(int ti in mesh.TriTrianglesItr(t0))
            {
                result_normal += mesh.GetTriNormal(ti);
            }
            return result_normal.Normalized;
        }
        #endregion

        /// <summary>
        /// The orientation search _GetMeshPosition runs only while position_founded is false, and
        /// its result is stored on the model, so later calls reuse it. On failure the method
        /// returns false with position at zero and width 0. Otherwise axis chooses which pair of
        /// bounding-box faces the start point is pulled in from, and the _pos fields choose the
        /// face and the direction of the line. Position and width come from the two mesh hits
        /// nearest the far end of the line.
        /// </summary>
        public static bool GetSTLSlotPosition(GarroLix.Common.JawModel mesh, double tickness, out Vector3d position, out double width)
        {
            position = Vector3d.Zero;
            width = 0;

            if (!mesh.position_founded)
                mesh.position_founded = mesh._GetMeshPosition();

            if (mesh.position_founded)
            {
                Vector3d fray;
                Vector3d temp_pos;
                Vector3d fray_1;

                // The bounds come from DMesh3.GetBounds, so mesh.Model must be a DMesh3; a failed
                // cast is not caught here and reaches the caller.
                AxisAlignedBox3d ab3 = ((g3.DMesh3)mesh.Model).GetBounds();

                List<Vector3d> test;
                int t_1;
                switch (mesh.axis)
                {
                    // Axis 1 starts on a y face: the Max face when y_pos > 0, otherwise the Min
                    // face, moved inward by tickness. When x_pos is 0 the line runs 1000 units
                    // along z, with its sign taken from z_pos; otherwise it runs along x, with its
                    // sign taken from x_pos. Example: bounds y in [-3, 7], y_pos = 1 and tickness
                    // 0.5 give a start y of 6.5.
                    case 1:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.y_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                // The start point keeps the box center in the two other
                                // coordinates, so the line passes through the middle of the model
                                // at that depth.
                                fray = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z - 1000);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.y_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, ab3.Max.y - tickness, temp_pos.z);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, ab3.Max.y - tickness, temp_pos.z);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, ab3.Min.y + tickness, temp_pos.z);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, ab3.Min.y + tickness, temp_pos.z);
                                }
                            }
                        }
                        break;
                    // Axis 2 starts on a z face: Max when z_pos > 0, otherwise Min, moved inward
                    // by tickness. When x_pos is 0 the line runs along y, with its sign taken from
                    // y_pos; otherwise it runs along x, with its sign taken from x_pos.
                    case 2:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.z_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Max.z - tickness);
                                if (mesh.y_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y + 1000, ab3.Max.z - tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y - 1000, ab3.Max.z - tickness);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Min.z + tickness);
                                if (mesh.y_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y + 1000, ab3.Min.z + tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y - 1000, ab3.Min.z + tickness);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.z_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Max.z - tickness);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, temp_pos.y, ab3.Max.z - tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, temp_pos.y, ab3.Max.z - tickness);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Min.z + tickness);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, temp_pos.y, ab3.Min.z + tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, temp_pos.y, ab3.Min.z + tickness);
                                }
                            }
                        }
                        break;
                    // Any other axis value starts on an x face: Max when x_pos > 0, otherwise Min,
                    // moved inward by tickness. The line always runs along z, with its sign taken
                    // from z_pos; both arms of the y_pos test build the same points.
                    default:
                        if (mesh.y_pos == 0)
                        {
                            if (mesh.x_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.x_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                        }
                        break;
                }

                test = new List<Vector3d>();
                // The returned count and the list of hit points filled through test are the only
                // results used. The segment runs from fray to fray_1 across the mesh, 1000 units
                // long.
                t_1 = MeshUtil.FindAllIntersections((DMesh3)mesh.Model, fray, fray_1, ref test);
                // At least two hits are needed to bound the slot on both sides; with zero or one
                // hit the method returns false and position keeps its zero value.
                if (t_1 > 1)
                {
                    // Hits are ranked by distance to the far end fray_1, not to the start.
                    // Example: with fray_1 at z = 1005 and hits at z = 2, 6 and 20, the distances
                    // are 1003, 999 and 985, so the hits at z = 20 and z = 6 are taken.
                    var temp_res = test.OrderBy(p => p.Distance(fray_1)).Take(2);
                    // The slot position is the componentwise midpoint of those two hits, z = 13 in
                    // the example above.
                    position = new Vector3d((temp_res.ToList()[0].x + temp_res.ToList()[1].x) / 2, (temp_res.ToList()[0].y + temp_res.ToList()[1].y) / 2, (temp_res.ToList()[0].z + temp_res.ToList()[1].z) / 2);
                    // The width is the straight distance between the same two hits, 14 in the
                    // example above.
                    width = temp_res.ToList()[0].Distance(temp_res.ToList()[1]);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Follows the same orientation caching, branch table and two-hit rule as the overload
        /// above, with three differences. The inward offset is fixed at 0.25. The bounds come from
        /// the model viewed as an IPointSet. No width is returned.
        /// </summary>
        public static bool GetSTLSlotPosition(GarroLix.Common.JawModel mesh, out Vector3d position)
        {
            position = Vector3d.Zero;
            double tickness = 0.25;

            if (!mesh.position_founded)
                mesh.position_founded = mesh._GetMeshPosition();

            if (mesh.position_founded)
            {
                Vector3d fray;
                Vector3d temp_pos;
                Vector3d fray_1;

                // BoundsUtil.Bounds over an IPointSet measures the vertex positions, so mesh.Model
                // must implement IPointSet here and also be a DMesh3 for the intersection call
                // further down.
                AxisAlignedBox3d ab3 = BoundsUtil.Bounds((IPointSet)mesh.Model);

                List<Vector3d> test;
                int t_1;
                // Same axis table as the other overload: axis 1 starts on a y face, axis 2 on a z
                // face, and any other value on an x face, each chosen by the sign of the matching
                // _pos field.
                switch (mesh.axis)
                {
                    case 1:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.y_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z - 1000);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.y_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Max.y - tickness, temp_pos.z);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, ab3.Max.y - tickness, temp_pos.z);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, ab3.Max.y - tickness, temp_pos.z);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, ab3.Min.y + tickness, temp_pos.z);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, ab3.Min.y + tickness, temp_pos.z);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, ab3.Min.y + tickness, temp_pos.z);
                                }
                            }
                        }
                        break;
                    case 2:
                        if (mesh.x_pos == 0)
                        {
                            if (mesh.z_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Max.z - tickness);
                                if (mesh.y_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y + 1000, ab3.Max.z - tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y - 1000, ab3.Max.z - tickness);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Min.z + tickness);
                                if (mesh.y_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y + 1000, ab3.Min.z + tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x, temp_pos.y - 1000, ab3.Min.z + tickness);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.z_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Max.z - tickness);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, temp_pos.y, ab3.Max.z - tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, temp_pos.y, ab3.Max.z - tickness);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(temp_pos.x, temp_pos.y, ab3.Min.z + tickness);
                                if (mesh.x_pos > 0)
                                {
                                    fray_1 = new Vector3d(temp_pos.x + 1000, temp_pos.y, ab3.Min.z + tickness);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(temp_pos.x - 1000, temp_pos.y, ab3.Min.z + tickness);
                                }
                            }
                        }
                        break;
                    default:
                        if (mesh.y_pos == 0)
                        {
                            if (mesh.x_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                        }
                        else
                        {
                            if (mesh.x_pos > 0)
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Max.x - tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                            else
                            {
                                temp_pos = ab3.Center;
                                fray = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z);
                                if (mesh.z_pos > 0)
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z + 1000);
                                }
                                else
                                {
                                    fray_1 = new Vector3d(ab3.Min.x + tickness, temp_pos.y, temp_pos.z - 1000);
                                }
                            }
                        }
                        break;
                }

                test = new List<Vector3d>();
                t_1 = MeshUtil.FindAllIntersections((DMesh3)mesh.Model, fray, fray_1, ref test);
                // As in the other overload, fewer than two hits gives false with position left at
                // zero.
                if (t_1 > 1)
                {
                    // The two hits nearest the far end fray_1 are kept, and their midpoint becomes
                    // the position.
                    var temp_res = test.OrderBy(p => p.Distance(fray_1)).Take(2);
                    position = new Vector3d((temp_res.ToList()[0].x + temp_res.ToList()[1].x) / 2, (temp_res.ToList()[0].y + temp_res.ToList()[1].y) / 2, (temp_res.ToList()[0].z + temp_res.ToList()[1].z) / 2);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }
    }
}

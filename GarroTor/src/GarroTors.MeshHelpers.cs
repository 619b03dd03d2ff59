/*
 * Static helpers for the GarroTors class that mostly move 3D data between WPF Media3D types and g3
 * meshes and matrices. Gum deformation is the central path: each gum point holds its distances to
 * nearby teeth, and those distances are turned into percentage weights.
 * GetDividedTransform3DGroup, through PageDouble, uses each weight to blend identity toward the
 * tooth's aligner transform. The blends are composed into one matrix per gum point and stored per
 * section. Other helpers build a cap mesh for a plane cut, list open edges, measure widths along
 * an axis, convert visuals to DMesh3, place text labels, zoom the camera and post JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;
using g3;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace GarroTor
{
    public static partial class GarroTors
    {
        /// <summary>
        /// Fills gumTransformation[section] with one Matrix4f per gum point of objectId, using the
        /// original or the current gum data as original_model chooses. Matrices are computed only
        /// when no cached matrices exist for this object and section. Otherwise an empty dictionary
        /// is stored under the section. A second call with a section already in gumTransformation
        /// makes Add throw, and the catch prints the message.
        /// </summary>
        private static void InternalUpdateGumTransformation(GarroLix.MainModel data, string objectId, int section, IDictionary<int,IDictionary<int,Matrix4f>> gumTransformation,bool original_model)
        {
            try
            {
                IDictionary<int, Matrix4f> l_points = new Dictionary<int, Matrix4f>();
                bool change_points = false;

                // True when the cache has no entry for objectId, none for this section, or an
                // empty one. ContainsKey on objectId is tested before the nested indexer, so the
                // indexer is never reached for a missing object.
                if (original_model)
                    change_points = (data.GumOriginalDataTransformations.Count == 0 || (data.GumOriginalDataTransformations.Count != 0 && !data.GumOriginalDataTransformations.ContainsKey(objectId) || !data.GumOriginalDataTransformations[objectId].ContainsKey(section)) || data.GumOriginalDataTransformations[objectId][section].Count == 0);
                else
                    change_points = (data.GumDataTransformations.Count == 0 || (data.GumDataTransformations.Count != 0 && !data.GumDataTransformations.ContainsKey(objectId) || !data.GumDataTransformations[objectId].ContainsKey(section)) || data.GumDataTransformations[objectId][section].Count == 0);


                // Picks every gum-point entry whose key belongs to objectId. Each value maps a gum
                // point index to its list of tooth distances.
                var gp = original_model ? data.OriginalGumPoints.Where(p => p.Key.ObjectId == objectId) : data.GumPoints.Where(p => p.Key.ObjectId == objectId);

                if (change_points)
                {

                    foreach (var item in gp)
                    {
                        foreach (var item2 in item.Value)
                        {
                            // Each tooth's partial transform becomes one child of this group. The
                            // group's Value is the product of its children in order, so several
                            // teeth compose their pulls rather than averaging them.
                            Transform3DGroup transform3DGroup = new Transform3DGroup();
                            var fsum = item2.Value.Sum(p => p.Distance);
                            Matrix4f new4_m;
                            foreach (var item3 in item2.Value)
                            {
                                // The tooth's share is the complement of its fraction of the
                                // summed distances, so closer teeth weigh more. With distances 1
                                // and 3, fsum is 4, giving 75 for the first and 25 for the second.
                                var resp3 = (100 - ((item3.Distance * 100) / fsum));
                                if (item2.Value.Count == 1)
                                {
                                    // With a single tooth the fraction is distance/fsum, which is
                                    // always 100.
                                    resp3 = (item3.Distance * 100) / fsum;
                                }

                                // Distance falloff scaled so that 0 gives 100 and 6 gives 0.
                                // Distances above 6 make it negative. With several teeth it is
                                // raised by half and then capped at 100. For distance 1: 83.3 +
                                // 41.7 = 125, clamped to 100. For distance 3: 50 + 25 = 75.
                                double interpolacionGum = (6 - item3.Distance) * 100 / 6;
                                if (!(item2.Value.Count == 1))
                                {
                                    interpolacionGum += interpolacionGum / 2;
                                }
                                if (interpolacionGum > 100)
                                    interpolacionGum = 100;
                                // Final percentage passed to the blend. With distances 1 and 3
                                // this gives 1.0*75 = 75 and 0.75*25 = 18.75. A single tooth at
                                // distance 2 gives 0.667*100 = 66.7.
                                var criteriototal = ((interpolacionGum) / 100) * resp3;
                                // A point lying on the tooth, within 0.01, takes the full tooth
                                // transform.
                                if (item3.Distance <= 0.01)
                                {
                                    criteriototal = 100;
                                }
                                // section / 100 is integer division, so sections 200 to 299 all
                                // read aligner step 2.
                                var c_transform = data.Teeth[item3.ToothObjectId].GetAlignerTransform(section / 100);
                                // Copies Matrix4f[row,col] into M(row+1)(col+1). Row 3 lands in
                                // OffsetX/Y/Z and M44, so the translation sits in the fourth row,
                                // as WPF expects.
                                Matrix3D matrix3D = new Matrix3D(c_transform[0, 0], c_transform[0, 1], c_transform[0, 2], c_transform[0, 3],
                                    c_transform[1, 0], c_transform[1, 1], c_transform[1, 2], c_transform[1, 3],
                                    c_transform[2, 0], c_transform[2, 1], c_transform[2, 2], c_transform[2, 3],
                                    c_transform[3, 0], c_transform[3, 1], c_transform[3, 2], c_transform[3, 3]);
                                MatrixTransform3D matrixTransform3D = new MatrixTransform3D(matrix3D);

                                // Blends each matrix entry from identity toward the tooth
                                // transform by criteriototal percent, with 100 as the full range.
                                // At 75 percent a tooth X offset of 2 becomes 1.5.
                                var realresul2 = GetDividedTransform3DGroup(Transform3D.Identity, matrixTransform3D, 100, criteriototal);
                                transform3DGroup.Children.Add(realresul2);
                            }
                            // Converts the composed WPF matrix back into the same row layout used
                            // on the way in.
                            new4_m = new Matrix4f((float)transform3DGroup.Value.M11, (float)transform3DGroup.Value.M12, (float)transform3DGroup.Value.M13, (float)transform3DGroup.Value.M14,
                                                  (float)transform3DGroup.Value.M21, (float)transform3DGroup.Value.M22, (float)transform3DGroup.Value.M23, (float)transform3DGroup.Value.M24,
                                                  (float)transform3DGroup.Value.M31, (float)transform3DGroup.Value.M32, (float)transform3DGroup.Value.M33, (float)transform3DGroup.Value.M34,
                                                  (float)transform3DGroup.Value.OffsetX, (float)transform3DGroup.Value.OffsetY, (float)transform3DGroup.Value.OffsetZ, (float)transform3DGroup.Value.M44);

                            l_points.Add(item2.Key, new4_m);
                        }
                        
                        // Gum vertices that form a loop with a non-extracted tooth take that
                        // tooth's full aligner transform, replacing any blended matrix. This block
                        // sits inside the loop over gp, so it runs once per gum-point entry.
                        if ((data.WellFormedTeethLoops || data.WellFormedContour) && data.Bases.ContainsKey(objectId) && data.Bases[objectId].LoopTeethPairsInGum.Count > 0 )
                        {
                            foreach (var item3 in data.Bases[objectId].LoopTeethPairsInGum)
                            {
                                if (!data.Teeth[item3.Key].Extracted)
                                {
                                    var c_transform = data.Teeth[item3.Key].GetAlignerTransform(section / 100);
                                    var new_extremes = item3.Value.Vertices.Select(x => x).ToDictionary(x => x, x => x);
                                    foreach (var item4 in item3.Value.Vertices.Select(x => x).ToList())
                                    {
                                        try
                                        {
                                            // The indexer assignment adds the vertex when it is
                                            // absent and overwrites it when present.
                                            l_points[item4] = c_transform;
                                        }
                                        catch (Exception e)
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                var s1 = l_points.Where(p => p.Value.isIdentity() == false).ToList();
                gumTransformation.Add(section, l_points);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }




        /// <summary>
        /// Recomputes blended matrices for the gum point indices given as the keys of gps. The
        /// matrices are written straight into data.GumDataTransformations[baseObjectId][section].
        /// The values of gps are not read; each point's distances come from the first GumPoints
        /// entry that belongs to baseObjectId.
        /// </summary>
        private static void InternalUpdateGumTransformation(GarroLix.MainModel data, string baseObjectId, int section, string toothObjectId,IDictionary<int,GarroLix.Modeling.GumPoint> gps)
        {
            // Creates the outer cache when it is null, so the ContainsKey checks below have a
            // dictionary to test.
            if (data.GumDataTransformations == null)
                data.GumDataTransformations = new Dictionary<string, IDictionary<int, IDictionary<int, Matrix4f>>>();

            bool change_points = !(data.GumDataTransformations.Count == 0 || (data.GumDataTransformations.Count != 0 && !data.GumDataTransformations.ContainsKey(baseObjectId) || !data.GumDataTransformations[baseObjectId].ContainsKey(section)) || data.GumDataTransformations[baseObjectId][section].Count == 0);

            change_points = true;

            if (change_points)
            {
                foreach (var item in gps)
                {
                    Transform3DGroup transform3DGroup2 = new Transform3DGroup();
                    // The weighting below uses the same formulas as the method above, so a point
                    // gets the same matrix through either path.
                    var group = data.GumPoints.FirstOrDefault(p => p.Key.ObjectId == baseObjectId).Value[item.Key];
                    var fsum = group.Sum(p => p.Distance);
                    Matrix4f new4_m;
                    foreach (var item3 in group)
                    {

                        var resp3 = (100 - ((item3.Distance * 100) / fsum));
                        if (group.Count == 1)
                        {
                            resp3 = (item3.Distance * 100) / fsum;
                        }
                        double interpolacionGum = (6 - item3.Distance) * 100 / 6;
                        if (!(group.Count == 1))
                        {
                            interpolacionGum += interpolacionGum / 2;
                        }
                        if (interpolacionGum > 100)
                            interpolacionGum = 100;
                        var criteriototal = ((interpolacionGum) / 100) * resp3;
                        if (item3.Distance <= 0.01)
                        {
                            criteriototal = 100;
                        }
                        var c_transform = data.Teeth[item3.ToothObjectId].GetAlignerTransform(section / 100);
                        Matrix3D matrix3D = new Matrix3D(c_transform[0, 0], c_transform[0, 1], c_transform[0, 2], c_transform[0, 3],
                            c_transform[1, 0], c_transform[1, 1], c_transform[1, 2], c_transform[1, 3],
                            c_transform[2, 0], c_transform[2, 1], c_transform[2, 2], c_transform[2, 3],
                            c_transform[3, 0], c_transform[3, 1], c_transform[3, 2], c_transform[3, 3]);
                        MatrixTransform3D matrixTransform3D = new MatrixTransform3D(matrix3D);



                        var realresul2 = GetDividedTransform3DGroup(Transform3D.Identity, matrixTransform3D, 100, criteriototal);
                        transform3DGroup2.Children.Add(realresul2);
                    }
                    new4_m = new Matrix4f((float)transform3DGroup2.Value.M11, (float)transform3DGroup2.Value.M12, (float)transform3DGroup2.Value.M13, (float)transform3DGroup2.Value.M14,
                                          (float)transform3DGroup2.Value.M21, (float)transform3DGroup2.Value.M22, (float)transform3DGroup2.Value.M23, (float)transform3DGroup2.Value.M24,
                                          (float)transform3DGroup2.Value.M31, (float)transform3DGroup2.Value.M32, (float)transform3DGroup2.Value.M33, (float)transform3DGroup2.Value.M34,
                                          (float)transform3DGroup2.Value.OffsetX, (float)transform3DGroup2.Value.OffsetY, (float)transform3DGroup2.Value.OffsetZ, (float)transform3DGroup2.Value.M44);

                    // Overwrites or adds the single point's matrix in place. The object and
                    // section dictionaries must already exist, because only the outer one is
                    // created here.
                    data.GumDataTransformations[baseObjectId][section][item.Key] = new4_m;

                }
            }
        }

        /// <summary>
        /// Centres the view on the middle of bounds and zooms by height/1.3. A box 26 units tall
        /// gives 20, and size, when given, replaces the height.
        /// </summary>
        public static void ZoomExtents(ProjectionCamera camera, System.Windows.Controls.Viewport3D viewport, Rect3D bounds, double animationTime = 0, double? size = null)
        {
            var p = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ);
            var q = bounds.Location + p * 0.5;
            double zoomFactor = bounds.SizeY / 1.3;
            if (size != null)
            {
                zoomFactor = (double)size / 1.3;
            }

            HelixToolkit.Wpf.CameraHelper.ZoomExtents(camera, viewport, q, zoomFactor, animationTime);
        }

        /// <summary>
        /// Returns a new group whose only child holds a snapshot of t's current composed matrix.
        /// Matrix3D is a struct, so later edits to t's children do not reach the copy.
        /// </summary>
        public static Transform3DGroup ReNew(this Transform3DGroup t)
        {
            Transform3DGroup t_new = new Transform3DGroup();
            t_new.Children.Add(new MatrixTransform3D(t.Value));
            return t_new;
        }

        /// <summary>
        /// Builds a cap for a plane cut: the outline where plane crosses meshOrig is triangulated
        /// and appended to meshCut's triangles in a new mesh. Returns null when the plane does not
        /// cross meshOrig.
        /// </summary>
        public static MeshGeometry3D MeshPlaneCut(MeshGeometry3D meshCut, MeshGeometry3D meshOrig, HelixToolkit.Wpf.Plane3D plane)
        {
            TriangleNet.Geometry.InputGeometry geometry;

            var result = HelixToolkit.Wpf.MeshGeometryHelper.GetContourSegments(meshOrig, plane.Position, plane.Normal).ToList();

            // Joins loose contour segments whose endpoints lie within 1e-6 into polylines.
            var combinedSegments = HelixToolkit.Wpf.MeshGeometryHelper.CombineSegments(result, 1e-6).ToList();

            // Keeps only the polyline with the most points; smaller loops get no cap.
            var polygon2 = combinedSegments.OrderByDescending(Enumerable.Count).FirstOrDefault();

            if (polygon2 == null) return null;

            geometry = new TriangleNet.Geometry.InputGeometry(polygon2.Count());

            // Triangulates in the XZ plane and drops Y. Point order matches polygon2, so triangle
            // vertex indices map straight back into it.
            foreach (Point3D point in polygon2)
            {
                geometry.AddPoint(point.X, point.Z);
            }

            var count1 = 0;
            foreach (Point3D point in polygon2)
            {
                // The last segment wraps back to index 0, closing the contour.
                geometry.AddSegment(count1, ++count1 % polygon2.Count());
            }

            HelixToolkit.Wpf.MeshBuilder builder = new HelixToolkit.Wpf.MeshBuilder(false, false);
            // The result starts as a copy of meshCut, and the cap triangles are added after it.
            builder.Append(meshCut.Positions, meshCut.TriangleIndices);

            if (UseTriangleDotNet())
            {
                try
                {
                    TriangleNet.Mesh mesh = new TriangleNet.Mesh();
                    var timeoutTaskx = TaskEx.Run(() =>
                    {
                        mesh.Triangulate(geometry);
                    }
                    ); // 5sec for our example
                    // Waits at most five seconds. A triangulation that threw surfaces here as an
                    // AggregateException and falls through to the simple polygon fill.
                    timeoutTaskx.Wait(TimeSpan.FromSeconds(5));

                    foreach (var triangle in mesh.Triangles)
                    {
                        // P0..P2 are indices into the input points and are read back from polygon2
                        // to recover the full 3D positions.
                        var point1 = polygon2[triangle.P0];
                        var point2 = polygon2[triangle.P1];
                        var point3 = polygon2[triangle.P2];
                        builder.AddTriangle(point1, point2, point3);
                    }



                }
                catch (Exception e)
                {
                    // Fallback fill of the outline with HelixToolkit's polygon builder.
                    builder.AddPolygon(polygon2);
                }
            }
            else
            {
                builder.AddPolygon(polygon2);
            }

            return builder.ToMesh();
        }

        /// <summary>
        /// Gets the boundary edges of a 3D mesh.
        /// </summary>
        /// <param name="openMeshGeometry3D">
        /// The mesh.
        /// </param>
        /// <returns>
        /// A sequence of points.
        /// </returns>
        public static IEnumerable<Point3D> GetOpenMeshEdges(MeshGeometry3D openMeshGeometry3D)
        {
            // Keyed by a long built from the two vertex indices, so an edge shared by two
            // triangles finds its first entry.
            var edges = new Dictionary<long, Edge>();
            // Add all edges of each triangle into a hash table.
            // If an edge already exists, remove it.
            for (var i = 0; i < openMeshGeometry3D.TriangleIndices.Count; i += 3)
            {
                // Each triangle adds its three edges in winding order: 0-1, 1-2, 2-0.
                AddPoint(openMeshGeometry3D.TriangleIndices[i], openMeshGeometry3D.TriangleIndices[i + 1], edges, openMeshGeometry3D);
                AddPoint(openMeshGeometry3D.TriangleIndices[i + 1], openMeshGeometry3D.TriangleIndices[i + 2], edges, openMeshGeometry3D);
                AddPoint(openMeshGeometry3D.TriangleIndices[i + 2], openMeshGeometry3D.TriangleIndices[i], edges, openMeshGeometry3D);
            }

            // The values are copied to a list before yielding. Nothing runs until the caller
            // enumerates.
            var resulX1 = edges.Values.ToList();

            // Every boundary edge is reported, as a pair of endpoint positions.
            foreach (var edge in resulX1)
            {
                yield return openMeshGeometry3D.Positions[edge.PointID0];
                yield return openMeshGeometry3D.Positions[edge.PointID1];
            }
        }

        /// <summary>
        /// Sends item as a JSON body without waiting. The method returns at once, and the
        /// continuation later shows "Completed" or the error text in a message box. A null client
        /// sends nothing.
        /// </summary>
        public static void PostJsonAsync<T>(this System.Net.Http.HttpClient client, string url, T item,bool showCompletedMessage = true)
        {
            string serializedItem = Newtonsoft.Json.JsonConvert.SerializeObject(item);

            // Encoding.Unicode sends the body as UTF-16, and StringContent names that charset in
            // the content type.
            var content = new System.Net.Http.StringContent(serializedItem, Encoding.Unicode, "application/json");

            if (client != null)
            {
                var postRequest = client.PostAsync(url, content).ContinueWith(postTask => {
                    try
                    {
                        // A non-success status throws here. That exception, or any send failure
                        // read through Result, reaches the catch and is shown to the user.
                        postTask.Result.EnsureSuccessStatusCode();
                        if (showCompletedMessage)
                        {
                            System.Windows.MessageBox.Show("Completed");
                        }
                    }
                    catch (Exception e)
                    {
                        System.Windows.MessageBox.Show(e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Linear interpolation: d1 plus page steps of (d2-d1)/totalPages. With d1=0, d2=10,
        /// totalPages=100 and page=25 the result is 2.5.
        /// </summary>
        public static double PageDouble(double d1,double d2,double totalPages,double page)
        {
            return (((d2 - d1) / totalPages) * page) + d1;
        }

        /// <summary>
        /// Inverse of the Matrix3D-to-Matrix4f copy used above: m[row,col] goes to M(row+1)(col+1),
        /// and row 3 is the translation.
        /// </summary>
        public static Transform3D matrix4fToTransform3D(Matrix4f m)
        {
            return new MatrixTransform3D
            {
                Matrix = new Matrix3D
                {
                    M11 = m[0, 0],
                    M12 = m[0, 1],
                    M13 = m[0, 2],
                    M14 = m[0, 3],

                    M21 = m[1, 0],
                    M22 = m[1, 1],
                    M23 = m[1, 2],
                    M24 = m[1, 3],

                    M31 = m[2, 0],
                    M32 = m[2, 1],
                    M33 = m[2, 2],
                    M34 = m[2, 3],

                    OffsetX = m[3, 0],
                    OffsetY = m[3, 1],
                    OffsetZ = m[3, 2],
                    M44 = m[3, 3]
                }
            };
        }

        /// <summary>
        /// Interpolates every matrix entry independently from t1 to t2 at section/totalSections. A
        /// zero total returns t2 unchanged rather than dividing by zero. With t1 the identity and
        /// 100 sections, section 50 halves each offset; a diagonal entry equal to 1 in both stays
        /// 1.
        /// </summary>
        public static Transform3D GetDividedTransform3DGroup(Transform3D t1,Transform3D t2,double totalSections,double section)
        {
            if (totalSections == 0) return t2;

            MatrixTransform3D m = new MatrixTransform3D();

            Matrix3D m1;

            m1 = new Matrix3D();

            m1.OffsetX = PageDouble(t1.Value.OffsetX,t2.Value.OffsetX, totalSections, section);
            m1.OffsetY = PageDouble(t1.Value.OffsetY, t2.Value.OffsetY, totalSections, section);
            m1.OffsetZ = PageDouble(t1.Value.OffsetZ, t2.Value.OffsetZ, totalSections, section);

            m1.M11 = PageDouble(t1.Value.M11, t2.Value.M11, totalSections, section);
            m1.M12 = PageDouble(t1.Value.M12, t2.Value.M12, totalSections, section);
            m1.M13 = PageDouble(t1.Value.M13, t2.Value.M13, totalSections, section);
            m1.M14 = PageDouble(t1.Value.M14, t2.Value.M14, totalSections, section);

            m1.M21 = PageDouble(t1.Value.M21, t2.Value.M21, totalSections, section);
            m1.M22 = PageDouble(t1.Value.M22, t2.Value.M22, totalSections, section);
            m1.M23 = PageDouble(t1.Value.M23, t2.Value.M23, totalSections, section);
            m1.M24 = PageDouble(t1.Value.M24, t2.Value.M24, totalSections, section);
            
            m1.M31 = PageDouble(t1.Value.M31, t2.Value.M31, totalSections, section);
            m1.M32 = PageDouble(t1.Value.M32, t2.Value.M32, totalSections, section);
            m1.M33 = PageDouble(t1.Value.M33, t2.Value.M33, totalSections, section);
            m1.M34 = PageDouble(t1.Value.M34, t2.Value.M34, totalSections, section);
            m1.M44 = PageDouble(t1.Value.M44, t2.Value.M44, totalSections, section);

            m.Matrix = m1;

            return m;

        }

        /// <summary>
        /// Appends one triangle, using the position indices AddPoint2 returns for each corner.
        /// </summary>
        public static void AddTriangle(MeshGeometry3D mesh,Point3D point1,Point3D point2,Point3D point3)
        {
            var index1 = AddPoint2(mesh.Positions, point1);
            var index2 = AddPoint2(mesh.Positions, point2);
            var index3 = AddPoint2(mesh.Positions, point3);
            mesh.TriangleIndices.Add(index1);
            mesh.TriangleIndices.Add(index2);
            mesh.TriangleIndices.Add(index3);
        }


        /// <summary>
        /// Casts two 1000-unit rays from p along an axis and returns the shortest distance between
        /// a hit on one side and a hit on the other. center is the midpoint of that pair. edge 1
        /// uses Y, 2 uses Z, and any other value uses X. If either ray finds no hit, the result is
        /// double.MaxValue and center stays at its default.
        /// </summary>
        public static double ComputeWidthInModel(DMesh3 model,Vector3d p,int edge,out Vector3d center)
        {
            Vector3d v1, v2;
            List<Vector3d> intersections_positive = new List<Vector3d>();
            List<Vector3d> intersections_negative = new List<Vector3d>();

            switch (edge)
            {
                case 1:
                    v1 = new Vector3d(p.x, p.y + 1000, p.z);
                    v2 = new Vector3d(p.x, p.y - 1000, p.z);
                    break;
                case 2:
                    v1 = new Vector3d(p.x, p.y, p.z + 1000);
                    v2 = new Vector3d(p.x, p.y, p.z - 1000);
                    break;
                default:
                    v1 = new Vector3d(p.x + 1000, p.y, p.z);
                    v2 = new Vector3d(p.x - 1000, p.y, p.z);
                    break;
            }

                int ri1 = MeshUtil.FindAllIntersections((DMesh3)model, p, v1, ref intersections_positive);
                int ri2 = MeshUtil.FindAllIntersections((DMesh3)model, p, v2, ref intersections_negative);
                // Pairs only hits from opposite rays, so the width spans across p.
                var sX = minimal_distance(intersections_positive, intersections_negative, out center);
                return sX;
        }

        /// <summary>
        /// Brute-force search over every pair, one point from each list, costing l1.Count*l2.Count
        /// distance checks. Ties keep the first pair found.
        /// </summary>
        private static double minimal_distance(List<Vector3d> l1, List<Vector3d> l2,out Vector3d center)
        {

        double d;
        double min_d = double.MaxValue;
        center = default(Vector3d);
        for (int i = 0; i < l1.Count; i++)
        {
            for (int j = 0; j < l2.Count; j++)
            {
                d = l1[i].Distance(l2[j]);
                if (d < min_d)
                {
                    center = new Vector3d((l1[i].x + l2[j].x) / 2, (l1[i].y + l2[j].y) / 2, (l1[i].z + l2[j].z) / 2);
                    min_d = d;
                }
            }
        }

        return min_d;
        }

        public static DMesh3 Visual3DToDMesh3(System.Windows.Media.Media3D.Visual3D model)
        {
            // The g3 flags ask for vertex normals and no colours, UVs or triangle groups.
            DMesh3 out_mesh = new DMesh3(true, false, false, false);
            try
            {
                // Visits each GeometryModel3D in the visual tree together with its accumulated
                // transform, and appends it through the exporter. An exception stops the walk
                // silently, and whatever was appended so far is returned.
                HelixToolkit.Wpf.Visual3DHelper.Traverse<System.Windows.Media.Media3D.GeometryModel3D>(model, (m, t) => ExportModelToDMesh3(ref out_mesh, m, t));
            }
            catch (Exception e)
            {
            }
            return out_mesh;
        }

        public static DMesh3 Visual3DToDMesh3V1(System.Windows.Media.Media3D.Visual3D model)
        {
            DMesh3 out_mesh = new DMesh3(true, false, false, false);
            try
            {
                // Same traversal as Visual3DToDMesh3, but each model goes through the V1 exporter.
                HelixToolkit.Wpf.Visual3DHelper.Traverse<System.Windows.Media.Media3D.GeometryModel3D>(model, (m, t) => ExportModelToDMesh3V1(ref out_mesh, m, t));
            }
            catch (Exception e)
            {
            }
            return out_mesh;
        }

        public static DMesh3 Visual3DToDMesh3(System.Windows.Media.Media3D.Visual3D model,Vector3d limits,int edge,int sign)
        {
            DMesh3 out_mesh = new DMesh3(true, false, false, false);
            try
            {
                // Passes limits, edge and sign to the exporter unchanged for each model visited.
                HelixToolkit.Wpf.Visual3DHelper.Traverse<System.Windows.Media.Media3D.GeometryModel3D>(model, (m, t) => ExportModelToDMesh3(ref out_mesh, m, t, limits,edge,sign));
            }
            catch (Exception e)
            {
            }
            return out_mesh;
        }

        /// <summary>
        /// Appends into the caller's existing mesh instead of creating one. A failure leaves
        /// whatever was appended before it.
        /// </summary>
        public static void AddVisual3DToDMesh3(DMesh3 mesh,System.Windows.Media.Media3D.Visual3D model)
        {
            try
            {
                HelixToolkit.Wpf.Visual3DHelper.Traverse<System.Windows.Media.Media3D.GeometryModel3D>(model, (m, t) => ExportModelToDMesh3(ref mesh, m, t));
            }
            catch (Exception e)
            {
            }
        }

        public static System.Windows.Media.Media3D.Point3D GetTranslationInTag(System.Windows.Media.Media3D.Transform3D t,string text)
        {
            // Builds the label text as a solid mesh, size 3 and depth 1. The anchor is the centre
            // of its bounds mapped through t.
            var generatorx = new Text3D.SolidTextGenerator() { Text = text, Depth = 1,Size = 3 };
            DMesh3 mesh = (DMesh3)generatorx.GetMesh();
            return t.Transform(new Point3D(BoundsUtil.Bounds(mesh).Center.x, BoundsUtil.Bounds(mesh).Center.y, BoundsUtil.Bounds(mesh).Center.z));
        }

        /// <summary>
        /// Anchor for a text label: the bounds centre of a size 3, depth 2 text mesh, mapped
        /// through t.
        /// </summary>
        public static Vector3d GetTranslationInTag(GarroLix.MainModel data, Matrix4f t, string text)
        {
            var t_transformation = GarroTors.matrix4fToTransform3D(t);
            Text3D.SolidTextGenerator generatorx = new Text3D.SolidTextGenerator() { Text = text};
            double infil = 2.0;
            generatorx.Depth = infil;
            generatorx.Size = 3;
            DMesh3 mesh = (DMesh3)generatorx.GetMesh();

            var current_version = data.Version();
            // The current version string is parsed with the invariant culture, as the stored one is.
            if(current_version < double.Parse(TorviLio.Values.CurrentVersion, System.Globalization.CultureInfo.InvariantCulture))
            {
                // Models saved before the current version get the text mesh shifted by its depth,
                // 2, along Z before the centre is taken. For them the anchor moves 2 units along
                // the transformed Z axis.
                Vector3d move = new Vector3d(0, 0, generatorx.Depth);
                MeshTransforms.Translate(mesh, move);
            }

            var valor_final2 = t_transformation.Transform(new Point3D(BoundsUtil.Bounds(mesh).Center.x, BoundsUtil.Bounds(mesh).Center.y, BoundsUtil.Bounds(mesh).Center.z));
            return new Vector3d( valor_final2.X, valor_final2.Y, valor_final2.Z);
        }

        /// <summary>
        /// Same as Visual3DToDMesh3: a fresh normals-enabled mesh filled by traversal, with errors
        /// swallowed.
        /// </summary>
        public static DMesh3 GetDMesh3FromVisual3D(System.Windows.Media.Media3D.Visual3D model)
        {
            DMesh3 mesh = new DMesh3(true, false, false, false);
            try
            {
                HelixToolkit.Wpf.Visual3DHelper.Traverse<System.Windows.Media.Media3D.GeometryModel3D>(model, (m, t) => ExportModelToDMesh3(ref mesh, m, t));
            }
            catch (Exception e)
            {
            }
            return mesh;
        }
    }
}

/*
 * Turns the flat glyph regions from FontGenerator into a solid of thickness Depth, with the front
 * at z = 0 and the back at z = -Depth. GetMesh drives the process: it generates the regions, and
 * ProcessFigures writes a wall strip for every outer and hole loop into shared vertex and index
 * lists. The virtual FillFaces then adds the front and back caps, and finally every indexed
 * triangle is copied into a g3 DMesh3. Subclasses override FillFaces to change the caps while
 * keeping the walls.
 */
using g3;
using System;
using System.Collections.Generic;

namespace Text3D
{
    public class SolidTextGenerator : FontGenerator
    {
        double depth;

        /// <summary>
        /// 文字の厚さ
        /// </summary>
        public double Depth
        {
            get
            {
                return depth;
            }

            set
            {
                // A negative thickness is stored as its magnitude, so -5 and 5 give the same solid
                // and the back never lies in front of z = 0.
                depth = Math.Abs(value);
            }
        }

        /// <summary>
        /// 厚みを付与するメソッド
        /// </summary>
        /// <param name="list"></param>
        /// <param name="vertices"></param>
        /// <param name="indices"></param>
        protected virtual void ProcessFigures(List<GeneralPolygon2d> list, List<Vector3d> vertices, List<int> indices)
        {
            // Walls are written first, so the caps' point lookup can match cap points against wall
            // vertices already in the list.
            foreach (var polygon in list)
            {
                // 外周のポイントを作成
                TriangulateLoop(polygon.Outer, vertices, indices);

                foreach (var hole in polygon.Holes)
                {
                    TriangulateLoop(hole, vertices, indices);
                }
            }

            // 表面を作成する
            FillFaces(list, vertices, indices);
        }

        /// <summary>
        /// 投影図に垂直な面を作る
        /// </summary>
        /// <param name="list"></param>
        /// <param name="vertices"></param>
        /// <param name="indices"></param>
        protected virtual void FillFaces(List<GeneralPolygon2d> list, List<Vector3d> vertices, List<int> indices)
        {
            // Front loops lie at z = 0 and back loops at z = -Depth; holes sit beside outer
            // boundaries in the same collection, in the order they occur.
            var inner = new List<Polygon2dHalf>();
            var outer = new List<Polygon2dHalf>();
            foreach (var polygon in list)
            {
                var outer2d = new Polygon2dHalf();
                var inner2d = new Polygon2dHalf();
                for (int i = 0; i < polygon.Outer.VertexCount; i++)
                {
                    outer2d.AddVertex(new Vector3d(polygon.Outer[i].x, polygon.Outer[i].y, 0));
                    inner2d.AddVertex(new Vector3d(polygon.Outer[i].x, polygon.Outer[i].y, -this.Depth));
                }
                outer.Add(outer2d);
                inner.Add(inner2d);

                foreach (var hole in polygon.Holes)
                {
                    var inner2d_h = new Polygon2dHalf();
                    var outer2d_h = new Polygon2dHalf();
                    for (int i = 0; i < hole.VertexCount; i++)
                    {
                        outer2d_h.AddVertex(new Vector3d(hole[i].x, hole[i].y, 0));
                        inner2d_h.AddVertex(new Vector3d(hole[i].x, hole[i].y, -this.Depth));
                    }
                    outer.Add(outer2d_h);
                    inner.Add(inner2d_h);
                }
            }

            // ポリゴンコレクションの作成
            PolygonCollection pc_outer = new PolygonCollection(outer);
            PolygonCollection pc_inner = new PolygonCollection(inner);

            //triangulate
            var triangulated_outer = pc_outer.Triangulate();
            var triangulated_inner = pc_inner.Triangulate();


            // 上面
            for (int j = 0; j < triangulated_outer.Count; j++)
            {
                // Triangulate yields groups of points that are read three at a time as triangles.
                int count = triangulated_outer[j].Count / 3;
                int[] ids = new int[3];
                for (int i = 0; i < count; i++)
                {
                    Vector3d p1 = triangulated_outer[j][i * 3 + 0];
                    Vector3d p2 = triangulated_outer[j][i * 3 + 1];
                    Vector3d p3 = triangulated_outer[j][i * 3 + 2];

                    // Each point is looked up by equality before it is added, so a cap triangle
                    // reuses an existing index, possibly a wall vertex at the same position.
                    ids[0] = vertices.IndexOf(p1);
                    if (ids[0] == -1)
                    {
                        vertices.Add(p1);
                        ids[0] = vertices.Count - 1;
                    }

                    ids[1] = vertices.IndexOf(p2);
                    if (ids[1] == -1)
                    {
                        vertices.Add(p2);
                        ids[1] = vertices.Count - 1;
                    }

                    ids[2] = vertices.IndexOf(p3);
                    if (ids[2] == -1)
                    {
                        vertices.Add(p3);
                        ids[2] = vertices.Count - 1;
                    }
                    indices.Add(ids[0]);
                    indices.Add(ids[1]);
                    indices.Add(ids[2]);
                }
            }

            // 下面
            for (int j = 0; j < triangulated_inner.Count; j++)
            {
                int count = triangulated_inner[j].Count / 3;
                int[] ids = new int[3];
                for (int i = 0; i < count; i++)
                {
                    Vector3d p1 = triangulated_inner[j][i * 3 + 0];
                    Vector3d p2 = triangulated_inner[j][i * 3 + 1];
                    Vector3d p3 = triangulated_inner[j][i * 3 + 2];

                    ids[0] = vertices.IndexOf(p1);
                    if (ids[0] == -1)
                    {
                        vertices.Add(p1);
                        ids[0] = vertices.Count - 1;
                    }

                    ids[1] = vertices.IndexOf(p2);
                    if (ids[1] == -1)
                    {
                        vertices.Add(p2);
                        ids[1] = vertices.Count - 1;
                    }

                    ids[2] = vertices.IndexOf(p3);
                    if (ids[2] == -1)
                    {
                        vertices.Add(p3);
                        ids[2] = vertices.Count - 1;
                    }
                    indices.Add(ids[0]);
                    // Swapping the second and third index reverses the winding, so the back cap,
                    // built from the same loop shapes, faces the opposite way from the front cap.
                    indices.Add(ids[2]); // 下面は反転
                    indices.Add(ids[1]);
                }
            }

        }


        private void TriangulateLoop(
            Polygon2d loop,
            List<Vector3d> vertices,
            List<int> indices)
        {
            // prev is the index of the first vertex this loop adds; wall vertices are appended
            // with no lookup for duplicates.
            int prev = vertices.Count;
            // The loop runs one step past the last vertex and wraps to vertex 0, so the final quad
            // closes the strip. Each step adds a front point at an even offset and its back copy
            // at the next odd offset. A loop of n vertices adds 2(n+1) vertices and 2n triangles,
            // and a loop with no vertices makes i % 0 throw.
            for (int i = 0; i <= loop.VertexCount; ++i)
            {
                var p2 = loop[i % loop.VertexCount];
                vertices.Add(new Vector3d(p2.x, p2.y, 0));
                vertices.Add(new Vector3d(p2.x, p2.y, -Depth));

                // 投影面に垂直な面のインデックスを作る
                if (i < loop.VertexCount)
                {
                    // Front i, back i and front i+1 form the first triangle of the quad between
                    // vertices i and i+1; back i, back i+1 and front i+1 form the second. For n =
                    // 3 and prev = 0, the last quad uses indices 4 to 7, where 6 and 7 are copies
                    // of vertex 0.
                    indices.Add(prev + i * 2);
                    indices.Add(prev + i * 2 + 1);
                    indices.Add(prev + i * 2 + 2);

                    indices.Add(prev + i * 2 + 1);
                    indices.Add(prev + i * 2 + 3);
                    indices.Add(prev + i * 2 + 2);
                }
            }
        }

        /// <summary>
        /// DMesh3の取得
        /// </summary>
        /// <returns></returns>
        public virtual DMesh3 GetMesh()
        {
            // Generation reads Text and the font settings at this call, so the mesh reflects their
            // current values.
            List<GeneralPolygon2d> polygons = GenerateText();
           
            List<Vector3d> vertices = new List<Vector3d>();
            List<int> indices = new List<int>();

            // 厚さを与える
            ProcessFigures(polygons, vertices, indices);

            // triangle count
            int tri_count = indices.Count / 3;
            int ia = 0, ib = 0, ic = 0; 
            Vector3d a, b, c;
            DMesh3 dm = new DMesh3(true, false, false, false);
            // Every triangle gets three fresh DMesh3 vertices, so the mesh shares no vertices
            // between triangles even where the index lists reuse one.
            for (int i = 0; i < tri_count; i++)
            {
                ia = indices[3 * i];
                ib = indices[3 * i + 1];
                ic = indices[3 * i + 2];

                a = new Vector3d(vertices[ia].x, vertices[ia].y, vertices[ia].z);
                b = new Vector3d(vertices[ib].x, vertices[ib].y, vertices[ib].z);
                c = new Vector3d(vertices[ic].x, vertices[ic].y, vertices[ic].z);

                ia = dm.AppendVertex(a);
                ib = dm.AppendVertex(b);
                ic = dm.AppendVertex(c);

                dm.AppendTriangle(ia, ib, ic, -1);
            }

            return dm;
        }
    }
}

/*
 * Extrudes text like its base class and also builds a flat rectangular plate behind the glyphs. It
 * replaces the cap stage: glyph loops are copied to z = 0 and z = -Depth, and a rectangle
 * enclosing the back loops with a margin joins the back collection. Both collections are then
 * triangulated, and the triangles are written into the shared vertex and index lists with equal
 * points merged. When BaseDepth is positive, four walls and a bottom are added to give the plate
 * that thickness.
 */
using g3;
using System;
using System.Collections.Generic;

namespace Text3D
{
    public class RibbonTextGenerator : SolidTextGenerator
    {
        double baseDepth;
        double baseLength;
        double baseHeight;
        /// <summary>
        /// ベース部の厚さ
        /// </summary>
        public double BaseDepth
        {
            get
            {
                return baseDepth;
            }

            set
            {
                baseDepth = value;
            }
        }
        /// <summary>
        /// ベース部の最小幅
        /// </summary>
        public double BaseLength
        {
            get
            {
                return baseLength;
            }

            set
            {
                baseLength = value;
            }
        }

        /// <summary>
        /// ベース部の最小高さ
        /// </summary>
        public double BaseHeight
        {
            get
            {
                return baseHeight;
            }

            set
            {
                baseHeight = value;
            }
        }

        /// <summary>
        /// Runs from the base ProcessFigures after the side walls are written, so the vertex list
        /// already holds wall points that the merging lookup can match.
        /// </summary>
        protected override void FillFaces(List<GeneralPolygon2d> list, List<Vector3d> vertices, List<int> indices)
        {
            var inner = new List<Polygon2dHalf>();
            var outer = new List<Polygon2dHalf>();
            foreach (var polygon in list)
            {
                var outer2d = new Polygon2dHalf();
                var inner2d = new Polygon2dHalf();
                for (int i = 0; i < polygon.Outer.VertexCount; i++)
                {
                    outer2d.AddVertex(new Vector3d(polygon.Outer[i].x, polygon.Outer[i].y, 0));
                    // Front copies sit at z = 0 and back copies at z = -Depth, vertex for vertex,
                    // so both collections hold the same loops in the same order.
                    inner2d.AddVertex(new Vector3d(polygon.Outer[i].x, polygon.Outer[i].y, -this.Depth));
                }
                outer.Add(outer2d);
                inner.Add(inner2d);
                
                // Holes go into the same flat lists as outer boundaries, with no marker telling
                // which loop is a hole.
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

            // ベースを作成する
            Polygon2dHalf baseMesh = new Polygon2dHalf();

            // Every back point has z = -Depth, so box.Min.z is that plane, and Width and Height
            // are the x and y extents of the text.
            var box = BoundsUtil.Bounds(pc_inner.Points()); // バウンディングボックス

            double wAdjust = 0;
            double hAdjust = 0;
            // A non-zero BaseLength larger than the text widens the plate evenly to exactly that
            // length; otherwise a fixed 0.2 margin is added on each side. With text width 100 and
            // BaseLength 120, the margin is 10 per side; with BaseLength 80 or 0 it is 0.2, giving
            // a width of 100.4.
            if (BaseLength != 0 && BaseLength > box.Width)
            {
                wAdjust = (BaseLength - box.Width) * 0.5;
            }
            else
            {
                wAdjust += 0.2; // あそび
            }

            // Applies the same rule to the height, comparing BaseHeight against the text's y
            // extent.
            if (BaseHeight != 0 && BaseHeight > box.Height)
            {
                hAdjust = (BaseHeight - box.Height) * 0.5;
            }
            else
            {
                hAdjust += 0.2; //あそび
            }

            // The rectangle is walked from the lower-left corner along the bottom, right, top and
            // left edges, placing a vertex every div units so each edge is split into short
            // segments.
            var p = new Vector3d(box.Min.x- wAdjust, box.Min.y-hAdjust, box.Min.z); // 逆回りで頂点を作る
            baseMesh.AddVertex(p); // initial vertex

            var div = 1;
            int point_count = 1;
            // タテ方向
            while (baseMesh[baseMesh.VertexCount - 1].x < box.Max.x+wAdjust)
            {
                // Each point is measured from the corner p as point_count*div rather than stepped
                // from the last vertex, so rounding does not build up along the edge.
                baseMesh.AddVertex(new Vector3d(p.x + point_count*div, p.y, p.z));
                point_count++;
            }
            // The loop stops at the first point at or beyond the far corner; that point is removed
            // and the exact corner is added next. For example, from x -0.2 to 10.2 the walk adds
            // 0.8 to 9.8 and then 10.8, drops 10.8, and the corner 10.2 follows, so the last
            // segment is 0.4.
            baseMesh.RemoveVertex(baseMesh.VertexCount - 1);

            // ヨコ方向
            p = new Vector3d(box.Max.x + wAdjust, p.y, p.z);
            // Starting each edge at the exact corner keeps all four corners on the rectangle even
            // when its sides are not whole multiples of div.
            baseMesh.AddVertex(p);
            point_count = 1;
            while (baseMesh[baseMesh.VertexCount - 1].y < box.Max.y+hAdjust)
            {
                baseMesh.AddVertex(new Vector3d(p.x, p.y + point_count * div, p.z));
                point_count++;
            }
            baseMesh.RemoveVertex(baseMesh.VertexCount - 1);

            // タテ方向
            p = new Vector3d(box.Max.x + wAdjust, box.Max.y + hAdjust, p.z);
            baseMesh.AddVertex(p);
            point_count = 1;
            while (baseMesh[baseMesh.VertexCount - 1].x > box.Min.x- wAdjust)
            {
                baseMesh.AddVertex(new Vector3d(p.x - point_count * div, p.y, p.z));
                point_count++;
            }
            baseMesh.RemoveVertex(baseMesh.VertexCount - 1);

            // ヨコ方向
            p = new Vector3d(box.Min.x - wAdjust, box.Max.y + hAdjust, p.z);
            baseMesh.AddVertex(p);
            point_count = 1;
            while (baseMesh[baseMesh.VertexCount - 1].y > box.Min.y-hAdjust)
            {
                baseMesh.AddVertex(new Vector3d(p.x, p.y - point_count * div, p.z));
                point_count++;
            }
            // On the last edge, the removed point is the one reaching or passing the starting
            // corner, so the loop ends one step before its first vertex instead of duplicating it.
            baseMesh.RemoveVertex(baseMesh.VertexCount - 1);

            // The rectangle is added only to the back collection, so it is triangulated together
            // with the glyph back loops while the front holds only the letters.
            pc_inner.Add(baseMesh);


            //triangulate
            var triangulated_outer = pc_outer.Triangulate();
            var triangulated_inner = pc_inner.Triangulate();


            // 投影面側のメッシュ三角形を作る
            for (int j = 0; j < triangulated_outer.Count; j++)
            {
                // Each list from Triangulate is read as consecutive triples, one triangle per
                // three points; integer division ignores one or two trailing points.
                int count = triangulated_outer[j].Count / 3;
                int[] ids = new int[3];
                for (int i = 0; i < count; i++)
                {
                    Vector3d p1 = triangulated_outer[j][i * 3 + 0];
                    Vector3d p2 = triangulated_outer[j][i * 3 + 1];
                    Vector3d p3 = triangulated_outer[j][i * 3 + 2];
                        
                    // Appendvertex returns the index of an equal point when one is already in the
                    // list, so triangles meeting at a point share an index, including points
                    // written earlier by the wall stage.
                    ids[0] = Appendvertex(vertices, p1);
                    ids[1] = Appendvertex(vertices, p2);
                    ids[2] = Appendvertex(vertices, p3);

                    AddIndexs(indices, ids[0], ids[1], ids[2]);

                }
            }

            // Back triangles, including any covering the rectangle, are indexed in the same point
            // order Triangulate returns, like the front ones.
            for (int j = 0; j < triangulated_inner.Count; j++)
            {
                int count = triangulated_inner[j].Count / 3;
                int[] ids = new int[3];
                for (int i = 0; i < count; i++)
                {
                    Vector3d p1 = triangulated_inner[j][i * 3 + 0];
                    Vector3d p2 = triangulated_inner[j][i * 3 + 1];
                    Vector3d p3 = triangulated_inner[j][i * 3 + 2];

                    ids[0] = Appendvertex( vertices, p1);
                    ids[1] = Appendvertex( vertices, p2);
                    ids[2] = Appendvertex( vertices, p3);

                    AddIndexs(indices, ids[0], ids[1], ids[2]);
                }
            }


            // ベースの追加
            if (this.baseDepth > 0)
            {
                // ベースのメッシュ上面
                int id_top_base_1 = Appendvertex(vertices, new Vector3d(box.Min.x - wAdjust, box.Min.y - hAdjust, box.Min.z));
                // The top corners lie on the back plane at box.Min.z with the same coordinates as
                // the rectangle's corners. If the triangulation returns those corners unchanged,
                // Appendvertex hands back the indices already in use, joining the walls to the
                // back face.
                int id_top_base_2 = Appendvertex(vertices, new Vector3d(box.Max.x + wAdjust, box.Min.y - hAdjust, box.Min.z));
                int id_top_base_3 = Appendvertex(vertices, new Vector3d(box.Max.x + wAdjust, box.Max.y + hAdjust, box.Min.z));
                int id_top_base_4 = Appendvertex(vertices, new Vector3d(box.Min.x - wAdjust, box.Max.y + hAdjust, box.Min.z));

                // ベースのメッシュ下面
                int id_bottom_base_1 = Appendvertex(vertices, new Vector3d(box.Min.x - wAdjust, box.Min.y - hAdjust, box.Min.z - this.baseDepth));
                // The bottom corners sit baseDepth further back, at box.Min.z - baseDepth; with
                // BaseDepth 0 or less this whole block is skipped and the plate gets no thickness.
                int id_bottom_base_2 = Appendvertex(vertices, new Vector3d(box.Max.x + wAdjust, box.Min.y - hAdjust, box.Min.z - this.baseDepth));
                int id_bottom_base_3 = Appendvertex(vertices, new Vector3d(box.Max.x + wAdjust, box.Max.y + hAdjust, box.Min.z - this.baseDepth));
                int id_bottom_base_4 = Appendvertex(vertices, new Vector3d(box.Min.x - wAdjust, box.Max.y + hAdjust, box.Min.z - this.baseDepth));

                // 外面
                AddIndexs(indices, id_top_base_1, id_top_base_4, id_bottom_base_1); // ベース前面１
                // Ten triangles follow, with no top face: two for each side wall (minimum x,
                // maximum x, maximum y, minimum y) and then two for the bottom.
                AddIndexs(indices, id_bottom_base_1, id_top_base_4, id_bottom_base_4); // ベース前面２

                AddIndexs(indices, id_top_base_2, id_bottom_base_2, id_top_base_3); // ベース前面１
                AddIndexs(indices, id_bottom_base_2, id_bottom_base_3, id_top_base_3); // ベース前面２

                AddIndexs(indices, id_top_base_4, id_top_base_3, id_bottom_base_3); // ベース奥面１
                AddIndexs(indices, id_top_base_4, id_bottom_base_3, id_bottom_base_4); // ベース奥面２

                AddIndexs(indices, id_top_base_1, id_bottom_base_1, id_bottom_base_2); // ベース下面１
                AddIndexs(indices, id_top_base_1, id_bottom_base_2, id_top_base_2); // ベース下面２

                AddIndexs(indices, id_bottom_base_1, id_bottom_base_4, id_bottom_base_3); // ベース内側面１
                AddIndexs(indices, id_bottom_base_1, id_bottom_base_3, id_bottom_base_2); // ベース内側面２
            }
        }

        // 点が配列内に存在しなければ、点を配列に加えて、インデックスを返す
        private int Appendvertex(List<Vector3d> vertices, Vector3d p)
        {
            // Linear search using the vector type's equality, so points must match exactly, and
            // each call costs time proportional to the list length.
            var id = vertices.IndexOf(p);
            if (id == -1)
            {
                vertices.Add(p);
                id = vertices.Count - 1;
            }
            return id;
        }
        // 表面のインデックスを登録する
        private void AddIndexs(List<int> indices, int id1, int id2, int id3)
        {
            // The three indices are stored in the order given, which sets the triangle's winding.
            indices.Add(id1);
            indices.Add(id2);
            indices.Add(id3);
        }
    }



}

/*
 * Builds raised 3D text from a string and merges it with a copy of an input mesh, placing it
 * against one face of the mesh's bounding box. createText3Dbase reads class state to pick the
 * face: the axis value, internal_width, and the signed flags xu_pos/yu_pos/zu_pos or
 * xl_pos/yl_pos/zl_pos, chosen by the arch argument. It configures a RibbonTextGenerator, builds
 * the text mesh, then moves and rotates it. Where the free span on that face can be measured,
 * actual_width casts two opposite segments from a sample point and hands both hit lists to
 * minimal_distance; the length and end points it returns drive the font size, base length and
 * centring. PositionFounded must be true, set here through GetMeshPosition if needed, before any
 * text is placed; where a branch appends the text, it also stores it in Text3DBase.
 */
using System;
using System.Collections.Generic;
using TorviLio;
using QRCoder;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Returns a new DMesh3Splitteable that starts as a copy of mesh and may have the generated
        /// text appended. textPosition selects a centred label sized from a measured span, or a
        /// label built on a wider base sized from the box; arc selects which set of signed flags
        /// (…u_pos or …l_pos) steers the face and rotations. The flags are compared with -1, 0 and
        /// 1, and a flag value of 0 switches which axis is measured and which coordinate is
        /// shifted.
        /// </summary>
        private g3.DMesh3Splitteable createText3Dbase(g3.DMesh3Splitteable mesh, string text, MeshPosition textPosition, Tools.Arches arc)
        {
            // The generator only holds settings until GetMesh is called, so every property below
            // must be final before each GetMesh call in the branches.
            Text3D.RibbonTextGenerator genRibbon = new Text3D.RibbonTextGenerator();
            genRibbon.Text = text;

            // The position lookup runs at most until it succeeds, because the result is kept in
            // PositionFounded. If it stays false, the whole placement block is skipped and only
            // the copy of the input mesh is returned.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();

            // Default glyph size spreads internal_width over the characters; for example, a width
            // of 60 and the five-letter text "HELLO" give 12. An empty text divides a float by
            // zero, which gives infinity or NaN rather than an exception.
            float size = (float)internal_width / text.Length;

            g3.DMesh3Splitteable text3DModel = new g3.DMesh3Splitteable();

            // Rotation angles in radians about x (sa), y (se) and z (sb). Any angle a branch
            // leaves at zero becomes a zero-degree quaternion, which leaves the mesh unrotated
            // about that axis.
            double sa = 0;
            double se = 0;
            double sb = 0;

            g3.Quaterniond qa;
            g3.Quaterniond qe;
            g3.Quaterniond qb;

            // All placement is derived from the input mesh's axis-aligned box; meshCenter is a
            // separate value that branches shift, while box keeps the original extents for face
            // coordinates.
            g3.AxisAlignedBox3d box = g3.BoundsUtil.Bounds(mesh);
            g3.Vector3d transletPointText;
            g3.Vector3d meshCenter = box.Center;

            // The input mesh goes into meshResult first, so any text appended later is added
            // alongside it in the same mesh that is returned at the end.
            g3.DMesh3 meshResult = new g3.DMesh3();
            g3.MeshEditor editor = new g3.MeshEditor(meshResult);
            editor.AppendMesh(mesh);
            
            // Both modes share the same base height, depth and base depth; only the default glyph
            // size differs. With size 12, centred text starts at 2.12 × 12 = 25.44, while other
            // modes start at a fixed 3. Measured spans may override these later.
            if (textPosition == MeshPosition.Centered)
            {
                genRibbon.BaseHeight = 6;
                genRibbon.Depth = 0.8;
                genRibbon.BaseDepth = 2;
                
                genRibbon.Size = 2.12f * size;
            }
            else
            {
                genRibbon.BaseHeight = 6;
                genRibbon.Depth = 0.8;
                genRibbon.BaseDepth = 2;

                genRibbon.Size = 3;
            }

            // The axis value picks the face family: 0 places text against an x face, 1 against a y
            // face, and any other value against a z face.
            if (PositionFounded)
            {
                // minp and maxp are filled by actual_width and are only read when the measured
                // distance passes the validity check.
                g3.Vector3d minp = new g3.Vector3d();
                g3.Vector3d maxp = new g3.Vector3d();
                double distance;

                switch (axis)
                {
                    // Axis 0: text sits on the min-x or max-x face, with the sign of xu_pos or
                    // xl_pos choosing which face.
                    case 0:
                        if (textPosition == MeshPosition.Centered)
                        {
                            if (arc == Tools.Arches.Upper)
                            {
                                // When the y flag is 0, the sample point moves a quarter of the
                                // box depth along z and the span is measured with edge 0.
                                // Otherwise it moves a quarter of the box height along y and is
                                // measured with edge 1.
                                if (yu_pos == 0)
                                {
                                    // Example: box depth 20, centre z 5, zu_pos −1 gives z = 5 + 5
                                    // = 10; any other zu_pos gives 0.
                                    meshCenter.z = zu_pos == -1 ?  meshCenter.z + 0.25 * box.Depth :  meshCenter.z - 0.25 * box.Depth;
                                    // The sample point is inset by BaseDepth (2 units) from the
                                    // chosen x face, so it starts inside the box rather than on
                                    // its boundary.
                                    g3.Vector3d aux = xu_pos == -1 ? new g3.Vector3d(box.Min.x + genRibbon.BaseDepth, meshCenter.y, meshCenter.z) : new g3.Vector3d(box.Max.x - genRibbon.BaseDepth, meshCenter.y, meshCenter.z);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.y = yu_pos == -1 ?  meshCenter.y +  0.25 * box.Height :  meshCenter.y -  0.25 * box.Height;
                                    g3.Vector3d aux = xu_pos == -1 ? new g3.Vector3d(box.Min.x + genRibbon.BaseDepth, meshCenter.y, meshCenter.z) : new g3.Vector3d(box.Max.x - genRibbon.BaseDepth, meshCenter.y, meshCenter.z);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }
                            }
                            else
                            {
                                if (yl_pos == 0)
                                {
                                    meshCenter.z = zl_pos == -1 ? meshCenter.z + 0.25 * box.Depth : meshCenter.z - 0.25 * box.Depth;
                                    g3.Vector3d aux = xl_pos == -1 ? new g3.Vector3d(box.Min.x + genRibbon.BaseDepth, meshCenter.y, meshCenter.z) : new g3.Vector3d(box.Max.x - genRibbon.BaseDepth, meshCenter.y, meshCenter.z);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.y = yl_pos == -1 ? meshCenter.y + 0.25 * box.Height : meshCenter.y - 0.25 * box.Height;
                                    g3.Vector3d aux = xl_pos == -1 ? new g3.Vector3d(box.Min.x + genRibbon.BaseDepth, meshCenter.y, meshCenter.z) : new g3.Vector3d(box.Max.x - genRibbon.BaseDepth, meshCenter.y, meshCenter.z);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }
                            }

                            // A span is used only if it is longer than one unit and is not
                            // double.MaxValue; otherwise the default size and centre stay.
                            // Example: distance 40 with 8 characters gives size 5, Size 6.8 and
                            // BaseLength 42.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.36f * size;

                                genRibbon.BaseLength = distance * 1.05;
                                // The text is recentred on the midpoint of the measured span
                                // instead of the shifted box centre.
                                meshCenter = g3.MathUtil.HalfPoint(minp, maxp);
                            }

                            // The text mesh is built only now, because Size and BaseLength may
                            // have just been changed by the measurement.
                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());

                            g3.AxisAlignedBox3d BBoxText3D = g3.BoundsUtil.Bounds(text3DModel);
                            // The translation starts from meshCenter itself; only its x component
                            // is then replaced below.
                            transletPointText = meshCenter;


                            if (arc == Tools.Arches.Upper)
                            {
                                // The x offset is Depth + BaseDepth (0.8 + 2 = 2.8 units) in from
                                // box.Min.x when the x flag is −1, or in from box.Max.x otherwise.
                                transletPointText.x = xu_pos == -1 ? box.Min.x + genRibbon.Depth + genRibbon.BaseDepth : box.Max.x - genRibbon.Depth - genRibbon.BaseDepth;
                                // Angle choice from the flags: y flag 1 gives +90°, 0 gives 0° and
                                // −1 gives −90° about x. The next assignment then overrides sa
                                // with 180° when its condition holds, so the later line wins.
                                sa = yu_pos == 1 ? Math.PI / 2 : yu_pos == 0 ? 0 : -Math.PI / 2;
                                sa = zu_pos == 1 ? Math.PI : sa;
                                // An x flag of 1 turns the text 180° about z, to face the max-x
                                // side.
                                sb = xu_pos == 1 ? Math.PI : sb;
                            }
                            else
                            {
                                transletPointText.x = xl_pos == -1 ? box.Min.x + genRibbon.Depth + genRibbon.BaseDepth : box.Max.x - genRibbon.Depth - genRibbon.BaseDepth;
                                sa = yl_pos == 1 ? Math.PI / 2 : yl_pos == 0 ? 0 : -Math.PI / 2;
                                sa = yl_pos == 1 ? Math.PI : sa;
                                sb = xl_pos == 1 ? Math.PI : sb;
                            }


                            // The text is moved before its box is recomputed, so the rotations
                            // below pivot about the text's new centre and leave that centre in
                            // place.
                            g3.MeshTransforms.Translate(text3DModel, transletPointText);
                            BBoxText3D = g3.BoundsUtil.Bounds(text3DModel);

                            // The quaternion constructor here takes degrees, so each radian angle
                            // is converted; for example, sa = π/2 becomes 90.
                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            // Rotations are applied about z, then y, then x; quaternion rotations
                            // do not commute, so reordering these calls changes the final
                            // orientation.
                            g3.MeshTransforms.Rotate(text3DModel, BBoxText3D.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, BBoxText3D.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, BBoxText3D.Center, qa);

                        }
                        else
                        {
                            // Non-centred, axis 0: the sample point sits BaseDepth inside the z
                            // face opposite the z flag's sign, and edge is 0 when the y flag is 0,
                            // else 1.
                            if (arc == Tools.Arches.Upper)
                            {
                                g3.Vector3d aux = zu_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth);
                                int dir = yu_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                // Base length is 95% of the box depth whatever the z flag is; a
                                // depth of 40 gives 38.
                                genRibbon.BaseLength = zu_pos == 0 ? box.Depth * 0.95 : box.Depth * 0.95;
                            }
                            else
                            {
                                g3.Vector3d aux = zl_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth);
                                int dir = yl_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                genRibbon.BaseLength = zl_pos == 0 ? box.Depth * 0.95 : box.Depth * 0.95;

                            }

                            // The same validity test as the centred path applies, but the glyph
                            // factor is 1.1, so a 40-unit span over 8 characters gives Size 5.5.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.1f * size;
                            }


                            // The base height follows the box's x extent at 70%, so a width of 30
                            // gives a base height of 21.
                            genRibbon.BaseHeight = box.Width * 0.7;
                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());
                            // The text's bounds are read before moving it, because its depth is
                            // needed to place its face flush with a box face.
                            g3.AxisAlignedBox3d text3Dbox = g3.BoundsUtil.Bounds(text3DModel);


                            if (arc == Tools.Arches.Upper)
                            {
                                if (yu_pos == 0)
                                {
                                    // Flush placement example: box z from −10 to 10 and text depth
                                    // 4. A z flag of −1 gives 0 + 10 − 2 = 8, so the text spans z
                                    // 6 to 10 and ends on the max-z face.
                                    meshCenter.z = zu_pos == -1 ? meshCenter.z + 0.5 * box.Depth - 0.5 * text3Dbox.Depth : meshCenter.z - 0.5 * box.Depth + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.y = yu_pos == -1 ? meshCenter.y + 0.5 * box.Height - 0.5 * text3Dbox.Depth : meshCenter.y - 0.5 * box.Height + 0.5 * text3Dbox.Depth;
                                }
                                // The translation first carries the text centre to meshCenter. Its
                                // x component is then replaced by a coordinate half the base
                                // height plus one unit in from the chosen x face; with a base
                                // height of 21, that is 11.5.
                                transletPointText = meshCenter - text3Dbox.Center;
                                transletPointText.x = xu_pos == -1 ? box.Min.x + (genRibbon.BaseHeight / 2) + 1 : box.Max.x - (genRibbon.BaseHeight / 2) - 1;

                                // The y flag sets the x-axis angle (1 gives −90°, −1 gives +90°).
                                // A z flag of 1 overrides it with 180°, se becomes ∓90° from the z
                                // flag, and an x flag of 1 adds 180° about z.
                                sa = yu_pos == 1 ? -Math.PI / 2 : yu_pos == -1 ? Math.PI / 2 : 0;
                                sa = zu_pos == 1 ? Math.PI : sa;
                                se = zu_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
                                sb = xu_pos == 1 ? Math.PI : sb;
                            }
                            else
                            {

                                if (yl_pos == 0)
                                {
                                    meshCenter.z = zl_pos == -1 ? meshCenter.z + 0.5 * box.Depth - 0.5 * text3Dbox.Depth : meshCenter.z - 0.5 * box.Depth + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.y = yl_pos == -1 ? meshCenter.y + 0.5 * box.Height - 0.5 * text3Dbox.Depth : meshCenter.y - 0.5 * box.Height + 0.5 * text3Dbox.Depth;
                                }
                                transletPointText = meshCenter - text3Dbox.Center;
                                transletPointText.x = xl_pos == -1 ? box.Min.x + (genRibbon.BaseHeight / 2) + 1 : box.Max.x - (genRibbon.BaseHeight / 2) - 1;

                                sa = yl_pos == 1 ? -Math.PI / 2 : yl_pos == -1 ? Math.PI / 2 : 0;
                                sa = zl_pos == 1 ? Math.PI : sa;
                                se = zl_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
                                sb = xl_pos == 1 ? Math.PI : sb;
                            }

                            // The text is translated before rotating, and its bounds are refreshed
                            // so the rotation pivot is its placed centre.
                            g3.MeshTransforms.Translate(text3DModel, transletPointText);
                            text3Dbox = g3.BoundsUtil.Bounds(text3DModel);

                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qa);

                            // The placed text is stored in Text3DBase and then appended to
                            // meshResult.
                            Text3DBase = new g3.DMesh3(text3DModel, true);
                            editor.AppendMesh(text3DModel);

                        }
                        break;

                    // Axis 1: text sits on the min-y or max-y face chosen by the y flag. An x flag
                    // of 0 shifts along z and measures with edge 0; otherwise it shifts along x
                    // and measures with edge 1.
                    case 1:
                        if (textPosition == MeshPosition.Centered)
                        {
                            if (arc == Tools.Arches.Upper)
                            {
                                if (xu_pos == 0)
                                {
                                    // The shift is a quarter of the box extent; box depth 20 moves
                                    // the centre by 5 toward +z or −z according to the z flag.
                                    meshCenter.z = zu_pos == -1 ? meshCenter.z +  0.25 * box.Depth :  meshCenter.z - 0.25 * box.Depth;
                                    var aux = yu_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.x = xu_pos == -1 ?  meshCenter.x + 0.25 * box.Width : meshCenter.x - 0.25 * box.Width;
                                    var aux = yu_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }
                            }
                            else
                            {
                                if (xl_pos == 0)
                                {
                                    meshCenter.z = zl_pos == -1 ? meshCenter.z + 0.25 * box.Depth : meshCenter.z - 0.25 * box.Depth;
                                    var aux = yl_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.x = xl_pos == -1 ? meshCenter.x + 0.25 * box.Width : meshCenter.x - 0.25 * box.Width;
                                    var aux = yl_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }


                            }

                            // The measured span replaces size, glyph Size (1.36×) and BaseLength
                            // (1.05×), and recentres on the span midpoint. Spans of one unit or
                            // less, or double.MaxValue, keep the defaults.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.36f *  size;

                                genRibbon.BaseLength = distance * 1.05;
                                meshCenter = g3.MathUtil.HalfPoint(minp, maxp);
                            }

                            // In this branch the generated text is first moved so its box centre
                            // is at the origin.
                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());
                            g3.AxisAlignedBox3d textMeshBox = g3.BoundsUtil.Bounds(text3DModel);
                            g3.Vector3d textMeshCenter = -textMeshBox.Center;

                            g3.MeshTransforms.Translate(text3DModel, textMeshCenter);
                            textMeshBox = g3.BoundsUtil.Bounds(text3DModel);

                            // Because the text is now centred near the origin, this translation is
                            // effectively the absolute target position, which is why its y
                            // component can be set directly below.
                            transletPointText = meshCenter - textMeshBox.Center;

                            if (arc == Tools.Arches.Upper)
                            {
                                // y is placed half of Depth plus half of BaseDepth (0.4 + 1 = 1.4
                                // units) inside the chosen y face.
                                transletPointText.y = yu_pos == -1 ? box.Min.y + 0.5 * genRibbon.Depth + 0.5 * genRibbon.BaseDepth : box.Max.y - 0.5 * genRibbon.Depth - 0.5 * genRibbon.BaseDepth;
                                // For the upper arch, a y flag of 1 gives −90° about x and a
                                // y-axis half turn; any other value gives +90° and no y turn. The
                                // lower arch derives se from the x flag, then replaces it with
                                // 180° unless the z flag is 1.
                                sa = yu_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
                                se = yu_pos == 1 ? Math.PI : 0;
                            }
                            else
                            {
                                transletPointText.y = yl_pos == -1 ? box.Min.y + 0.5 * genRibbon.Depth + 0.5 * genRibbon.BaseDepth : box.Max.y - 0.5 * genRibbon.Depth - 0.5 * genRibbon.BaseDepth;
                                sa = yl_pos == -1 ? -Math.PI / 2 : Math.PI / 2;
                                se = xl_pos == 1 ? Math.PI / 2 : xl_pos == 0 ? 0 : -Math.PI / 2;
                                se = zl_pos == 1 ? se : Math.PI;
                            }

                            // Angles are converted to degrees as in the other branches; sb was not
                            // set here and stays 0.
                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            // Rotation happens about the text's centre while it is still at the
                            // origin, then the translation moves it into place, so the pivot does
                            // not shift the final position.
                            g3.MeshTransforms.Rotate(text3DModel, textMeshBox.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, textMeshBox.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, textMeshBox.Center, qa);

                            g3.MeshTransforms.Translate(text3DModel, transletPointText);

                            // The placed text is stored in Text3DBase, and that stored mesh is
                            // what gets appended to the result.
                            Text3DBase = new g3.DMesh3(text3DModel, true);
                            editor.AppendMesh(Text3DBase);
                        }
                        else
                        {
                            // Non-centred, axis 1: the sample point sits BaseDepth inside the z
                            // face opposite the z flag's sign, with edge 0 when the x flag is 0,
                            // else 1.
                            if (arc == Tools.Arches.Upper)
                            {
                                g3.Vector3d aux = zu_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth);
                                int dir = xu_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                // Base length is 95% of the box depth when the z flag is 0,
                                // otherwise 95% of the box's x extent.
                                genRibbon.BaseLength = zu_pos == 0 ? box.Depth * 0.95 : box.Width * 0.95;
                            }
                            else
                            {
                                g3.Vector3d aux = zl_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth);
                                int dir = xl_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                genRibbon.BaseLength = zl_pos == 0 ? box.Depth * 0.95 : box.Width * 0.95;

                            }

                            // Valid spans set the glyph size to 1.1 × span ÷ character count, as
                            // on the other non-centred branches.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.1f * size;
                            }


                            // The base height is 70% of the box's y extent; a height of 20 gives
                            // 14.
                            genRibbon.BaseHeight = box.Height * 0.7;

                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());
                            g3.AxisAlignedBox3d text3Dbox = g3.BoundsUtil.Bounds(text3DModel);

                            // The text is recentred at the origin so the later translation equals
                            // its target position.
                            g3.Vector3d aux2 = -text3Dbox.Center;

                            g3.MeshTransforms.Translate(text3DModel, aux2);
                            text3Dbox = g3.BoundsUtil.Bounds(text3DModel);

                            if (arc == Tools.Arches.Upper)
                            {
                                if (xu_pos == 0)
                                {
                                    // The text face is made flush with a z or x face, using the
                                    // same half-box minus half-text-depth offset as axis 0.
                                    meshCenter.z = zu_pos == -1 ? meshCenter.z + 0.5 * box.Depth - 0.5 * text3Dbox.Depth : meshCenter.z - 0.5 * box.Depth + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.x = xu_pos == -1 ? meshCenter.x + 0.5 * box.Width - 0.5 * text3Dbox.Depth : meshCenter.x - 0.5 * box.Width + 0.5 * text3Dbox.Depth;
                                }
                                // The y centre is half the base height inside the y face chosen by
                                // the y flag; with box.Min.y 0 and base height 14, that gives 7.
                                meshCenter.y = yu_pos == -1 ? box.Min.y + (genRibbon.BaseHeight / 2) : box.Max.y - (genRibbon.BaseHeight / 2);

                                // An x flag of ±1 gives ±90° about y, a z flag of −1 overrides
                                // that with 180°, and a y flag of 1 adds 180° about z.
                                se = xu_pos == 1 ? Math.PI / 2 : xu_pos == -1 ? -Math.PI / 2 : 0;
                                se = zu_pos == -1 ? Math.PI : se;
                                sb = yu_pos == 1 ? Math.PI : sb;
                            }
                            else
                            {
                                if (xl_pos == 0)
                                {
                                    meshCenter.z = zl_pos == -1 ? meshCenter.z + 0.5 * box.Depth - 0.5 * text3Dbox.Depth : meshCenter.z - 0.5 * box.Depth + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.x = xl_pos == -1 ? meshCenter.x + 0.5 * box.Width - 0.5 * text3Dbox.Depth : meshCenter.x - 0.5 * box.Width + 0.5 * text3Dbox.Depth;
                                }
                                meshCenter.y = yl_pos == -1 ? box.Min.y + (genRibbon.BaseHeight / 2) : box.Max.y - (genRibbon.BaseHeight / 2);

                                se = xl_pos == 1 ? Math.PI / 2 : xl_pos == -1 ? -Math.PI / 2 : 0;
                                se = zl_pos == -1 ? Math.PI : se;
                                sb = yl_pos == 1 ? Math.PI : sb;
                            }

                            // Computed after meshCenter is final, so the translation carries the
                            // recentred text to the chosen spot.
                            transletPointText = meshCenter - text3Dbox.Center;

                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            // Same z, y, x rotation order about the text's own centre as
                            // elsewhere, before it is moved.
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qa);

                            // The translation comes after the rotations, so the rotation pivot
                            // stays at the origin-centred text.
                            g3.MeshTransforms.Translate(text3DModel, transletPointText);

                            // The placed text is kept in Text3DBase and then appended to the
                            // result.
                            Text3DBase = new g3.DMesh3(text3DModel, true);

                            editor.AppendMesh(Text3DBase);

                        }
                        break;

                    // Any other axis value: text sits on the min-z or max-z face chosen by the z
                    // flag.
                    default:
                        if (textPosition == MeshPosition.Centered)
                        {
                            if (arc == Tools.Arches.Upper)
                            {
                                // An x flag of 0 shifts a quarter of the height along y and
                                // measures with edge 0. Otherwise it shifts a quarter of the width
                                // along x and measures with edge 1.
                                if (xu_pos == 0)
                                {
                                    meshCenter.y = yu_pos == -1 ?  meshCenter.y + 0.25 * box.Height :  meshCenter.y - 0.25 * box.Height;
                                    // The sample point is inset BaseDepth from the chosen z face.
                                    var aux = zu_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.x = xu_pos == -1 ? meshCenter.x + 0.25 * box.Width : meshCenter.x - 0.25 * box.Width;
                                    var aux = zu_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }
                            }
                            else
                            {
                                if (xl_pos == 0)
                                {

                                    meshCenter.y = yl_pos == -1 ? meshCenter.y + 0.25 * box.Height : meshCenter.y - 0.25 * box.Height;
                                    var aux = zl_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth);
                                    distance = actual_width(mesh, aux, 0, ref minp, ref maxp);
                                }
                                else
                                {
                                    meshCenter.x = xl_pos == -1 ? meshCenter.x + 0.25 * box.Width : meshCenter.x - 0.25 * box.Width;
                                    var aux = zl_pos == -1 ? new g3.Vector3d(meshCenter.x, meshCenter.y, box.Min.z + genRibbon.BaseDepth) : new g3.Vector3d(meshCenter.x, meshCenter.y, box.Max.z - genRibbon.BaseDepth);
                                    distance = actual_width(mesh, aux, 1, ref minp, ref maxp);
                                }


                            }

                            // A valid span sets Size to 1.36 × span ÷ length and BaseLength to
                            // 1.05 × span, then recentres on the span midpoint.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.36f * size;

                                genRibbon.BaseLength = distance * 1.05;
                                meshCenter = g3.MathUtil.HalfPoint(minp, maxp);
                            }

                            // The mesh is generated after the size and base length are final.
                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());

                            g3.AxisAlignedBox3d text3DBox = g3.BoundsUtil.Bounds(text3DModel);
                            // This translation carries the text's box centre to meshCenter; only z
                            // is replaced next.
                            transletPointText = meshCenter - text3DBox.Center;

                            if (arc == Tools.Arches.Upper)
                            {
                                // z becomes Depth + BaseDepth (2.8 units) inside the min-z or
                                // max-z face.
                                transletPointText.z = zu_pos == -1 ? box.Min.z + genRibbon.Depth + genRibbon.BaseDepth : box.Max.z - genRibbon.Depth - genRibbon.BaseDepth;
                                // The x flag gives ±90° about z, a y flag of 1 overrides that with
                                // 180°, and a z flag of 1 adds a half turn about y.
                                sb = xu_pos == 1 ? Math.PI / 2 : xu_pos == 0 ? 0 : -Math.PI / 2;
                                sb = yu_pos == 1 ? Math.PI : sb;
                                se = zu_pos == 1 ? Math.PI : se;
                            }
                            else
                            {
                                transletPointText.z = zl_pos == -1 ? box.Min.z + genRibbon.Depth + genRibbon.BaseDepth : box.Max.z - genRibbon.Depth - genRibbon.BaseDepth;
                                sb = xl_pos == 1 ? Math.PI / 2 : xl_pos == 0 ? 0 : -Math.PI / 2;
                                sb = yl_pos == 1 ? Math.PI : sb;
                                se = zl_pos == 1 ? Math.PI : se;
                            }

                            // The text is moved first, and its bounds are refreshed so the
                            // rotations pivot about its placed centre.
                            g3.MeshTransforms.Translate(text3DModel, transletPointText);
                            text3DBox = g3.BoundsUtil.Bounds(text3DModel);

                            // Angles are converted from radians to degrees; sa stays 0 in this
                            // branch.
                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            g3.MeshTransforms.Rotate(text3DModel, text3DBox.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, text3DBox.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, text3DBox.Center, qa);


                        }
                        else
                        {
                            // Non-centred, z faces: the sample point sits BaseDepth inside the y
                            // face opposite the y flag's sign, with edge 0 when the x flag is 0,
                            // else 1.
                            if (arc == Tools.Arches.Upper)
                            {
                                g3.Vector3d aux = yu_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z);
                                int dir = xu_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                // Base length is 95% of the box height when the y flag is 0,
                                // otherwise 95% of its x extent.
                                genRibbon.BaseLength = yu_pos == 0 ? box.Height * 0.95 : box.Width * 0.95;
                            }
                            else
                            {
                                g3.Vector3d aux = yl_pos == -1 ? new g3.Vector3d(meshCenter.x, box.Max.y - genRibbon.BaseDepth, meshCenter.z) : new g3.Vector3d(meshCenter.x, box.Min.y + genRibbon.BaseDepth, meshCenter.z);
                                int dir = xl_pos == 0 ? 0 : 1;
                                distance = actual_width(mesh, aux, dir, ref minp, ref maxp);
                                genRibbon.BaseLength = yl_pos == 0 ? box.Height * 0.95 : box.Width * 0.95;

                            }



                            // Only spans over one unit that are not double.MaxValue resize the
                            // glyphs, at a factor of 1.1.
                            if (distance > 1 && distance != double.MaxValue)
                            {
                                size = (float)distance / text.Length;
                                genRibbon.Size = 1.1f * size;
                            }


                            // The base height is 70% of the box's z extent.
                            genRibbon.BaseHeight = box.Depth * 0.7;

                            text3DModel = new g3.DMesh3Splitteable(genRibbon.GetMesh());
                            // The text's depth from these bounds sets the flush offset below.
                            g3.AxisAlignedBox3d text3Dbox = g3.BoundsUtil.Bounds(text3DModel);


                            if (arc == Tools.Arches.Upper)
                            {
                                if (xu_pos == 0)
                                {
                                    // Flush offset along y or x: half the box extent minus half
                                    // the text depth from the centre, toward the side chosen by
                                    // the flag's sign.
                                    meshCenter.y = yu_pos == -1 ? meshCenter.y + 0.5 * box.Height - 0.5 * text3Dbox.Depth : meshCenter.y - 0.5 * box.Height + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.x = xu_pos == -1 ? meshCenter.x + 0.5 * box.Width - 0.5 * text3Dbox.Depth : meshCenter.x - 0.5 * box.Width + 0.5 * text3Dbox.Depth;
                                }
                                transletPointText = meshCenter - text3Dbox.Center;
                                // The z component becomes half the base height plus one unit
                                // inside the chosen z face; a box depth of 20 gives base height
                                // 14, so 8 units in.
                                transletPointText.z = zu_pos == -1 ? box.Min.z + (genRibbon.BaseHeight / 2) + 1 : box.Max.z - (genRibbon.BaseHeight / 2) - 1;

                                // The x flag gives ∓90° about z, a y flag of 1 overrides that with
                                // 180°, sa is −90° or +90° from the y flag, and a z flag of 1 adds
                                // a half turn about y.
                                sb = xu_pos == 1 ? -Math.PI / 2 : xu_pos == -1 ? Math.PI / 2 : 0;
                                sb = yu_pos == 1 ? Math.PI : sb;
                                sa = yu_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
                                se = zu_pos == 1 ? Math.PI : se;
                            }
                            else
                            {
                                if (xl_pos == 0)
                                {
                                    meshCenter.y = yl_pos == -1 ? meshCenter.y + 0.5 * box.Height - 0.5 * text3Dbox.Depth : meshCenter.y - 0.5 * box.Height + 0.5 * text3Dbox.Depth;
                                }
                                else
                                {
                                    meshCenter.x = xl_pos == -1 ? meshCenter.x + 0.5 * box.Width - 0.5 * text3Dbox.Depth : meshCenter.x - 0.5 * box.Width + 0.5 * text3Dbox.Depth;
                                }
                                transletPointText = meshCenter - text3Dbox.Center;
                                transletPointText.z = zl_pos == -1 ? box.Min.z + (genRibbon.BaseHeight / 2) + 1 : box.Max.z - (genRibbon.BaseHeight / 2) - 1;

                                sb = xl_pos == 1 ? -Math.PI / 2 : xl_pos == -1 ? Math.PI / 2 : 0;
                                sb = yl_pos == 1 ? Math.PI : sb;
                                sa = yl_pos == 1 ? -Math.PI / 2 : Math.PI / 2;
                                se = zl_pos == 1 ? Math.PI : se;
                            }


                            // The text is translated, then its bounds are refreshed so rotations
                            // keep its placed centre fixed.
                            g3.MeshTransforms.Translate(text3DModel, transletPointText);
                            text3Dbox = g3.BoundsUtil.Bounds(text3DModel);

                            qa = new g3.Quaterniond(new g3.Vector3d(1, 0, 0), 180 * sa / Math.PI);
                            qe = new g3.Quaterniond(new g3.Vector3d(0, 1, 0), 180 * se / Math.PI);
                            qb = new g3.Quaterniond(new g3.Vector3d(0, 0, 1), 180 * sb / Math.PI);

                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qb);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qe);
                            g3.MeshTransforms.Rotate(text3DModel, text3Dbox.Center, qa);

                            // The placed text is stored in Text3DBase and appended to the result.
                            Text3DBase = new g3.DMesh3(text3DModel, true);
                            editor.AppendMesh(text3DModel);

                        }
                        break;
                }
            }

            // The result wraps meshResult, which holds the input mesh plus any text that was
            // appended.
            return new g3.DMesh3Splitteable(meshResult);
        }

        /// <summary>
        /// Measures a span through model along one axis from point p: edge 2 uses z, edge 1 uses y,
        /// and any other value uses x. The value minimal_distance returns is passed back unchanged,
        /// along with the points it writes into p1 and p2. Callers treat double.MaxValue, or
        /// anything at or below one unit, as no usable span.
        /// </summary>
        private double actual_width(g3.DMesh3Splitteable model, g3.Vector3d p, int edge, ref g3.Vector3d p1, ref g3.Vector3d p2)
        {
            g3.Vector3d p3, p4;
            List<g3.Vector3d> pointsHit_p3 = new List<g3.Vector3d>();
            List<g3.Vector3d> pointsHit_p4 = new List<g3.Vector3d>();

            double minDistance = 0;

            // Each segment reaches 1000 units from p in opposite directions, so only surfaces
            // within that reach along the axis can contribute hits.
            switch (edge)
            {
                case 2:
                    p3 = new g3.Vector3d(p.x, p.y, p.z + 1000);
                    p4 = new g3.Vector3d(p.x, p.y, p.z - 1000);
                    break;
                case 1:
                    p3 = new g3.Vector3d(p.x, p.y + 1000, p.z);
                    p4 = new g3.Vector3d(p.x, p.y - 1000, p.z);
                    break;
                default:
                    p3 = new g3.Vector3d(p.x + 1000, p.y, p.z);
                    p4 = new g3.Vector3d(p.x - 1000, p.y, p.z);
                    break;
            }

            // Both segments start at p, so the two hit lists cover the two opposite directions
            // from the same point; the returned counts are not used.
            int hit1 = g3.MeshUtil.FindAllIntersections(model, p, p3, ref pointsHit_p3);
            int hit2 = g3.MeshUtil.FindAllIntersections(model, p, p4, ref pointsHit_p4);
            // minimal_distance receives both hit lists and writes the span's end points into p1
            // and p2, which callers average with HalfPoint to recentre the text.
            minDistance = minimal_distance(pointsHit_p3, pointsHit_p4, ref p1, ref p2);

            return minDistance;
        }
    }
}

/*
 * Helpers for the partial MainModel class that work on tooth meshes and aligner transforms.
 * getIndexForMarkInTooth casts a ray through a tooth's bounding box and returns the vertex index
 * found by MeshUtil. growLoops extrudes closed point loops into strip meshes, and Hollow adds an
 * inward offset shell to a mesh. The getTransformation methods decompose a tooth's aligner matrix
 * and scale its parts by a weight and a distance falloff. transformDMesh3, TransformVertex and
 * GetDividedTransform3DGroup move vertices or blend two WPF transforms. Most of them read the
 * shared Teeth dictionary by object id. The ray code also reads the shared axis and arch sign
 * fields, which GetMeshPosition must have set first.
 */
using GarroLix.Extensions;
using GarroLix.Modeling;
using GarroLix.Tools;
using g3;
using geometry3Sharp;
using geometry3Sharp.math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Point3D = System.Windows.Media.Media3D.Point3D;


namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Returns the vertex index that MeshUtil.NearVertexRayIntersections reports for a ray
        /// through the tooth's bounding box. It returns -1 when the mesh position cannot be found.
        /// The branches only choose the ray's start and end points. The arch, the axis field and
        /// the signs of the xu/yu/zu (upper) or xl/yl/zl (lower) fields pick where the start point
        /// sits inside the box, and getToothPosition picks which way the ray runs.
        /// </summary>
        private int getIndexForMarkInTooth(string objectId)
        {
            int result = -1;

            // The sign fields read below are only valid after GetMeshPosition succeeds, so it runs
            // lazily once and caches its success in PositionFounded. While it keeps failing, every
            // call retries it and returns -1.
            if (!PositionFounded) PositionFounded = GetMeshPosition();

            if (PositionFounded)
            {

                Vector3d rayStart;
                Vector3d rayEnd;

                // The box is taken from the tooth model's current vertices. All start points are
                // the box center shifted by a fraction of the box's Depth or Height.
                AxisAlignedBox3d bounds = BoundsUtil.Bounds(Teeth[objectId].Model);
                // axis 0 and 1 have their own branches. Any other value falls to default, so the
                // switch always assigns both rayStart and rayEnd before the intersection call.
                switch (axis)
                {
                    // For axis 0, if the arch's y sign is zero, the start is shifted along z and
                    // the ray runs along y. Otherwise the start is shifted along y and the ray
                    // runs along z.
                    case 0:
                        // Upper teeth read the xu/yu/zu fields and every other arch reads
                        // xl/yl/zl. Each side tests getToothPosition against its own literal 0 or
                        // 1.
                        if (Teeth[objectId].Arch == Tools.Arches.Upper)
                        {
                            // Only exactly zero counts here. Any negative value goes to the else
                            // branch, as a positive one does.
                            if (yu_pos == 0)
                            {
                                // The z sign decides whether the start moves up or down z by a
                                // quarter of the box depth.
                                if (zu_pos > 0)
                                {

                                    // Example: center z 5 and Depth 8 give a start z of 7. The end
                                    // keeps the start's x and z and only swaps y for ±1000.
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y, bounds.Center.z + bounds.Depth / 4);
                                    // The end point is an absolute coordinate of +1000 or -1000,
                                    // not an offset from the start, so the segment only crosses
                                    // the model while the model lies between those values.
                                    if (xu_pos > 0)
                                    {
                                        // With xu_pos > 0, position 1 sends the ray toward y =
                                        // +1000. Position 0, or any other value, sends it toward y
                                        // = -1000.
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }

                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y, bounds.Center.z - bounds.Depth / 4);
                                    if (xu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                // Here the y sign is nonzero, so the start moves along y by
                                // Depth/4 of the box, not Height, and the ray runs along z.
                                if (yu_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Depth / 4, bounds.Center.z);
                                    if (xu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Depth / 4, bounds.Center.z);
                                    if (xu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Lower arch, same layout as the upper branch but with the xl/yl/zl
                            // fields. The getToothPosition tests are written against the opposite
                            // literal. For positions 0 and 1 this gives the same directions as the
                            // upper arch with the same signs. Any other position value gives the
                            // opposite direction.
                            if (yl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y, bounds.Center.z + bounds.Depth / 4);
                                    if (xl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                }
                                else
                                {
                                    // A non-positive zl_pos, including zero, moves the start down
                                    // z by a quarter depth.
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y, bounds.Center.z - bounds.Depth / 4);
                                    if (xl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                // Nonzero yl_pos: the start shifts along y by ±Depth/4 and the ray
                                // runs along z toward ±1000.
                                if (yl_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Depth / 4, bounds.Center.z);
                                    if (xl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Depth / 4, bounds.Center.z);
                                    if (xl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                }
                            }
                        }
                        break;
                    // For axis 1 the start is pushed in two directions at once: by Height/12 on y
                    // against the y sign, and by Depth/6 on z or x. The ray then runs along x or
                    // z.
                    case 1:
                        if (Teeth[objectId].Arch == Tools.Arches.Upper)
                        {
                            // When the x sign is zero the ray runs along x. Otherwise it runs
                            // along z from a start shifted on x.
                            if (xu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {

                                    if (yu_pos > 0)
                                    {
                                        // Example: center (0, 10, 0), Height 12 and Depth 6 give a
                                        // start of (0, 9, 1). A positive y sign lowers y and a
                                        // positive z sign raises z.
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Height / 12, bounds.Center.z + bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Height / 12, bounds.Center.z + bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                }
                                else
                                {
                                    if (yu_pos > 0)
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Height / 12, bounds.Center.z - bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Height / 12, bounds.Center.z - bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                // Nonzero x sign: the start moves by ±Depth/6 on x, following the
                                // x sign, and by Height/12 on y, following the y sign. The ray
                                // runs along z.
                                if (xu_pos > 0)
                                {
                                    if (yu_pos > 0)
                                    {
                                        // Unlike the x == 0 branch above, y is shifted with the
                                        // sign of yu_pos here, not against it.
                                        rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 6, bounds.Center.y + bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 6, bounds.Center.y - bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                }
                                else
                                {
                                    if (yu_pos > 0)
                                    {
                                        rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 6, bounds.Center.y + bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 6, bounds.Center.y - bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Lower arch for axis 1. The start offsets mirror the upper arch's,
                            // except in the x-nonzero branch below, where y shifts against yl_pos
                            // instead of with it.
                            if (xl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {

                                    if (yl_pos > 0)
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Height / 12, bounds.Center.z + bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Height / 12, bounds.Center.z + bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                }
                                else
                                {
                                    if (yl_pos > 0)
                                    {
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Height / 12, bounds.Center.z - bounds.Depth / 6);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        // Unlike its three siblings in this x == 0 block, this
                                        // start point moves by Depth/4 on z, not Depth/6.
                                        rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Height / 12, bounds.Center.z - bounds.Depth / 4);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                // Nonzero xl_pos: the start shifts ±Depth/6 on x and Height/12 on
                                // y, and the ray runs along z.
                                if (xl_pos > 0)
                                {
                                    if (yl_pos > 0)
                                    {
                                        // With yl_pos > 0 the y shift is negative, the opposite of
                                        // the matching upper-arch branch.
                                        rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 6, bounds.Center.y - bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                    else
                                    {
                                        rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 6, bounds.Center.y + bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                }
                                else
                                {
                                    if (yl_pos > 0)
                                    {
                                        rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 6, bounds.Center.y - bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                    }
                                    else
                                    {
                                        // This start point differs from the one in the yl_pos >
                                        // 0 branch above only in the +Height/12 on y.
                                        rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 6, bounds.Center.y + bounds.Height / 12, bounds.Center.z);
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, rayStart.y, -1000);
                                        else rayEnd = new Vector3d(rayStart.x, rayStart.y, 1000);
                                    }
                                }
                            }
                        }
                        break;
                    // Any axis value other than 0 or 1 lands here. With a zero x sign the start
                    // moves along y and the ray runs along x. Otherwise the start moves along x
                    // and the ray runs along y. The z sign picks the direction.
                    default:
                        if (Teeth[objectId].Arch == Tools.Arches.Upper)
                        {
                            // Zero x sign: the ray runs along x, and its direction comes from the
                            // z sign together with the tooth position.
                            if (xu_pos == 0)
                            {
                                if (yu_pos > 0)
                                {
                                    // The y shift uses a quarter of the box Depth, as in the axis
                                    // 0 branches.
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Depth / 4, bounds.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Depth / 4, bounds.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                // Nonzero x sign: the start moves ±Depth/4 on x with that sign,
                                // and the ray runs along y.
                                if (xu_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 4, bounds.Center.y, bounds.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 4, bounds.Center.y, bounds.Center.z);
                                    if (zu_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Lower arch for the default axis. Same layout as the upper one, with
                            // the getToothPosition literal swapped in each test.
                            if (xl_pos == 0)
                            {
                                if (yl_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y + bounds.Depth / 4, bounds.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x, bounds.Center.y - bounds.Depth / 4, bounds.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(-1000, rayStart.y, rayStart.z);
                                        else rayEnd = new Vector3d(1000, rayStart.y, rayStart.z);
                                    }
                                }
                            }
                            else
                            {
                                if (xl_pos > 0)
                                {
                                    rayStart = new Vector3d(bounds.Center.x + bounds.Depth / 4, bounds.Center.y, bounds.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 0) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                }
                                else
                                {
                                    rayStart = new Vector3d(bounds.Center.x - bounds.Depth / 4, bounds.Center.y, bounds.Center.z);
                                    if (zl_pos > 0)
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                    }
                                    else
                                    {
                                        if (getToothPosition(objectId) == 1) rayEnd = new Vector3d(rayStart.x, -1000, rayStart.z);
                                        else rayEnd = new Vector3d(rayStart.x, 1000, rayStart.z);
                                    }
                                }
                            }
                        }
                        break;
                }
                // The ray is given as a start and end segment on the tooth model. The returned
                // index is passed straight through as the result.
                result = MeshUtil.NearVertexRayIntersections(Teeth[objectId].Model, rayStart, rayEnd);
            }
            // This is -1 only when GetMeshPosition failed. Otherwise it is whatever the
            // intersection helper returned.
            return result;
        }

        /// <summary>
        /// Builds a triangle-strip wall for each closed loop by pairing every loop vertex with a
        /// copy moved by height along one axis. axis 0 means x, axis 1 means y and any other value
        /// means z. Only the matching sign argument is read, and only a value of exactly -1 flips
        /// the height negative. Any other value, including 0, keeps it positive.
        /// </summary>
        private DMesh3 growLoops(List<List<Vector3d>> loops, double height, int x, int y, int z, int axis)
        {
            // This mesh is filled only at the end, from the flat points and triangles lists.
            DMesh3 model = new DMesh3(true);
            List<Vector3d> points = new List<Vector3d>();
            // Holds flat index triples into points, three entries per triangle.
            List<int> triangles = new List<int>();

            int cont, ind, a, b;
            Vector3d value, transform, third;

            switch (axis)
            {
                // For axis 1 the offset copies sit height above or below each vertex on y.
                case 1:
                    height = y == -1 ? - height : height;
                    cont = 0;
                    foreach (List<Vector3d> loop in loops)
                    {
                        // Each loop's vertices start at this index in points, so triangle indices
                        // of later loops do not overlap earlier ones.
                        int firstIndex = points.Count;
                        //SO oriented loops
                        for (int i = 0; i <= loop.Count; i++)
                        {
                            // i runs one step past the last vertex, and the modulo wraps back to
                            // vertex 0 so the strip closes. An empty loop gives i % 0, which
                            // throws DivideByZeroException.
                            Vector3d result = loop[i % loop.Count];//get the initial loop


                                // Each visited vertex adds two points: the original at firstIndex
                                // + 2i and its offset copy at firstIndex + 2i + 1. A loop of n
                                // vertices adds 2(n + 1) points.
                                points.Add(new Vector3d(result.x, result.y, result.z));//initial vertex
                                                                                       //Offset vertex
                                points.Add(new Vector3d(result.x, result.y + height, result.z));//generating offset vertex

                            // Triangles join column i to column i + 1, so the closing column only
                            // supplies points and no triangles of its own.
                            if (i < loop.Count)//this is just one less time than vertex count
                            {
                                // cont counts loops, so even and odd loops get opposite winding
                                // and their faces point the opposite way.
                                if (cont % 2 == 0)
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    // Example: a first loop of 3 vertices at firstIndex 0 gives
                                    // the triangles (0,1,2) and (1,3,2) for i = 0, then (2,3,4)
                                    // and (3,5,4) for i = 1.
                                    triangles.Add(firstIndex + i * 2 + 1);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex
                                }
                                else
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    // Odd loops swap the last two indices of each triangle, giving
                                    // (0,2,1) and (1,2,3) for i = 0, which reverses the face
                                    // orientation.
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 1);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//third vertex
                                }
                            }
                        }

                        cont++;
                    }
                    break;
                // Same strip building as axis 1, but the offset copy is moved along x and the sign
                // comes from the x argument.
                case 0:
                    height = x == -1 ? -height : height;
                    cont = 0;
                    foreach (List<Vector3d> loop in loops)
                    {
                        int firstIndex = points.Count;
                        //SO oriented loops
                        for (int i = 0; i <= loop.Count; i++)
                        {
                            Vector3d result = loop[i % loop.Count];//get the initial loop


                            // Example: with height 2 and x = -1, vertex (1,1,1) adds (1,1,1) and
                            // (-1,1,1).
                            points.Add(new Vector3d(result.x, result.y, result.z));//initial vertex
                                                                                   //Offset vertex
                            points.Add(new Vector3d(result.x + height, result.y, result.z));//generating offset vertex

                            if (i < loop.Count)//this is just one less time than vertex count
                            {
                                if (cont % 2 == 0)
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 1);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex
                                }
                                else
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 1);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//third vertex
                                }
                            }
                        }

                        cont++;
                    }
                    break;
                // Any axis other than 0 or 1 extrudes along z, with the sign from the z argument.
                default:
                    height = z == -1 ? - height : height;
                    cont = 0;
                    foreach (List<Vector3d> loop in loops)
                    {
                        int firstIndex = points.Count;
                        //SO oriented loops
                        for (int i = 0; i <= loop.Count; i++)
                        {
                            Vector3d result = loop[i % loop.Count];//get the initial loop


                            // Example: with height 3 and z = 1, vertex (0,0,5) adds (0,0,5) and
                            // (0,0,8).
                            points.Add(new Vector3d(result.x, result.y, result.z));//initial vertex
                                                                                   //Offset vertex
                            points.Add(new Vector3d(result.x, result.y, result.z + height));//generating offset vertex

                            if (i < loop.Count)//this is just one less time than vertex count
                            {
                                if (cont % 2 == 0)
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 1);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//third vertex
                                }
                                else
                                {
                                    //add first triangle
                                    triangles.Add(firstIndex + i * 2);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 1);//third vertex

                                    //add second triangle
                                    triangles.Add(firstIndex + i * 2 + 1);//first vertex
                                    triangles.Add(firstIndex + i * 2 + 2);//second vertex
                                    triangles.Add(firstIndex + i * 2 + 3);//third vertex
                                }
                            }
                        }

                        cont++;
                    }
                    break;
            }

            //Generate triangles
            int count = triangles.Count / 3;
            // Every triangle gets three freshly appended vertices, so no vertex is shared between
            // triangles. A 3-vertex loop gives 6 triangles and 18 mesh vertices, and the result is
            // a triangle soup with no vertex connectivity.
            for (int i = 0; i < count; i++)
            {
                ind = triangles[3 * i];
                a = triangles[3 * i + 1];
                b = triangles[3 * i + 2];

                // The points are copied into new vectors before being appended.
                value = new Vector3d(points[ind].x, points[ind].y, points[ind].z);
                transform = new Vector3d(points[a].x, points[a].y, points[a].z);
                third = new Vector3d(points[b].x, points[b].y, points[b].z);
                    // The loop variables are reused to hold the new mesh vertex ids returned by
                    // AppendVertex.
                    ind = model.AppendVertex(value);
                    a = model.AppendVertex(transform);
                    b = model.AppendVertex(third);
                model.AppendTriangle(ind, a, b);
            }

            return model;
        }

        /// <summary>
        /// Returns a copy of the model with a second, inward-facing shell appended, so the result
        /// is a hollow solid with a wall about offset thick. The input model itself is not edited.
        /// </summary>
        private DMesh3Splitteable Hollow(DMesh3Splitteable model, double offset = 2)
        {
            DMesh3Splitteable mesh = new DMesh3Splitteable(model);
            // The mesh is turned into a bounded implicit function on a 128 grid. offset is passed
            // to the helper as well.
            BoundedImplicitFunction3d inner = meshToImplicitF(mesh, 128, offset);

            // ImplicitOffset3d shifts the implicit's level set by -offset, and the surface at that
            // shifted level is meshed, again at resolution 128.
            DMesh3 outer = generateMeshF(new ImplicitOffset3d()
            {
                A = inner,
                Offset = -offset
            }, 128);

            // Flipping the triangle winding makes the offset shell face inward, so it reads as the
            // inside wall of the hollow solid.
            outer.ReverseOrientation(true);

            MeshEditor editor = new MeshEditor(mesh);
            // The inner shell goes into its own new triangle group, which keeps it separable from
            // the original surface triangles.
            editor.AppendMesh(outer, outer.AllocateTriangleGroup());
            return new DMesh3Splitteable(editor.Mesh, true);
        }

        /// <summary>
        /// Brute-force closest pair between two point lists: every pair is checked, so the cost is
        /// l1.Count × l2.Count distance calls. p1 and p2 receive the closest points. If two pairs
        /// are equally close, the strict &lt; keeps the first one found. If either list is empty
        /// the result is Double.MaxValue and p1 and p2 keep their incoming values.
        /// </summary>
        private double minimal_distance(List<Vector3d> l1, List<Vector3d> l2, ref Vector3d p1, ref Vector3d p2)
        {
            double result;
            double res = Double.MaxValue;
            for (int i = 0; i < l1.Count; i++)
            {
                for (int j = 0; j < l2.Count; j++)
                {
                    result = l1[i].Distance(l2[j]);
                    if (result < res)
                    {
                        res = result;
                        p1 = l1[i];
                        p2 = l2[j];
                    }
                }
            }
            return res;

        }

        /// <summary>
        /// Blends the aligner transforms of the teeth under several gum points. Each tooth's
        /// rotation, translation and scale are weighted by weigth times a distance falloff, summed,
        /// and divided by the number of gum points.
        /// </summary>
        private void getTransformationMean(int aligner, List<GumPoint> gpoints, double weigth, out Vector3d rotation, out Vector3d translation, out Vector3d scale)
        {
            // Sorts the caller's list in place, using GumPoint's own ordering.
            gpoints.Sort();
            Vector3d t, r, s;
            t = r = s = Vector3d.Zero;
            // The divisor is the full point count, including points skipped below for an identity
            // matrix or a failed decomposition. A skipped point still lowers the average.
            int count = gpoints.Count;
            foreach (GumPoint p in gpoints)
            {
                Matrix4f m = Teeth[p.ToothObjectId].GetAlignerTransform(aligner);
                // An identity aligner transform adds nothing to the sums.
                if (!m.isIdentity())
                {
                    bool ok = m.DecomposeMatrix(out Vector3d rotatex, out Vector3d translate, out Vector3d scalex);

                    if (ok)
                    {
                        // The falloff is (1 - d²/36)³. d = 0 gives 1, d = 3 gives 0.75³ ≈ 0.42 and
                        // d = 6 gives 0. Beyond a distance of 6 the cubed base is negative, so the
                        // contribution changes sign.
                        double f = 1 * Math.Pow(1 - (Math.Pow(p.Distance, 2) / Math.Pow(6, 2)), 3);

                        r += weigth * f * rotatex;
                        t += weigth * f * translate;
                        s += weigth * f * scalex;
                    }
                }
            }
            // With an empty list the outputs are zero vectors rather than a division by zero.
            if (count != 0)
            {
                rotation = new Vector3d(r.x / count, r.y / count, r.z / count);
                translation = new Vector3d(t.x / count, t.y / count, t.z / count);
                scale = new Vector3d(s.x / count, s.y / count, s.z / count);
            }
            else
            {
                scale = rotation = translation = Vector3d.Zero;
            }

        }

        /// <summary>
        /// Returns the first tooth of the given arch whose TagTransform is not the identity, in the
        /// dictionary's enumeration order. If there is none it returns the default value.
        /// </summary>
        public Tooth GetToothForTagTransform(Arches arch)
        {
            return Teeth.Values.FirstOrDefault(p => p.Arch == arch && !p.TagTransform.isIdentity());
        }

        /// <summary>
        /// Single-point version of the blend. It decomposes the tooth's aligner transform and
        /// scales each part by weigth times a distance falloff. Unlike getTransformationMean, it
        /// does not skip identity matrices, and it does not divide by a count.
        /// </summary>
        private void getTransformation(int aligner, GumPoint gpoint, double weigth, out Vector3d rotation, out Vector3d translation, out Vector3d scale)
        {
            Vector3d t, r, s;
            Matrix4f m = Teeth[gpoint.ToothObjectId].GetAlignerTransform(aligner);
            bool ok = m.DecomposeMatrix(out r, out t, out s);
            if (ok)
            {
                // Points nearer than 0.5 get the full factor 1, and farther points use the same (1
                // - d²/36)³ curve. d = 0.5 would give about 0.979, so the curve steps slightly at
                // that edge.
                double f = gpoint.Distance < 0.5 ? 1 : Math.Pow(1 - (Math.Pow(gpoint.Distance, 2) / Math.Pow(6, 2)), 3);

                rotation = weigth * new Vector3d(f * r);
                translation = weigth * new Vector3d(f * t);
                scale = weigth * new Vector3d(f * s);
            }
            else
            {
                // If the decomposition fails, all three outputs are zero, so callers that add the
                // results get no change.
                scale = rotation = translation = Vector3d.Zero;
            }
        }

        /// <summary>
        /// Same as getTransformation but without the distance falloff: each decomposed part is
        /// scaled only by weigth.
        /// </summary>
        private void _getTransformation(int aligner, GumPoint gpoint, double weigth, out Vector3d rotation, out Vector3d translation, out Vector3d scale)
        {
            Vector3d t, r, s;
            Matrix4f m = Teeth[gpoint.ToothObjectId].GetAlignerTransform(aligner);
            bool ok = m.DecomposeMatrix(out r, out t, out s);
            if (ok)
            {

                rotation = weigth * new Vector3d(r);
                translation = weigth * new Vector3d(t);
                scale = weigth * new Vector3d(s);
            }
            else
            {
                scale = rotation = translation = Vector3d.Zero;
            }
        }

        /// <summary>
        /// Rotates and translates every vertex of the mesh in place. The three rotations and the
        /// translation are combined into one matrix, copied into a WPF Matrix3D, and applied
        /// through MatrixTransform3D.
        /// </summary>
        private void transformDMesh3(DMesh3 mesh, Vector3d rotation, Vector3d translation)
        {
            // Each rotation value is passed, cast to float, as an angle about one coordinate axis.
            // Precision beyond float is lost.
            Matrix4f mr1 = MatrixTransform.rotate((float)rotation.x, Vector3f.AxisX);
            Matrix4f mr2 = MatrixTransform.rotate((float)rotation.y, Vector3f.AxisY);
            Matrix4f mr3 = MatrixTransform.rotate((float)rotation.z, Vector3f.AxisZ);
            Matrix4f mt = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)translation);

            // The product order fixes the result: swapping these factors gives a different
            // transform whenever the rotations do not commute or the translation is rotated.
            Matrix4f m = mr1 * mr2 * mr3 * mt;

            // The Matrix3D constructor takes its 16 values row by row, and its fourth row is
            // OffsetX, OffsetY, OffsetZ and M44. So m[3,0..2] become the WPF translation, and the
            // translation takes effect only if m keeps it in that row.
            System.Windows.Media.Media3D.Matrix3D matrix = new System.Windows.Media.Media3D.Matrix3D(
                m[0, 0], m[0, 1], m[0, 2], m[0, 3],
                m[1, 0], m[1, 1], m[1, 2], m[1, 3],
                m[2, 0], m[2, 1], m[2, 2], m[2, 3],
                m[3, 0], m[3, 1], m[3, 2], m[3, 3]);

            System.Windows.Media.Media3D.MatrixTransform3D trans = new System.Windows.Media.Media3D.MatrixTransform3D(matrix);

            // Indices 0 to VertexCount - 1 are visited, and each vertex is read, transformed and
            // written back.
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                Vector3d v = mesh.GetVertex(i);
                Point3D p_transformed = trans.Transform(new Point3D(v.x, v.y, v.z));
                mesh.SetVertex(i, new Vector3d(p_transformed.X, p_transformed.Y, p_transformed.Z));
            }

        }


        /// <summary>
        /// Applies a WPF matrix to one vertex by building a MatrixTransform3D for that call, and
        /// returns a new vector. The input vector is not changed.
        /// </summary>
        private Vector3d TransformVertex(Vector3d v, System.Windows.Media.Media3D.Matrix3D matrix)
        {
            Point3D p_original = new Point3D(v.x, v.y, v.z);
            System.Windows.Media.Media3D.MatrixTransform3D transform = new System.Windows.Media.Media3D.MatrixTransform3D(matrix);

            Point3D p_transformed = transform.Transform(p_original);

            return new Vector3d(p_transformed.X, p_transformed.Y, p_transformed.Z);
        }

        /// <summary>
        /// Linear interpolation between v1 and v2 at step di out of dt. For v1 = 0, v2 = 10, dt = 4
        /// and di = 1 it returns 2.5. di = 0 gives v1 and di = dt gives v2. A dt of 0 gives
        /// infinity or NaN through double division, without throwing.
        /// </summary>
        private double PageDouble(double v1, double v2, double dt, double di)
        {
            return ((v2 - v1) / dt) * di + v1;
        }

        /// <summary>
        /// Builds a transform part of the way from t1 to t2 by interpolating each of the 16 matrix
        /// elements separately with PageDouble. This is element-wise blending, so midway matrices
        /// between two rotations are generally not pure rotations.
        /// </summary>
        private System.Windows.Media.Media3D.Transform3D GetDividedTransform3DGroup(
                    System.Windows.Media.Media3D.Transform3D t1,
                    System.Windows.Media.Media3D.Transform3D t2,
                    double totalSections,
                    double section)
        {
            System.Windows.Media.Media3D.MatrixTransform3D res = new System.Windows.Media.Media3D.MatrixTransform3D();

            System.Windows.Media.Media3D.Matrix3D m = new System.Windows.Media.Media3D.Matrix3D();

            // temp refers to the same object as res, so setting temp.Matrix below sets the matrix
            // of the returned transform.
            System.Windows.Media.Media3D.MatrixTransform3D temp = res;

            // Matrix3D is a struct, so each element is set on the local copy m before the whole
            // matrix is stored once at the end.
            m.OffsetX = PageDouble(t1.Value.OffsetX, t2.Value.OffsetX, totalSections, section);
            m.OffsetY = PageDouble(t1.Value.OffsetY, t2.Value.OffsetY, totalSections, section);
            m.OffsetZ = PageDouble(t1.Value.OffsetZ, t2.Value.OffsetZ, totalSections, section);

            m.M11 = PageDouble(t1.Value.M11, t2.Value.M11, totalSections, section);
            m.M12 = PageDouble(t1.Value.M12, t2.Value.M12, totalSections, section);
            m.M13 = PageDouble(t1.Value.M13, t2.Value.M13, totalSections, section);
            m.M14 = PageDouble(t1.Value.M14, t2.Value.M14, totalSections, section);

            m.M21 = PageDouble(t1.Value.M21, t2.Value.M21, totalSections, section);
            m.M22 = PageDouble(t1.Value.M22, t2.Value.M22, totalSections, section);
            m.M23 = PageDouble(t1.Value.M23, t2.Value.M23, totalSections, section);
            m.M24 = PageDouble(t1.Value.M24, t2.Value.M24, totalSections, section);

            m.M31 = PageDouble(t1.Value.M31, t2.Value.M31, totalSections, section);
            m.M32 = PageDouble(t1.Value.M32, t2.Value.M32, totalSections, section);
            m.M33 = PageDouble(t1.Value.M33, t2.Value.M33, totalSections, section);
            m.M34 = PageDouble(t1.Value.M34, t2.Value.M34, totalSections, section);

            // Together with the offsets and the M1x–M3x rows set above, this assigns all 16
            // elements. None of the default identity values survive.
            m.M44 = PageDouble(t1.Value.M44, t2.Value.M44, totalSections, section);

            temp.Matrix = m;

            return res;
        }
    }
}

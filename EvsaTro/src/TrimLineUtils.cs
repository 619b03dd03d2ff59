/*
 * Computes trim-line points and their inward-facing normals on an aligner mesh. For each point, a
 * normal is sampled from the mesh near it and rotated by an angle. That angle comes from the arch,
 * the section and the normal's angle to its projection on the XZ plane, measured in degrees. The
 * rotated normal is then normalized and negated. _create_trim_points_by_section builds a new list:
 * it snaps each input point to the mesh and takes the section of the last trim point whose rounded
 * position matches. _update_vectors_by_section instead rewrites each PointData's Vector in place
 * through _update_point_normal, using that point's own Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix.Revision;
using GarroLix.Tools;
using g3;

namespace EvsaTro
{
    /// <summary>
    /// The class has no fields, so each result depends only on the arguments and on the mesh
    /// queries made through them.
    /// </summary>
    public static class TrimLineUtils
    {
        /// <summary>
        /// Tilts normal v about axis by a section-specific angle: 20° for section 0 and 45° for
        /// section 2. Other sections return v unchanged.
        /// </summary>
        public static Vector3d _update_point_normal(int section, Vector3d v, Vector3d axis, Arches arch, double xz)
        {
            // p starts as v, so an arch other than Lower or Upper, or a section other than 0 or 2,
            // falls through and returns v itself.
            Vector3d p = v;
            // The lower and upper branches share the 20 and 45 degree bases and differ only in
            // which sign of v.y gets the positive tilt.
            if (arch == Arches.Lower)
            {
                if (section == 0)
                {
                    // deg is the signed tilt in degrees, and xz shifts it away from the base; on
                    // the lower arch with v.y<=0 and xz=5, the tilt is 20+5=25 degrees.
                    double deg = 0;
                    // A v.y of exactly zero counts as non-positive and takes the else branch.
                    if (v.y > 0)
                    {
                        // Whether xz is added or subtracted depends on the sign of v.y, and the
                        // lower and upper arches mirror each other. For example, on the lower arch
                        // with v.y>0 and xz=5, deg=-15.
                        deg = -1 * (20 - xz);
                    }
                    else
                    {
                        deg = 20 + xz;
                    }
                    // Degrees are converted to radians before the sine and cosine are taken.
                    double angle = deg * Math.PI / 180;
                    double s = Math.Sin(angle);
                    double c = Math.Cos(angle);
                    // This is Rodrigues' rotation matrix. It expects axis to be unit length, or
                    // the result is scaled and skewed.
                    Matrix3d rotationMatrix = new Matrix3d(
                        new Vector3d(c + axis.x * axis.x * (1 - c), axis.x * axis.y * (1 - c) - axis.z * s, axis.x * axis.z * (1 - c) + axis.y * s),
                        new Vector3d(axis.y * axis.x * (1 - c) + axis.z * s, c + axis.y * axis.y * (1 - c), axis.y * axis.z * (1 - c) - axis.x * s),
                        new Vector3d(axis.z * axis.x * (1 - c) - axis.y * s, axis.z * axis.y * (1 - c) + axis.x * s, c + axis.z * axis.z * (1 - c)), true);
                    // Multiplying by the matrix rotates v by angle about axis; the one caller
                    // shown normalizes the result afterwards.
                    p = rotationMatrix * v;
                }
                else if (section == 2)
                {
                    // Section 2 repeats the section 0 steps with a 45 degree base, so xz=5 and
                    // v.y<=0 give deg=50, about 0.873 radians.
                    double deg = 0;
                    if (v.y > 0)
                    {
                        // With v.y>0 the tilt here is negative unless xz exceeds 45; xz=45 gives
                        // deg=0, an identity rotation that leaves v unchanged.
                        deg = -1 * (45 - xz);
                    }
                    else
                    {
                        deg = 45 + xz;
                    }
                    double angle = deg * Math.PI / 180;
                    double s = Math.Sin(angle);
                    double c = Math.Cos(angle);
                    Matrix3d rotationMatrix = new Matrix3d(
                        new Vector3d(c + axis.x * axis.x * (1 - c), axis.x * axis.y * (1 - c) - axis.z * s, axis.x * axis.z * (1 - c) + axis.y * s),
                        new Vector3d(axis.y * axis.x * (1 - c) + axis.z * s, c + axis.y * axis.y * (1 - c), axis.y * axis.z * (1 - c) - axis.x * s),
                        new Vector3d(axis.z * axis.x * (1 - c) - axis.y * s, axis.z * axis.y * (1 - c) + axis.x * s, c + axis.z * axis.z * (1 - c)), true);
                    p = rotationMatrix * v;
                }

            }
            else if (arch == Arches.Upper)
            {
                // On the upper arch the sign cases are swapped: v.y>0 takes the positive 20+xz
                // tilt, for example 30 degrees when xz=10.
                if (section == 0)
                {
                    double deg = 0;
                    if (v.y > 0)
                    {
                        deg = 20 + xz;
                    }
                    else
                    {
                        // With v.y<=0 the tilt is -(20-xz), which turns positive once xz is above
                        // 20.
                        deg = -1 * (20 - xz);
                    }
                    double angle = deg * Math.PI / 180;
                    double s = Math.Sin(angle);
                    double c = Math.Cos(angle);
                    Matrix3d rotationMatrix = new Matrix3d(
                        new Vector3d(c + axis.x * axis.x * (1 - c), axis.x * axis.y * (1 - c) - axis.z * s, axis.x * axis.z * (1 - c) + axis.y * s),
                        new Vector3d(axis.y * axis.x * (1 - c) + axis.z * s, c + axis.y * axis.y * (1 - c), axis.y * axis.z * (1 - c) - axis.x * s),
                        new Vector3d(axis.z * axis.x * (1 - c) - axis.y * s, axis.z * axis.y * (1 - c) + axis.x * s, c + axis.z * axis.z * (1 - c)), true);
                    p = rotationMatrix * v;
                }
                else if (section == 2)
                {
                    // Upper section 2 mirrors lower section 2 in the same way as section 0 does,
                    // with 45 in place of 20.
                    double deg = 0;
                    if (v.y > 0)
                    {
                        deg = 45 + xz;
                    }
                    else
                    {
                        deg = -1 * (45 - xz);
                    }
                    double angle = deg * Math.PI / 180;
                    double s = Math.Sin(angle);
                    double c = Math.Cos(angle);
                    Matrix3d rotationMatrix = new Matrix3d(
                        new Vector3d(c + axis.x * axis.x * (1 - c), axis.x * axis.y * (1 - c) - axis.z * s, axis.x * axis.z * (1 - c) + axis.y * s),
                        new Vector3d(axis.y * axis.x * (1 - c) + axis.z * s, c + axis.y * axis.y * (1 - c), axis.y * axis.z * (1 - c) - axis.x * s),
                        new Vector3d(axis.z * axis.x * (1 - c) - axis.y * s, axis.z * axis.y * (1 - c) + axis.x * s, c + axis.z * axis.z * (1 - c)), true);
                    p = rotationMatrix * v;
                }
            }
            // p is returned without normalizing, so callers that need a unit vector must normalize
            // it themselves.
            return p;
        }
        /// <summary>
        /// Snaps each original point onto the aligner mesh and gives it an inward normal adjusted
        /// for its section. Nothing is produced unless both dataStReady and alignerExists are true.
        /// </summary>
        public static List<Point3DVector> _create_trim_points_by_section(List<Point3DVector> original_points, LinkedList<PointData> TrimLinePoints, int section, bool dataStReady,
                                                                         bool alignerExists, DMeshAABBTree3 spatialQAligner, DMesh3 alignerMesh, Arches arch)
        {
            // res stays empty when either flag is false; otherwise it gets one entry per original
            // point, in input order.
            List<Point3DVector> res = new List<Point3DVector>();
            // The flags are checked before First() is called, so an empty TrimLinePoints only
            // throws when both flags are true.
            if (!dataStReady || !alignerExists) return res;
            // First() throws if TrimLinePoints is empty.
            PointData last_point = TrimLinePoints.First();

            // last_point carries over between iterations and starts as the first trim point, so
            // original points before any match take that first point's section.
            foreach (var pnt in original_points)
            {
                if (dataStReady)
                {
                    if (alignerExists)
                    {
                        // Points are matched after rounding to 4 decimals, so tiny float drift
                        // still finds the same point. A point that doesn't match keeps the section
                        // of the previous match.
                        var p = TrimLinePoints.FirstOrDefault(q => q.Point3D.Round() == pnt.Point3D.Round()); ;
                        // FirstOrDefault returns the earliest match, so trim points that share a
                        // rounded position always resolve to the first of them.
                        if (p != null) last_point = p;

                        // resPoint1 is overwritten below by the snapped position, so the input
                        // position reaches the result only through the mesh query.
                        var resPoint1 = new Point3D(pnt.Point3D.X, pnt.Point3D.Y, pnt.Point3D.Z);
                        Vector3d pp = new Vector3d(pnt.Point3D.X, pnt.Point3D.Y, pnt.Point3D.Z);
                        // The point is replaced by the nearest position on the aligner mesh before
                        // its normal is sampled there.
                        Vector3d nn = MeshUtil.FindNearPosition(spatialQAligner, alignerMesh, pp);
                        resPoint1 = new Point3D(nn.x, nn.y, nn.z);

                        // neg starts as the input vector but is reassigned before it is used, so
                        // the input vector never affects the result.
                        var neg = pnt.Vector3D;
                        Vector3d vp = new Vector3d(resPoint1.X, resPoint1.Y, resPoint1.Z);
                        // The normal is sampled around the snapped point rather than taken from
                        // pnt.Vector3D.
                        Vector3d nearNormal = GarroTors.GetNormalNearPointInNeigborhood(spatialQAligner, alignerMesh, vp);

                        // This projects the normal onto the XZ plane, which is taken as
                        // horizontal.
                        Vector3d nearNormal_xz = new Vector3d(nearNormal.x, 0, nearNormal.z); ;
                        // The cross product of a normal with its own horizontal projection is
                        // perpendicular to both, so the rotation stays in their vertical plane. A
                        // vertical normal gives a zero projection and a degenerate axis.
                        Vector3d axs = nearNormal.Cross(nearNormal_xz);
                        // axs is normalized because the rotation matrix needs a unit axis; before
                        // normalizing, the cross product shrinks toward zero as the normal nears
                        // either vertical or horizontal, since in both cases the normal and its
                        // projection become parallel or the projection vanishes.
                        axs.Normalize();
                        // The helper's result is treated as radians and converted to degrees,
                        // because the branches below add it to degree constants.
                        double angle_xz = (MathUtil.AngleBetween2Vectors_1(nearNormal, nearNormal_xz) * 180.0) / Math.PI;
                        double angle_xy = (MathUtil.AngleBetween2Vectors(nearNormal, nearNormal_xz) * 180.0) / Math.PI;

                        // If the arch or the last section matches no branch, nearNormal_section
                        // stays the sampled normal and is only normalized and negated.
                        Vector3d nearNormal_section = nearNormal;

                            // This copies the logic of _update_point_normal, selected by
                            // last_point.Section, so changes to the angles must be made in both
                            // places.
                            if (arch == Arches.Lower)
                            {
                                // This branch reads last_point.Section, which can come from an
                                // earlier original point when the current one found no match.
                                if (last_point.Section == 0)
                                {
                                    double deg = 0;
                                    // The sign test uses the unrotated sampled normal, so the tilt
                                    // direction flips as the surface faces up or down.
                                    if (nearNormal.y > 0)
                                    {
                                        deg = -1 * (20 - angle_xz);
                                    }
                                    else
                                    {
                                        deg = 20 + angle_xz;
                                    }
                                    double angle = deg * Math.PI / 180;
                                    double s = Math.Sin(angle);
                                    double c = Math.Cos(angle);
                                    Matrix3d rotationMatrix = new Matrix3d(
                                        new Vector3d(c + axs.x * axs.x * (1 - c), axs.x * axs.y * (1 - c) - axs.z * s, axs.x * axs.z * (1 - c) + axs.y * s),
                                        new Vector3d(axs.y * axs.x * (1 - c) + axs.z * s, c + axs.y * axs.y * (1 - c), axs.y * axs.z * (1 - c) - axs.x * s),
                                        new Vector3d(axs.z * axs.x * (1 - c) - axs.y * s, axs.z * axs.y * (1 - c) + axs.x * s, c + axs.z * axs.z * (1 - c)), true);
                                    nearNormal_section = rotationMatrix * nearNormal;
                                }
                                else if (last_point.Section == 2)
                                {
                                    double deg = 0;
                                    if (nearNormal.y > 0)
                                    {
                                        // An angle_xz of 45 makes this tilt zero, so the sampled
                                        // normal passes through unrotated.
                                        deg = -1 * (45 - angle_xz);
                                    }
                                    else
                                    {
                                        deg = 45 + angle_xz;
                                    }
                                    double angle = deg * Math.PI / 180;
                                    double s = Math.Sin(angle);
                                    double c = Math.Cos(angle);
                                    Matrix3d rotationMatrix = new Matrix3d(
                                        new Vector3d(c + axs.x * axs.x * (1 - c), axs.x * axs.y * (1 - c) - axs.z * s, axs.x * axs.z * (1 - c) + axs.y * s),
                                        new Vector3d(axs.y * axs.x * (1 - c) + axs.z * s, c + axs.y * axs.y * (1 - c), axs.y * axs.z * (1 - c) - axs.x * s),
                                        new Vector3d(axs.z * axs.x * (1 - c) - axs.y * s, axs.z * axs.y * (1 - c) + axs.x * s, c + axs.z * axs.z * (1 - c)), true);
                                    nearNormal_section = rotationMatrix * nearNormal;
                                }
                            }
                            else if (arch == Arches.Upper)
                            {
                                // As in _update_point_normal, the upper arch gives the positive
                                // tilt to normals with y>0.
                                if (last_point.Section == 0)
                                {
                                    double deg = 0;
                                    if (nearNormal.y > 0)
                                    {
                                        deg = 20 + angle_xz;
                                    }
                                    else
                                    {
                                        deg = -1 * (20 - angle_xz);
                                    }
                                    double angle = deg * Math.PI / 180;
                                    double s = Math.Sin(angle);
                                    double c = Math.Cos(angle);
                                    Matrix3d rotationMatrix = new Matrix3d(
                                        new Vector3d(c + axs.x * axs.x * (1 - c), axs.x * axs.y * (1 - c) - axs.z * s, axs.x * axs.z * (1 - c) + axs.y * s),
                                        new Vector3d(axs.y * axs.x * (1 - c) + axs.z * s, c + axs.y * axs.y * (1 - c), axs.y * axs.z * (1 - c) - axs.x * s),
                                        new Vector3d(axs.z * axs.x * (1 - c) - axs.y * s, axs.z * axs.y * (1 - c) + axs.x * s, c + axs.z * axs.z * (1 - c)), true);
                                    nearNormal_section = rotationMatrix * nearNormal;
                                }
                                else if (last_point.Section == 2)
                                {
                                    double deg = 0;
                                    if (nearNormal.y > 0)
                                    {
                                        deg = 45 + angle_xz;
                                    }
                                    else
                                    {
                                        deg = -1 * (45 - angle_xz);
                                    }
                                    double angle = deg * Math.PI / 180;
                                    double s = Math.Sin(angle);
                                    double c = Math.Cos(angle);
                                    Matrix3d rotationMatrix = new Matrix3d(
                                        new Vector3d(c + axs.x * axs.x * (1 - c), axs.x * axs.y * (1 - c) - axs.z * s, axs.x * axs.z * (1 - c) + axs.y * s),
                                        new Vector3d(axs.y * axs.x * (1 - c) + axs.z * s, c + axs.y * axs.y * (1 - c), axs.y * axs.z * (1 - c) - axs.x * s),
                                        new Vector3d(axs.z * axs.x * (1 - c) - axs.y * s, axs.z * axs.y * (1 - c) + axs.x * s, c + axs.z * axs.z * (1 - c)), true);
                                    nearNormal_section = rotationMatrix * nearNormal;
                                }
                            }
                            // Normalizing here gives a unit normal in every branch, including the
                            // unrotated fall-through case.
                            nearNormal_section.Normalize();

                        // The normal is negated so that it points into the aligner.
                        neg = new Vector3D(-1 * nearNormal_section.x, -1 * nearNormal_section.y, -1 * nearNormal_section.z);
                        // Each result point carries the section of the last matched trim point,
                        // not the section parameter.
                        res.Add(new Point3DVector(resPoint1, neg, last_point.Section));
                    }

                }
            }
            // Only new Point3DVector objects are returned; original_points and TrimLinePoints are
            // read but not modified.
            return res;
        }
        /// <summary>
        /// Recomputes the inward normal of each trim point in place at its stored position, without
        /// snapping it to the mesh. The section and ObjectId parameters are not read.
        /// </summary>
        public static void _update_vectors_by_section(LinkedList<PointData> TrimLinePoints, int section, bool DataStReady,
                                                                         bool alignerExists, DMeshAABBTree3 spatialQAligner, DMesh3 alignerMesh, Arches arch, string ObjectId)
        {
            // Each PointData is changed in place, so the list keeps its order and count; with
            // either flag false, the loop leaves every point as it was.
            foreach (var point in TrimLinePoints)
            {
                if (DataStReady)
                {
                    if (alignerExists)
                    {
                        Point3D p1 = point.Point3D;
                        
                        point.Point3D = p1;

                        // The stored position is used as is, with no snap to the mesh, so the
                        // normal is sampled around wherever the point currently lies.
                        Vector3d p = new Vector3d(point.Point3D.X, point.Point3D.Y, point.Point3D.Z);
                        Vector3d nn = p;

                        Vector3d nearNormal = GarroTors.GetNormalNearPointInNeigborhood(spatialQAligner, alignerMesh, nn);

                        // These steps build the same horizontal projection, axis and angle as
                        // _create_trim_points_by_section, so both methods tilt a given normal by
                        // the same amount for the same section.
                        Vector3d nearNormal_xz = new Vector3d(nearNormal.x, 0, nearNormal.z); ;
                        Vector3d axs = nearNormal.Cross(nearNormal_xz);
                        axs.Normalize();
                        double angle_xz = (MathUtil.AngleBetween2Vectors_1(nearNormal, nearNormal_xz) * 180.0) / Math.PI;
                        double angle_xy = (MathUtil.AngleBetween2Vectors(nearNormal, nearNormal_xz) * 180.0) / Math.PI;

                        // Each point uses its own Section here, whereas
                        // _create_trim_points_by_section uses the last matched point's section.
                        Vector3d nearNormal_section = _update_point_normal(point.Section, nearNormal, axs, arch, angle_xz);
                        // _update_point_normal does not normalize its result, so this step is
                        // needed to store a unit vector.
                        nearNormal_section.Normalize();
                        var neg = new Vector3D(-1 * nearNormal_section.x, -1 * nearNormal_section.y, -1 * nearNormal_section.z);
                        // Vector is overwritten on each point that passes the flags, while the
                        // point's position is left as it was and Section is only read.
                        point.Vector = neg;
                    }

                }
            }
        }

    }
}

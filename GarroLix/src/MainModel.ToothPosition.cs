/*
 * Ranks the teeth of one arch by how near they lie to two corners of that arch's teeth bounding
 * box. It also merges per-tooth aligner stages into per-arch section settings, copies gum edge
 * points onto teeth, saves and loads gum point data, and pairs gum mesh boundary loops with teeth.
 * Both position methods first call GetMeshPosition once and cache its result in PositionFounded.
 * They then pick the same two box corners from axis and the per-arch xu_pos/yu_pos/zu_pos or
 * xl_pos/yl_pos/zl_pos values. Teeth, Bases and GumPoints are state shared with the rest of
 * MainModel, and these methods read and overwrite it in place.
 */
using GarroLix.Modeling;
using GarroLix.Revision;
using GarroLix.Tools;
using g3;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Returns the ObjectId found at index pos in an ascending list of distances. Each tooth of
        /// the arch that has no attachments adds two entries, measured from its bounds center to
        /// each of two corners of the arch's teeth box. Returns null when the mesh position cannot
        /// be determined.
        /// </summary>
        public string getLastToothByPositionForTag(Arches arch, int pos)
        {
            // GetMeshPosition runs only until it succeeds once, because a true result is cached in
            // PositionFounded. A false result is retried on the next call.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            if (PositionFounded)
            {
                // axis chooses which pair of box coordinates decides the corners: 1 uses x and z,
                // 0 uses y and z, and any other value uses x and y.
                switch (axis)
                {
                    case 1:
                        // Distances are dictionary keys, so Add throws ArgumentException if two
                        // distances are exactly equal, for example a tooth center equally far from
                        // both corners.
                        IDictionary<double, string> x_arr = new Dictionary<double, string>();
                        List<double> x_lst = new List<double>();
                        Vector3d x_p1, x_p2;
                        // p1 is always the box Min or Max corner, and p2 is the corner at the
                        // other end of one box edge, differing from p1 in a single coordinate. For
                        // example, with Min (0,0,0), Max (10,5,8), xu_pos 0 and zu_pos 2, p1 is
                        // (0,0,0) and p2 is (10,0,0).
                        if (arch == Arches.Upper)
                        {
                            // When xu_pos is zero the edge runs along x and the sign of zu_pos
                            // picks the Min or Max end. Otherwise the edge runs along z and the
                            // sign of xu_pos picks the end.
                            if (xu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    x_p1 = this.UpperTeethBox.Min;
                                    x_p2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    x_p1 = this.UpperTeethBox.Max;
                                    x_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xu_pos > 0)
                                {
                                    x_p1 = this.UpperTeethBox.Min;
                                    x_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                                else
                                {
                                    x_p1 = this.UpperTeethBox.Max;
                                    x_p2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                            }
                        }
                        else
                        {
                            // The lower arch uses the same corner rule with xl_pos, zl_pos and
                            // LowerTeethBox.
                            if (xl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    x_p1 = this.LowerTeethBox.Min;
                                    x_p2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    x_p1 = this.LowerTeethBox.Max;
                                    x_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xl_pos > 0)
                                {
                                    x_p1 = this.LowerTeethBox.Min;
                                    x_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Max.z);
                                }
                                else
                                {
                                    x_p1 = this.LowerTeethBox.Max;
                                    x_p2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Min.z);
                                }
                            }
                        }

                        // Teeth with any attachments are left out of the ranking entirely, so pos
                        // counts only attachment-free teeth of the requested arch.
                        foreach (var tooth in Teeth.Values.Where(p => p.Arch == arch && p.Attachments.Count == 0))
                        {
                            // A tooth's position is taken as the center of its mesh's axis-aligned
                            // bounds, not the mesh centroid.
                            AxisAlignedBox3d aabox = BoundsUtil.Bounds(tooth.Model);
                            double dist = x_p1.Distance(aabox.Center);
                            // Each tooth is entered twice, once per corner, so the same ObjectId
                            // can appear at two indexes.
                            x_arr.Add(dist, tooth.ObjectId);
                            dist = x_p2.Distance(aabox.Center);
                            x_arr.Add(dist, tooth.ObjectId);
                        }

                        // Worked example: tooth A at distances 3 and 14, tooth B at 12 and 4 give
                        // sorted keys 3(A), 4(B), 12(B), 14(A). pos 0 returns A, pos 1 returns B,
                        // and pos 3 returns A again.
                        x_lst = x_arr.Keys.ToList();
                        x_lst.Sort();

                        // pos must lie in 0 to 2n-1 for n ranked teeth. Any other value, or an
                        // arch with no eligible teeth, throws ArgumentOutOfRangeException.
                        return x_arr[x_lst[pos]];
                    // Same ranking as above, with the corner edge chosen from the y and z position
                    // values.
                    case 0:
                        IDictionary<double, string> y_arr = new Dictionary<double, string>();
                        List<double> y_lst = new List<double>();
                        Vector3d y_p1, y_p2;
                        if (arch == Arches.Upper)
                        {
                            // When yu_pos is zero the edge runs along y and the sign of zu_pos
                            // picks the Min or Max end. Otherwise the edge runs along z and the
                            // sign of yu_pos picks the end.
                            if (yu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    y_p1 = this.UpperTeethBox.Min;
                                    y_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    y_p1 = this.UpperTeethBox.Max;
                                    y_p2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (yu_pos > 0)
                                {
                                    y_p1 = this.UpperTeethBox.Min;
                                    y_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                                else
                                {
                                    y_p1 = this.UpperTeethBox.Max;
                                    y_p2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                            }
                        }
                        else
                        {
                            // The lower arch uses the same corner rule with yl_pos, zl_pos and
                            // LowerTeethBox.
                            if (yl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    y_p1 = this.LowerTeethBox.Min;
                                    y_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    y_p1 = this.LowerTeethBox.Max;
                                    y_p2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (yl_pos > 0)
                                {
                                    y_p1 = this.LowerTeethBox.Min;
                                    y_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                                }
                                else
                                {
                                    y_p1 = LowerTeethBox.Max;
                                    y_p2 = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                                }
                            }
                        }
                        // Same filter and double entry per tooth as the axis 1 branch, with the
                        // same duplicate-distance exception.
                        foreach (var tooth in Teeth.Values.Where(p => p.Arch == arch && p.Attachments.Count == 0))
                        {
                            AxisAlignedBox3d aabox = BoundsUtil.Bounds(tooth.Model);
                            double dist = y_p1.Distance(aabox.Center);
                            y_arr.Add(dist, tooth.ObjectId);
                            dist = y_p2.Distance(aabox.Center);
                            y_arr.Add(dist, tooth.ObjectId);
                        }

                        y_lst = y_arr.Keys.ToList();
                        y_lst.Sort();

                        // Same index range rule as the axis 1 branch.
                        return y_arr[y_lst[pos]];
                    // Any axis value other than 0 or 1 lands here and uses the x and y position
                    // values.
                    default:
                        IDictionary<double, string> z_arr = new Dictionary<double, string>();
                        List<double> z_lst = new List<double>();
                        Vector3d z_p1, z_p2;
                        if (arch == Arches.Upper)
                        {
                            // When xu_pos is zero the edge runs along x and the sign of yu_pos
                            // picks the end. Otherwise the edge runs along y and the sign of
                            // xu_pos picks the end.
                            if (xu_pos == 0)
                            {
                                if (yu_pos > 0)
                                {
                                    z_p1 = this.UpperTeethBox.Min;
                                    z_p2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    z_p1 = this.UpperTeethBox.Max;
                                    z_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xu_pos > 0)
                                {
                                    z_p1 = this.UpperTeethBox.Min;
                                    z_p2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    z_p1 = UpperTeethBox.Max;
                                    z_p2 = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                                }
                            }
                        }
                        else
                        {
                            // The lower arch uses the same corner rule with xl_pos, yl_pos and
                            // LowerTeethBox.
                            if (xl_pos == 0)
                            {
                                if (yl_pos > 0)
                                {
                                    z_p1 = this.LowerTeethBox.Min;
                                    z_p2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    z_p1 = this.LowerTeethBox.Max;
                                    z_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xl_pos > 0)
                                {
                                    z_p1 = this.LowerTeethBox.Min;
                                    z_p2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    z_p1 = this.LowerTeethBox.Max;
                                    z_p2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Max.z);
                                }
                            }
                        }

                        foreach (var tooth in Teeth.Values.Where(p => p.Arch == arch && p.Attachments.Count == 0))
                        {
                            AxisAlignedBox3d aabox = BoundsUtil.Bounds(tooth.Model);
                            double dist = z_p1.Distance(aabox.Center);
                            z_arr.Add(dist, tooth.ObjectId);
                            dist = z_p2.Distance(aabox.Center);
                            z_arr.Add(dist, tooth.ObjectId);
                        }

                        z_lst = z_arr.Keys.ToList();
                        z_lst.Sort();
                        // Same index range rule as the other branches.
                        return z_arr[z_lst[pos]];
                }
            }

            // Reached only when GetMeshPosition did not succeed; callers must handle null.
            return null;
        }

        /// <summary>
        /// Returns 1 when the tooth's bounds center is strictly closer to the p1 corner than to the
        /// p2 corner, and 0 otherwise. It uses exactly the same corner pairs as
        /// getLastToothByPositionForTag, so both methods agree on which end of the arch is which.
        /// </summary>
        public int getToothPosition(string objectId)
        {
            // Both distances start at double.MaxValue and are replaced by the single measured
            // distance for this tooth.
            double distToV2 = double.MaxValue;
            double distToV1 = double.MaxValue;

            // Same lazy, cached call to GetMeshPosition as in the ranking method.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();

            if (PositionFounded)
            {
                double distance;
                Vector3d m_v1, m_v2;
                switch (axis)
                {
                    case 1:
                        // Teeth[objectId] throws KeyNotFoundException for an unknown id. Unlike
                        // the ranking method, teeth with attachments are accepted here.
                        AxisAlignedBox3d x_aabox = BoundsUtil.Bounds(Teeth[objectId].Model);

                        // Corner choice matches axis 1 of the ranking method: xu_pos zero gives an
                        // x edge with its end chosen by zu_pos, and nonzero gives a z edge with
                        // its end chosen by xu_pos.
                        if (Teeth[objectId].Arch == Arches.Upper)
                        {
                            if (xu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                                else
                                {
                                    m_v1 = UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                                }
                            }
                        }
                        else
                        {
                            if (xl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                                }
                                else
                                {
                                    m_v1 = LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                                }
                            }
                        }
                        distance = m_v1.Distance(x_aabox.Center);
                        if (distance < distToV1)
                        {
                            distToV1 = distance;
                        }

                        distance = m_v2.Distance(x_aabox.Center);
                        if (distance < distToV2)
                        {
                            distToV2 = distance;
                        }

                        // Example: with p1 (0,0,0), p2 (10,0,0) and center (2,1,1), the distances
                        // are about 2.45 and 8.12, so the result is 1. Equal distances give 0.
                        if (distToV1 < distToV2)
                            return 1;
                        else
                            return 0;
                    // Corner choice matches axis 0 of the ranking method, using the y and z
                    // position values.
                    case 0:
                        AxisAlignedBox3d y_aabox = BoundsUtil.Bounds(Teeth[objectId].Model);

                        if (Teeth[objectId].Arch == Arches.Upper)
                        {
                            if (yu_pos == 0)
                            {
                                if (zu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (yu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Max.z);
                                }
                                else
                                {
                                    m_v1 = UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Max.y, UpperTeethBox.Min.z);
                                }
                            }
                        }
                        else
                        {
                            if (yl_pos == 0)
                            {
                                if (zl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (yl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Min.y, LowerTeethBox.Max.z);
                                }
                                else
                                {
                                    m_v1 = LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, LowerTeethBox.Max.y, LowerTeethBox.Min.z);
                                }
                            }
                        }
                        distance = m_v1.Distance(y_aabox.Center);
                        if (distance < distToV1)
                        {
                            distToV1 = distance;
                        }

                        distance = m_v2.Distance(y_aabox.Center);
                        if (distance < distToV2)
                        {
                            distToV2 = distance;
                        }

                        // Ties give 0, as in the other branches.
                        if (distToV1 < distToV2)
                            return 1;
                        else
                            return 0;
                    // Corner choice matches the default branch of the ranking method, using the x
                    // and y position values.
                    default:
                        AxisAlignedBox3d z_aabox = BoundsUtil.Bounds(Teeth[objectId].Model);
                        if (Teeth[objectId].Arch == Arches.Upper)
                        {
                            if (xu_pos == 0)
                            {
                                if (yu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, this.UpperTeethBox.Min.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xu_pos > 0)
                                {
                                    m_v1 = this.UpperTeethBox.Min;
                                    m_v2 = new Vector3d(UpperTeethBox.Min.x, this.UpperTeethBox.Max.y, this.UpperTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = UpperTeethBox.Max;
                                    m_v2 = new Vector3d(UpperTeethBox.Max.x, UpperTeethBox.Min.y, UpperTeethBox.Max.z);
                                }
                            }
                        }
                        else
                        {
                            if (xl_pos == 0)
                            {
                                if (yl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Max.z);
                                }
                            }
                            else
                            {
                                if (xl_pos > 0)
                                {
                                    m_v1 = this.LowerTeethBox.Min;
                                    m_v2 = new Vector3d(LowerTeethBox.Min.x, this.LowerTeethBox.Max.y, this.LowerTeethBox.Min.z);
                                }
                                else
                                {
                                    m_v1 = this.LowerTeethBox.Max;
                                    m_v2 = new Vector3d(LowerTeethBox.Max.x, this.LowerTeethBox.Min.y, this.LowerTeethBox.Max.z);
                                }
                            }
                        }
                        distance = m_v1.Distance(z_aabox.Center);
                        if (distance < distToV1)
                        {
                            distToV1 = distance;
                        }

                        distance = m_v2.Distance(z_aabox.Center);
                        if (distance < distToV2)
                        {
                            distToV2 = distance;
                        }
                        // Ties give 0, as in the other branches.
                        if (distToV1 < distToV2)
                            return 1;
                        else
                            return 0;
                }
            }

            // A failed GetMeshPosition also yields 0, the same value as a tooth nearer the p2
            // corner.
            return 0;
        }

        /// <summary>
        /// Builds per-arch sections keyed by aligner stage. Each section marks a stage as setup if
        /// any tooth of that arch marks it, and keeps the largest Speed among that arch's teeth at
        /// that stage.
        /// </summary>
        public AlignerSectionKeys GetAlignersForSections()
        {
            AlignerSectionKeys aligners = new AlignerSectionKeys()
            {
                UpperArch = new Dictionary<int, AlignerSection>(),
                LowerArch = new Dictionary<int, AlignerSection>()
            };

            // Only the first tooth in Teeth is checked, and First throws InvalidOperationException
            // when Teeth is empty. With no aligners on that tooth, both arches get default setup
            // stages 0 and 100 with Speed 0.
            if (Teeth.First().Value.Aligners.Count() == 0)
            {
                aligners.LowerArch.Add(0, new AlignerSection { IsSetup = true, Speed = 0 });
                aligners.UpperArch.Add(0, new AlignerSection { IsSetup = true, Speed = 0 });
                aligners.LowerArch.Add(100, new AlignerSection { IsSetup = true, Speed = 0 });
                aligners.UpperArch.Add(100, new AlignerSection { IsSetup = true, Speed = 0 });
                return aligners;
            }
            // The catch blocks rethrow with a bare throw, so any exception reaches the caller with
            // its original stack.
            try
            {
                // maximo starts at 0, so a tooth whose highest stage key is 0 or below never
                // supplies the stage list. If no tooth exceeds 0, key stays empty and both result
                // dictionaries come back empty.
                int maximo = 0;
                IEnumerable<int> key = Enumerable.Empty<int>();
                foreach (var item in Teeth.Values)
                {
                    try
                    {
                        // Null or empty aligner sets are skipped here. Because the comparison is
                        // strict, a later tooth with the same highest stage does not replace the
                        // earlier one.
                        if (item.Aligners != null && item.Aligners.Any() && maximo < item.Aligners.Keys.Max())
                        {
                            maximo = item.Aligners.Keys.Max();
                            key = item.Aligners.Keys;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Stages come from the single tooth with the highest stage key. Example: tooth A
                // with stages 0 to 3 and tooth B with 0 to 2 give stages 0 to 3, and stage 3 is
                // filled from A alone.
                foreach (var i in key)
                {
                    AlignerSection section_up = new AlignerSection();
                    aligners.UpperArch.Add(i, section_up);
                    AlignerSection section_lower = new AlignerSection();
                    aligners.LowerArch.Add(i, section_lower);
                    foreach (var item in Teeth.Values)
                    {
                        try
                        {
                            // Teeth with no aligners contribute nothing to any stage.
                            if (item.Aligners.Count == 0)
                            {
                                continue;
                            }
                            // A tooth that lacks stage i leaves its arch's section as the other
                            // teeth set it.
                            if (item.Aligners.ContainsKey(i))
                            {
                                Aligner a = item.Aligners[i];
                                // Every tooth whose arch is not Upper is merged into the lower
                                // section.
                                AlignerSection section = item.Arch == Arches.Upper ? section_up : section_lower;
                                // IsSetup is combined as a logical OR, and Speed only ever rises
                                // to the largest value seen for that stage.
                                if (a.IsSetup) section.IsSetup = true;
                                if (section.Speed < a.Speed) section.Speed = a.Speed;
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }

                // Both arches always get the same stage keys, even if one arch has no teeth at a
                // stage.
                return aligners;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Single-arch version that takes its stage list from the first tooth of that arch and
        /// merges IsSetup and Speed over that arch's teeth in the same way.
        /// </summary>
        public IDictionary<int, AlignerSection> GetAlignersForSections(Arches arch)
        {
            try
            {
                // FirstOrDefault returns null when the arch has no teeth, and reading Aligners
                // then throws NullReferenceException. The stage list is that first tooth's keys,
                // not the highest one found.
                IEnumerable<int> key = Teeth.Values.FirstOrDefault(p => p.Arch == arch).Aligners.Keys;
                // The query is lazy and is re-enumerated over Teeth for each stage.
                IEnumerable<Tooth> tooths = Teeth.Values.Where(p => p.Arch == arch);
                Dictionary<int, AlignerSection> aligners = new Dictionary<int, AlignerSection>();
                foreach (var i in key)
                {
                    AlignerSection section_tmp = new AlignerSection();
                    aligners.Add(i, section_tmp);
                    foreach (var item in tooths)
                    {
                        try
                        {
                            if (item.Aligners.Count == 0)
                            {
                                continue;
                            }
                            // A tooth that has aligners but lacks stage i makes the indexer throw
                            // KeyNotFoundException, which is rethrown to the caller, whereas the
                            // two-arch overload skips such teeth.
                            Aligner a = item.Aligners[i];
                            if (a.IsSetup) section_tmp.IsSetup = true;
                            if (section_tmp.Speed < a.Speed) section_tmp.Speed = a.Speed;
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
                return aligners;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies gum edge points and recharged edge points from the matching arch's base onto
        /// every tooth. Both are matched by ToothObjectId across all gum entries of that base.
        /// </summary>
        public void AssingGumPointsToTooth()
        {
            foreach (var tooth in Teeth.Values)
            {
                // The first base with the tooth's arch is used; First throws
                // InvalidOperationException if no base has that arch.
                Base d = Bases.First(p => p.Value.Arch == tooth.Arch).Value;

                foreach (var gum in d.GumData)
                {
                    foreach (var g in gum.Value)
                    {
                        // If several gum points name the same tooth, the last one enumerated wins.
                        // Teeth with no match keep whatever edge data they already had.
                        if (g.ToothObjectId == tooth.ObjectId)
                        {
                            // A null source is replaced by an empty collection, so a matched tooth
                            // never ends up with null edge data.
                            if (g.EdgePoints != null)
                            {
                                tooth.ToothEdge = g.EdgePoints;
                            }
                            else
                            {
                                tooth.ToothEdge = new List<Vector3d>();
                            }
                            if (g.ReChargedEdgePoints != null)
                            {
                                tooth.ReChargedToothEdge = g.ReChargedEdgePoints;
                            }
                            else
                            {
                                tooth.ReChargedToothEdge = new Dictionary<int, Vector3d>();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arch-limited version that resolves the base once and skips extracted teeth. A null
        /// source value leaves the tooth's existing edge data untouched instead of clearing it.
        /// </summary>
        public void AssingGumPointsToTooth(Arches arch)
        {
            Base d = Bases.First(p => p.Value.Arch == arch).Value;
            foreach (var tooth in Teeth.Values.Where(p => p.Arch == arch))
            {
                foreach (var gum in d.GumData)
                {
                    foreach (var g in gum.Value)
                    {
                        // Extracted teeth keep their current edge data even when gum points exist
                        // for them.
                        if (g.ToothObjectId == tooth.ObjectId && !tooth.Extracted)
                        {
                            if (g.EdgePoints != null)
                            {
                                tooth.ToothEdge = g.EdgePoints;
                            }
                            if (g.ReChargedEdgePoints != null)
                            {
                                tooth.ReChargedToothEdge = g.ReChargedEdgePoints;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes the whole GumPoints object to a file named gumpoints in the case folder with
        /// BinaryFormatter.
        /// </summary>
        private void SaveCaseGumpoints()
        {
            string fileName = Path.Combine(_casePath, "gumpoints");
            // FileMode.Create replaces any existing file, so the previous contents are lost even
            // if serialization then fails partway.
            using (Stream stream = File.Open(fileName, FileMode.Create))
            {
                var bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bin.Serialize(stream, GumPoints);
            }
        }
        /// <summary>
        /// Returns true only when the gumpoints file exists and deserializes into the expected
        /// dictionary type. Otherwise it returns false.
        /// </summary>
        private bool LoadCaseGumPoints()
        {
            string fileName = Path.Combine(_casePath, "gumpoints");
            // A missing file returns false without touching GumPoints.
            if (File.Exists(fileName))
            {
                try
                {
                    using (Stream stream = File.Open(fileName, FileMode.Open))
                    {
                        var bin = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                        // The binder limits which types the stream can name; any other type aborts
                        // deserialization with SerializationException.
                        bin.Binder = new GumPointsBinder();
                        // GumPoints is assigned only after both deserialization and the cast
                        // succeed, so on any failure it keeps its previous value.
                        GumPoints = (IDictionary<Base, IDictionary<int, List<GumPoint>>>)bin.Deserialize(stream);
                    }
                    return true;
                }
                catch
                {
                    // Any exception, whether from I/O, the binder or the cast, is reported only as
                    // false.
                    return false;
                }
            }
            else return false;
        }

        /// <summary>
        /// Allow-list binder for reading gum points. It accepts a type only when it, or for arrays
        /// its innermost element type, comes from this program's assembly or the g3 assembly, is a
        /// basic value type, string or enum, or lives in a System.Collections namespace.
        /// </summary>
        private sealed class GumPointsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unresolvable name gives null here, which is turned
                // into SerializationException below.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null)
                    throw new SerializationException("Unknown type in gum points file.");
                Type element = type;
                // Arrays are unwrapped to their innermost element, so int[][] is judged as int.
                while (element.IsArray)
                    element = element.GetElementType();
                // Delegate types are refused before the assembly check, so a delegate declared in
                // an allowed assembly is still rejected.
                if (typeof(Delegate).IsAssignableFrom(element))
                    throw new SerializationException("Type not allowed in gum points file.");
                // Types in the assembly holding MainModel or the one holding Vector3d are accepted
                // without further checks.
                if (element.Assembly == typeof(MainModel).Assembly || element.Assembly == typeof(Vector3d).Assembly)
                    return type;
                if (element.IsPrimitive || element.IsEnum || element == typeof(string) || element == typeof(decimal) || element == typeof(DateTime) || element == typeof(Guid))
                    return type;
                // The ordinal prefix match covers System.Collections, System.Collections.Generic
                // and other namespaces beginning with that text.
                if (element.Namespace != null && element.Namespace.StartsWith("System.Collections", StringComparison.Ordinal))
                    return type;
                throw new SerializationException("Type not allowed in gum points file.");
            }
        }

        /// <summary>
        /// Pairs each base's gum boundary loops with the teeth of its arch. Returns true only when
        /// every base paired all of its arch's teeth; with no bases, All over the empty dictionary
        /// gives true.
        /// </summary>
        public bool SetToothLoop()
        {
            IDictionary<string, bool> baseAssign = new Dictionary<string, bool>();
            List<Task> tasks = new List<Task>();
            foreach (var p in Bases)
            {
                // Each base adds exactly one success entry, keyed by its Bases key.
                assignLoopsByBase(p, baseAssign);
            }
            Task.WaitAll(tasks.ToArray());
            bool baseAssign2 = baseAssign.All(p => p.Value);
            return baseAssign2;
        }

        /// <summary>
        /// Greedily assigns each tooth of the base's arch to the nearest free boundary loop of the
        /// gum mesh. It stores the pairs in LoopTeethPairsInGum and records in keyValues whether
        /// every tooth of the arch got one.
        /// </summary>
        private void assignLoopsByBase(KeyValuePair<string, Base> b, IDictionary<string, bool> keyValues)
        {
            Console.WriteLine($"Assigning loops to base {b.Value.Arch}");
            // Boundary loops are the open edge loops of the base mesh, computed when the object is
            // constructed.
            MeshBoundaryLoops gumLoops = new MeshBoundaryLoops(b.Value.Model, true);
            if (gumLoops.Count == 0)
                Console.WriteLine("No Loops...");
            // Clearing first lets the method run again on the same base, since adding a tooth key
            // that is already present would throw.
            b.Value.LoopTeethPairsInGum.Clear();
            // Counts assignments per loop; a nonzero entry makes that loop unavailable to later
            // teeth.
            int[] isLoopAssignment = new int[gumLoops.Count];
            foreach (var t in this.Teeth.Where(p => p.Value.Arch == b.Value.Arch))
            {
                Tooth tooth = t.Value;
                if (tooth != null)
                {
                    // Tooth model center
                    Vector3d teethCenter = tooth.Model.Center;
                    // -1 marks that no eligible loop was found.
                    int assignIndex = -1;
                    double minimumDist = double.MaxValue;
                    // Loops with fewer than 50 edges or already taken are skipped, and the nearest
                    // remaining loop center wins. Because assignment is greedy in Teeth
                    // enumeration order, an earlier tooth can take a loop that is also a later
                    // tooth's nearest.
                    for (int i = 0; i < gumLoops.Loops.Count; ++i)
                    {
                        // when loop is too short assignment is canceled
                        if (gumLoops.Loops[i].EdgeCount < 50)
                            continue;
                        // when loop already assigned, assignment is canceled
                        if (isLoopAssignment[i] != 0)
                            continue;
                        // Teeth center to Loop center calculation
                        Vector3d loopCenter = gumLoops.Loops[i].Center;
                        double dist = teethCenter.Distance(loopCenter);
                        if (dist < minimumDist)
                        {
                            minimumDist = dist;
                            assignIndex = i;
                        }
                    }
                    // A tooth with no free eligible loop is left unpaired, which makes this base's
                    // result false.
                    if (assignIndex == -1)
                        continue;
                    // Pairs are keyed by the tooth's Teeth key.
                    b.Value.LoopTeethPairsInGum.Add(t.Key, gumLoops.Loops[assignIndex]);
                    isLoopAssignment[assignIndex]++;
                }
            }
            // Success means the pair count equals the arch's tooth count. For example, 4 teeth but
            // only 3 loops with 50 or more edges gives 3 pairs and false. Null tooth entries are
            // counted here but never paired.
            keyValues.Add(b.Key, b.Value.LoopTeethPairsInGum.Count == Teeth.Where(p => p.Value.Arch == b.Value.Arch).Count());
        }
    }

}

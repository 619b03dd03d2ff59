/*
 * Builds one gum mesh per gum entry for every aligner stage by moving each listed gum vertex with
 * transforms taken from its nearby tooth points, then smoothing some of those vertices. Each
 * transform comes from getTransformation as three rotation angles and a move, which become a
 * matrix and then a WPF MatrixTransform3D applied to the vertex. The same partial class also loads
 * a saved cloud revision into teeth, bases and the two smile bars, and recomputes bounding boxes
 * for teeth, bases and whole jaws. CreateAligners reads the aligner count from the teeth, so teeth
 * aligners must be loaded before it runs.
 */
using g3;
using GarroLix.Extensions;
using GarroLix.Importer.Model_Importer;
using GarroLix.Modeling;
using GarroLix.Revision;
using GarroLix.Tools;
using Newtonsoft.Json;
using SyviNor.Models.ApiTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorviLio;
using System.Windows.Media.Media3D;
using geometry3Sharp.math;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Fills BaseAligners stage by stage: for each stage index i, each GumPoints entry adds one
        /// new mesh, so the list ends with stages times gum entries meshes, stage-major.
        /// </summary>
        public void CreateAligners()
        {
            // The stage count comes from the first tooth only; First throws
            // InvalidOperationException when Teeth is empty.
            int nAligners = Teeth.Values.First().Aligners.Count;
            for ( int i = 0; i < nAligners; i++)
            {
                foreach (var gumPointList in GumPoints)
                {
                    // A fresh mesh is built from the gum model for each stage, and all vertex
                    // edits for this stage go to it.
                    var gum = new DMesh3Splitteable(gumPointList.Key.Model);
                    foreach (var kvPoints in gumPointList.Value)
                    {
                        // The list is sorted with its elements' own comparison, and the code below
                        // treats index 0 as the main point and index 1 as the next.
                        kvPoints.Value.Sort();

                        var moveGum = Vector3d.Zero;
                        var rotateGum = Vector3d.Zero;
                        var direction = Vector3d.Zero;
                        // The distance total is the divisor for the per-point weights in the
                        // blended branch.
                        var sum = kvPoints.Value.Sum(p => p.Distance);

                        if (kvPoints.Value.Count > 1)
                        {
                            // Within 7 of the main point, the vertex takes that point's full
                            // transform (factor 1).
                            if (kvPoints.Value[0].Distance < 7)
                            {
                                getTransformation(i, kvPoints.Value[0], 1, out rotateGum, out moveGum, out direction);

                                var rx = MatrixTransform.rotate((float)rotateGum.x, Vector3f.AxisX);
                                var ry = MatrixTransform.rotate((float)rotateGum.y, Vector3f.AxisY);
                                var rz = MatrixTransform.rotate((float)rotateGum.z, Vector3f.AxisZ);
                                var m = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)moveGum);
                                // The three axis rotations and the move are multiplied into one
                                // matrix; the same build is repeated in every branch below.
                                var m4f = rx * ry * rz * m;
                                // Matrix elements are copied index by index into the WPF matrix,
                                // so the layout from MatrixTransform carries over unchanged.
                                var m3d = new Matrix3D(
                                    m4f[0, 0], m4f[0, 1], m4f[0, 2], m4f[0, 3],
                                    m4f[1, 0], m4f[1, 1], m4f[1, 2], m4f[1, 3],
                                    m4f[2, 0], m4f[2, 1], m4f[2, 2], m4f[2, 3],
                                    m4f[3, 0], m4f[3, 1], m4f[3, 2], m4f[3, 3]);
                                var mt = new MatrixTransform3D(m3d);
                                var op = new Vector3d(gum.GetVertex(kvPoints.Key));
                                var p = mt.Transform(new Point3D(op.x, op.y, op.z));
                                gum.SetVertex(kvPoints.Key, new Vector3d(p.X, p.Y, p.Z));
                            }

                            // This step is separate from the one above, so a main distance such as
                            // 3 passes both tests and the vertex is moved twice.
                            if (kvPoints.Value[0].Distance > 0.5)
                            {
                                // If the main point's tooth has an identity aligner transform at
                                // stage i, the vertex takes the full transform of the second point
                                // instead.
                                if (Teeth[kvPoints.Value[0].ToothObjectId].GetAlignerTransform(i).isIdentity())
                                {
                                    getTransformation(i, kvPoints.Value[1], 1, out rotateGum, out moveGum, out direction);

                                    var rx = MatrixTransform.rotate((float)rotateGum.x, Vector3f.AxisX);
                                    var ry = MatrixTransform.rotate((float)rotateGum.y, Vector3f.AxisY);
                                    var rz = MatrixTransform.rotate((float)rotateGum.z, Vector3f.AxisZ);
                                    var m = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)moveGum);
                                    var m4f = rx * ry * rz * m;
                                    var m3d = new Matrix3D(
                                        m4f[0, 0], m4f[0, 1], m4f[0, 2], m4f[0, 3],
                                        m4f[1, 0], m4f[1, 1], m4f[1, 2], m4f[1, 3],
                                        m4f[2, 0], m4f[2, 1], m4f[2, 2], m4f[2, 3],
                                        m4f[3, 0], m4f[3, 1], m4f[3, 2], m4f[3, 3]);
                                    var mt = new MatrixTransform3D(m3d);
                                    var op = new Vector3d(gum.GetVertex(kvPoints.Key));
                                    var p = mt.Transform(new Point3D(op.x, op.y, op.z));
                                    gum.SetVertex(kvPoints.Key, new Vector3d(p.X, p.Y, p.Z));
                                }
                                else if (kvPoints.Value[0].Distance > 0.5)
                                {
                                    // The group gathers several weighted transforms and applies
                                    // their combined matrix to the vertex once.
                                    var group = new Transform3DGroup();
                                    // Weight is 1 minus the point's share of the total: distances
                                    // 2 and 6 (sum 8) give weights 0.75 and 0.25. If every other
                                    // distance is 0, the point's distance equals the sum and the
                                    // weight is set to 1 rather than 0.
                                    double weight = kvPoints.Value[0].Distance == sum ? 1 : 1.0 - kvPoints.Value[0].Distance / sum;
                                    // The main point adds a small transform with factor -0.1 times
                                    // its weight, for example -0.075 at weight 0.75.
                                    getTransformation(i, kvPoints.Value[0], -0.1 * weight, out rotateGum, out moveGum, out direction);

                                    var rx = MatrixTransform.rotate((float)rotateGum.x, Vector3f.AxisX);
                                    var ry = MatrixTransform.rotate((float)rotateGum.y, Vector3f.AxisY);
                                    var rz = MatrixTransform.rotate((float)rotateGum.z, Vector3f.AxisZ);
                                    var m = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)moveGum);
                                    var m4f = rx * ry * rz * m;
                                    var m3d = new Matrix3D(
                                        m4f[0, 0], m4f[0, 1], m4f[0, 2], m4f[0, 3],
                                        m4f[1, 0], m4f[1, 1], m4f[1, 2], m4f[1, 3],
                                        m4f[2, 0], m4f[2, 1], m4f[2, 2], m4f[2, 3],
                                        m4f[3, 0], m4f[3, 1], m4f[3, 2], m4f[3, 3]);
                                    var mt = new MatrixTransform3D(m3d);
                                    // The main point's term joins the group only above 0.6;
                                    // between 0.5 and 0.6 only the other points act.
                                    if (kvPoints.Value[0].Distance > 0.6)
                                        group.Children.Add(mt);

                                    // Each remaining point adds factor 0.25 times its weight; with
                                    // distances 2 and 6 the second point gets 0.0625. Since Count
                                    // is above 1, the group always ends up with at least one
                                    // child.
                                    for (int i1 = 1; i1 < kvPoints.Value.Count; i1++)
                                    {
                                        weight = kvPoints.Value[i1].Distance == sum ? 1 : 1.0 - kvPoints.Value[i1].Distance / sum;
                                        getTransformation(i, kvPoints.Value[i1], 0.25 * weight, out rotateGum, out moveGum, out direction);
                                        rx = MatrixTransform.rotate((float)rotateGum.x, Vector3f.AxisX);
                                        ry = MatrixTransform.rotate((float)rotateGum.y, Vector3f.AxisY);
                                        rz = MatrixTransform.rotate((float)rotateGum.z, Vector3f.AxisZ);
                                        m = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)moveGum);
                                        m4f = rx * ry * rz * m;
                                        m3d = new Matrix3D(
                                            m4f[0, 0], m4f[0, 1], m4f[0, 2], m4f[0, 3],
                                            m4f[1, 0], m4f[1, 1], m4f[1, 2], m4f[1, 3],
                                            m4f[2, 0], m4f[2, 1], m4f[2, 2], m4f[2, 3],
                                            m4f[3, 0], m4f[3, 1], m4f[3, 2], m4f[3, 3]);
                                        mt = new MatrixTransform3D(m3d);
                                        group.Children.Add(mt);
                                    }

                                    var op = new Vector3d(gum.GetVertex(kvPoints.Key));
                                    // group.Value multiplies the children in the order they were
                                    // added.
                                    var p = group.Value.Transform(new Point3D(op.x, op.y, op.z));
                                    gum.SetVertex(kvPoints.Key, new Vector3d(p.X, p.Y, p.Z));
                                }
                            }
                        }
                        else
                        {
                            // A lone point moves the vertex by its full transform with no distance
                            // test.
                            getTransformation(i, kvPoints.Value[0], 1, out rotateGum, out moveGum, out direction);

                            var rx = MatrixTransform.rotate((float)rotateGum.x, Vector3f.AxisX);
                            var ry = MatrixTransform.rotate((float)rotateGum.y, Vector3f.AxisY);
                            var rz = MatrixTransform.rotate((float)rotateGum.z, Vector3f.AxisZ);
                            var m = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)moveGum);
                            var m4f = rx * ry * rz * m;
                            var m3d = new Matrix3D(
                                m4f[0, 0], m4f[0, 1], m4f[0, 2], m4f[0, 3],
                                m4f[1, 0], m4f[1, 1], m4f[1, 2], m4f[1, 3],
                                m4f[2, 0], m4f[2, 1], m4f[2, 2], m4f[2, 3],
                                m4f[3, 0], m4f[3, 1], m4f[3, 2], m4f[3, 3]);
                            var mt = new MatrixTransform3D(m3d);
                            var op = new Vector3d(gum.GetVertex(kvPoints.Key));
                            var p = mt.Transform(new Point3D(op.x, op.y, op.z));
                            gum.SetVertex(kvPoints.Key, new Vector3d(p.X, p.Y, p.Z));
                        }
                    }

                    // Smoothing runs only after every vertex of this stage has moved, so
                    // neighbours are already in their new places.
                    foreach (var kvPoints in gumPointList.Value)
                    {
                        if (kvPoints.Value.Count > 1)
                        {
                            kvPoints.Value.Sort();

                            if (kvPoints.Value[0].Distance > 0.25)
                            {
                                // Points with a main distance above 0.25 get ten uniform smoothing
                                // passes at 0.7, each reading the result of the previous one.
                                for (int i1 = 0; i1 < 10; i1++)
                                {
                                    gum.SetVertex(kvPoints.Key, MeshUtil.UniformSmooth(gum, kvPoints.Key, 0.7));
                                }
                            }
                        }
                    }

                    // Normals are recomputed after the vertex edits and before the mesh joins
                    // BaseAligners.
                    MeshNormals.QuickCompute(gum);
                    BaseAligners.Add(gum);
                }
            }

            // Set only after every stage and gum entry has been processed.
            AlignersComputed = true;
        }

        #region CloudRevision

        /// <summary>
        /// Picks a setup name and loads it; it does nothing when there are no revisions or no key
        /// is found.
        /// </summary>
        public void OpenLastRevision()
        {
            if (CloudRevisions == null)
                return;
            // Setups that are not setup preps sort first, then by the number after the first
            // space, highest first: "Setup 12" beats "Setup 3". int.Parse throws on a key with no
            // second token or a non-numeric one.
            LastSetupName = CloudRevisions.OrderByDescending(p => !p.Value.IsSetupPrep).ThenByDescending(p => int.Parse(p.Key.Split(' ')[1])).Select(p => p.Key).FirstOrDefault();
            if (LastSetupName == null)
                return;
            LoadCloudRevisionForSetup(LastSetupName);
        }

        /// <summary>
        /// Sends each stored item revision to the tooth, base or smile bar with the same object id,
        /// then refreshes HasAligners.
        /// </summary>
        public void LoadCloudRevisionForSetup(string setupName)
        {
            _logger.Log($"Working from: {Directory.GetCurrentDirectory()}");
            foreach (var item in CloudRevisions[setupName].CloudItemRevisions)
            {
                // CRLF pairs are stripped from the JSON text before it is deserialized.
                var strs = item.Revision.ToString().Replace("\r\n", string.Empty);
                // Teeth are checked before bases, so an id present in both goes only to the tooth.
                if (Teeth.ContainsKey(item.ObjectID))
                {
                    var obj = JsonConvert.DeserializeObject<CloudToothRevisionStrings>(strs);
                    Teeth[item.ObjectID].LoadCloudRevision(obj);
                }
                else if (Bases.ContainsKey(item.ObjectID))
                {
                    var obj = JsonConvert.DeserializeObject<GalronexBaseRevisionStrings>(strs);
                    Bases[item.ObjectID].LoadCloudRevision(obj);
                }
                else
                {
                    // Wires and unknown ids are skipped; continue here moves on to the next item.
                    switch (item.ObjectID)
                    {
                        case "WireLower":
                            continue;
                        case "WireUpper":
                            continue;
                        case "LowerBestSmileBar":
                            BestSmileRevisionStrings boba = JsonConvert.DeserializeObject<BestSmileRevisionStrings>(strs);
                            LoadCloudRevisionBar(boba, Arches.Lower);
                            continue;
                        case "UpperBestSmileBar":
                            BestSmileRevisionStrings boba2 = JsonConvert.DeserializeObject<BestSmileRevisionStrings>(strs);
                            LoadCloudRevisionBar(boba2, Arches.Upper);
                            continue;
                        default:
                            continue;
                    }
                }
            }
            // HasAligners is true when at least one tooth has at least one aligner after loading.
            HasAligners = Teeth.Any(p => p.Value.Aligners.Count() > 0);
        }

        /// <summary>
        /// Converts a smile bar revision and stores its transform for the given arch; any arch
        /// other than Upper writes the lower bar.
        /// </summary>
        public void LoadCloudRevisionBar(object revision, Arches arch)
        {
            BestSmileRevision3G br3g = null;
            // Only BestSmileRevisionStrings is converted; br3g stays null for any other type.
            if (revision is BestSmileRevisionStrings)
            {
                br3g = ((BestSmileRevisionStrings)revision).ToRevision();
            }

            if (arch == Arches.Upper)
            {
                // A zero matrix is treated as no transform and replaced by the identity.
                if (br3g.BestSmileBarTransform.Value.IsEqualTo(Matrix4f.Zero))
                    UpperBarTransform = Matrix4f.Identity;
                else
                    UpperBarTransform = br3g.BestSmileBarTransform.Value;
            }
            else
            {
                if (br3g.BestSmileBarTransform.Value.IsEqualTo(Matrix4f.Zero))
                    LowerBarTransform = Matrix4f.Identity;
                else
                    LowerBarTransform = br3g.BestSmileBarTransform.Value;
            }
        }

        #endregion CloudRevision

        /// <summary>
        /// Both updates the lower arch first, then the upper; any other value updates only the
        /// named arch.
        /// </summary>
        public void UpdateGum(Arches arch, int section)
        {
            if (arch == Arches.Both || arch == Arches.Lower)
            {
                TransformGum(Arches.Lower, section);
            }

            if (arch == Arches.Both || arch == Arches.Upper)
            {
                TransformGum(Arches.Upper, section);
            }
        }

        /// <summary>
        /// Sets base, teeth and whole-jaw bounding boxes for both arches.
        /// </summary>
        public bool ComputeBoxes()
        {
            foreach (var b in Bases.Values)
            {
                // Any base not marked Lower counts as upper, and a later base of the same arch
                // overwrites the earlier box.
                if (b.Arch == Arches.Lower)
                    LowerBaseBox = BoundsUtil.Bounds(b.Model);
                else
                    UpperBaseBox = BoundsUtil.Bounds(b.Model);
            }

            List<DMesh3Splitteable> upper = new List<DMesh3Splitteable>();
            List<DMesh3Splitteable> lower = new List<DMesh3Splitteable>();
            foreach (var t in Teeth.Values)
            {
                // Any tooth not marked Upper goes to the lower list.
                if (t.Arch == Arches.Upper)
                    upper.Add(t.Model);
                else
                    lower.Add(t.Model);
            }

            // Teeth boxes are taken before the base models are added to the same lists below.
            UpperTeethBox = BoundsUtil.Bounds(upper);
            LowerTeethBox = BoundsUtil.Bounds(lower);

            // Bases are appended to the teeth lists so the jaw boxes cover teeth and bases
            // together.
            foreach (var b in Bases.Values)
            {
                if (b.Arch == Arches.Lower)
                    lower.Add(b.Model);
                else
                    upper.Add(b.Model);
            }

            UpperJawBox = BoundsUtil.Bounds(upper);
            LowerJawBox = BoundsUtil.Bounds(lower);

            // Always returns true.
            return true;
        }
    }
}

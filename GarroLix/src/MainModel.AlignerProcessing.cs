/*
 * Cuts each arch base with a plane found from the detected mesh position, builds each aligner
 * stage by merging its base mesh with that arch's teeth moved by their per-stage transforms,
 * hollows those meshes and caps the cut, and makes 3D number tags placed on a tooth vertex. Most
 * methods first call GetMeshPosition lazily and then read the shared axis and per-arch side fields
 * (xl_pos, yu_pos and so on). BaseAligners is laid out stage by stage, one mesh per base.
 * RecordCompleteAligners fills it with teeth, and BuildDataSearchStruct rebuilds it first so teeth
 * are not appended twice. Flags such as CuttedBasesComputed, AlignersComputed and DataStReady
 * cache finished steps between calls.
 */
using GarroLix.Extensions;
using GarroLix.Modeling;
using GarroLix.Tools;
using g3;
using geometry3Sharp.math;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Text3D;

namespace GarroLix
{
    public partial class MainModel
    {
        /// <summary>
        /// Cut the teeth by their gum's points
        /// </summary>
        /// <param name="upperThickness"></param>
        /// <param name="lowerThickness"></param>
        /// <returns></returns>
        public bool CutBases(double upperThickness = 1, double lowerThickness = 1)
        {
            // CuttedBasesComputed works as a cache: once true, the call returns true at once
            // without cutting again, so anything that changes the meshes or planes must clear it
            // to force a new cut.
            if (!CuttedBasesComputed)
            {
                // The position (axis and side fields) is searched only once; later calls reuse the
                // stored result.
                if (!PositionFounded)
                    PositionFounded = GetMeshPosition();
                // Cutting goes on even if the search failed, as long as an axis was set earlier;
                // -1 means no axis.
                if (PositionFounded || axis != -1)
                {
                    //search the plane to cut
                    var upperPlane = new Plane3d();
                    var lowerPlane = new Plane3d();

                    // GetCutterPlanes fills both planes through ref; on false the method falls
                    // through to clear the flag and return false.
                    var result = GetCutterPlanes(ref upperPlane, ref lowerPlane, upperThickness, lowerThickness);
                    if (result)
                    {
                        // The plane points are kept so other code can read where each arch was
                        // cut.
                        LowerCuttedPoint = lowerPlane.Point;
                        UpperCuttedPoint = upperPlane.Point;
                        // A base whose Arch is neither Lower nor Upper is reset and restored but
                        // gets no CuttedModel.
                        foreach (var archBase in Bases.Values)
                        {
                            //reset the be sure
                            archBase.ModifiedModel.ResetInternalData();
                            //keep the mesh
                            var modifiedModel = new DMesh3Splitteable(archBase.ModifiedModel);

                            // CutByPlane changes ModifiedModel in place. The copy taken just above
                            // is put back after extraction, so repeated cuts do not pile up on the
                            // working mesh.
                            if (archBase.Arch == Arches.Lower)
                            {
                                // Lower bases use the lower plane, and ExtractMeshKeepingIndexs
                                // keeps the piece on the LowerToothPosition side of it.
                                archBase.ModifiedModel.CutByPlane(lowerPlane, axis);
                                archBase.CuttedModel = archBase.ModifiedModel.ExtractMeshKeepingIndexs(LowerToothPosition);
                            }
                            else if (archBase.Arch == Arches.Upper)
                            {
                                // Upper bases do the same with the upper plane and
                                // UpperToothPosition.
                                archBase.ModifiedModel.CutByPlane(upperPlane, axis);
                                archBase.CuttedModel = archBase.ModifiedModel.ExtractMeshKeepingIndexs(UpperToothPosition);
                            }
                            //restore the mesh for a future actions
                            archBase.ModifiedModel = new DMesh3Splitteable(modifiedModel);
                        }
                        // The flag is set only after every base has been handled, so a failure
                        // above leaves it false.
                        CuttedBasesComputed = true;
                        return true;
                    }
                }
                // This is reached when there is no position or axis, or when no planes were found.
                // Clearing the flag makes the next call try again.
                CuttedBasesComputed = false;
                return false;
            }
            else
            {
                // Cached result from an earlier successful cut.
                return true;
            }
        }

        /// <summary>
        /// Cut the bases of one arch by their gum's points
        /// </summary>
        /// <param name="arch"></param>
        /// <param name="thickness"></param>
        /// <returns></returns>
        public bool CutBase(Arches arch, double thickness = 1)
        {
            // Unlike CutBases this does not check CuttedBasesComputed, so it always cuts again.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            // Same rule as CutBases: a failed search still passes if an axis is already known.
            if (PositionFounded || axis != -1)
            {
                //search the plane to cut
                var cutPlane = new Plane3d();

                // GetCutterPlane finds one plane for the given arch and thickness and writes it
                // through ref.
                var result = GetCutterPlane(ref cutPlane, arch, thickness);
                if (result)
                {
                    // Only the cut point of the requested arch is updated; the other arch keeps
                    // its earlier value.
                    if (arch == Arches.Lower)
                        LowerCuttedPoint = cutPlane.Point;
                    else
                        UpperCuttedPoint = cutPlane.Point;
                    // Only bases of the requested arch are cut; bases of the other arch keep their
                    // earlier CuttedModel.
                    foreach (var archBase in Bases.Values.Where(p => p.Arch == arch))
                    {
                        //reset the be sure
                        archBase.ModifiedModel.ResetInternalData();
                        //keep the mesh
                        var modifiedModel = new DMesh3Splitteable(archBase.ModifiedModel);
                        // Here the cut is made before the arch test, unlike CutBases, so a base of
                        // another arch value would still be cut here.
                        archBase.ModifiedModel.CutByPlane(cutPlane, axis);

                        if (arch == Arches.Lower)
                        {
                            archBase.CuttedModel = archBase.ModifiedModel.ExtractMeshKeepingIndexs(LowerToothPosition);
                        }
                        else if (arch == Arches.Upper)
                        {
                            archBase.CuttedModel = archBase.ModifiedModel.ExtractMeshKeepingIndexs(UpperToothPosition);
                        }
                        //restore the mesh for a future actions
                        archBase.ModifiedModel = new DMesh3Splitteable(modifiedModel);
                    }
                    // This sets the shared flag that CutBases checks, so a following CutBases call
                    // returns true without cutting the other arch.
                    CuttedBasesComputed = true;
                    return true;
                }
                else
                {
                    // No plane was found; the flag is cleared so a later call searches again.
                    CuttedBasesComputed = false;
                    return false;
                }
            }
            CuttedBasesComputed = false;
            return false;
        }

        /// <summary>
        /// Transforms the gum of the arch determined
        /// </summary>
        /// <param name="arch"></param>
        /// <param name="section"></param>
        private void TransformGum(Arches arch, int section)
        {
            // This starts as the identity and is never changed here.
            Matrix4f transformByPoint = Matrix4f.Identity;

            // Only the first base of the arch is looked at, in the dictionary's enumeration order.
            KeyValuePair<string, Base> target = Bases.FirstOrDefault(p => p.Value.Arch == arch);

            // Only section 0 has an effect: that base's transformation is reset to the identity.
            // Any other section leaves it as it is.
            if (section == 0)
            {
                target.Value.CurrentTransformation = transformByPoint;
            }
        }

        /// <summary>
        /// Linear scan for the smallest Euclidean distance from p to any point. A null or empty
        /// list returns double.MaxValue, which callers can read as "nothing found".
        /// </summary>
        private double FindNearestDistanceInList(List<Vector3f> list, Vector3f p)
        {
            double min = double.MaxValue;

            if (list != null)
            {
                double dis;
                foreach (var point in list)
                {
                    dis = point.Distance(p);
                    if (dis < min)
                    {
                        min = dis;
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// edge_index receives the mesh vertex id of the nearest loop vertex, not its position in
        /// the loop. It is left unchanged for a null or empty loop, and the strict comparison keeps
        /// the first of equal distances.
        /// </summary>
        private double FindNearestDistanceInLoop(DMesh3 mesh, EdgeLoop list, Vector3d p, ref int edge_index)
        {
            double min = double.MaxValue;

            if (list != null)
            {
                double dis;
                foreach (var point in list.Vertices)
                {
                    dis = mesh.GetVertex(point).Distance(p);
                    if (dis < min)
                    {
                        min = dis;
                        edge_index = point;
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// Dictionary version: edge_index receives the key of the nearest entry. It is left
        /// unchanged when there are no entries.
        /// </summary>
        private double FindNearestDistanceInList(IDictionary<int, Vector3d> list, Vector3d p, ref int edge_index)
        {
            double min = double.MaxValue;

            if (list != null)
            {
                double dis;
                foreach (var point in list)
                {
                    dis = point.Value.Distance(p);
                    if (dis < min)
                    {
                        min = dis;
                        edge_index = point.Key;
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// Double-precision form of the Vector3f scan above, with the same double.MaxValue result
        /// for null or empty input.
        /// </summary>
        private double FindNearestDistanceInList(List<Vector3d> list, Vector3d p)
        {
            double min = double.MaxValue;

            if (list != null)
            {
                double dis;
                foreach (var point in list)
                {
                    dis = point.Distance(p);
                    if (dis < min)
                    {
                        min = dis;
                    }
                }
            }

            return min;
        }

        /// <summary>
        /// edge_index is the list position of the nearest point. For example, points (0,0,0),
        /// (3,0,0), (1,0,0) and p = (1,0,0) give distances 1, 3 and 0, so the result is 0 with
        /// edge_index 2.
        /// </summary>
        private double FindNearestDistanceInList(List<Vector3d> list, Vector3d p, ref int edge_index)
        {
            double min = double.MaxValue;

            if (list != null)
            {
                double dis;
                // i counts positions by hand because foreach gives no index.
                int i = 0;

                foreach (var point in list)
                {
                    dis = point.Distance(p);
                    if (dis < min)
                    {
                        min = dis;
                        edge_index = i;
                    }
                    i++;
                }
            }

            return min;
        }

        /// <summary>
        /// Returns true only when exactly one count is zero and each of the other three is above 1.
        /// side is set to 1 to 4 for whichever of a, b, c, d is zero. For example, a=0, b=2, c=5,
        /// d=3 gives side 1. a=0, b=1 fails because 1 is not above 1, and two zeros also fail. side
        /// is left unchanged on false.
        /// </summary>
        private bool check_count(int a, int b, int c, int d, ref int side)
        {
            if (a == 0 && b > 1 && c > 1 && d > 1)
            {
                side = 1;
                return true;
            }
            else if (a > 1 && b == 0 && c > 1 && d > 1)
            {
                side = 2;
                return true;
            }
            else if (a > 1 && b > 1 && c == 0 && d > 1)
            {
                side = 3;
                return true;
            }
            else if (a > 1 && b > 1 && c > 1 && d == 0)
            {
                side = 4;
                return true;
            }

            return false;
        }

        public void RecordCompleteAligners()
        {
            WriteOptions o = new WriteOptions { bWriteBinary = true };
            // The stage meshes are created only if they do not exist yet; otherwise the present
            // BaseAligners are used as they are.
            if (!AlignersComputed)
                CreateAligners();
            // Both lookups are replaced on each call and keyed by base ObjectId. ToDictionary
            // throws if two bases share an ObjectId.
            CompletedAligners = Bases.Values.ToDictionary(b => b.ObjectId, b => (IDictionary<int, DMesh3>)new Dictionary<int, DMesh3>());
            DataSearchStruct = Bases.Values.ToDictionary(b => b.ObjectId, b => (IDictionary<int, StTrimLineToSearch>)new Dictionary<int, StTrimLineToSearch>());
            for (int i = 0; i < BaseAligners.Count; i++)
            {
                // Each stage holds one mesh per base, in the order of GumPoints (CreateAligners):
                // with the lower base first of two, i = 5 gives stage 2 and the upper arch.
                var gumBase = GumPoints.Keys.ElementAt(i % GumPoints.Count);
                Arches arc = gumBase.Arch;
                // The stage number selects each tooth's transform below and forms the dictionary
                // key.
                int aligner = i / GumPoints.Count;

                DMesh3 final_mesh = new DMesh3(true);
                MeshEditor ed = new MeshEditor(final_mesh);
                // The base mesh of this stage goes in first, and the teeth are appended after it.
                ed.AppendMesh(BaseAligners[i], -1);

                // Each tooth of the same arch as the base is added, moved to this stage's
                // position.
                foreach (var tooth in Teeth.Values)
                {
                    if (arc == Arches.Lower)
                    {
                        if (tooth.Arch == Arches.Lower)
                        {
                            DMesh3 new_tooth = new DMesh3(MeshComponents.VertexNormals);
                            // Each tooth has its own transform per stage, so the teeth move
                            // between stages while the base mesh stays as CreateAligners made it.
                            Matrix4f trans = tooth.GetAlignerTransform(aligner);
                            // The 4x4 float matrix is copied element by element into a WPF
                            // Matrix3D. Its fourth row is read as OffsetX, OffsetY and OffsetZ, so
                            // the translation must sit in trans[3,0..2].
                            Matrix3D t = new Matrix3D(trans[0, 0], trans[0, 1], trans[0, 2], trans[0, 3],
                                            trans[1, 0], trans[1, 1], trans[1, 2], trans[1, 3],
                                            trans[2, 0], trans[2, 1], trans[2, 2], trans[2, 3],
                                            trans[3, 0], trans[3, 1], trans[3, 2], trans[3, 3]);
                            // Vertices are re-added in id order 0..VertexCount-1. The triangles
                            // below reuse the tooth's own indices, so this needs the tooth mesh to
                            // have compact vertex ids with no gaps.
                            for (int j = 0; j < tooth.Model.VertexCount; j++)
                            {
                                Vector3d vertex = tooth.Model.GetVertex(j);
                                vertex = TransformVertex(vertex, t);
                                new_tooth.AppendVertex(new NewVertexInfo(vertex));
                            }

                            foreach (var index in tooth.Model.Triangles())
                                new_tooth.AppendTriangle(index);
                            // AppendMesh renumbers the new vertices inside final_mesh, so each
                            // tooth keeps its own triangles.
                            ed.AppendMesh(new_tooth, -1);
                        }
                    }
                    else
                    {
                        // Upper teeth are handled exactly like the lower branch, with the same
                        // transform copy and vertex rebuild.
                        if (tooth.Arch == Arches.Upper)
                        {
                            DMesh3 new_tooth = new DMesh3(MeshComponents.VertexNormals);
                            Matrix4f trans = tooth.GetAlignerTransform(aligner);
                            Matrix3D t = new Matrix3D(trans[0, 0], trans[0, 1], trans[0, 2], trans[0, 3],
                                            trans[1, 0], trans[1, 1], trans[1, 2], trans[1, 3],
                                            trans[2, 0], trans[2, 1], trans[2, 2], trans[2, 3],
                                            trans[3, 0], trans[3, 1], trans[3, 2], trans[3, 3]);
                            for (int j = 0; j < tooth.Model.VertexCount; j++)
                            {
                                Vector3d vertex = tooth.Model.GetVertex(j);
                                vertex = TransformVertex(vertex, t);
                                new_tooth.AppendVertex(new NewVertexInfo(vertex));
                            }

                            foreach (var index in tooth.Model.Triangles())
                                new_tooth.AppendTriangle(index);
                            ed.AppendMesh(new_tooth, -1);
                        }
                    }
                }
                // The slot now holds the base plus the teeth. Running this again on the same
                // BaseAligners would add the teeth a second time.
                BaseAligners[i] = new DMesh3Splitteable(final_mesh);
                // Each completed aligner is kept by its arch's base and its stage's section (stage times 100, as an
                // aligner's Key), with the search tree the trim line's normals are taken from.
                CompletedAligners[gumBase.ObjectId][aligner * 100] = BaseAligners[i];
                // The AABB tree is built over the same mesh that is stored in CompletedAligners,
                // so both lookups refer to one object per stage.
                DataSearchStruct[gumBase.ObjectId][aligner * 100] = new StTrimLineToSearch { alignerMesh = BaseAligners[i], spatialQAligner = new DMeshAABBTree3(BaseAligners[i], true) };
            }
            CompletedAlignersComputed = true;
        }

        /// <summary>
        /// Builds the completed aligners and their search structures from the current stages, unless they are ready
        /// (DataStReady; an edit marks them stale). The stages' meshes are made again, so no tooth is appended twice.
        /// </summary>
        public void BuildDataSearchStruct()
        {
            // Nothing is rebuilt while the stored structures are marked ready.
            if (DataStReady)
                return;
            // Clearing the list and the flag makes RecordCompleteAligners call CreateAligners
            // again, so it starts from fresh base meshes.
            BaseAligners.Clear();
            AlignersComputed = false;
            RecordCompleteAligners();
            DataStReady = true;
        }

        /// <summary>
        /// Record the hollowed aligners in HollowedAligners attribute.
        /// </summary>
        /// <param name="offset">The offset that allows to cut the aligner normally 2.</param>
        /// <param name="h">The  height of the aligner normally 0.1.</param>
        /// <param name="extendCap">Allow to extend the mesh to be cutted.</param>
        /// <param name="reduce">Create a mesh with less triangles.</param>
        public void RecordHollowedAligners(double offset = 2, double h = 0.1, bool extendCap = true, bool reduce = false, bool removeHoles = false)
        {
            // The list is replaced on each call, so earlier hollowed meshes are dropped.
            HollowedAligners = new List<DMesh3Splitteable>();
            WriteOptions o = new WriteOptions { bWriteBinary = true };
            // Both steps run only when the stage meshes do not exist yet.
            if (!AlignersComputed)
            {
                CreateAligners();
                RecordCompleteAligners();
            }

            // i % 2 gives pos: even slots use the lower side fields in MakeHollow, odd slots the
            // upper ones. For example, i = 3 gives pos 1. This matches BaseAligners only when
            // there are two bases per stage in that order.
            for (int i = 0; i < BaseAligners.Count; i++)
            {
                var p = MakeHollow(BaseAligners[i], i % 2, offset, h, extendCap, reduce, removeHoles);
                HollowedAligners.Add(new DMesh3Splitteable(p));
            }
        }

        /// <summary>
        /// Returns the mesh with a hollow inside of itself
        /// </summary>
        /// <param name="model"></param>
        /// <param name="pos"></param>
        /// <param name="offset"></param>
        /// <param name="extendCap"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        public DMesh3Splitteable MakeHollow(DMesh3Splitteable model, int pos, double offset = 2, double h = 0.1, bool extendCap = true, bool reduce = false, bool removeHoles = false)
        {
            // Work is done on a new DMesh3Splitteable built from model, and the result is
            // returned, not written back into model.
            DMesh3Splitteable new_model = new DMesh3Splitteable(model, true);

            if (reduce)
            {
                Reducer reducer = new Reducer(new_model);
                // The optional reduction targets an edge length of 0.1 before hollowing, which
                // gives a mesh with fewer triangles.
                reducer.ReduceToEdgeLength(0.1);

                new_model = new DMesh3Splitteable(reducer.Mesh, true);
            }

            // Hollow uses the same offset that later places the cut plane and moves the cap edge.
            DMesh3 hollow = Hollow(new_model, offset);

            DMesh3Splitteable split_hollow = new DMesh3Splitteable(hollow, true);
            // The cut plane is placed inside the bounds of the hollowed mesh.
            var box = BoundsUtil.Bounds(split_hollow);

            Vector3d origin;
            Vector3d normal;
            Vector3d normal2;
            // The position is searched lazily here too. Without it, the uncut hollow mesh is
            // returned at the end.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            if (PositionFounded)
            {

                // axis picks the coordinate of the cut: 1 is y, 0 is x, and any other value is z.
                switch (axis)
                {
                    case 1:

                        // pos 0 uses the lower arch's side flags (the *l_pos fields), and pos 1
                        // uses the upper ones (*u_pos).
                        if (pos == 0)
                        {
                            // A side flag of -1 puts the plane offset + h above the box minimum;
                            // otherwise it goes offset + h below the maximum. With min y 0, height
                            // 20, offset 2 and h 0.1 this gives y = 2.1 or y = 17.9.
                            if (yl_pos == -1)
                                origin = new Vector3d(box.Min.x, box.Min.y + offset + h, box.Min.z);
                            else
                                origin = new Vector3d(box.Min.x, box.Min.y + box.Height - offset - h, box.Min.z);
                        }
                        else
                        {
                            if (yu_pos == -1)
                                origin = new Vector3d(box.Min.x, box.Min.y + offset + h, box.Min.z);
                            else
                                origin = new Vector3d(box.Min.x, box.Min.y + box.Height - offset - h, box.Min.z);
                        }

                        // normal and normal2 are points, not directions. Each lies 0.5 from origin
                        // along one of the other two axes, so the three points define a plane
                        // perpendicular to the cut axis.
                        normal = new Vector3d(origin.x + .5, origin.y, origin.z);
                        normal2 = new Vector3d(origin.x, origin.y, origin.z + .5);
                        break;
                    case 0:
                        if (pos == 0)
                        {
                            if (xl_pos == -1)
                                origin = new Vector3d(box.Min.x + offset + h, box.Min.y, box.Min.z);
                            else
                                origin = new Vector3d(box.Min.x + box.Width - offset - h, box.Min.y, box.Min.z);
                        }
                        else
                        {
                            if (xu_pos == -1)
                                origin = new Vector3d(box.Min.x + offset + h, box.Min.y, box.Min.z);
                            else
                                origin = new Vector3d(box.Min.x + box.Width - offset - h, box.Min.y, box.Min.z);
                        }

                        // For an x cut, the two extra points step along y and z.
                        normal = new Vector3d(origin.x, origin.y + .5, origin.z);
                        normal2 = new Vector3d(origin.x, origin.y, origin.z + .5);

                        break;
                    default:
                        if (pos == 0)
                        {
                            if (zl_pos == -1)
                                origin = new Vector3d(box.Min.x, box.Min.y, box.Min.z + offset + h);
                            else
                                origin = new Vector3d(box.Min.x, box.Min.y, box.Min.z + box.Depth - offset - h);
                        }
                        else
                        {
                            if (zu_pos == -1)
                                origin = new Vector3d(box.Min.x, box.Min.y, box.Min.z + offset + h);
                            else
                                origin = new Vector3d(box.Min.x, box.Min.y, box.Min.z + box.Depth - offset - h);
                        }

                        // For a z cut, the two extra points step along x and y.
                        normal = new Vector3d(origin.x + .5, origin.y, origin.z);
                        normal2 = new Vector3d(origin.x, origin.y + .5, origin.z);
                        break;
                }

                // Plane3d is built from three points here, so its normal runs along the chosen
                // axis.
                Plane3d plane = new Plane3d(origin, normal, normal2);
                split_hollow.CutByPlane(plane, axis, !extendCap);

                // With extendCap the open boundary left by the cut is closed with a grown rim and
                // flat caps.
                if (extendCap)
                {
                    // Loops are the boundary loops left by the cut.
                    List<List<Vector3d>> loops = split_hollow.Loops;

                    // Fewer than two loops gives no cap; only the piece on the teeth side is kept.
                    if (loops.Count >= 2)
                    {
                        var loop_to_join = new List<List<Vector3d>>();
                        PolygonCollection join_ps = new PolygonCollection(axis);
                        int k = 0;
                        // Leading loops with more than 150 points are taken as the rim to grow,
                        // and the scan stops at the first smaller loop, so the order of the loops
                        // matters. Counts 400, 320, 90, 60 give k = 2.
                        while (k < loops.Count && loops[k].Count > 150)
                        {
                            loop_to_join.Add(new List<Vector3d>(loops[k]));
                            join_ps.Add(loops[k], axis, true);
                            k++;
                        }

                        // The taken loops are removed from the list, so only the small loops
                        // remain for the flat caps.
                        loops.RemoveRange(0, k);

                        // Each remaining loop becomes a polygon that is triangulated flat.
                        PolygonCollection ps = new PolygonCollection(axis);
                        foreach (var item in loops)
                        {
                            ps.Add(item, axis, true);
                        }

                        // growLoops extends the large loops by offset, using the side flags of the
                        // arch that pos selects.
                        var join = pos == 0 ? growLoops(loop_to_join, offset, xl_pos, yl_pos, zl_pos, axis) : growLoops(loop_to_join, offset, xu_pos, yu_pos, zu_pos, axis);

                        // o follows the same side rule as the plane origin: -offset when the
                        // arch's flag on the cut axis is -1, otherwise +offset.
                        double o;
                        if (axis == 1)
                        {
                            if (pos == 0)
                                o = yl_pos == -1 ? -offset : offset;
                            else
                                o = yu_pos == -1 ? -offset : offset;
                        }
                        else if (axis == 0)
                        {
                            if (pos == 0)
                                o = xl_pos == -1 ? -offset : offset;
                            else
                                o = xu_pos == -1 ? -offset : offset;
                        }
                        else
                        {
                            if (pos == 0)
                                o = zl_pos == -1 ? -offset : offset;
                            else
                                o = zu_pos == -1 ? -offset : offset;
                        }

                        // The rim polygons are moved along their edges by o before triangulation.
                        join_ps.MoveInEdge(o);

                        var polygons = join_ps.Triangulate(false);
                        var polygons2 = ps.Triangulate(false);

                        DMesh3 join_triangulated = MeshUtil.FromTriangulation(polygons);
                        DMesh3 joins_triangulated = MeshUtil.FromTriangulation(polygons2);


                        // The same side rule as in CutBases keeps the teeth side of the cut hollow
                        // mesh.
                        var splited_hollow = pos == 0 ? split_hollow.ExtractMesh(LowerToothPosition) : split_hollow.ExtractMesh(UpperToothPosition);
                        // The flips differ by arch: for pos 0 the grown rim is reversed, and for
                        // pos 1 both triangulated caps are reversed.
                        if (pos == 0)
                            join.ReverseAllTriangleOrientation();
                        else
                        {
                            join_triangulated.ReverseAllTriangleOrientation();
                            joins_triangulated.ReverseAllTriangleOrientation();
                        }
                        // The rim cap is merged into the grown rim, then the small caps and the
                        // rim are merged into the kept piece.
                        join.Merge(join_triangulated);
                        splited_hollow.Merge(joins_triangulated);
                        splited_hollow.Merge(join);
                        return splited_hollow;
                    }
                    else
                    {
                        // One loop or none: the kept piece is returned without caps.
                        var splited_hollow = pos == 0 ? split_hollow.ExtractMesh(LowerToothPosition) : split_hollow.ExtractMesh(UpperToothPosition);
                        return splited_hollow;
                    }
                }
                else
                {
                    // Without extendCap the cut already has its plain form, and only the teeth
                    // side is returned.
                    var splited_hollow = pos == 0 ? split_hollow.ExtractMesh(LowerToothPosition) : split_hollow.ExtractMesh(UpperToothPosition);
                    return splited_hollow;
                }
            }
            else
                return split_hollow;
        }

        /// <summary>
        /// Builds the number marks for all aligners and places them on the marked tooth
        /// </summary>
        /// <returns></returns>
        public bool AddingMarkToAligners()
        {
            WriteOptions o = new WriteOptions { bWriteBinary = true };
            // Marks is replaced on each call and is keyed by stage number, with one mesh per arch.
            Marks = new Dictionary<int, List<DMesh3>>();
            SolidTextGenerator text = new SolidTextGenerator();

            DMesh3 mesh;
            bool result = false;

            //Get the nearest point to mark
            IDictionary<Arches, Index2i> positions = new Dictionary<Arches, Index2i>();

            Vector3d dir = Vector3d.Zero;
            //Get the position of the mark in upper and down teeth

            int a;
            string end_tooth;
            int b;

            foreach (var i in Bases.Values)
            {
                // For each base's arch, lookingForToothToMark gives the tooth index a and, through
                // end_tooth, the tooth's key.
                a = lookingForToothToMark(i.Arch, out end_tooth);
                // An arch without a tooth of the chosen index gets no mark.
                if (end_tooth == null) continue;
                // b is the vertex of that tooth where the mark is placed.
                b = getIndexForMarkInTooth(Teeth[end_tooth].Index);
                // Add throws if two bases share an arch.
                positions.Add(i.Arch, new Index2i(a, b));
            }

            // The stage count comes from the first tooth's Aligners, so Teeth must not be empty.
            int number = Teeth.Values.FirstOrDefault().Aligners.Count;

            List<DMesh3> meshes = new List<DMesh3>();

            // One text mesh per stage ("0", "1", ...) with depth 0.5 and size 3, made once and
            // copied for each arch.
            for (int i = 0; i < number; i++)
            {
                text.Text = i.ToString();
                text.Depth = 0.5;
                text.Size = 3;
                mesh = text.GetMesh();
                meshes.Add(mesh);
            }

            for (int i = 0; i < BaseAligners.Count; i++)
            {
                // Even slots are cast to arch value 1 and odd slots to 0, with stage i / 2. This
                // assumes two bases per stage.
                Arches arc = (Arches)(i % 2 == 0 ? 1 : 0);
                int aligner = i / 2;
                if (!positions.ContainsKey(arc)) continue;

                Vector3d t;
                Vector3d r;
                Vector3d s;
                // The marked tooth is looked up by index, and its transform for this stage is
                // read.
                Matrix4f marker = Teeth.Values.FirstOrDefault(p => p.Index == positions[arc].a)
                                    .GetAlignerTransform(aligner);
                // Only the translation t from the decomposition is used; the tooth's stage
                // rotation is not applied to the mark.
                bool decomp = marker.DecomposeMatrix(out t, out r, out s);

                if (decomp)
                {
                    // The vertex is read from the untransformed tooth model.
                    Vector3d point = Teeth.Values.FirstOrDefault(p => p.Index == positions[arc].a).Model.GetVertex(positions[arc].b);
                    dir = Vector3d.Zero;
                    Vector3d vert1 = new Vector3d();
                    Vector3d vert2 = new Vector3d();
                    Vector3d vert3 = new Vector3d();

                    // The normal at the vertex is the sum of the normals of every triangle that
                    // has a corner exactly at that position.
                    for (int j = 0; j < Teeth.Values.FirstOrDefault(p => p.Index == positions[arc].a).Model.TriangleCount; j++)
                    {
                        Teeth.Values.FirstOrDefault(p => p.Index == positions[arc].a).Model.GetTriVertices(j, ref vert1, ref vert2, ref vert3);
                        double distance = point.Distance(new Triangle3d(vert1, vert2, vert3).GeometricCenter());
                        if (vert1 == point || vert2 == point || vert3 == point)
                        {
                            dir += MathUtil.Normal(vert1, vert2, vert3);
                        }
                    }

                    // The stage's text mesh is copied so that each arch gets its own instance.
                    mesh = new DMesh3(meshes[aligner], false, true, true, true);

                    AxisAlignedBox3d box = BoundsUtil.Bounds(mesh);
                    // The text is centred on the origin, so the rotation below turns it in place.
                    Vector3d initial = -box.Center;
                    MeshTransforms.Translate(mesh, initial);
                    box = BoundsUtil.Bounds(mesh);

                    Vector3d original_vec = new Vector3d(0, 0, 1);
                    // The angle and axis between the summed normal and +Z, the way the text faces,
                    // build the rotation.
                    double angle = Math.Acos(dir.Normalized.Dot(original_vec.Normalized));
                    Vector3d crossed = dir.Normalized.Cross(original_vec.Normalized);
                    // The tiny tolerance passed here is the double machine epsilon.
                    crossed.Normalize(2.2204460492503131E-16);
                    Matrix4f rotate_to_vertex = MatrixTransform.rotate((float)angle, new Vector3f(crossed.x, crossed.y, crossed.z));

                    box = BoundsUtil.Bounds(mesh);
                    Matrix3f rotation = rotate_to_vertex.ToMatrix3f();
                    MeshUtil.Rotate(mesh, rotation, box.Center);

                    initial = point;
                    // After rotation the mark is moved onto the chosen vertex.
                    MeshTransforms.Translate(mesh, initial); //move the model to initial


                    // The stage translation is applied last, moving the mark with the tooth.
                    transformDMesh3(mesh, t, Vector3d.Zero);
                    if (!Marks.ContainsKey(aligner))
                        Marks[aligner] = new List<DMesh3>();
                    Marks[aligner].Add(mesh);
                    // The result is true if at least one mark was made.
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Return the tag of an aligner and the name of the tooth marked in it
        /// </summary>
        /// <param name="aligner"></param>
        /// <param name="arch"></param>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public string GetTagForAligner(int aligner, Arches arch, ref DMesh3 mesh)
        {
            WriteOptions o = new WriteOptions { bWriteBinary = true };
            Index2i index = new Index2i();
            Vector3d dir = Vector3d.Zero;

            int int_position = 0;
            int interest_int = -1;
            string interest_tooth = null;
            // Tooth positions 0 to 15 are tried in turn until one gives a mark vertex. -1 means
            // that tooth has none.
            while (interest_int == -1 && int_position < 16)
            {
                interest_tooth = getLastToothByPositionForTag(arch, int_position);
                interest_int = getIndexForMarkInTooth(interest_tooth);
                int_position++;
            }
            // If no position up to 15 gives a vertex, null is returned and mesh is not changed.
            if (interest_int != -1)
            {
                index.a = 0;
                index.b = interest_int;

                SolidTextGenerator text = new SolidTextGenerator();
                text.Text = aligner.ToString();
                text.Depth = 0.6;
                // Size 25 is scaled by 0.1 in x and y below, which gives a footprint of about 2.5
                // while the depth stays 0.6.
                text.Size = 25;
                mesh = text.GetMesh();

                MeshTransforms.Scale(mesh, 0.1, 0.1, 1);

                // The vertex comes from the untransformed tooth, so no stage transform is applied,
                // unlike in AddingMarkToAligners.
                Vector3d point = Teeth[interest_tooth].Model.GetVertex(index.b); // get the point of interest in the tooth

                Vector3d vert1 = new Vector3d();
                Vector3d vert2 = new Vector3d();
                Vector3d vert3 = new Vector3d();

                // The normal is found as in AddingMarkToAligners: the sum of the normals of
                // triangles that touch the exact vertex position.
                for (int j = 0; j < Teeth[interest_tooth].Model.TriangleCount; j++)
                {
                    Teeth[interest_tooth].Model.GetTriVertices(j, ref vert1, ref vert2, ref vert3);
                    double distance = point.Distance(new Triangle3d(vert1, vert2, vert3).GeometricCenter());
                    if (vert1 == point || vert2 == point || vert3 == point)
                    {
                        dir += MathUtil.Normal(vert1, vert2, vert3);
                    }
                }

                AxisAlignedBox3d box = BoundsUtil.Bounds(mesh);
                // The tag is centred on the origin, turned from +Z to the summed normal, then
                // moved to the vertex.
                Vector3d initial = -box.Center;
                MeshTransforms.Translate(mesh, initial);
                box = BoundsUtil.Bounds(mesh);

                Vector3d original_vec = new Vector3d(0, 0, 1);
                double angle = Math.Acos(dir.Normalized.Dot(original_vec.Normalized));
                Vector3d crossed = dir.Normalized.Cross(original_vec.Normalized);
                crossed.Normalize(2.2204460492503131E-16);
                Matrix4f rotate_to_vertex = MatrixTransform.rotate((float)angle, new Vector3f(crossed.x, crossed.y, crossed.z));

                box = BoundsUtil.Bounds(mesh);
                Matrix3f rotation = rotate_to_vertex.ToMatrix3f();
                MeshUtil.Rotate(mesh, rotation, box.Center);

                initial = point;
                MeshTransforms.Translate(mesh, initial); //move the model to initial

                // The text mesh is returned through mesh; the return value is the key of the tooth
                // it sits on.
                return interest_tooth;
            }
            else
                return null;
        }

        /// <summary>
        /// Return the tag of an aligner placed on the given vertex of a tooth
        /// </summary>
        /// <param name="toothObjectId"></param>
        /// <param name="indexTooth"></param>
        /// <param name="aligner"></param>
        /// <returns></returns>
        public DMesh3 GetTagForAligner(string toothObjectId, int indexTooth, int aligner)
        {
            WriteOptions o = new WriteOptions { bWriteBinary = true };
            Index2i index = new Index2i();
            // Only index.b is used: it is the vertex id in the tooth given by the caller.
            index.b = indexTooth;
            Vector3d dir = Vector3d.Zero;

            SolidTextGenerator text = new SolidTextGenerator();
            text.Text = aligner.ToString();
            text.Depth = 0.6;
            text.Size = 25;
            // The same text settings as the arch overload: size 25 scaled to 0.1 in x and y, depth
            // 0.6.
            DMesh3 tag = text.GetMesh();

            MeshTransforms.Scale(tag, 0.1, 0.1, 1);

            // The Teeth indexer throws if toothObjectId is not a key. The vertex is taken from the
            // untransformed model.
            Vector3d point = Teeth[toothObjectId].Model.GetVertex(index.b); // get the point of interest in the tooth

            Vector3d vert1 = new Vector3d();
            Vector3d vert2 = new Vector3d();
            Vector3d vert3 = new Vector3d();
            // The normal at the vertex is the sum of the normals of triangles touching it, as in
            // the overloads above.
            for (int j = 0; j < Teeth[toothObjectId].Model.TriangleCount; j++)
            {
                Teeth[toothObjectId].Model.GetTriVertices(j, ref vert1, ref vert2, ref vert3);
      
                double distance = point.Distance(new Triangle3d(vert1, vert2, vert3).GeometricCenter());            
                if (vert1 == point || vert2 == point || vert3 == point)
                {
                    dir += MathUtil.Normal(vert1, vert2, vert3);
                }
            }

            AxisAlignedBox3d box = BoundsUtil.Bounds(tag);
            Vector3d initial = -box.Center;
            // The tag is centred, rotated from +Z toward that normal about its centre, then moved
            // to the vertex.
            MeshTransforms.Translate(tag, initial);
            box = BoundsUtil.Bounds(tag);

            Vector3d original_vec = new Vector3d(0, 0, 1);
            double angle = Math.Acos(dir.Normalized.Dot(original_vec.Normalized));
            Vector3d crossed = dir.Normalized.Cross(original_vec.Normalized);
            crossed.Normalize(2.2204460492503131E-16);
            Matrix4f rotate_to_vertex = MatrixTransform.rotate((float)angle, new Vector3f(crossed.x, crossed.y, crossed.z));

            box = BoundsUtil.Bounds(tag);
            Matrix3f rotation = rotate_to_vertex.ToMatrix3f();
            MeshUtil.Rotate(tag, rotation, box.Center);

            initial = point;
            MeshTransforms.Translate(tag, initial); 

            return tag;
        }

        /// <summary>
        /// Return the tag of an aligner placed on the given vertex of a tooth mesh
        /// </summary>
        /// <param name="tooth"></param>
        /// <param name="position"></param>
        /// <param name="aligner"></param>
        /// <returns></returns>
        public DMesh3  GetTagForAligner(DMesh3 tooth, int position, int aligner)
        {
            // This overload works on any mesh: position is a vertex id in tooth, and no Teeth
            // lookup is made.
            Vector3d dir = Vector3d.Zero;

            SolidTextGenerator text = new SolidTextGenerator();
            text.Text = aligner.ToString();
            text.Depth = 0.6;
            text.Size = 25;
            DMesh3 tag = text.GetMesh();

            MeshTransforms.Scale(tag, 0.1, 0.1, 1);

            Vector3d point = tooth.GetVertex(position); // get the point of interest in the tooth

            Vector3d vert1 = new Vector3d();
            Vector3d vert2 = new Vector3d();
            Vector3d vert3 = new Vector3d();
            // Triangle ids 0..TriangleCount-1 are read in turn, which needs the mesh to have
            // compact triangle ids.
            for (int j = 0; j < tooth.TriangleCount; j++) 
            {
                tooth.GetTriVertices(j, ref vert1, ref vert2, ref vert3);

                if (vert1 == point || vert2 == point || vert3 == point)
                {
                    dir += MathUtil.Normal(vert1, vert2, vert3);
                }
            }

            AxisAlignedBox3d box = BoundsUtil.Bounds(tag);
            Vector3d initial = -box.Center;
            // The steps match the other overloads: centre the tag, rotate it toward the summed
            // normal, then move it onto the vertex.
            MeshTransforms.Translate(tag, initial);
            box = BoundsUtil.Bounds(tag);

            Vector3d original_vec = new Vector3d(0, 0, 1);
            double angle = Math.Acos(dir.Normalized.Dot(original_vec.Normalized));
            Vector3d crossed = dir.Normalized.Cross(original_vec.Normalized);
            crossed.Normalize(2.2204460492503131E-16);
            Matrix4f rotate_to_vertex = MatrixTransform.rotate((float)angle, new Vector3f(crossed.x, crossed.y, crossed.z));

            box = BoundsUtil.Bounds(tag);
            Matrix3f rotation = rotate_to_vertex.ToMatrix3f();
            MeshUtil.Rotate(tag, rotation, box.Center);

            initial = point;
            MeshTransforms.Translate(tag, initial);

            return tag;
        }
    }
}

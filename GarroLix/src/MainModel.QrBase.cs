/*
 * Builds 3D label geometry (a solid-text aligner number, two lines of OCR-B letters, or a QR code)
 * and merges it into aligner meshes with MeshEditor.AppendMesh.
 * ComputeGebissRequirementBaseForAligners builds the shared GebissRequirement mesh, a bar model
 * with the label attached. AddQR3DBaseToAligners rebuilds it and then has AddQR3Dbase place a
 * fresh copy on each BaseAligners entry, steered by the fields axis and xu_pos through zl_pos once
 * GetMeshPosition has set PositionFounded. ComputeText3DBaseForAligners instead replaces each
 * BaseAligners entry with createText3Dbase's result, and AddingMarkToAligner returns a new mesh
 * with the aligner index stamped at a tooth vertex. Both loops over BaseAligners run only while
 * CompletedAlignersComputed is true, and both give even indices (Arches)1 and odd indices
 * (Arches)0.
 */
using GarroLix;
using GarroLix.Configuration;
using GarroLix.Extensions;
using GarroLix.Modeling;
using GarroLix.Tools;
using g3;
using geometry3Sharp.math;
using Newtonsoft.Json;
using System;
using System.Linq;
using Text3D;

namespace GarroLix {
    public partial class MainModel {

        /// <summary>
        /// Stamps the aligner's sequence number as solid text on the tooth chosen by
        /// lookingForToothToMark. The aligner is copied into a new mesh and the text is appended to
        /// that copy. If no tooth has the chosen index, or the tooth's aligner transform cannot be
        /// decomposed, the input mesh is returned unchanged and without a mark.
        /// </summary>
        public DMesh3 AddingMarkToAligner(DMesh3 aligner, int aligner_index, Arches arc) {
            WriteOptions wo = new WriteOptions() { bWriteBinary = true };
            var gen = new SolidTextGenerator();
            DMesh3 EmptyMesh = new DMesh3(true);
            MeshEditor me = new MeshEditor(EmptyMesh);
            me.AppendMesh(aligner);

            bool transformed = false;
            Vector3d Normal = Vector3d.Zero;
            gen.Text = aligner_index.ToString();
            gen.Depth = 0.5; gen.Size = 28;

            var GenMesh = gen.GetMesh();
            // Only x and y are scaled by one tenth; z keeps a factor of 1, so the text shrinks in
            // its outline plane without changing its z extent.
            MeshTransforms.Scale(GenMesh, 1.0 / 10, 1.0 / 10, 1);
            int i;
            string tooth;
            // The out parameter tooth is the key into Teeth for the model, the mark vertex index
            // and the per-aligner transform read below.
            i = lookingForToothToMark(arc, out tooth);
            if (tooth == null) return aligner;
            // IndexForToothInAligner is read with GetVertex on Teeth[tooth].Model, so it has to be
            // a valid vertex id in that mesh.
            int IndexForToothInAligner = getIndexForMarkInTooth(Teeth[tooth].Index);
            Vector3d position = Vector3d.Zero, scale = Vector3d.Zero, euler_angles = Vector3d.Zero;
            Matrix4f toothTransform = Teeth[tooth].GetAlignerTransform(aligner_index);
            // DecomposeMatrix splits the tooth's transform for this aligner step into translation,
            // scale and Euler angles; a false result sends the method to the else branch.
            transformed = toothTransform.DecomposeMatrix(out position, out scale, out euler_angles);

            if (transformed) {
                Vector3d VertexPosition = Teeth[tooth].Model.GetVertex(IndexForToothInAligner);
                Vector3d V0 = Vector3d.Zero, V1 = Vector3d.Zero, V2 = Vector3d.Zero;
                // Every triangle of the tooth model is scanned once, so the cost grows with the
                // tooth's triangle count.
                for (int t = 0; t < Teeth[tooth].Model.TriangleCount; t++) {
                    Teeth[tooth].Model.GetTriVertices(t, ref V0, ref V1, ref V2);
                    Triangle3d triangle = new Triangle3d(V0, V1, V2);
                    double distance = VertexPosition.Distance(triangle.GeometricCenter());
                    // Triangles that have the mark vertex as an exactly equal corner add their
                    // unit face normal, so Normal ends up along the average of the faces around
                    // that vertex. A corner that differs by rounding contributes nothing, and if
                    // no triangle matches, Normal stays zero.
                    if (V0 == VertexPosition || V1 == VertexPosition || V2 == VertexPosition) {
                        Normal = Normal + MathUtil.Normal(V0, V1, V2);
                    }
                }

                // The text is recentred on the origin so the rotation below turns it in place
                // instead of swinging it around a distant point.
                AxisAlignedBox3d bounds = BoundsUtil.Bounds(GenMesh);
                Vector3d Trans = -bounds.Center;
                MeshTransforms.Translate(GenMesh, Trans);
                bounds = BoundsUtil.Bounds(GenMesh);

                Vector3d up = new Vector3d(0, 0, 1);
                // angle is the angle between the summed normal and +Z, from the acos of their unit
                // dot product, and cross is the axis perpendicular to both. For example a normal
                // of (1,0,0) gives angle pi/2 about the axis (0,-1,0).
                double angle = Math.Acos(Normal.Normalized.Dot(up.Normalized));
                Vector3d cross = Normal.Normalized.Cross(up.Normalized);
                cross.Normalize();
                // The 4x4 rotation is cut down to its 3x3 part and applied about the bounds
                // centre, which after the recentring above sits at the origin.
                Matrix4f r = geometry3Sharp.math.MatrixTransform.rotate((float)angle, new Vector3f(cross.x, cross.y, cross.z));
                bounds = BoundsUtil.Bounds(GenMesh);
                Matrix3f r3 = r.ToMatrix3f();
                MeshUtil.Rotate(GenMesh, r3, bounds.Center);

                // With the text centred at the origin, translating by the vertex position puts its
                // centre on the mark vertex, in the tooth model's own coordinates.
                Trans = VertexPosition;
                MeshTransforms.Translate(GenMesh, Trans);

                // The decomposed translation is passed as both vector arguments of
                // transformDMesh3, so the label's final place depends on this tooth's transform
                // for the given aligner index.
                transformDMesh3(GenMesh, position, position);

                // AppendMesh adds the label's triangles as separate geometry; they are not welded
                // to the aligner surface.
                me.AppendMesh(GenMesh);

                return EmptyMesh;
            } else {
                return aligner;
            }
        }

        /// <summary>
        /// Replaces every BaseAligners entry with createText3Dbase's output for the same text and
        /// position. If the complete aligners are not recorded yet, RecordCompleteAligners runs and
        /// the method calls itself again; that second call reaches the loop only if
        /// RecordCompleteAligners has set CompletedAlignersComputed, otherwise it recurses once
        /// more.
        /// </summary>
        public void ComputeText3DBaseForAligners(string text, MeshPosition textPosition) {
            WriteOptions wo = new WriteOptions() { bWriteBinary = true };
            if (CompletedAlignersComputed) {
                for (int i = 0; i < BaseAligners.Count; i++) { //just change BaseAligners array
                    int auxArchInt;
                    if (i % 2 != 0) auxArchInt = 0; else auxArchInt = 1; //avoid upper linking to lower teeth
                    // Index 0 gets (Arches)1, index 1 gets (Arches)0 and so on, so consecutive
                    // entries alternate between the two arches.
                    Arches arc = (Arches)auxArchInt;
                    // createText3Dbase returns a new mesh (the aligner plus its label), which
                    // takes the aligner's place.
                    BaseAligners[i] = createText3Dbase(BaseAligners[i], text, textPosition, arc);
                }
            } else {
                RecordCompleteAligners();
                ComputeText3DBaseForAligners(text, textPosition);
            }
        }

        #region GebissRequirementModule
        /// <summary>
        /// Builds GebissRequirement: a new copy of the bar model that AutomationBar.LoadDraraFenBar
        /// loads, with a label appended, either two lines of OCR-B text (textType 0) or a QR code
        /// (any other value). The label is scaled to a fixed height, centred, given a half turn and
        /// placed against the bar along z. AddQR3Dbase copies this mesh for each aligner, so it has
        /// to run before that method.
        /// </summary>
        void ComputeGebissRequirementBaseForAligners(string text, int textType) {
            WriteOptions wo = new WriteOptions() { bWriteBinary = true };
            AutomationBar auto = new AutomationBar();
            // auto.Model supplies both the base geometry and, through its bounds, the z offset
            // that places the label.
            auto.LoadDraraFenBar();
            Qr3DBar qr;
            DMesh3 textMesh = new DMesh3(true);
            SolidTextGenerator gen = new SolidTextGenerator();
            MeshEditor me;
            if (textType == 0) { //Letters
                // The first line takes the extra character when the length is odd: "ABCDE" gives
                // textLength 3, so line1 is "ABC"; "ABCD" gives 2 and line1 "AB". An empty string
                // gives two empty lines.
                int textLength = (text.Length % 2 == 0) ? text.Length / 2 : text.Length / 2 + 1;
                string line1 = text.Substring(0, textLength);
                // line2 starts where line1 ends and takes text.Length / 2 characters, so the two
                // lines always cover the whole string ("DE" for "ABCDE").
                string line2 = text.Substring(textLength, text.Length / 2);
                gen.UseOCRBFontFamily();
                gen.Text = line1;
                gen.Depth = 0.8; gen.Size = 128;
                gen.GenerateText();

                textMesh = gen.GetMesh();
                AxisAlignedBox3d box2 = textMesh.CachedBounds;
                Vector3d trans = new Vector3d(-box2.Center.x, box2.Height + 0.8 - box2.Center.y, 0);
                MeshTransforms.Translate(textMesh, trans);
                MeshEditor me4 = new MeshEditor(textMesh);

                gen.Text = line2;
                gen.GenerateText();
                DMesh3 GenMesh = gen.GetMesh();
                box2 = GenMesh.CachedBounds;
                trans = new Vector3d(-box2.Center.x, -box2.Center.y, 0);
                MeshTransforms.Translate(GenMesh, trans);
                me4.AppendMesh(GenMesh);

                box2 = textMesh.CachedBounds;
                // x and y are scaled by 8 over the combined height about its centre, so both lines
                // together end up 8 units tall; z keeps its factor of 1. A combined height of 200
                // gives a factor of 0.04.
                Vector3d scale = new Vector3d(8.0f / box2.Height, 8.0f / box2.Height, 1);
                MeshTransforms.Scale(textMesh, scale, box2.Center);
                box2 = textMesh.CachedBounds;
                trans = new Vector3d(-box2.Center.x, -box2.Center.y, 0);
                MeshTransforms.Translate(textMesh, trans);
                double angle = Math.PI;
                // Quaterniond takes degrees here: 180 * PI / PI is 180, a half turn about Y that
                // flips the text's x and z around its centre.
                Quaterniond AngleRot = new Quaterniond(new Vector3d(0, 1, 0), 180 * angle / Math.PI);
                box2 = textMesh.CachedBounds;
                MeshTransforms.Rotate(textMesh, box2.Center, AngleRot);


                AxisAlignedBox3d box = auto.Model.CachedBounds;

                // Lifts the label by half its height plus 0.2 and moves it along -z by the bar's
                // full z extent (Depth is the z size of the box).
                trans = new Vector3d(0, box2.Height / 2 + .2, -box.Depth);//move distance floor
                MeshTransforms.Translate(textMesh, trans);

            } else { //QRCode
                // Qr3DBar turns text into QR geometry; textMesh takes a copy of its QrMesh so
                // later transforms leave qr.QrMesh as generated.
                qr = new Qr3DBar(text, 2.0f);
                qr.Generate3DQrCode();
                textMesh = new DMesh3(qr.QrMesh);
                AxisAlignedBox3d box2 = textMesh.CachedBounds;

                AxisAlignedBox3d auto_box = auto.Model.CachedBounds;
                // Uniform scale about the origin to 8.4 units tall, the height AddQR3Dbase also
                // uses as the gebiss height; a 42-unit code scales by 0.2.
                double scale = 8.4 / box2.Height;
                MeshTransforms.Scale(textMesh, scale);
                box2 = textMesh.CachedBounds;
                Vector3d trans = new Vector3d(-box2.Center.x, -box2.Center.y, 0);
                MeshTransforms.Translate(textMesh, trans);

                box2 = textMesh.CachedBounds;
                // The z offset is the code's own depth plus the bar's depth, both negative, and y
                // lifts the code by half its height plus 0.25.
                trans = new Vector3d(0, box2.Height / 2 + 0.25, -box2.Depth + -auto_box.Depth);
                MeshTransforms.Translate(textMesh, trans);

                box2 = textMesh.CachedBounds;
                double angle = -Math.PI;
                // -PI converts to -180 degrees, a half turn about Z around the code's centre,
                // which turns it upside down in the XY plane.
                Quaterniond AngleRot = new Quaterniond(new Vector3d(0, 0, 1), 180 * angle / Math.PI);
                MeshTransforms.Rotate(textMesh, box2.Center, AngleRot);

                box2 = textMesh.CachedBounds;
            }
            // GebissRequirement is rebuilt from a fresh copy of the bar on each call, so an
            // earlier label is replaced rather than stacked.
            GebissRequirement = new DMesh3(auto.Model);
            me = new MeshEditor(GebissRequirement);
            me.AppendMesh(textMesh);
        }
        #endregion

        /// <summary>
        /// Returns a unit normal on the base model of arc near point: the normal of the triangle
        /// nearest point plus those of the triangles TriTrianglesItr yields for it, summed and
        /// normalized. The first Bases entry whose arch matches is used, so a base for arc has to
        /// exist. The AABB tree is built anew on every call, which costs time in proportion to the
        /// model size.
        /// </summary>
        public Vector3d GetNormalNearPointInNeigborhood(Arches arc, Vector3d point, double radio) {
            Vector3d p = Vector3d.Zero;

            var Base = (from b in Bases
                        where b.Value.Arch == arc
                        select b).FirstOrDefault();

            DMeshAABBTree3 tree = new DMeshAABBTree3(Base.Value.Model, true);
            int i = tree.FindNearestVertex(point);
            int k = tree.FindNearestTriangle(point);
            Index3i neigbors = Base.Value.Model.GetTriNeighbourTris(k);
            p += Base.Value.Model.GetTriNormal(k);
            // In g3, TriTrianglesItr yields the triangles that share an edge with k, at most three
            // on a manifold mesh, so up to four unit normals are summed before normalizing.
            foreach (int ay in Base.Value.Model.TriTrianglesItr(k)) {
                p += Base.Value.Model.GetTriNormal(ay);
            }
            Vector3d n = p.Normalized;

            return n;
        }

        /// <summary>
        /// Rebuilds GebissRequirement with textType 0, the two-line letter layout, and, when the
        /// complete aligners are available, appends a placed copy of it to every BaseAligners
        /// entry. If CompletedAlignersComputed is false nothing is appended, but GebissRequirement
        /// is still rebuilt.
        /// </summary>
        public void AddQR3DBaseToAligners(string text, MeshPosition textPosition) {
            WriteOptions wo = new WriteOptions() { bWriteBinary = true };
            ComputeGebissRequirementBaseForAligners(text, 0);
            if (CompletedAlignersComputed) {
                for (int i = 0; i < BaseAligners.Count; i++) { //just change BaseAligners array
                    int auxArchInt;
                    if (i % 2 != 0) auxArchInt = 0; else auxArchInt = 1; //avoid upper linking to lower teeth
                    Arches arc = (Arches)auxArchInt;
                    // AddQR3Dbase edits the mesh in place and returns that same object, so
                    // BaseAligners[i] itself gains the label even though finalMesh is not stored.
                    var finalMesh = AddQR3Dbase(BaseAligners[i], textPosition, arc);
                }
            }
        }

        /// <summary>
        /// Appends a copy of GebissRequirement to mesh on the bounding-box face picked by axis (0 =
        /// X, 1 = Y, any other value = Z) and by the per-arch side fields, which the code compares
        /// with -1, 0 and 1. If no position is found, the copy goes in where
        /// ComputeGebissRequirementBaseForAligners left it. mesh is changed and returned; with
        /// moveMesh it is also shifted so brightnessTextClerances lands on the origin.
        /// </summary>
        private DMesh3Splitteable AddQR3Dbase(DMesh3Splitteable mesh, MeshPosition textPosition,
            Arches arc, bool moveMesh = false) {

            // The position lookup is retried on each call until it succeeds; once PositionFounded
            // is true it is not repeated.
            if (!PositionFounded)
                PositionFounded = GetMeshPosition(); //try to find position

            AxisAlignedBox3d box;
            Vector3d trans;
            // Each call works on a new copy, so the shared GebissRequirement keeps its original
            // placement for the next aligner.
            DMesh3Splitteable tmpAligner = new DMesh3Splitteable(GebissRequirement);
            //gen aligner for editing...

            double angleX = 0, angleY = 0, angleZ = 0, markWidth = 0;
            double planeTextAlignment = 0,
                heightTextClerancesTooth = 0;

            Quaterniond rot2x, rot2y, rot2z;
            // pos starts at the centre of the aligner's bounding box and is refined per axis
            // below.
            AxisAlignedBox3d box_mesh = mesh.CachedBounds;
            Vector3d pos = box_mesh.Center;
            Vector3d firstCorner = Vector3d.Zero, secondCorner = Vector3d.Zero, brightnessTextClerances = Vector3d.Zero;
            MeshEditor me;

            if (PositionFounded) { //position will be more accurate, rotation and location is about mesh
                #region Rotation
                switch (this.axis) {
                    //X
                    case 0:
                        if (arc == Arches.Upper) {
                            if (yu_pos == 0) {
                                // pos moves a quarter of the box extent along a secondary axis, z
                                // when the y side is 0 and y otherwise; for example zu_pos -1 with
                                // a Depth of 20 raises pos.z by 5, any other value lowers it by 5.
                                pos.z = zu_pos == -1 ? pos.z + box_mesh.Depth * 0.25 : pos.z - box_mesh.Depth * 0.25;
                                // p1 is a probe 0.2 inside the chosen X face at the height of pos;
                                // actual_width takes it with an axis index (1 or 2), fills
                                // firstCorner and secondCorner and returns markWidth.
                                Vector3d p1 = xu_pos == -1 ? new Vector3d(box_mesh.Min.x + 0.2, pos.y, pos.z) : new Vector3d(box_mesh.Max.x - 0.2, pos.y, pos.z);
                                markWidth = actual_width(mesh, p1, 1, ref firstCorner, ref secondCorner);
                            } else {
                                pos.y = yu_pos == -1 ? pos.y + box_mesh.Height * 0.25 : pos.y - box_mesh.Height * 0.25;
                                Vector3d p1 = xu_pos == -1 ? new Vector3d(box_mesh.Min.x + 0.2, pos.y, pos.z) : new Vector3d(box_mesh.Max.x - 0.2, pos.y, pos.z);
                                markWidth = actual_width(mesh, p1, 2, ref firstCorner, ref secondCorner);
                            }
                        } else {
                            if (yl_pos == 0) {
                                pos.z = zl_pos == -1 ? pos.z + box_mesh.Depth * 0.25 : pos.z - box_mesh.Depth * 0.25;
                                Vector3d p1 = xl_pos == -1 ? new Vector3d(box_mesh.Min.x + 0.2, pos.y, pos.z) : new Vector3d(box_mesh.Max.x - 0.2, pos.y, pos.z);
                                markWidth = actual_width(mesh, p1, 1, ref firstCorner, ref secondCorner);
                            } else {
                                pos.y = yl_pos == -1 ? pos.y + box_mesh.Height * 0.25 : pos.y - box_mesh.Height * 0.25;
                                Vector3d p1 = xl_pos == -1 ? new Vector3d(box_mesh.Min.x + 0.2, pos.y, pos.z) : new Vector3d(box_mesh.Max.x - 0.2, pos.y, pos.z);
                                markWidth = actual_width(mesh, p1, 2, ref firstCorner, ref secondCorner);
                            }
                        }

                        // A width above 1 that is not double.MaxValue moves pos to the midpoint of
                        // the two corners; otherwise pos keeps the quarter-offset centre.
                        if (markWidth > 1.0f && markWidth != double.MaxValue)
                            pos = MathUtil.HalfPoint(firstCorner, secondCorner);
                        // The template is centred on the origin first, so the rotations below turn
                        // it about its own centre and trans from pos is an absolute target.
                        box = tmpAligner.CachedBounds;
                        trans = - box.Center;
                        MeshTransforms.Translate(tmpAligner, trans);
                        box = tmpAligner.CachedBounds;

                        trans = pos - box.Center;
                        planeTextAlignment = 30 - (box.Height - 8.4 /* aligner gebiss height */);

                        if (arc == Arches.Upper) {
                            // trans.x becomes an absolute coordinate: the chosen X face of the
                            // aligner box, inset by half the template's z extent, which the
                            // quarter turn about Y moves onto x. box_mesh.Min.x = -30 with
                            // box.Depth = 4 gives -28.
                            trans.x = (xu_pos == -1) ? box_mesh.Min.x + box.Depth / 2 : box_mesh.Max.x - box.Depth / 2;
                            angleY = yu_pos == 1 ? Math.PI / 2 : -Math.PI / 2;
                            angleZ = yu_pos == 1 ? Math.PI : 0;
                        } else {
                            trans.x = (xl_pos == -1) ? box_mesh.Min.x + box.Depth / 2 : box_mesh.Max.x - box.Depth / 2;
                            angleY = yl_pos == -1 ? Math.PI / 2 : -Math.PI / 2;
                            angleZ = (xl_pos == 1) ? Math.PI / 2 : (xl_pos == 0) ? 0 : -Math.PI / 2;
                            angleZ = (zl_pos == 1) ? angleZ : Math.PI;
                        }
                        
                        // Angles are kept in radians and converted to degrees for Quaterniond;
                        // angleX is still 0 in this case, so rot2x is the identity.
                        rot2x = new Quaterniond(new Vector3d(1, 0, 0), 180 * angleX / Math.PI);
                        rot2y = new Quaterniond(new Vector3d(0, 1, 0), 180 * angleY / Math.PI);
                        rot2z = new Quaterniond(new Vector3d(0, 0, 1), 180 * angleZ / Math.PI);

                        //Inverting rotation order will cause failure on models with less or more height from center
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2z);
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2y);

                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2x);
                        MeshTransforms.Translate(tmpAligner, trans);

                        box = tmpAligner.CachedBounds;

                        // planeTextAlignment is now the gap between matching faces of the aligner
                        // box and the placed template, plus 3.5. Both branches of each if below
                        // shift by the same amount, planeTextAlignment - 30: box_mesh.Min.y = -10
                        // and box.Min.y = -12 give 5.5, so trans.y = -24.5; a value of 32 gives
                        // +2.
                        trans = Vector3d.Zero;
                        if (arc == Arches.Upper) {
                            if (yu_pos == 0) {
                                planeTextAlignment = yu_pos == 1 ? box_mesh.Max.y - box.Max.y + 3.5 : box_mesh.Min.y - box.Min.y + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.y -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.y += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = zu_pos == 1 ? box_mesh.Max.z - box.Max.z + 3.5 : box_mesh.Min.z - box.Min.z + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.z -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.z += Math.Abs(30 - planeTextAlignment);
                            }

                        } else {
                            if (yu_pos == 0) {
                                planeTextAlignment = yu_pos == 1 ? box_mesh.Max.y - box.Max.y + 3.5 : box_mesh.Min.y - box.Min.y + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.y -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.y += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = zu_pos == 1 ? box_mesh.Max.z - box.Max.z + 3.5 : box_mesh.Min.z - box.Min.z + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.z -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.z += Math.Abs(30 - planeTextAlignment);
                            }
                        }

                        MeshTransforms.Translate(tmpAligner, trans);

                        box = tmpAligner.CachedBounds;

                        // brightnessTextClerances records a point on the final template box, its
                        // centre on one axis and a min or max face on the other two, chosen by the
                        // side fields; only moveMesh uses it.
                        if (arc == Arches.Upper) {
                            if (yu_pos == 0) {
                                brightnessTextClerances.y = box.Center.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Max.z : box.Min.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            } else {
                                brightnessTextClerances.z = box.Center.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Max.x : box.Min.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Min.y : box.Max.y;
                            }
                        } else {
                            if (yu_pos == 0) {
                                brightnessTextClerances.y = box.Center.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            } else {
                                brightnessTextClerances.z = box.Center.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Min.y : box.Max.y;
                            }
                        }
                        break;

                    // Same steps as the X case with the axes exchanged: the probe sits 0.2 inside
                    // a Y face, the quarter offset runs along z or x, and trans.y becomes the
                    // absolute Y face coordinate.
                    case 1: //Y axis
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                pos.z = zu_pos == -1 ? pos.z + box_mesh.Depth * 0.25 : pos.z - box_mesh.Depth * 0.25;
                                Vector3d p1 = yu_pos == -1 ? new Vector3d(pos.x, box_mesh.Min.y + 0.2, pos.z) : new Vector3d(pos.x, box_mesh.Max.y - 0.2, pos.z);
                                markWidth = actual_width(mesh, p1, 0, ref firstCorner, ref secondCorner);
                            } else {
                                pos.x = xu_pos == -1 ? pos.x + box_mesh.Width * 0.25 : pos.x - box_mesh.Width * 0.25;
                                Vector3d p1 = yu_pos == -1 ? new Vector3d(pos.x, box_mesh.Min.y + 0.2, pos.z) : new Vector3d(pos.x, box_mesh.Max.y - 0.2, pos.z);
                                markWidth = actual_width(mesh, p1, 2, ref firstCorner, ref secondCorner);
                            }
                        } else {
                            if (xl_pos == 0) {
                                pos.z = zl_pos == -1 ? pos.z + box_mesh.Depth * 0.25 : pos.z - box_mesh.Depth * 0.25;
                                Vector3d p1 = yl_pos == -1 ? new Vector3d(pos.x, box_mesh.Min.y + 0.2, pos.z) : new Vector3d(pos.x, box_mesh.Max.y - 0.2, pos.z);
                                markWidth = actual_width(mesh, p1, 0, ref firstCorner, ref secondCorner);
                            } else {
                                pos.x = xl_pos == -1 ? pos.x + box_mesh.Width * 0.25 : pos.x - box_mesh.Width * 0.25;
                                Vector3d p1 = yl_pos == -1 ? new Vector3d(pos.x, box_mesh.Min.y + 0.2, pos.z) : new Vector3d(pos.x, box_mesh.Max.y - 0.2, pos.z);
                                markWidth = actual_width(mesh, p1, 2, ref firstCorner, ref secondCorner);
                            }
                        }

                        if (markWidth > 1.0f && markWidth != double.MaxValue)
                            pos = MathUtil.HalfPoint(firstCorner, secondCorner);

                        box = tmpAligner.CachedBounds;
                        trans = -box.Center;
                        MeshTransforms.Translate(tmpAligner, trans);
                        box = tmpAligner.CachedBounds;

                        trans = pos - box.Center; //get location of text
                        if (arc == Arches.Upper) {
                            // box.Depth is the template's z extent, which the quarter turn about X
                            // moves onto y, so the template is inset by half its thickness from
                            // the Y face.
                            trans.y = (yu_pos == -1) ? box_mesh.Min.y + box.Depth / 2 : box_mesh.Max.y - box.Depth / 2;
                            angleX = yu_pos == 1 ? Math.PI / 2 : -Math.PI / 2;
                            angleY = yu_pos == 1 ? Math.PI : 0;
                        } else {
                            trans.y = (yl_pos == -1) ? box_mesh.Min.y + box.Depth / 2 : box_mesh.Max.y - box.Depth / 2;
                            angleX = yl_pos == -1 ? Math.PI / 2 : -Math.PI / 2;
                            angleY = (xl_pos == 1) ? Math.PI / 2 : (xl_pos == 0) ? 0 : -Math.PI / 2;
                            angleY = (zl_pos == 1) ? angleY : Math.PI;
                        }
                        // angleZ is never set in this case, so rot2z is the identity and only the
                        // X and Y turns take effect.
                        rot2x = new Quaterniond(new Vector3d(1, 0, 0), 180 * angleX / Math.PI);
                        rot2y = new Quaterniond(new Vector3d(0, 1, 0), 180 * angleY / Math.PI);
                        rot2z = new Quaterniond(new Vector3d(0, 0, 1), 180 * angleZ / Math.PI);

                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2z);
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2y);
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2x);

                        MeshTransforms.Translate(tmpAligner, trans);
                        //Remove the difference of height 
                        box = tmpAligner.CachedBounds;

                        // As in the X case, each branch shifts by planeTextAlignment - 30 along z
                        // or x, pulling the template to a fixed offset from the aligner's face.
                        trans = Vector3d.Zero;
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                planeTextAlignment = zu_pos == 1 ? box_mesh.Max.z - box.Max.z + 3.5 : box_mesh.Min.z - box.Min.z + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.z -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.z += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = xu_pos == 1 ? box_mesh.Max.x - box.Max.x + 3.5 : box_mesh.Min.x - box.Min.x + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.x -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.x += Math.Abs(30 - planeTextAlignment);
                            }
                        } else {
                            if (xu_pos == 0) {
                                planeTextAlignment = zu_pos == 1 ? box_mesh.Max.z - box.Max.z + 3.5 : box_mesh.Min.z - box.Min.z + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.z -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.z += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = xu_pos == 1 ? box_mesh.Max.x - box.Max.x + 3.5 : box_mesh.Min.x - box.Min.x + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.x -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.x += Math.Abs(30 - planeTextAlignment);
                            }
                        }

                        MeshTransforms.Translate(tmpAligner, trans);

                        box = tmpAligner.CachedBounds;

                        // The recorded point takes the template's centre on x or z and a min or
                        // max face on the other two axes.
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                brightnessTextClerances.x = box.Center.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Max.y : box.Min.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                            } else {
                                brightnessTextClerances.z = box.Center.z;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Max.y : box.Min.y;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            }
                        } else {
                            if (xu_pos == 0) {
                                brightnessTextClerances.x = box.Center.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Min.y : box.Max.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                            } else {
                                brightnessTextClerances.z = box.Center.z;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Min.y : box.Max.y;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            }
                        }
                        break;

                    // The Z case probes 0.2 inside a Z face, offsets pos a quarter along y or x,
                    // and sets trans.z to the absolute Z face coordinate, inset by half the
                    // template's z extent.
                    default: //Z axis
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                pos.y = yu_pos == -1 ? pos.y + box_mesh.Height * 0.25 : pos.y - box_mesh.Height * 0.25;
                                Vector3d p1 = zu_pos == -1 ? new Vector3d(pos.x, pos.y, box_mesh.Min.z + 0.2) : new Vector3d(pos.x, pos.y, box_mesh.Max.z - 0.2);
                                markWidth = actual_width(mesh, p1, 0, ref firstCorner, ref secondCorner);
                            } else {
                                pos.x = xu_pos == -1 ? pos.x + box_mesh.Width * 0.25 : pos.x - box_mesh.Width * 0.25;
                                Vector3d p1 = zu_pos == -1 ? new Vector3d(pos.x, pos.y, box_mesh.Min.z + 0.2) : new Vector3d(pos.x, pos.y, box_mesh.Max.z - 0.2);
                                markWidth = actual_width(mesh, p1, 1, ref firstCorner, ref secondCorner);
                            }
                        } else {
                            if (xl_pos == 0) {
                                pos.y = yl_pos == -1 ? pos.y + box_mesh.Height * 0.25 : pos.y - box_mesh.Height * 0.25;
                                Vector3d p1 = zl_pos == -1 ? new Vector3d(pos.x, pos.y, box_mesh.Min.z + 0.2) : new Vector3d(pos.x, pos.y, box_mesh.Max.z - 0.2);
                                markWidth = actual_width(mesh, p1, 0, ref firstCorner, ref secondCorner);
                            } else {
                                pos.x = xl_pos == -1 ? pos.x + box_mesh.Width * 0.25 : pos.x - box_mesh.Width * 0.25;
                                Vector3d p1 = zl_pos == -1 ? new Vector3d(pos.x, pos.y, box_mesh.Min.z + 0.2) : new Vector3d(pos.x, pos.y, box_mesh.Max.z - 0.2);
                                markWidth = actual_width(mesh, p1, 1, ref firstCorner, ref secondCorner);
                            }
                        }

                        // Same width test as the other axes: only a width above 1 that is not
                        // double.MaxValue centres pos between the corners.
                        if (markWidth > 1.0f && markWidth != double.MaxValue)
                            pos = MathUtil.HalfPoint(firstCorner, secondCorner);

                        box = tmpAligner.CachedBounds;
                        trans = -box.Center;
                        MeshTransforms.Translate(tmpAligner, trans);
                        box = tmpAligner.CachedBounds;

                        trans = pos - box.Center; //get location of text
                        planeTextAlignment = 30 - (box.Height - 8.4 /* aligner gebiss height */);
                        if (arc == Arches.Upper) {
                            trans.z = (zu_pos == -1) ? box_mesh.Min.z + box.Depth / 2 : box_mesh.Max.z - box.Depth / 2;
                            angleX = yu_pos == 1 ? Math.PI / 2 : -Math.PI / 2;
                            angleY = yu_pos == 1 ? Math.PI : 0;
                        } else {
                            trans.z = (zl_pos == -1) ? box_mesh.Min.z + box.Depth / 2 : box_mesh.Max.z - box.Depth / 2;
                            angleX = yl_pos == -1 ? Math.PI / 2 : -Math.PI / 2;
                            angleY = (xl_pos == 1) ? Math.PI / 2 : (xl_pos == 0) ? 0 : -Math.PI / 2;
                            angleY = (zl_pos == 1) ? angleY : Math.PI;
                        }
                        // angleZ is 0 here too, so rot2z is the identity.
                        rot2x = new Quaterniond(new Vector3d(1, 0, 0), 180 * angleX / Math.PI);
                        rot2y = new Quaterniond(new Vector3d(0, 1, 0), 180 * angleY / Math.PI);
                        rot2z = new Quaterniond(new Vector3d(0, 0, 1), 180 * angleZ / Math.PI);

                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2z);
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2y);
                        MeshTransforms.Rotate(tmpAligner, box.Center, rot2x);
                        MeshTransforms.Translate(tmpAligner, trans);

                        box = tmpAligner.CachedBounds;

                        // The two branches again move the template by planeTextAlignment - 30,
                        // along y when the x side is 0 and along x otherwise.
                        trans = Vector3d.Zero;
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                planeTextAlignment = yu_pos == 1 ? box_mesh.Max.y - box.Max.y + 3.5 : box_mesh.Min.y - box.Min.y + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.y -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.y += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = xu_pos == 1 ? box_mesh.Max.x - box.Max.x + 3.5 : box_mesh.Min.x - box.Min.x + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.x -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.x += Math.Abs(30 - planeTextAlignment);
                            }

                        } else {
                            if (xu_pos == 0) {
                                planeTextAlignment = yu_pos == 1 ? box_mesh.Max.y - box.Max.y + 3.5 : box_mesh.Min.y - box.Min.y + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.y -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.y += Math.Abs(30 - planeTextAlignment);
                            } else {
                                planeTextAlignment = xu_pos == 1 ? box_mesh.Max.x - box.Max.x + 3.5 : box_mesh.Min.x - box.Min.x + 3.5;
                                if (30 - planeTextAlignment > 0)
                                    trans.x -= Math.Abs(30 - planeTextAlignment);
                                else
                                    trans.x += Math.Abs(30 - planeTextAlignment);
                            }
                        }

                        MeshTransforms.Translate(tmpAligner, trans);

                        box = tmpAligner.CachedBounds;

                        // The recorded point takes the template's centre on x or y and a face on
                        // the other two axes.
                        if (arc == Arches.Upper) {
                            if (xu_pos == 0) {
                                brightnessTextClerances.x = box.Center.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Max.y : box.Min.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                            } else {
                                brightnessTextClerances.y = box.Center.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Max.z : box.Min.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            }
                        } else {
                            if (xu_pos == 0) {
                                brightnessTextClerances.x = box.Center.x;
                                brightnessTextClerances.y = yu_pos == 1 ? box.Min.y : box.Max.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                            } else {
                                brightnessTextClerances.y = box.Center.y;
                                brightnessTextClerances.z = zu_pos == 1 ? box.Min.z : box.Max.z;
                                brightnessTextClerances.x = xu_pos == 1 ? box.Min.x : box.Max.x;
                            }
                        }
                        break;
                }

                #endregion
            }

            // The editor wraps mesh itself, so the template's triangles are added straight into
            // the caller's mesh as separate geometry.
            me = new MeshEditor(mesh);
            me.AppendMesh(tmpAligner);

            // With moveMesh the combined mesh is translated by -brightnessTextClerances so that
            // point ends at the origin; if PositionFounded was false the point is still zero and
            // nothing moves.
            if (moveMesh) {
                box_mesh = mesh.CachedBounds;
                trans = -brightnessTextClerances;
                MeshTransforms.Translate(mesh, trans);
            }
            return mesh;
        }
    }
}

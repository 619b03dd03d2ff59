/*
 * Builds and places meshes: one routine stamps either two lines of 3D text or a QR code onto a
 * copy of a slot mesh, and three routines turn an arch, a jaw box and a bar box into a
 * rotation-plus-translation Matrix4f. The remaining routines rebuild per-section gum
 * transformation maps held on MainModel. They filter aligner sections with one shared rule
 * (positive Speed, section 0, or IsSetup), run the per-base work on background tasks, wait for
 * them, and write each finished map back through the WPF dispatcher. GetBaseAligner reads the
 * stored original maps to move vertices of a base's original mesh into a given section's pose.
 */
namespace GarroTor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media.Media3D;

    using GarroLix;
    using GarroLix.Modeling;
    using GarroLix.Tools;

    using geometry3Sharp.math;

    using g3;

    using Text3D;

    /// <summary>
    /// Galronex helpers.
    /// </summary>
    public static partial class GarroTors
    {
        /// <summary>
        /// Returns a new mesh holding a copy of slot plus either two lines of text (textType 0) or
        /// a QR code (any other value). The slot is only read for its bounds and copied, and the
        /// text height, line positions and QR size are fixed numbers in the body.
        /// </summary>
        public static DMesh3 addTextToSlotPridedor(DMesh3 slot, string text0, string text1, double sizeText, double spacing, int textType = 0) // textType 0 is normal text, textType 1 is a QR Code
        {
            spacing = 1.0;
            Qr3DBar qrBarCode;
            // qrDMesh is the mesh finally appended to the output: the text branch merges both text
            // lines into it, while the QR branch replaces it with the generated code.
            DMesh3 qrDMesh = new DMesh3(true, false, false, false);
            DMesh3 t1 = new DMesh3(true, false, false, false);
            DMesh3 t2 = new DMesh3(true, false, false, false);
            DMesh3 t3 = new DMesh3(true, false, false, false);
            // One generator is reused for every glyph; each GenerateText and GetMesh pair yields
            // the mesh of a single character.
            var c3D = new SolidTextGenerator();
            

            if (textType == 0)
            {
                #region Add text to general DMesh3

                //Text0
                MeshEditor textMeshEditor0 = new MeshEditor(t2);
                // Index of the current character, used to step each glyph along x.
                int posicionTextoBarraLetra0 = 0;
                foreach (var letra in text0)
                {
                    //elegimos la fuente
                    c3D.UseOCRAExtendedRegularFontFamily();
                    // Every character is generated as its own mesh, so letters are laid out on a
                    // fixed pitch rather than by the font's own spacing between letters.
                    c3D.Text = letra.ToString();
                    c3D.Depth = 1;
                    c3D.Size = 132f;
                    c3D.GenerateText();
                    t1 = c3D.GetMesh();

                    AxisAlignedBox3d txtBarraLetraTB = BoundsUtil.Bounds(t1 as IPointSet);
                    // Each glyph is centred on its own bounds, then shifted right by index ×
                    // spacing × 90. With spacing at 1.0, "AB" puts the centre of A at x = 0 and of
                    // B at x = 90 before any scaling; zeroing the y centre gives all letters the
                    // same vertical centre.
                    Vector3d translationTxtBarraLetraVector = new Vector3d(-txtBarraLetraTB.Center.x + (posicionTextoBarraLetra0  * spacing * 90), -txtBarraLetraTB.Center.y, 0);
                    MeshTransforms.Translate(t1, translationTxtBarraLetraVector);
                    // Appending through textMeshEditor0 makes t2 accumulate the whole first line.
                    textMeshEditor0.AppendMesh(t1, -1);

                    posicionTextoBarraLetra0++;
                }

                AxisAlignedBox3d bb = BoundsUtil.Bounds(t2 as IPointSet);
                AxisAlignedBox3d sbb = BoundsUtil.Bounds(slot as IPointSet);
                double sizeTextBarraReference = 3.8;
                // Scales x and y by 3.8 / height so the whole first line ends up 3.8 units tall
                // with its aspect ratio kept, while z stays at the generated depth. A line
                // measured 100 units tall is scaled by 0.038.
                Vector3d textBarraReferenceScaleVector = new Vector3d(sizeTextBarraReference / bb.Height * 1, sizeTextBarraReference / bb.Height * 1, 1);
                MeshTransforms.Scale(t2, textBarraReferenceScaleVector, bb.Center);
                // Bounds are recomputed because the scale changed the box that the translation
                // below relies on.
                bb = BoundsUtil.Bounds(t2 as IPointSet);

                // Centres the line at x = 0 and puts its y centre at sbb.Min.y + bb.Height +
                // 4.2507; with the height now 3.8, that is 8.0507 above the slot's lowest y. The z
                // component is a shift, not a target: the mesh moves up by half its own depth plus
                // the slot's full depth.
                Vector3d textBarraReferenceTranslationVector = new Vector3d(-bb.Center.x, -bb.Center.y + sbb.Min.y + bb.Height + 3.9507 + 0.3 , bb.Depth / 2 + sbb.Depth);


                MeshTransforms.Translate(t2, textBarraReferenceTranslationVector);

                //Text1
                MeshEditor textMeshEditor1 = new MeshEditor(t3);
                int posicionTextoBarraLetra1 = 0;
                foreach (var letra in text1)
                {
                    c3D.UseOCRAExtendedRegularFontFamily();
                    c3D.Text = letra.ToString();
                    c3D.Depth = 1;
                    c3D.Size = 132f;
                    c3D.GenerateText();
                    t1 = c3D.GetMesh();

                    AxisAlignedBox3d txtBarraLetraTB = BoundsUtil.Bounds(t1 as IPointSet);
                    Vector3d translationTxtBarraLetraVector = new Vector3d(-txtBarraLetraTB.Center.x + (posicionTextoBarraLetra1 * spacing * 90), -txtBarraLetraTB.Center.y, 0);
                    MeshTransforms.Translate(t1, translationTxtBarraLetraVector);
                    textMeshEditor1.AppendMesh(t1, -1);

                    posicionTextoBarraLetra1++;
                }

                bb = BoundsUtil.Bounds(t3 as IPointSet);
                sbb = BoundsUtil.Bounds(slot as IPointSet);
                textBarraReferenceScaleVector = new Vector3d(sizeTextBarraReference / bb.Height * 1, sizeTextBarraReference / bb.Height * 1, 1);
                MeshTransforms.Scale(t3, textBarraReferenceScaleVector, bb.Center);
                bb = BoundsUtil.Bounds(t3 as IPointSet);
                textBarraReferenceTranslationVector = new Vector3d(-bb.Center.x, -bb.Center.y + sbb.Min.y + 2.3, bb.Depth / 2 + sbb.Depth);

                MeshTransforms.Translate(t3, textBarraReferenceTranslationVector);

                // Both text lines are merged into qrDMesh so the shared append at the end serves
                // either branch.
                MeshEditor testTextMerge = new MeshEditor(qrDMesh);
                testTextMerge.AppendMesh(t2, -1);
                testTextMerge.AppendMesh(t3, -1);
                #endregion Add text to general DMesh3                
            }
            else
            {
                #region Add QR Code to general DMesh3

                // The QR content is the two strings joined with no separator, so ("AB", "C") and
                // ("A", "BC") produce the same code.
                qrBarCode = new Qr3DBar(text0 +text1, 2);
                qrBarCode.Generate3DQrCode();
                qrDMesh = new DMesh3(qrBarCode.QrMesh, false, true, true, true);

                AxisAlignedBox3d tb = BoundsUtil.Bounds(qrDMesh as IPointSet);

                // Uniform scale to a height of 7 units; a code measured 35 units tall is scaled by
                // 0.2 on all three axes. The integer 7 is promoted to double because tb.Height is
                // double, so this is not integer division.
                double escalaQr = 7/tb.Height;
                MeshTransforms.Scale(qrDMesh, escalaQr);

                tb = BoundsUtil.Bounds(qrDMesh as IPointSet);
                // Centres the code on the origin in x and y before the fixed placement below.
                Vector3d translationQrVector = new Vector3d(-tb.Center.x, -tb.Center.y, 0);
                MeshTransforms.Translate(qrDMesh, translationQrVector);

                AxisAlignedBox3d sbb = BoundsUtil.Bounds(slot as IPointSet);
                // Moves the centred code 13 units toward negative x and shifts it in z by the
                // slot's depth minus 0.1.
                translationQrVector = new Vector3d(-13, 0, sbb.Depth - 0.1);
                MeshTransforms.Translate(qrDMesh, translationQrVector);

                #endregion Add QR Code to general DMesh3
            }

            // Works on a copy so the caller's slot mesh is left unchanged; the flags ask for
            // normals, colours and UVs on the copy.
            DMesh3 slotOutput = new DMesh3(slot, false, true, true, true);
            MeshEditor globalEditor = new MeshEditor(slotOutput);

            globalEditor.AppendMesh(qrDMesh, -1);

            return slotOutput;
        }

        #region Transformations

        /// <summary>
        /// Computes the transformation in 3D.
        /// </summary>
        /// <param name="arch">The arch.</param>
        /// <param name="jawBox">The jaw box.</param>
        /// <param name="barBox">The bar box.</param>
        /// <param name="cutpointY">The cutpoint Y.</param>
        /// <param name="updateXTranslation">if set to <c>true</c> [update X translation].</param>
        /// <param name="oldXtranslation">The old xtranslation.</param>
        /// <returns>
        /// The 3D transformation matrix.
        /// </returns>
        public static Matrix4f ComputeTransform3D(Arches arch, AxisAlignedBox3d jawBox, AxisAlignedBox3d barBox, double cutpointY, bool updateXTranslation, double oldXtranslation, double distancebar, out Point3D center)
        {
            var translation = Vector3d.Zero;
            double distance = 0.0;
            double degX, degY, degZ;

            if (arch == Arches.Upper)
            {
                // Min.z + Depth equals the jaw box's Max.z, so distance is Max.z − |barBox.Max.y|
                // + 3.5.
                distance = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5;
                // Both branches give translation.z = distance − distancebar. With jaw Max.z 15,
                // bar Max.y −2 and distancebar 20, distance is 16.5 and z becomes −3.5; with
                // distancebar 10, z becomes 6.5.
                if ((distancebar - distance > 0))
                { 
                    translation.z -= Math.Abs((distancebar - distance));
                }
                   
                else
                {
                    translation.z += Math.Abs((distancebar - distance));
                }
                
                translation.y = cutpointY;

                // True recentres on the jaw box; false keeps oldXtranslation so a repeated call
                // leaves the sideways position as it was.
                if (updateXTranslation)
                    {translation.x = jawBox.Center.x;}
                else
                    {translation.x = oldXtranslation;}

                // The upper arch rotates −π/2 about X and π about Y and Z; the lower arch uses
                // +π/2 about X, none about Y and π about Z.
                degX = -Math.PI / 2;
                degY = Math.PI;
                degZ = Math.PI;
            }
            else
            {
                distance = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5;
                if ((distancebar - distance > 0))
                    translation.z -= Math.Abs((distancebar - distance));
                else
                    translation.z += Math.Abs((distancebar - distance));
                translation.y = cutpointY;
                
                if (updateXTranslation)
                    translation.x = jawBox.Center.x;
                else
                    translation.x = oldXtranslation;

                degX = Math.PI / 2;
                degY = 0;
                degZ = Math.PI;
            }

            var x = MatrixTransform.rotate((float)degX, Vector3f.AxisX);
            var y = MatrixTransform.rotate((float)degY, Vector3f.AxisY);
            var z = MatrixTransform.rotate((float)degZ, Vector3f.AxisZ);
            var t = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)translation);

            // Matrix products are not commutative: changing the order changes whether the
            // translation is itself rotated, so the part would end up elsewhere.
            var calculatedMatrix = x * y * z * t; //El orden es importante

            // center reports the raw translation values, before they are combined with the
            // rotations.
            center = new Point3D(translation.x, translation.y, translation.z);
            return calculatedMatrix;
        }


        /// <summary>
        /// Uses the same z and y rules and the same angles as ComputeTransform3D. Only the x source
        /// differs (jaw centre when centered, otherwise center.x), and no centre point is returned.
        /// </summary>
        public static Matrix4f ComputeSupportTransform3D(Arches arch, AxisAlignedBox3d jawBox, AxisAlignedBox3d barBox, 
            double cutpointY, double distancebar, bool centered, Vector3d center)
        {
            var translation = Vector3d.Zero;
            double distance = 0.0;
            double degX, degY, degZ;

            if (arch == Arches.Upper)
            {
                distance = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5; //Distancia borde diente

                if ((distancebar - distance > 0))
                    translation.z -= Math.Abs((distancebar - distance));
                else
                    translation.z += Math.Abs((distancebar - distance));

                translation.y = cutpointY;

                if (centered)
                    translation.x = jawBox.Center.x;
                else
                    translation.x = center.x;
                

                degX = -Math.PI / 2;
                degY = Math.PI;
                degZ = Math.PI;
            }
            else
            {
                distance = jawBox.Min.z + jawBox.Depth - Math.Abs(barBox.Max.y) + 3.5;
                if ((distancebar - distance > 0))
                    translation.z -= Math.Abs((distancebar - distance));
                else
                    translation.z += Math.Abs((distancebar - distance));

                translation.y = cutpointY;

                if (centered)
                    translation.x = jawBox.Center.x;
                else
                    translation.x = center.x;

                degX = Math.PI / 2;
                degY = 0;
                degZ = Math.PI;
            }

            var x = MatrixTransform.rotate((float)degX, Vector3f.AxisX);
            var y = MatrixTransform.rotate((float)degY, Vector3f.AxisY);
            var z = MatrixTransform.rotate((float)degZ, Vector3f.AxisZ);
            var t = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)translation);

            var calculatedMatrix = x * y * z * t; //El orden es importante
            
            return calculatedMatrix;
        }

        /// <summary>
        /// All three angles are zero, so the result only translates and the part keeps its
        /// orientation.
        /// </summary>
        public static Matrix4f ComputeVerticalTransform3D(
            Arches arch, AxisAlignedBox3d jawBox, AxisAlignedBox3d barBox, double cutpointY, bool updateXTranslation, double oldXtranslation)
        {
            var translation = Vector3d.Zero;
            double degX, degY, degZ;

            if (arch == Arches.Upper)
            {
                // For both arches, z sits 0.1 below the jaw box's lowest z.
                translation.z = jawBox.Min.z - 0.1;

                // The upper arch is lowered from the cut point by the bar's height, while the
                // lower arch uses the cut point as is. cutpointY 12 with a bar 4 tall gives y 8
                // for upper and 12 for lower.
                translation.y = cutpointY - barBox.Height;

                if (updateXTranslation)
                    translation.x = jawBox.Center.x;
                else
                    translation.x = oldXtranslation;

                degX =  0;
                degY =  0;
                degZ =  0;
            }
            else
            {
                translation.z = jawBox.Min.z - 0.1;

                               
                translation.y = cutpointY;

                if (updateXTranslation)
                    translation.x = jawBox.Center.x;
                else
                    translation.x = oldXtranslation;

                degX =  0;
                degY =  0;
                degZ =  0;
            }

            var x = MatrixTransform.rotate((float)degX, Vector3f.AxisX);
            var y = MatrixTransform.rotate((float)degY, Vector3f.AxisY);
            var z = MatrixTransform.rotate((float)degZ, Vector3f.AxisZ);
            var t = MatrixTransform.translate(Matrix4f.Identity, (Vector3f)translation);

            var calculatedMatrix = x * y * z * t; //El orden es importante
            return calculatedMatrix;
        }

        /// <summary>
        /// Transforms the vertex.
        /// </summary>
        /// <param name="v">The vertex to be transformed.</param>
        /// <param name="matrix">The transformation matrix.</param>
        /// <returns></returns>
        public static Vector3d TransformVertex(Vector3d v, Matrix3D matrix)
        {
            // WPF applies the matrix offsets when transforming a Point3D, so the translation part
            // takes effect; a Vector3D would drop it.
            var p = new Point3D(v.x, v.y, v.z);
            var mt3D = new MatrixTransform3D(matrix);
            var transoformedPoint = mt3D.Transform(p);
            return new Vector3d(transoformedPoint.X, transoformedPoint.Y, transoformedPoint.Z);
        }
        #endregion

        #region UpdateDataTransformations


        #region GetGumBaseTransformation
        /// <summary>
        /// Gets the base aligner.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="section">The section.</param>
        /// <returns></returns>
        public static DMesh3 GetBaseAligner(MainModel data, string objectId, int section)
        {
            // Copies the original model of the first base whose ObjectId matches. If none matches,
            // FirstOrDefault yields a default pair and reading Value.OriginalModel throws
            // NullReferenceException.
            DMesh3 baseAligner = new DMesh3(
                data.Bases.Where(p => p.Value.ObjectId == objectId).FirstOrDefault().Value.OriginalModel,false,true,true,true);

            try
            {
                // When there is no stored map for the object or the section, the unmodified copy
                // is returned.
                if (data.GumOriginalDataTransformations.ContainsKey(objectId) == true)
                {
                    if (data.GumOriginalDataTransformations[objectId].ContainsKey(section) == true)
                    {
                        IDictionary<int, Matrix4f> GumOrgDataTransf = data.GumOriginalDataTransformations[objectId][section];

                        // Keys are vertex ids of the base mesh, and vertices without an entry keep
                        // their original position. Each vertex is transformed once from its
                        // original position, not accumulated over sections.
                        foreach (var v in GumOrgDataTransf.Keys)
                        {
                            Vector3d vertexbefore = baseAligner.GetVertex(v);

                            // Elements copy across in the same row and column order. Matrix3D
                            // treats the fourth row as OffsetX, OffsetY and OffsetZ, so the stored
                            // Matrix4f must carry its translation in row 3, columns 0 to 2.
                            var transMatrixOfGtp = new Matrix3D(GumOrgDataTransf[v][0, 0], GumOrgDataTransf[v][0, 1], GumOrgDataTransf[v][0, 2], GumOrgDataTransf[v][0, 3],
                                             GumOrgDataTransf[v][1, 0], GumOrgDataTransf[v][1, 1], GumOrgDataTransf[v][1, 2], GumOrgDataTransf[v][1, 3],
                                             GumOrgDataTransf[v][2, 0], GumOrgDataTransf[v][2, 1], GumOrgDataTransf[v][2, 2], GumOrgDataTransf[v][2, 3],
                                             GumOrgDataTransf[v][3, 0], GumOrgDataTransf[v][3, 1], GumOrgDataTransf[v][3, 2], GumOrgDataTransf[v][3, 3]);

                            MatrixTransform3D mt3DInput = new MatrixTransform3D(transMatrixOfGtp);
                            Point3D transformedPointInput = mt3DInput.Transform(new Point3D(vertexbefore.x, vertexbefore.y, vertexbefore.z));

                            baseAligner.SetVertex(v, new Vector3d(transformedPointInput.X, transformedPointInput.Y, transformedPointInput.Z));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions propagate unchanged to the caller.
                throw;
            }

            return baseAligner;
        }

        #endregion

        #region SimpleUpdateGumTransformation

        /// <summary>
        /// Updates the gum points transformations.
        /// </summary>
        /// <param name="data">The data.</param>
        public static void SimpleUpdateGumPointsTransformations(MainModel data)
        {
            // GetAlignersForSections supplies lower and upper section maps; each base picks the
            // one matching its arch.
            var alignerArches = data.GetAlignersForSections();

            var tasks = new List<Task>();
            foreach (var ba in data.Bases.Values)
            {
                var currentAlignerArch = ba.Arch == Arches.Lower ? alignerArches.LowerArch : alignerArches.UpperArch;

                Dictionary<int, AlignerSection> simpleAlignerArch = new Dictionary<int, AlignerSection>();

                // Bases whose arch has no sections get no task.
                if (currentAlignerArch.Count > 0)
                {
                    // Only the last section with positive Speed is kept. If no section qualifies,
                    // LastOrDefault returns a default pair with key 0, so section 0 is read
                    // instead and must exist, or the indexer throws KeyNotFoundException.
                    var lastWithSpeed = currentAlignerArch.LastOrDefault(predicate => predicate.Value.Speed > 0);
                    if (!simpleAlignerArch.ContainsKey(lastWithSpeed.Key))
                    {
                        simpleAlignerArch.Add(lastWithSpeed.Key, currentAlignerArch[lastWithSpeed.Key]);
                    }
                    // Runs only the current-pose update, never the original one.
                    // UpdateGumTransformation replaces the object's whole map with one built from
                    // this single section.
                    var task = TaskEx.Run(() => UpdateGumTransformation(data, ba.ObjectId, simpleAlignerArch));
                    tasks.Add(task);
                }

            }

            // Blocks until every base's task finishes; a failing task surfaces here as an
            // AggregateException.
            Task.WaitAll(tasks.ToArray());

        }
        #endregion

        #region UpdateGumTransformation

        /// <summary>
        /// Updates the gum points transformations.
        /// </summary>
        /// <param name="data">The data.</param>
        public static void UpdateGumPointsTransformations(MainModel data)
        {
            var alignerArches = data.GetAlignersForSections();
            
            try
            {
                var tasks = new List<Task>();
                foreach (var ba in data.Bases.Values)//Seleciona cada arco
                {
                    var alignerArch = ba.Arch == Arches.Lower ? alignerArches.LowerArch : alignerArches.UpperArch;

                    if (alignerArch.Count > 0)//Se tienen secciones?
                    {
                         // Each base with sections gets two tasks. One writes current transforms
                         // to GumDataTransformations; the other writes original transforms to
                         // GumOriginalDataTransformations, which GetBaseAligner reads.
                         var task = TaskEx.Run(() => UpdateGumTransformation(data, ba.ObjectId, alignerArch));
                        tasks.Add(task);

                        var taskOriginalTransformations = TaskEx.Run(() => UpdateOriginalGumTransformation(data, ba.ObjectId, alignerArch));
                        tasks.Add(taskOriginalTransformations);
                    }
                    
                }

                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception ex)
            {
                // Any failure, including the AggregateException from WaitAll, is only printed, and
                // the method returns normally.
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Updates the gum points transformations.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="arch">The arch.</param>
        public static void UpdateGumPointsTransformations(MainModel data, Arches arch)
        {
            var alignerArches = data.GetAlignersForSections();
            var tasks = new List<Task>();

            // Restricted to bases on the given arch. Unlike the overload above, only current
            // transforms are rebuilt, and failures propagate from WaitAll.
            foreach (var ba in data.Bases.Values.Where(p => p.Arch == arch))
            {
                var alignerArch = ba.Arch == Arches.Lower ? alignerArches.LowerArch : alignerArches.UpperArch;

                if (alignerArch.Count > 0)
                {
                    var task = TaskEx.Run(() => UpdateGumTransformation(data, ba.ObjectId, alignerArch));
                    tasks.Add(task);
                }
            }

            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Updates the gum transformation.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="objectId">The object ID.</param>
        /// <param name="alignersArch">The aligners arch.</param>
        public static void UpdateGumTransformation(MainModel data, string objectId, IDictionary<int, AlignerSection> alignersArch)
        {
            var result = new Dictionary<int, IDictionary<int, Matrix4f>>();

            foreach (var setup in alignersArch)
            {
                // A section is processed when its Speed is positive, it is section 0, or it is a
                // setup. A non-setup section 3 with Speed 0 is skipped, while section 0 is kept at
                // any Speed.
                if (setup.Value.Speed <= 0 && setup.Key != 0 && setup.Value.IsSetup == false)
                    continue;

                // result collects matrices across all kept sections. The final false is the only
                // argument that differs from UpdateOriginalGumTransformation, which passes true.
                InternalUpdateGumTransformation(data, objectId, setup.Key, result, false);
            }

            Console.WriteLine(string.Format("{0} transformations updated in {1}", result.Count, objectId));
            // Dispatcher.Invoke runs the store on the UI thread and blocks this task until it
            // completes; the object's previous map is replaced whole, not merged.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                        {
                            if (data.GumDataTransformations.ContainsKey(objectId))
                            {
                                data.GumDataTransformations[objectId] = result;
                            }
                            else
                            {
                                data.GumDataTransformations.Add(objectId, result);
                            }
                        }));
        }

        /// <summary>
        /// Updates the original gum transformation.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="objectId">The object ID.</param>
        /// <param name="alignersArch">The aligners arch.</param>
        public static void UpdateOriginalGumTransformation(MainModel data, string objectId, IDictionary<int, AlignerSection> alignersArch)
        {
            var result = new Dictionary<int, IDictionary<int, Matrix4f>>();

            foreach (var setup in alignersArch)
            {
                if (setup.Value.Speed <= 0 && setup.Key != 0 && setup.Value.IsSetup == false)
                    continue;

                InternalUpdateGumTransformation(data, objectId, setup.Key, result, true);
            }

            Console.WriteLine(string.Format("{0} transformations updated in {1}", result.Count, objectId));
            // As in UpdateGumTransformation, the store runs on the UI thread and replaces the
            // object's whole original map.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                        if (data.GumOriginalDataTransformations.ContainsKey(objectId))
                        {
                            data.GumOriginalDataTransformations[objectId] = result;
                        }
                        else
                        {
                            data.GumOriginalDataTransformations.Add(objectId, result);
                        }
                    }));
        }
        #endregion

        #region UpdateGumTransformationByTooth

        /// <summary>
        /// Resizes the arch's current gum map to match the active sections, then recomputes only
        /// the highest section for one tooth.
        /// </summary>
        public static void UpdateGumDataByTooth(MainModel data, Arches toothArch, string toothObjectId, int currentSection)
        {
            var aligners = data.GetAlignersForSections(toothArch);

            // Takes the first base on the tooth's arch; if no base is on that arch, reading
            // .Value.ObjectId throws NullReferenceException.
            var base_objectId = data.Bases.FirstOrDefault(p => p.Value.Arch == toothArch).Value.ObjectId;

            // This is the last active section in enumeration order; it throws
            // InvalidOperationException if no section is active.
            int lastSection = aligners.Last(p => p.Value.Speed > 0 || p.Key == 0 || p.Value.IsSetup).Key;

            // Takes the last entry of the base's current map, which must exist and be non-empty or
            // the indexer or Last throws. It is captured before sections are added, so every new
            // section is seeded from the same earlier entry.
            var lastTransf = data.GumDataTransformations[base_objectId].Last();

            foreach (var setup in aligners)
            {
                if (setup.Value.Speed <= 0 && setup.Key != 0 && setup.Value.IsSetup == false)
                    continue;

                // Each new active section gets its own dictionary copied from lastTransf, so later
                // writes to one section's dictionary do not reach another's.
                if (!data.GumDataTransformations[base_objectId].ContainsKey(setup.Key))
                {
                    data.GumDataTransformations[base_objectId].Add(
                                setup.Key,
                                new Dictionary<int, Matrix4f>(lastTransf.Value));
                }
            }

            //Limpiar los que se retiraron
            for (int i = lastSection + 1; i <= lastTransf.Key; i++)
            {
                // Drops sections past the last active one, up to the old last key. lastSection 5
                // with lastTransf.Key 8 removes 6, 7 and 8; when lastTransf.Key is not above
                // lastSection, nothing is removed. Remove on an absent key just returns false.
                data.GumDataTransformations[base_objectId].Remove(i);
            }
            // UpdateGumTransformationForTooth recomputes only the highest section key; waiting on
            // the task at once keeps this call synchronous.
            var task = TaskEx.Run(() => UpdateGumTransformationForTooth(data, base_objectId, aligners, toothObjectId));
            Task.WaitAll(task);
        }



        /// <summary>
        /// Updates the gum transformations for tooth.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="baseObjectId">The base object ID.</param>
        /// <param name="alignersArch">The aligners arch.</param>
        /// <param name="toothObjectId">The tooth object ID.</param>
        public static void UpdateGumTransformationsForTooth(MainModel data, string baseObjectId, IDictionary<int, AlignerSection> alignersArch,
            string toothObjectId)
        {
            // Reads the gum points of the first tooth with this ObjectId; an unknown id throws
            // NullReferenceException.
            IDictionary<int,GumPoint> gps = data.Teeth.FirstOrDefault(p => p.Value.ObjectId == toothObjectId).Value.GumPoints;

            foreach (var setup in alignersArch)
            {
                if (setup.Value.Speed <= 0 && setup.Key != 0 && setup.Value.IsSetup == false)
                    continue;



                // Every section that passes the shared filter is recomputed for this tooth through
                // the overload that takes the tooth id and its gum points.
                InternalUpdateGumTransformation(data, baseObjectId, setup.Key, toothObjectId, gps);
            }
        }

        /// <summary>
        /// Updates the gum transformation for tooth.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="baseObjectId">The base object ID.</param>
        /// <param name="alignersArch">The aligners arch.</param>
        /// <param name="toothObjectId">The tooth object ID.</param>
        public static void UpdateGumTransformationForTooth(MainModel data, string baseObjectId, IDictionary<int, AlignerSection> alignersArch,
            string toothObjectId)
        {
            IDictionary<int, GumPoint> gps = data.Teeth.FirstOrDefault(p => p.Value.ObjectId == toothObjectId).Value.GumPoints;

            // Only the highest section key is used; Max throws InvalidOperationException on an
            // empty map.
            var max = alignersArch.Max(p => p.Key);

            // Applies the same activity rule to that single section; an inactive top section
            // leaves the data unchanged.
            if (alignersArch[max].Speed <= 0 && max != 0 && alignersArch[max].IsSetup == false)
                return;
            InternalUpdateGumTransformation(data, baseObjectId, max, toothObjectId, gps);
        }
        #endregion

        #endregion
    }
}

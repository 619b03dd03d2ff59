/*
 * Builds label geometry on slot meshes with the g3 mesh library: each addTextToSlot method turns
 * one or more strings into raised 3D characters, or into a 3D QR code, and returns a new mesh
 * holding a copy of the slot plus that label. Text lines are built one character at a time with a
 * shared SolidTextGenerator: each glyph is centred on its own bounds, stepped along x at a fixed
 * pitch, and then the whole line is scaled in x and y to the requested height and placed relative
 * to the slot's bounding box. The QR branches build a Qr3DBar, scale it uniformly to 7 units tall
 * and centre it before offsetting it onto the slot. The two Compute methods load four reference
 * bars through AutomationBar, return the first and append the other three to the caller's list.
 */
using GarroLix.Modeling;
using GarroLix.Tools;
using g3;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using Text3D;


namespace GarroTor
{
    public static partial class GarroTors
    {
       /// <summary>
       /// Builds the slot for the SelsaNo line: with textType 0 it stacks text3, text2 and text1
       /// bottom to top, otherwise it encodes the three strings joined as one QR code. Each text
       /// string must hold at least one character, because each line is scaled by dividing by its
       /// own height. The slot itself is copied, not changed.
       /// </summary>
       public static DMesh3 addTextToSlotSelsaNo(DMesh3 slot, String text1, String text2, String text3, double spacing, double textsize, int textType = 0)
        {
            // Receives the finished label, either the three placed text lines or the QR mesh, and
            // is appended to the slot copy at the end. Like the other work meshes, it is created
            // with normals only.
            DMesh3 dMeshBoth = new DMesh3(true, false, false, false);
            string outputPath = "selsano.stl";
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            DMesh3 textTooth = new DMesh3(true, false, false, false);
            DMesh3 textMesh = new DMesh3(true, false, false, false);
            DMesh3 textMesh2 = new DMesh3(true, false, false, false);
            DMesh3 textMesh3 = new DMesh3(true, false, false, false);
            // One generator serves every character of all three lines. Each pass sets font, text,
            // depth and size again before GenerateText, and GetMesh is read only after
            // GenerateText, so the mesh always matches the current character.
            Text3D.SolidTextGenerator generator = new Text3D.SolidTextGenerator();
            Qr3DBar qrGenerator;
            if (textType == 0)
            {
                MeshEditor editor = new MeshEditor(textMesh);
                int i = 0;

                foreach (var character in text3)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132f;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    // Centring each glyph on its own box and then adding i * spacing * 90 gives a
                    // fixed centre-to-centre pitch that does not depend on glyph width. With
                    // spacing 1 the centres sit at x = 0, 90, 180; with spacing 1.2 they sit at 0,
                    // 108, 216.
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, -0);
                    MeshTransforms.Translate(textTooth, difference1);


                    editor.AppendMesh(textTooth, -1);

                    i++;
                }



                AxisAlignedBox3d bounds3 = BoundsUtil.Bounds(textMesh);
                double S55 = textsize; //our intended size of the 2d-flattened text
                MeshTransforms.Scale(textMesh, new Vector3d(S55 / bounds3.Height * 1.0, S55 / bounds3.Height * 1.0, 1.0), bounds3.Center);
                bounds3 = BoundsUtil.Bounds(textMesh);
                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);




                // Centres the line on x = 0 and sets its centre at Min.y + h/2 + 1, which puts its
                // bottom edge 1 unit above the slot's lowest y. The z move is relative, adding
                // half the line's depth plus the slot's full depth to wherever the generator
                // placed it.
                Vector3d difference3 = new Vector3d(-bounds3.Center.x, -bounds3.Center.y + boundsSlot.Min.y + bounds3.Height / 2.0 + 1, bounds3.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh, difference3);



                MeshEditor editor2 = new MeshEditor(textMesh2);
                i = 0;

                foreach (var character in text2)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, 0);
                    MeshTransforms.Translate(textTooth, difference1);

                    editor2.AppendMesh(textTooth, -1);

                    i++;
                }

                AxisAlignedBox3d bounds6 = BoundsUtil.Bounds(textMesh2);
                boundsSlot = BoundsUtil.Bounds(slot);
                // Uses the same target height S55 as the first line, so all three lines come out
                // equally tall whatever their character count.
                MeshTransforms.Scale(textMesh2, new Vector3d(S55 / bounds6.Height * 1.0, S55 / bounds6.Height * 1.0, 1.0), bounds6.Center);
                bounds6 = BoundsUtil.Bounds(textMesh2);
                // Centre at Min.y + h/2 + h + 1.75 puts this line's bottom at Min.y + h + 1.75,
                // leaving a 0.75 gap above the bottom line, whose top is at Min.y + 1 + h.
                Vector3d difference15 = new Vector3d(-bounds6.Center.x, -bounds6.Center.y + boundsSlot.Min.y + bounds6.Height / 2.0 + bounds6.Height + 1.00 + 0.75, bounds6.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh2, difference15);

                MeshEditor editor3 = new MeshEditor(textMesh3);
                i = 0;

                foreach (var character in text1)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, 0);
                    MeshTransforms.Translate(textTooth, difference1);

                    editor3.AppendMesh(textTooth, -1);

                    i++;
                }
                boundsSlot = BoundsUtil.Bounds(slot);
                AxisAlignedBox3d bounds5 = BoundsUtil.Bounds(textMesh3);
                MeshTransforms.Scale(textMesh3, new Vector3d(S55 / bounds5.Height * 1.0, S55 / bounds5.Height * 1.0, 1.0), bounds5.Center);
                bounds5 = BoundsUtil.Bounds(textMesh3);

                // Centre at Min.y + h/2 + 2h + 2.5 puts the bottom at Min.y + 2h + 2.5, again 0.75
                // above the middle line's top at Min.y + 2h + 1.75.
                Vector3d difference16 = new Vector3d(-bounds5.Center.x, -bounds5.Center.y + boundsSlot.Min.y + bounds5.Height / 2.0 + 2.0 * bounds5.Height + 1.00 + 1.5, bounds5.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh3, difference16);

                MeshEditor editor4 = new MeshEditor(dMeshBoth);
                editor4.AppendMesh(textMesh, -1);
                editor4.AppendMesh(textMesh2, -1);
                editor4.AppendMesh(textMesh3, -1);
                AxisAlignedBox3d bounds7 = BoundsUtil.Bounds(dMeshBoth);
                // Shifts the three-line block up by half its height less half a line. With
                // textsize 2 the block spans Min.y + 1 to Min.y + 8.5, so its height is 7.5 and
                // the shift is 3.75 - 1 = 2.75.
                Vector3d difference17 = new Vector3d(0, 0.5 * bounds7.Height - (0.5 * (textsize)), (0));
                MeshTransforms.Translate(dMeshBoth, difference17);


            }
            else
            {
                // The three strings are concatenated with no separator, so "AB", "C" and "D"
                // encode as "ABCD".
                qrGenerator = new Qr3DBar(text1 + text2 + text3, 2.0);
                outputPath = "QR.stl";
                qrGenerator.Generate3DQrCode();

                dMeshBoth = new DMesh3(qrGenerator.QrMesh, false, true, true, true);




                AxisAlignedBox3d bounds = BoundsUtil.Bounds(dMeshBoth);
                // A uniform factor of 7 / height makes the code 7 units tall. Because all three
                // axes are scaled, the plate's thickness changes by the same factor.
                double scale = 7.0 / bounds.Height;
                MeshTransforms.Scale(dMeshBoth, scale);
                bounds = BoundsUtil.Bounds(dMeshBoth);


                //move to center
                Vector3d difference = new Vector3d(-bounds.Center.x, -bounds.Center.y, 0);
                MeshTransforms.Translate(dMeshBoth, difference);




                // Writes the centred QR mesh as a binary STL to a relative path before it is moved
                // onto the slot. Every QR call of this method writes to that same file name in the
                // working directory.
                StandardMeshWriter.WriteMesh(outputPath, dMeshBoth, options);
                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);
                // Moves the code 18 units down in y and raises it in z by the slot's depth less
                // 0.1, relative to its current z.
                difference = new Vector3d(0, -18.0, boundsSlot.Depth - 0.1);
                MeshTransforms.Translate(dMeshBoth, difference);

            }

            // The label is appended to a copy of the slot, so the caller's slot mesh keeps its own
            // triangles.
            DMesh3 fullMesh = new DMesh3(slot, false, true, true, true);
            MeshEditor fullEditor = new MeshEditor(fullMesh);
            fullEditor.AppendMesh(dMeshBoth, -1);

            return fullMesh;
        }

        /// <summary>
        /// Returns bar 0 of the Weltera set and appends bars 1, 2 and 3 to auxAlignersBar in that
        /// order. Callers index the list by that order. The list is not cleared, so calling twice
        /// adds six entries. text, textType and centered do not change the result.
        /// </summary>
        public static DMesh3 ComputeWelteraAlignersBaseForAligners(String text, int textType, List<DMesh3> auxAlignersBar, bool centered = false)
        {
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            AutomationBar refBarAutomatition = new AutomationBar();
            refBarAutomatition.LoadWelteraAlignersBar(0);
            // The cast throws InvalidCastException if Model is not a DMesh3. Copying into a new
            // DMesh3 gives the caller a mesh that is separate from the AutomationBar's Model.
            DMesh3 result = new DMesh3((DMesh3)refBarAutomatition.Model, false, true, true, true);

            AutomationBar auxLeftRefBarAutomatition = new AutomationBar();
            auxLeftRefBarAutomatition.LoadWelteraAlignersBar(1);
            auxAlignersBar.Add(new DMesh3((DMesh3)auxLeftRefBarAutomatition.Model, false, true, true, true));

            AutomationBar auxRightRefBarAutomatition = new AutomationBar();
            auxRightRefBarAutomatition.LoadWelteraAlignersBar(2);
            auxAlignersBar.Add(new DMesh3((DMesh3)auxRightRefBarAutomatition.Model, false, true, true, true));

            AutomationBar leftRefBarAutomatition = new AutomationBar();
            leftRefBarAutomatition.LoadWelteraAlignersBar(3);
            auxAlignersBar.Add(new DMesh3((DMesh3)leftRefBarAutomatition.Model, false, true, true, true));


            return result;
        }
        /// <summary>
        /// Same contract as the Weltera loader, but it loads bars 0 to 3 through
        /// LoadNewRenlatroAlignersBar.
        /// </summary>
        public static DMesh3 ComputeNewPridedorAlignersBaseForAligners(List<DMesh3> auxAlignersBar)
        {
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            AutomationBar refBarAutomatition = new AutomationBar();
            // Index 0 becomes the returned base bar, and indices 1 to 3 go to the list in
            // ascending order, matching the Weltera loader.
            refBarAutomatition.LoadNewRenlatroAlignersBar(0);
            DMesh3 result = new DMesh3((DMesh3)refBarAutomatition.Model, false, true, true, true);

            AutomationBar auxLeftRefBarAutomatition = new AutomationBar();
            auxLeftRefBarAutomatition.LoadNewRenlatroAlignersBar(1);
            auxAlignersBar.Add(new DMesh3((DMesh3)auxLeftRefBarAutomatition.Model, false, true, true, true));

            AutomationBar auxRightRefBarAutomatition = new AutomationBar();
            auxRightRefBarAutomatition.LoadNewRenlatroAlignersBar(2);
            auxAlignersBar.Add(new DMesh3((DMesh3)auxRightRefBarAutomatition.Model, false, true, true, true));

            AutomationBar leftRefBarAutomatition = new AutomationBar();
            leftRefBarAutomatition.LoadNewRenlatroAlignersBar(3);
            auxAlignersBar.Add(new DMesh3((DMesh3)leftRefBarAutomatition.Model, false, true, true, true));


            return result;
        }

        /// <summary>
        /// Builds a two-line label for one string: the first seven characters form the upper line
        /// and the rest form the lower line, separated vertically by spacing, or with textType
        /// other than 0 it places a QR code of the whole string. The returned mesh is a slot copy
        /// with the label appended.
        /// </summary>
        public static DMesh3 addTextToSlotWeltera(DMesh3 slot, String text, Arches arch, double sizeText, double spacing, int textType = 0)
        {
            DMesh3 textMesh = new DMesh3(true, false, false, false);
            string outputPath = "weltera.stl";
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            DMesh3 textTooth = new DMesh3(true, false, false, false);
            DMesh3 textMesh3 = new DMesh3(true, false, false, false);
            Text3D.SolidTextGenerator generator = new Text3D.SolidTextGenerator();
            Qr3DBar qrGenerator;
            double disnuv = 1.450;
            if (textType == 0)
            {
                int textBottomLength = 7;
                // Substring throws ArgumentOutOfRangeException when text has fewer than seven
                // characters. For "ABC1234567" the upper line is "ABC1234" and the lower line is
                // "567".
                string firstText = text.Substring(0, textBottomLength);

                string additionalText = text.Substring(textBottomLength);


                MeshEditor editor = new MeshEditor(textMesh);
                int i = 0;

                foreach (var character in firstText)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132f;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textMesh3 = generator.GetMesh();


                    AxisAlignedBox3d bounds = BoundsUtil.Bounds(textMesh3);
                    // Characters are spaced at a fixed 81-unit centre pitch; here spacing does not
                    // change the pitch but sets the gap between the two lines.
                    Vector3d difference = new Vector3d(-bounds.Center.x + (i * 81), -bounds.Center.y, 0);

                    MeshTransforms.Translate(textMesh3, difference);



                    editor.AppendMesh(textMesh3, -1);


                    i++;
                }
                AxisAlignedBox3d bounds2 = BoundsUtil.Bounds(textMesh);
                double S55 = sizeText; //our intended size of the 2d-flattened text
                // Both lines are scaled in x and y to sizeText tall, and their glyphs are
                // stretched by 1.1 in z.
                MeshTransforms.Scale(textMesh, new Vector3d(S55 / bounds2.Height * 1.0, S55 / bounds2.Height * 1.0, 1.1), bounds2.Center);
                bounds2 = BoundsUtil.Bounds(textMesh);
                // Centring the upper line at y = h + spacing puts its bottom edge at h/2 +
                // spacing, exactly spacing above the lower line's top edge at h/2 once the lower
                // line is centred on the origin.
                Vector3d difference2 = new Vector3d(-bounds2.Center.x, bounds2.Height + spacing - bounds2.Center.y, 0);
                MeshTransforms.Translate(textMesh, difference2);


                MeshEditor editor2 = new MeshEditor(textTooth);

                i = 0;

                foreach (var character in additionalText)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132f;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textMesh3 = generator.GetMesh();


                    AxisAlignedBox3d bounds = BoundsUtil.Bounds(textMesh3);
                    Vector3d difference = new Vector3d(-bounds.Center.x + (i * 81), -bounds.Center.y, 0);

                    MeshTransforms.Translate(textMesh3, difference);



                    editor2.AppendMesh(textMesh3, -1);


                    i++;
                }
                AxisAlignedBox3d bounds3 = BoundsUtil.Bounds(textTooth);
                MeshTransforms.Scale(textTooth, new Vector3d(S55 / bounds3.Height * 1.0, S55 / bounds3.Height * 1.0, 1.1), bounds3.Center);
                bounds3 = BoundsUtil.Bounds(textTooth);
                // The lower line is centred on the origin, so it spans -h/2 to h/2 in y before
                // both lines are merged.
                Vector3d difference3 = new Vector3d(-bounds3.Center.x, -bounds3.Center.y, 0);

                MeshTransforms.Translate(textTooth, difference3);
                MeshEditor editor3 = new MeshEditor(textMesh);
                // After the lower line is appended into textMesh, one final move places the two
                // lines together.
                editor3.AppendMesh(textTooth, -1);
                AxisAlignedBox3d bounds4 = BoundsUtil.Bounds(textMesh);
                // The y move puts the block's bottom at y = 1.05 and its z minimum at 1.45, both
                // in absolute coordinates rather than relative to the slot. With sizeText 2 and
                // spacing 0.5 the block spans -1 to 3.5 before the move and 1.05 to 5.55 after it.
                Vector3d difference4 = new Vector3d(-bounds4.Center.x, -bounds4.Center.y + bounds4.Height / 2.0 + 1.05, -bounds4.Center.z + disnuv + bounds4.Depth / 2.0);
                MeshTransforms.Translate(textMesh, difference4);

            }
            else
            {
                outputPath = "QR.stl";

                qrGenerator = new Qr3DBar(text, 2.0);
                qrGenerator.Generate3DQrCode();

                textMesh = new DMesh3(qrGenerator.QrMesh, false, true, true, true);

                AxisAlignedBox3d bounds = BoundsUtil.Bounds(textMesh);
                // The uniform scale to 7 units tall also scales the code's thickness.
                double scale = 7.0 / bounds.Height;
                MeshTransforms.Scale(textMesh, scale);
                bounds = BoundsUtil.Bounds(textMesh);


                //move to center
                Vector3d difference = new Vector3d(-bounds.Center.x, -bounds.Center.y, 0);
                MeshTransforms.Translate(textMesh, difference);




                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);
                // Shifts the centred code 13 units toward negative x and raises it in z by the
                // slot's depth less 0.1.
                difference = new Vector3d(-13.0, 0, boundsSlot.Depth - 0.1);
                MeshTransforms.Translate(textMesh, difference);

            }
            DMesh3 fullMesh = new DMesh3(slot, false, true, true, true);
            MeshEditor fullEditor = new MeshEditor(fullMesh);
            fullEditor.AppendMesh(textMesh, -1);




            return fullMesh;
        }
        /// <summary>
        /// Single-line label. Its QR branch places the code the same way as in
        /// addTextToSlotWeltera.
        /// </summary>
        public static DMesh3 addTextToSlotMelrevia(DMesh3 slot, String text, double sizeText, double spacing, int textType = 0)
        {

            DMesh3 textMesh = new DMesh3(true, false, false, false);
            string outputPath = "weltera.stl";
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            DMesh3 textTooth = new DMesh3(true, false, false, false);
            Text3D.SolidTextGenerator generator = new Text3D.SolidTextGenerator();
            Qr3DBar qrGenerator;
            if (textType == 0)
            {
                MeshEditor editor = new MeshEditor(textMesh);
                int i = 0;
                outputPath = "weltera.stl";
                // Each glyph is centred on its own bounds and stepped 81 units along x, as in
                // addTextToSlotWeltera, giving a pitch that ignores glyph width.
                foreach (var character in text)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132f;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds = BoundsUtil.Bounds(textTooth);
                    Vector3d difference = new Vector3d(-bounds.Center.x + (i * 81), -bounds.Center.y, 0);

                    MeshTransforms.Translate(textTooth, difference);



                    editor.AppendMesh(textTooth, -1);


                    i++;
                }

                AxisAlignedBox3d bounds2 = BoundsUtil.Bounds(textMesh);
                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);
                double S55 = sizeText; //our intended size of the 2d-flattened text
                // Scales x and y by sizeText / height about the centre, so the line is exactly
                // sizeText tall, and stretches z by 1.1.
                MeshTransforms.Scale(textMesh, new Vector3d(S55 / bounds2.Height * 1.0, S55 / bounds2.Height * 1.0, 1.1), bounds2.Center);
                bounds2 = BoundsUtil.Bounds(textMesh);
                // Centre at -center.y + h + Min.y puts the line's bottom at Min.y + h/2. With
                // sizeText 2 and a slot Min.y of -5, the line spans -4 to -2. The z move is
                // relative, adding the line's depth plus half the slot's depth.
                Vector3d difference2 = new Vector3d(-bounds2.Center.x, -bounds2.Center.y + bounds2.Height + boundsSlot.Min.y, bounds2.Depth + (boundsSlot.Depth / 2.0));

                MeshTransforms.Translate(textMesh, difference2);
            }
            else
            {
                outputPath = "QR.stl";

                qrGenerator = new Qr3DBar(text, 2.0);
                qrGenerator.Generate3DQrCode();

                textMesh = new DMesh3(qrGenerator.QrMesh, false, true, true, true);

                AxisAlignedBox3d bounds = BoundsUtil.Bounds(textMesh);
                double scale = 7.0 / bounds.Height;
                MeshTransforms.Scale(textMesh, scale);
                bounds = BoundsUtil.Bounds(textMesh);


                //move to center
                Vector3d difference = new Vector3d(-bounds.Center.x, -bounds.Center.y, 0);
                MeshTransforms.Translate(textMesh, difference);

                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);
                // Same 13-unit shift toward negative x and slot-depth-less-0.1 lift in z as
                // addTextToSlotWeltera.
                difference = new Vector3d(-13.0, 0, boundsSlot.Depth - 0.1);
                MeshTransforms.Translate(textMesh, difference);




            }
            DMesh3 fullMesh = new DMesh3(slot, false, true, true, true);
            MeshEditor fullEditor = new MeshEditor(fullMesh);
            fullEditor.AppendMesh(textMesh, -1);
            return fullMesh;


        }
        /// <summary>
        /// Builds a three-part label: text as one centred line, and text1 and text2 as a lower pair
        /// to the left and right of x = 0. With textType other than 0 it places a QR code of text
        /// alone, and text1 and text2 are not encoded. The result is a slot copy with the label
        /// appended.
        /// </summary>
        public static DMesh3 addTextToSlotCandid(DMesh3 slot, String text, String text1, String text2, double sizeText, double spacing, int textType = 0)
        {

            // The incoming spacing is replaced, so every line here uses a 90-unit centre pitch
            // whatever the caller passes.
            spacing = 1.0d;

            DMesh3 dMeshBoth = new DMesh3(true, false, false, false);
            string outputPath = "candid.stl";
            WriteOptions options = new WriteOptions();
            options.bWriteBinary = true;
            DMesh3 textTooth = new DMesh3(true, false, false, false);
            DMesh3 textMesh = new DMesh3(true, false, false, false);
            DMesh3 textMesh2 = new DMesh3(true, false, false, false);
            DMesh3 textMesh3 = new DMesh3(true, false, false, false);
            Text3D.SolidTextGenerator generator = new Text3D.SolidTextGenerator();
            Qr3DBar qrGenerator;
            if (textType == 0)
            {
                MeshEditor editor = new MeshEditor(textMesh);
                int i = 0;

                foreach (var character in text)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132f;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    // Glyphs are centred on their own bounds and stepped i * 90 along x, so centre
                    // spacing is fixed regardless of glyph width.
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, -0);
                    MeshTransforms.Translate(textTooth, difference1);


                    editor.AppendMesh(textTooth, -1);

                    i++;
                }



                AxisAlignedBox3d bounds3 = BoundsUtil.Bounds(textMesh);
                double S55 = sizeText; //our intended size of the 2d-flattened text
                // Every line in this method is scaled about its centre to sizeText tall in x and
                // y, with z left unscaled.
                MeshTransforms.Scale(textMesh, new Vector3d(S55 / bounds3.Height * 1.0, S55 / bounds3.Height * 1.0, 1.0), bounds3.Center);
                bounds3 = BoundsUtil.Bounds(textMesh);
                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);



                // Centre at Min.y + h + 4.2507 puts the main line's bottom at Min.y + h/2 +
                // 4.2507. With sizeText 2 the bottom is at Min.y + 5.2507.
                Vector3d difference3 = new Vector3d(-bounds3.Center.x, -bounds3.Center.y + boundsSlot.Min.y + bounds3.Height  + 3.9507 + 0.3, bounds3.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh, difference3);



                MeshEditor editor2 = new MeshEditor(textMesh2);
                i = 0;

                foreach (var character in text1)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, 0);
                    MeshTransforms.Translate(textTooth, difference1);

                    editor2.AppendMesh(textTooth, -1);

                    i++;
                }

                AxisAlignedBox3d bounds6 = BoundsUtil.Bounds(textMesh2);
                boundsSlot = BoundsUtil.Bounds(slot);
                MeshTransforms.Scale(textMesh2, new Vector3d(S55 / bounds6.Height * 1.0, S55 / bounds6.Height * 1.0, 1.0), bounds6.Center);
                bounds6 = BoundsUtil.Bounds(textMesh2);
                // Centre x at -5 - w/2 puts this line's right edge at x = -5, so text1 ends 5
                // units left of the centre line. Its centre y at Min.y + 2.3 spans Min.y + 1.3 to
                // Min.y + 3.3 when sizeText is 2.
                Vector3d difference15 = new Vector3d(- bounds6.Center.x - 5.0 - bounds6.Width / 2.0, -bounds6.Center.y + boundsSlot.Min.y + 2.3, bounds6.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh2, difference15);

                MeshEditor editor3 = new MeshEditor(textMesh3);
                i = 0;

                foreach (var character in text2)
                {
                    generator.UseOCRAExtendedRegularFontFamily();
                    generator.Text = character.ToString();
                    generator.Depth = 1.0f;
                    generator.Size = 132;

                    // Generate Text
                    generator.GenerateText();

                    // Create Mesh
                    textTooth = generator.GetMesh();


                    AxisAlignedBox3d bounds1 = BoundsUtil.Bounds(textTooth);
                    Vector3d difference1 = new Vector3d(-bounds1.Center.x + (i * spacing * 90), -bounds1.Center.y, 0);
                    MeshTransforms.Translate(textTooth, difference1);

                    editor3.AppendMesh(textTooth, -1);

                    i++;
                }
                boundsSlot = BoundsUtil.Bounds(slot);
                AxisAlignedBox3d bounds5 = BoundsUtil.Bounds(textMesh3);
                MeshTransforms.Scale(textMesh3, new Vector3d(S55 / bounds5.Height * 1.0, S55 / bounds5.Height * 1.0, 1.0), bounds5.Center);
                bounds5 = BoundsUtil.Bounds(textMesh3);

                // Mirrors text1: centre x at 5 + w/2 puts this line's left edge at x = 5, which
                // leaves a 10-unit gap centred on x = 0 between the two lower texts at the same
                // height.
                Vector3d difference16 = new Vector3d(- bounds5.Center.x + 5.0 + bounds5.Width / 2.0, -bounds5.Center.y + boundsSlot.Min.y + 2.3, bounds5.Depth / 2.0 + boundsSlot.Depth);
                MeshTransforms.Translate(textMesh3, difference16);

                MeshEditor editor4 = new MeshEditor(dMeshBoth);

                // Unlike addTextToSlotSelsaNo, the merged block gets no final shift, so each line
                // keeps the position set above.
                editor4.AppendMesh(textMesh, -1);
                editor4.AppendMesh(textMesh2, -1);
                editor4.AppendMesh(textMesh3, -1);


            }
            else
            {
                // Only text is encoded. The code is scaled to 7 units tall, centred, and then
                // shifted 13 units toward negative x and lifted by the slot's depth less 0.1.
                qrGenerator = new Qr3DBar(text, 2.0);
                outputPath = "QR.stl";
                qrGenerator.Generate3DQrCode();

                dMeshBoth = new DMesh3(qrGenerator.QrMesh, false, true, true, true);




                AxisAlignedBox3d bounds = BoundsUtil.Bounds(dMeshBoth);
                double scale = 7.0 / bounds.Height;
                MeshTransforms.Scale(dMeshBoth, scale);
                bounds = BoundsUtil.Bounds(dMeshBoth);


                //move to center
                Vector3d difference = new Vector3d(-bounds.Center.x, -bounds.Center.y, 0);
                MeshTransforms.Translate(dMeshBoth, difference);




                AxisAlignedBox3d boundsSlot = BoundsUtil.Bounds(slot);
                difference = new Vector3d(-13.0, 0, boundsSlot.Depth - 0.1);
                MeshTransforms.Translate(dMeshBoth, difference);

            }

            DMesh3 fullMesh = new DMesh3(slot, false, true, true, true);
            MeshEditor fullEditor = new MeshEditor(fullMesh);
            fullEditor.AppendMesh(dMeshBoth, -1);

            return fullMesh;
        }


    }








}

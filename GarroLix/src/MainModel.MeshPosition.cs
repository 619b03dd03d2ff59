/*
 * Turns the aligner meshes into printable files and finds how the model lies in space.
 * BuildAlignerToPrintStrucForAllAligners lists which arch and step to print, and PrepareImpression
 * exports each one as a binary STL, optionally hollowed and labelled. GetMeshPosition finds the
 * base's thinnest axis, probes the upper base with rays, and sets the shared axis, tooth
 * positions, direction signs and internal_width. ComputeSafetyBoxs, the cutter-plane methods and
 * CutAligners read that state, and each calls GetMeshPosition first when PositionFounded is false.
 * BaseAligners is read as interleaved pairs: even slots are lower, odd slots are upper.
 */
using System;
using System.Linq;
using g3;
using GarroLix.Common;
using GarroLix.Modeling;
using GarroLix.Tools;
using System.IO;
using GarroLix.Meshing;
using System.Collections.Generic;
using TorviLio;


namespace GarroLix
{
    public partial class MainModel
    {
        #region Construction des aligners à imprimer

        /// <summary>
        /// Builds AlignersToPrint with one entry per aligner step and per base. Entries are grouped
        /// by step, and bases follow the order of the Bases dictionary inside each step.
        /// </summary>
        public void BuildAlignerToPrintStrucForAllAligners() 
        {
            // A new list replaces the old one, so calling this again drops any earlier entries
            // instead of adding to them.
            AlignersToPrint = new List<IndexArcDuplex>();

            // The number of steps comes from the first tooth only, and First() throws when Teeth
            // is empty. Every tooth is taken to carry the same number of aligners.
            int alignerCount = Teeth.First().Value.Aligners.Count;
            for (int i = 0; i < alignerCount; i++)
            {
                foreach (var b in Bases.Values)
                {
                    // The value is declared without new and filled field by field, so the type
                    // must be a struct whose fields are Arch and AlignerIndex. The compiler's
                    // definite-assignment rule requires both to be set before Add.
                    IndexArcDuplex toPrint;
                    // Any arch other than Upper is stored as Lower.
                    toPrint.Arch = b.Arch == Arches.Upper ? Arches.Upper : Arches.Lower;
                    toPrint.AlignerIndex = i;
                    AlignersToPrint.Add(toPrint);
                }
            }
        }
        #endregion


        #region Génération des fichiers Aligners 3d pied à couler


        /// <summary>
        /// Writes one STL file per AlignersToPrint entry into _exportPath. A barType below 0 adds
        /// no label, 0 embosses the text code, and a positive value builds the other code base and
        /// adds it. Returns true once every file is written, and throws IOException on the first
        /// write that fails.
        /// </summary>
        public bool PrepareImpression(MeshPosition textPosition, MeshPosition impressionPosition, int barType = 0, bool makeHollow = true, bool addMark = true, double offset = 2.0, double h = 0.1, bool extendCap = true, bool reduce = false, bool removeHoles = false, bool moveMesh = false)
        {
            // bWriteBinary makes StandardMeshWriter produce binary STL rather than ASCII.
            WriteOptions wo = new WriteOptions() { bWriteBinary = true };
            // Completed aligners must exist before export. When they don't, the else branch
            // records them and calls this method again.
            if (CompletedAlignersComputed)
            {
                foreach (var alignerToPrint in AlignersToPrint)
                {
                    // The patient name must have a first word, because [0] is indexed; empty words,
                    // as from a leading space, are skipped. When there is no second word, that
                    // part of the label is left empty.
                    string[] nameSplitted = CaseInfo.PatientName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // For first words "Abc Defghij" and step 3, this gives "A Defg-<public
                    // id>-03". The second word is cut to 4 characters, and {0:00} pads the step to
                    // two digits (3 → "03", 12 → "12", 123 → "123").
                    string caseCode =
                                        nameSplitted[0].Substring(0, 1) + " " +
                                        ((nameSplitted.Length < 2) ? "" : (nameSplitted[1].Length > 4) ? nameSplitted[1].Substring(0, 4) : nameSplitted[1]) +
                                        "-" + TorviLio.Utils.GetOrderPublicId(CaseInfo.CaseNumber) +
                        "-" + String.Format("{0:00}", alignerToPrint.AlignerIndex);
                    // Builds the compact code: an arch letter, the public id and the two-digit
                    // step. For upper step 7 that is "U<public id>07". It is used only by the
                    // barcode branch below.
                    string codeUsefull = ((alignerToPrint.Arch == Arches.Upper) ? "U" : "L") + TorviLio.Utils.GetOrderPublicId(CaseInfo.CaseNumber) + String.Format("{0:00}", alignerToPrint.AlignerIndex);
                    // BaseAligners holds lower and upper meshes in turn. Step 3 reads slot 6 for
                    // Lower and slot 7 for Upper. CutAligners uses the same even/odd rule, so both
                    // must change together.
                    int index = alignerToPrint.Arch == Arches.Lower ? 2 * alignerToPrint.AlignerIndex : 2 * alignerToPrint.AlignerIndex + 1;
                    // The mark is applied to the stored aligner for this step and arch before any
                    // hollowing. The result is wrapped in a new DMesh3Splitteable, and the export
                    // works on that wrapper.
                    var mesh = new DMesh3Splitteable(AddingMarkToAligner(this.BaseAligners[index], alignerToPrint.AlignerIndex, alignerToPrint.Arch), true);
                    if (makeHollow)
                    {
                        // MakeHollow gets 0 for the lower arch and 1 for the upper arch.
                        int pos = alignerToPrint.Arch == Arches.Lower ? 0 : 1;
                        DMesh3Splitteable mesh2 = new DMesh3Splitteable((DMesh3)MakeHollow(mesh, pos, offset, h, extendCap, reduce, removeHoles), true);
                        var boxMesh2 = BoundsUtil.Bounds((IPointSet)mesh2);
                        var boxMesh1 = BoundsUtil.Bounds((IPointSet)mesh);
                        // The hollow result is kept only when its bounding-box diagonal is within
                        // 1 unit of the solid mesh's diagonal. For example, 80.3 against 80.9 is
                        // kept, while 80.3 against 45.0 falls back to the solid mesh. This stops a
                        // hollowing whose overall size changed a lot from reaching the file.
                        if (Math.Abs(boxMesh2.DiagonalLength - boxMesh1.DiagonalLength) < 1)
                            mesh = new DMesh3Splitteable((DMesh3)mesh2, true);
                    }
                    if (barType >= 0 )
                    {
                        if (barType == 0)
                        {
                            // createText3Dbase receives caseCode and returns the mesh that is
                            // written.
                            mesh = createText3Dbase(mesh, caseCode, textPosition, alignerToPrint.Arch);
                        }
                        else
                        {
                            // codeUsefull is handed only to
                            // ComputeGebissRequirementBaseForAligners, because AddQR3Dbase takes
                            // no code argument. This call therefore stays ahead of AddQR3Dbase for
                            // each aligner.
                            ComputeGebissRequirementBaseForAligners(codeUsefull, barType);
                            mesh = AddQR3Dbase(mesh, textPosition, alignerToPrint.Arch, moveMesh);
                        }
                    }
                    // The file name is the arch name, "Aligner_" and the unpadded step, for
                    // example "UpperAligner_3.stl" or "LowerAligner_12.stl". A file with the same
                    // name in _exportPath is written over.
                    string aligneroutPath = Path.Combine(this._exportPath, (alignerToPrint.Arch).ToString() + "Aligner_" + alignerToPrint.AlignerIndex + ".stl");
                    var writeResult = StandardMeshWriter.WriteMesh(aligneroutPath, mesh, wo);
                    // The loop stops at the first failed write, and files already written for
                    // earlier entries stay on disk.
                    if (writeResult.code != IOCode.Ok) throw new IOException(writeResult.message);
                }
                return true;
            }
            else
            {
                // RecordCompleteAligners runs once here, and then the call is repeated with the
                // same arguments so the export above runs.
                this.RecordCompleteAligners();
                return PrepareImpression(textPosition, impressionPosition, barType, makeHollow, addMark, offset, h, extendCap, reduce, removeHoles, moveMesh);
            }
        }

        #endregion

        #region Calculs de localisation et segmentation craniale

        /// <summary>
        /// Finds the orientation of the model from the upper base. It sets axis to the base's
        /// thinnest dimension and casts rays from two probe points to decide which side the teeth
        /// face. It fills the six *_pos signs, UpperToothPosition, LowerToothPosition and
        /// internal_width, and returns false when no probe gives a usable hit pattern.
        /// </summary>
        public bool GetMeshPosition()
        {
            // The base boxes are computed lazily, so the first call here may also run
            // ComputeBoxes.
            if (!BoxesComputed)
                BoxesComputed = ComputeBoxes();
            Vector3d intersection1 = new Vector3d();
            Vector3d intersection2 = new Vector3d();
            // All six signs start at 0. A sign the chosen case doesn't set stays 0, so callers can
            // tell that axis was not decided.
            this.xu_pos = 0; this.yu_pos = 0; this.zu_pos = 0;
            this.xl_pos = 0; this.yl_pos = 0; this.zl_pos = 0;
            bool success = true;
            // These eight lists are filled by FindAllIntersections through ref. The ones marked
            // "centre" get hits from the first probe point, and the others get hits from the
            // second probe point, whatever the axis.
            List<Vector3d> xdc = new List<Vector3d>();//inter x dents du centre
            List<Vector3d> xdpe = new List<Vector3d>();//inter x dents du bord
            List<Vector3d> ydpc = new List<Vector3d>();//inter y dents du centre
            List<Vector3d> ydpb = new List<Vector3d>();//inter y dents du bord

            List<Vector3d> xpd = new List<Vector3d>();//inter x pied du centre
            List<Vector3d> xpe = new List<Vector3d>();//inter x pied du bord
            List<Vector3d> ypc = new List<Vector3d>();//inter y pied du centre
            List<Vector3d> ypb = new List<Vector3d>();//inter y pied du bord

            // cas is set through ref by check_count, and the inner switches below read it to pick
            // the sign pattern.
            int cas = -1;
            /* Recherche de l'orientation du pied */
            // Nous aurons beosoin au moins de la largeur
            AxisAlignedBox3d uBaseBox = UpperBaseBox;
            // The thinnest extent of the upper base box chooses axis: Width (x) gives 0, Height
            // (y) gives 1, Depth (z) gives 2. For a box 60 × 25 × 50, MinDim is 25, which equals
            // Height, so axis becomes 1. When extents tie, the earlier test wins. axis is set here
            // even if the probing later fails.
            Vector3d o = uBaseBox.Center;
            if (uBaseBox.MinDim == uBaseBox.Width)/* Pied vertical suivant x */
            {
                axis = 0;
            }
            else if (uBaseBox.MinDim == uBaseBox.Height)/* Pied horizontal suivant x */
            {
                axis = 1;
            }
            else
            { /* Pied horizontal suivant z */
                axis = 2;
            }
            // Probes the first base when it is Upper, otherwise the second entry. At least two
            // bases must exist when the first one isn't Upper.
            Base basePiedsDentsCentre = this.Bases.First().Value.Arch == Arches.Upper ? this.Bases.First().Value : this.Bases.ElementAt(1).Value;
            DMesh3Splitteable o3d = basePiedsDentsCentre.Model;
            Vector3d o_x, xp, xd, xtb, yd, yd_b;
            int intb, inth, xt, yt;
            int xdb, x_b, yb, zt;
            switch (axis)
            {
                case 1:
                    // The two probe points sit 2 units inside the y faces and are shifted back by
                    // an eighth of the depth. For Height 30 and Depth 40, hy is 13 and dz is 5, so
                    // the probes are at y ±13 and z −5 from the box center.
                    double hy = uBaseBox.Height / 2 - 2;
                    double dz = uBaseBox.Depth / 8;
                    xp = new Vector3d(o.x, o.y + hy, o.z - dz);
                    o_x = new Vector3d(o.x, o.y - hy, o.z - dz);
                    xd = new Vector3d(xp.x + 1000, xp.y, xp.z);
                    xtb = new Vector3d(xp.x - 1000, xp.y, xp.z);
                    yd = new Vector3d(xp.x, xp.y, xp.z + 1000);
                    yd_b = new Vector3d(xp.x, xp.y, xp.z - 1000);
                    // From the first probe, rays of length 1000 run along +x, −x, +z and −z. Each
                    // call returns its hit count and adds the hit points to its list.
                    intb = MeshUtil.FindAllIntersections(o3d, xp, xd, ref xdc);
                    inth = MeshUtil.FindAllIntersections(o3d, xp, xtb, ref xdpe);
                    xt = MeshUtil.FindAllIntersections(o3d, xp, yd, ref ydpc);
                    yt = MeshUtil.FindAllIntersections(o3d, xp, yd_b, ref ydpb);

                    xd = new Vector3d(o_x.x + 1000, o_x.y, o_x.z);
                    xtb = new Vector3d(o_x.x - 1000, o_x.y, o_x.z);
                    yd = new Vector3d(o_x.x, o_x.y, o_x.z + 1000);
                    yd_b = new Vector3d(o_x.x, o_x.y, o_x.z - 1000);
                    xdb = MeshUtil.FindAllIntersections(o3d, o_x, xd, ref xpd);
                    x_b = MeshUtil.FindAllIntersections(o3d, o_x, xtb, ref xpe);
                    yb = MeshUtil.FindAllIntersections(o3d, o_x, yd, ref ypc);
                    zt = MeshUtil.FindAllIntersections(o3d, o_x, yd_b, ref ypb);
                    // check_count judges the four hit counts of one probe and sets cas. The block
                    // is entered when either probe passes, and the first probe is tried first.
                    if (check_count(intb, inth, xt, yt, ref cas) || check_count(xdb, x_b, yb, zt, ref cas))
                    {
                        // check_count runs again on the first probe to choose the branch. The
                        // switch below reads cas as left by the most recent check_count call.
                        if (check_count(intb, inth, xt, yt, ref cas))
                        {
                            UpperToothPosition = 2;
                            LowerToothPosition = 1;
                            switch (cas)
                            {
                                case 1:
                                    this.xu_pos = -1;
                                    this.xl_pos = -1;
                                    this.yu_pos = 1;
                                    this.yl_pos = -1;
                                    // Cases 1 and 2 measure the internal width between the hits of
                                    // the ±z rays. Cases 3 and 4 use the ±x rays.
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.xu_pos = 1;
                                    this.xl_pos = 1;
                                    this.yu_pos = 1;
                                    this.yl_pos = -1;
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.zu_pos = -1;
                                    this.zl_pos = -1;
                                    this.yu_pos = 1;
                                    this.yl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.zu_pos = 1;
                                    this.zl_pos = 1;
                                    this.yu_pos = 1;
                                    this.yl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                        else
                        {
                            // Only the second probe passed, so the tooth positions are swapped and
                            // the width comes from that probe's lists.
                            UpperToothPosition = 1;
                            LowerToothPosition = 2;
                            switch (cas)
                            {
                                case 1:
                                    this.xu_pos = -1;
                                    this.xl_pos = -1;
                                    this.yu_pos = -1;
                                    this.yl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.xu_pos = 1;
                                    this.xl_pos = 1;
                                    this.yu_pos = -1;
                                    this.yl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.zu_pos = -1;
                                    this.zl_pos = -1;
                                    this.yu_pos = -1;
                                    this.yl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.zu_pos = 1;
                                    this.zl_pos = 1;
                                    this.yu_pos = -1;
                                    this.yl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                        UpperToothPosition = 2;
                        LowerToothPosition = 1;
                        this.zu_pos = 1; this.zl_pos = 1;
                        this.yu_pos = 1; this.yl_pos = -1;
                    }
                    else
                    {
                        // When neither probe passes on this axis, fixed signs are used and the
                        // width falls back to the base box Width. success stays true, so axis 1
                        // never reports failure.
                        UpperToothPosition = 2;
                        LowerToothPosition = 1;
                        this.zu_pos = 1; this.zl_pos = 1;
                        this.yu_pos = 1; this.yl_pos = -1;
                        this.internal_width = UpperBaseBox.Width;
                        success = true;
                    }
                    break;
                case 0: /* On rayonne suivant l'axe z */
                    // This uses half the Width minus 2 as the offset along x, the side that
                    // selects this branch.
                    double h = (uBaseBox.Width / 2 - 2);
                    // The two probes sit at ±h along x. From each one, rays of length 1000 run
                    // along ±y and ±z.
                    Vector3d x_d = new Vector3d(o.x + h, o.y, o.z);
                    Vector3d xb = new Vector3d(o.x - h, o.y, o.z);
                    Vector3d yd_xd = new Vector3d(x_d.x, x_d.y + 1000, x_d.z);
                    Vector3d yb_xd = new Vector3d(x_d.x, x_d.y - 1000, x_d.z);
                    Vector3d zd = new Vector3d(x_d.x, x_d.y, x_d.z + 1000);
                    Vector3d zb = new Vector3d(x_d.x, x_d.y, x_d.z - 1000);
                    int int_xd = MeshUtil.FindAllIntersections(o3d, x_d, yd_xd, ref xdc);
                    int int_xb = MeshUtil.FindAllIntersections(o3d, x_d, yb_xd, ref xdpe);
                    int int_zd = MeshUtil.FindAllIntersections(o3d, x_d, zd, ref ydpc);
                    int int_zb = MeshUtil.FindAllIntersections(o3d, x_d, zb, ref ydpb);
                    Vector3d yd_xb = new Vector3d(xb.x, xb.y + 1000, xb.z);
                    Vector3d yb_xb = new Vector3d(xb.x, xb.y - 1000, xb.z);
                    zd = new Vector3d(xb.x, xb.y, xb.z + 1000);
                    zb = new Vector3d(xb.x, xb.y, xb.z - 1000);
                    int int_xd2 = MeshUtil.FindAllIntersections(o3d, xb, yd_xb, ref xpd);
                    int int_xb2 = MeshUtil.FindAllIntersections(o3d, xb, yb_xb, ref xpe);
                    int int_zd2 = MeshUtil.FindAllIntersections(o3d, xb, zd, ref ypc);
                    int int_zb2 = MeshUtil.FindAllIntersections(o3d, xb, zb, ref ypb);
                    // Same two-probe test as above. Here the first probe passing gives
                    // UpperToothPosition 1 and LowerToothPosition 2.
                    if (check_count(int_xd, int_xb, int_zd, int_zb, ref cas) || check_count(int_xd2, int_xb2, int_zd2, int_zb2, ref cas))
                    {
                        if (check_count(int_xd, int_xb, int_zd, int_zb, ref cas))
                        {
                            UpperToothPosition = 1;
                            LowerToothPosition = 2;
                            switch (cas)
                            {
                                case 1:
                                    this.yu_pos = -1;
                                    this.yl_pos = -1;
                                    this.xu_pos = 1;
                                    this.xl_pos = -1;
                                    // Cases 1 and 2 take the width from the ±z rays (ydpc/ydpb),
                                    // and cases 3 and 4 take it from the ±y rays (xdc/xdpe).
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.yu_pos = 1;
                                    this.yl_pos = 1;
                                    this.xu_pos = 1;
                                    this.xl_pos = -1;
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.zu_pos = -1;
                                    this.zl_pos = -1;
                                    this.xu_pos = 1;
                                    this.xl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.zu_pos = 1;
                                    this.zl_pos = 1;
                                    this.xu_pos = 1;
                                    this.xl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                        else
                        {
                            // Only the second probe, at −h, passed. The tooth positions and the x
                            // signs are the mirror of the branch above.
                            UpperToothPosition = 2;
                            LowerToothPosition = 1;
                            switch (cas)
                            {
                                case 1:
                                    this.yu_pos = -1;
                                    this.yl_pos = -1;
                                    this.xu_pos = -1;
                                    this.xl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.yu_pos = 1;
                                    this.yl_pos = 1;
                                    this.xu_pos = -1;
                                    this.xl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.zu_pos = -1;
                                    this.zl_pos = -1;
                                    this.xu_pos = -1;
                                    this.xl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.zu_pos = 1;
                                    this.zl_pos = 1;
                                    this.xu_pos = -1;
                                    this.xl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // On this axis, no usable probe means failure. The signs stay 0, and
                        // internal_width keeps whatever it held before.
                        success = false;
                    }
                    break;
                default:/* on rayonne suivant l'axe x */
                    // The probes sit 2 units inside the z faces. For Depth 40, longueur is 18, so
                    // they are at z ±18 from the center.
                    double longueur = uBaseBox.Depth / 2 - 2;
                    Vector3d x_d1 = new Vector3d(o.x, o.y, o.z + longueur);
                    Vector3d xb1 = new Vector3d(o.x, o.y, o.z - longueur);
                    // On this axis the rays are only 50 long, along ±x and ±y, rather than 1000.
                    Vector3d yd_xd1 = new Vector3d(x_d1.x + 50, x_d1.y, x_d1.z);
                    Vector3d yb_xd1 = new Vector3d(x_d1.x - 50, x_d1.y, x_d1.z);
                    Vector3d zd1 = new Vector3d(x_d1.x, x_d1.y + 50, x_d1.z);
                    Vector3d zb1 = new Vector3d(x_d1.x, x_d1.y - 50, x_d1.z);

                    int int_xd1 = MeshUtil.FindAllIntersections(o3d, x_d1, yd_xd1, ref xdc);
                    int int_xb1 = MeshUtil.FindAllIntersections(o3d, x_d1, yb_xd1, ref xdpe);
                    int int_zd1 = MeshUtil.FindAllIntersections(o3d, x_d1, zd1, ref ydpc);
                    int int_zb1 = MeshUtil.FindAllIntersections(o3d, x_d1, zb1, ref ydpb);

                    yd_xd1 = new Vector3d(xb1.x + 50, xb1.y, xb1.z);
                    yb_xd1 = new Vector3d(xb1.x - 50, xb1.y, xb1.z);
                    zd1 = new Vector3d(xb1.x, xb1.y + 50, xb1.z);
                    zb1 = new Vector3d(xb1.x, xb1.y - 50, xb1.z);

                    int int_xd2_1 = MeshUtil.FindAllIntersections(o3d, xb1, yd_xd1, ref xpd);
                    int int_xb2_1 = MeshUtil.FindAllIntersections(o3d, xb1, yb_xd1, ref xpe);
                    int int_zd2_1 = MeshUtil.FindAllIntersections(o3d, xb1, zd1, ref ypc);
                    int int_zb2_1 = MeshUtil.FindAllIntersections(o3d, xb1, zb1, ref ypb);
                    // Same decision as in the other axes. Here the z signs take the role that the
                    // y or x signs have elsewhere.
                    if (check_count(int_xd1, int_xb1, int_zd1, int_zb1, ref cas) || check_count(int_xd2_1, int_xb2_1, int_zd2_1, int_zb2_1, ref cas))
                    {
                        if (check_count(int_xd1, int_xb1, int_zd1, int_zb1, ref cas))
                        {
                            UpperToothPosition = 1;
                            LowerToothPosition = 2;
                            switch (cas)
                            {
                                case 1:
                                    this.xu_pos = -1;
                                    this.xl_pos = -1;
                                    this.zu_pos = 1;
                                    this.zl_pos = -1;
                                    // Cases 1 and 2 measure between the ±y ray hits, and cases 3
                                    // and 4 measure between the ±x ray hits.
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.xu_pos = 1;
                                    this.xl_pos = 1;
                                    this.zu_pos = 1;
                                    this.zl_pos = -1;
                                    this.internal_width = minimal_distance(ydpc, ydpb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.yu_pos = -1;
                                    this.yl_pos = -1;
                                    this.zu_pos = 1;
                                    this.zl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.yu_pos = 1;
                                    this.yl_pos = 1;
                                    this.zu_pos = 1;
                                    this.zl_pos = -1;
                                    this.internal_width = minimal_distance(xdc, xdpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                        else
                        {
                            UpperToothPosition = 2;
                            LowerToothPosition = 1;
                            switch (cas)
                            {
                                case 1:
                                    this.xu_pos = -1;
                                    this.xl_pos = -1;
                                    this.zu_pos = -1;
                                    this.zl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 2:
                                    this.xu_pos = 1;
                                    this.xl_pos = 1;
                                    this.zu_pos = -1;
                                    this.zl_pos = 1;
                                    this.internal_width = minimal_distance(ypc, ypb, ref intersection1, ref intersection2);
                                    break;
                                case 3:
                                    this.yu_pos = -1;
                                    this.yl_pos = -1;
                                    this.zu_pos = -1;
                                    this.zl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                                case 4:
                                    this.yu_pos = 1;
                                    this.yl_pos = 1;
                                    this.zu_pos = -1;
                                    this.zl_pos = 1;
                                    this.internal_width = minimal_distance(xpd, xpe, ref intersection1, ref intersection2);
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // On this axis too, no usable probe means failure, and internal_width is
                        // left untouched.
                        success = false;
                    }
                    break;
            }
            // Callers store this in PositionFounded. A false result still leaves axis set.
            return success;
        }

        /// <summary>
        /// Builds UpperSafetyBox and LowerSafetyBox from the base and teeth boxes. Along the thin
        /// axis, each box covers the base beyond its teeth. If the position can't be found, both
        /// boxes keep their previous values.
        /// </summary>
        public void ComputeSafetyBoxs()
        {
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            if (PositionFounded)
            {
                Vector3d uSbSexMin, uSbSexMax, lSbSexMin, lSbSexMax;
                switch (axis)
                {
                    // Thin axis y: the upper box runs in y from the top of the upper teeth to the
                    // top of the upper base. The lower box runs from the bottom of the lower base
                    // to the bottom of the lower teeth. x and z take the base extents.
                    case 1:
                        uSbSexMin = new Vector3d(UpperBaseBox.Min.x, UpperTeethBox.Max.y, UpperBaseBox.Min.z);
                        lSbSexMax = new Vector3d(LowerBaseBox.Max.x, LowerTeethBox.Min.y, LowerBaseBox.Max.z);
                        UpperSafetyBox = new AxisAlignedBox3d(uSbSexMin, UpperBaseBox.Max);
                        LowerSafetyBox = new AxisAlignedBox3d(LowerBaseBox.Min, lSbSexMax);
                        break;
                    // Thin axis z: the z range comes from the upper teeth box for both safety
                    // boxes, and the y bounds mix the lower and upper base boxes.
                    case 2:
                        uSbSexMin = new Vector3d(UpperBaseBox.Min.x, LowerBaseBox.Max.y, UpperTeethBox.Min.z);
                        lSbSexMax = new Vector3d(LowerBaseBox.Max.x, LowerBaseBox.Min.y, UpperTeethBox.Max.z);
                        UpperSafetyBox = new AxisAlignedBox3d(uSbSexMin, UpperBaseBox.Max);
                        LowerSafetyBox = new AxisAlignedBox3d(LowerBaseBox.Min, lSbSexMax);
                        break;
                    // Reached for axis 0. x comes from the upper teeth box, and each box is closed
                    // by its own base corner.
                    default:
                        uSbSexMin = new Vector3d(UpperTeethBox.Min.x, UpperBaseBox.Max.y, UpperBaseBox.Min.z);
                        lSbSexMax = new Vector3d(UpperTeethBox.Max.x, UpperBaseBox.Min.y, LowerBaseBox.Max.z);
                        UpperSafetyBox = new AxisAlignedBox3d(uSbSexMin, UpperBaseBox.Max);
                        LowerSafetyBox = new AxisAlignedBox3d(LowerBaseBox.Min, lSbSexMax);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the upper and lower cutting planes perpendicular to the thin axis. Each plane is
        /// moved a thickness into its safety box. Returns false only when the position wasn't found
        /// and axis is still −1, and the ref planes are left untouched in that case.
        /// </summary>
        public bool GetCutterPlanes(ref Plane3d upl, ref Plane3d lpl, double upperThickness = 1, double lowerThickness = -1)
        {
            // −1 means "not given". The lower thickness then becomes the upper one plus 0.5, so 1
            // becomes 1.5, and CutAligners' 2.5 becomes 3.0.
            if (lowerThickness == -1)
                lowerThickness = upperThickness + 0.5;
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            // This runs even when the position search failed, and then the safety boxes keep their
            // earlier values.
            ComputeSafetyBoxs();
            // Planes are still built when only axis is known, because GetMeshPosition sets axis
            // before it probes.
            if (PositionFounded || axis != -1)
            {
                Vector3d p, q, r;
                switch (this.axis)
                {
                    case 1:
                        // The three points vary x and z, so the plane is perpendicular to y. For
                        // UpperSafetyBox.Min.y = 10 and thickness 2.5, the upper plane sits at y =
                        // 12.5.
                        p = new Vector3d(UpperSafetyBox.Min.x, UpperSafetyBox.Min.y + upperThickness, UpperSafetyBox.Min.z);
                        q = new Vector3d(p.x + 0.5, p.y, p.z);
                        r = new Vector3d(p.x, p.y, p.z + 0.5);
                        upl = new Plane3d(p, q, r);
                        // The lower plane is measured down from the lower box's top. For Max.y =
                        // −8 and lowerThickness 3.0, it sits at y = −11.
                        p = new Vector3d(LowerSafetyBox.Max.x, LowerSafetyBox.Max.y - lowerThickness, LowerSafetyBox.Max.z);
                        q = new Vector3d(p.x + 0.5, p.y, p.z);
                        r = new Vector3d(p.x, p.y, p.z + 0.5);
                        lpl = new Plane3d(p, q, r);
                        break;
                    case 2:
                        // The points vary x and y, so the plane is perpendicular to z. The upper
                        // plane is raised from UpperSafetyBox.Min.z.
                        p = new Vector3d(UpperSafetyBox.Min.x, UpperSafetyBox.Min.y, UpperSafetyBox.Min.z + upperThickness);
                        q = new Vector3d(p.x + 0.5, p.y, p.z);
                        r = new Vector3d(p.x, p.y + 0.5, p.z);
                        upl = new Plane3d(p, q, r);
                        // The lower plane is measured from LowerSafetyBox.Min.z, not from its Max,
                        // and moved toward −z.
                        p = new Vector3d(LowerSafetyBox.Min.x, LowerSafetyBox.Min.y, LowerSafetyBox.Min.z - lowerThickness);
                        q = new Vector3d(p.x + 0.5, p.y, p.z);
                        r = new Vector3d(p.x, p.y + 0.5, p.z);
                        lpl = new Plane3d(p, q, r);
                        break;
                    default:
                        // Reached for axis 0. The points vary y and z, so the plane is
                        // perpendicular to x.
                        p = new Vector3d(UpperSafetyBox.Min.x + upperThickness, UpperSafetyBox.Min.y, UpperSafetyBox.Min.z);
                        q = new Vector3d(p.x, p.y + 0.5, p.z);
                        r = new Vector3d(p.x, p.y, p.z + 0.5);
                        upl = new Plane3d(p, q, r);
                        p = new Vector3d(LowerSafetyBox.Min.x - lowerThickness, LowerSafetyBox.Min.y, LowerSafetyBox.Min.z);
                        q = new Vector3d(p.x, p.y + 0.5, p.z);
                        r = new Vector3d(p.x, p.y, p.z + 0.5);
                        lpl = new Plane3d(p, q, r);
                        break;
                }
            }
            // Same condition as the guard above, so true means both ref planes were written.
            return PositionFounded || this.axis != -1;
        }
        /// <summary>
        /// Single-arch form of GetCutterPlanes. The upper plane goes `thickness` into
        /// UpperSafetyBox and the lower plane `thickness` out from LowerSafetyBox. There is no +0.5
        /// default here, and false means pl was left untouched.
        /// </summary>
        public bool GetCutterPlane(ref Plane3d pl, Arches arch, double thickness = 1)
        {
            if (!PositionFounded)
                PositionFounded = GetMeshPosition();
            ComputeSafetyBoxs();
            if (PositionFounded || axis != -1)
            {
                Vector3d p, q, r;

                switch (this.axis)
                {
                    case 1:
                        if (arch == Arches.Upper)
                        {
                            p = new Vector3d(UpperSafetyBox.Min.x, UpperSafetyBox.Min.y + thickness, UpperSafetyBox.Min.z);
                            q = new Vector3d(p.x + 0.5, p.y, p.z);
                            r = new Vector3d(p.x, p.y, p.z + 0.5);
                            pl = new Plane3d(p, q, r);
                        }
                        else
                        {
                            // Same y-level rule as the lower plane in GetCutterPlanes, using this
                            // method's single thickness.
                            p = new Vector3d(LowerSafetyBox.Max.x, LowerSafetyBox.Max.y - thickness, LowerSafetyBox.Max.z);
                            q = new Vector3d(p.x + 0.5, p.y, p.z);
                            r = new Vector3d(p.x, p.y, p.z + 0.5);
                            pl = new Plane3d(p, q, r);
                        }

                        break;
                    case 2:
                        if (arch == Arches.Upper)
                        {
                            p = new Vector3d(UpperSafetyBox.Min.x, UpperSafetyBox.Min.y, UpperSafetyBox.Min.z + thickness);
                            q = new Vector3d(p.x + 0.5, p.y, p.z);
                            r = new Vector3d(p.x, p.y + 0.5, p.z);
                            pl = new Plane3d(p, q, r);
                        }
                        else
                        {
                            // As in GetCutterPlanes, the lower plane for a thin z axis is measured
                            // from LowerSafetyBox.Min.z.
                            p = new Vector3d(LowerSafetyBox.Min.x, LowerSafetyBox.Min.y, LowerSafetyBox.Min.z - thickness);
                            q = new Vector3d(p.x + 0.5, p.y, p.z);
                            r = new Vector3d(p.x, p.y + 0.5, p.z);
                            pl = new Plane3d(p, q, r);
                        }

                        break;
                    default:
                        if (arch == Arches.Upper)
                        {
                            p = new Vector3d(UpperSafetyBox.Min.x + thickness, UpperSafetyBox.Min.y, UpperSafetyBox.Min.z);
                            q = new Vector3d(p.x, p.y + 0.5, p.z);
                            r = new Vector3d(p.x, p.y, p.z + 0.5);
                            pl = new Plane3d(p, q, r);
                        }
                        else
                        {
                            // For axis 0 the lower plane sits at LowerSafetyBox.Min.x minus
                            // thickness.
                            p = new Vector3d(LowerSafetyBox.Min.x - thickness, LowerSafetyBox.Min.y, LowerSafetyBox.Min.z);
                            q = new Vector3d(p.x, p.y + 0.5, p.z);
                            r = new Vector3d(p.x, p.y, p.z + 0.5);
                            pl = new Plane3d(p, q, r);
                        }

                        break;
                }
            }
            return PositionFounded || this.axis != -1;
        }

        /// <summary>
        /// Builds a plane through cutPoint, perpendicular to the thin axis. It neither finds the
        /// position nor checks it, so axis must already be set.
        /// </summary>
        public void GetCutterPlane(ref Plane3d pl, Vector3d cutPoint)
        {

            Vector3d p;
            Vector3d q;
            Vector3d r;

            // With axis still −1, the default branch gives a plane perpendicular to x.
            switch (this.axis)
            {
                case 1:
                    p = new Vector3d(cutPoint.x, cutPoint.y, cutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    pl = new Plane3d(p, q, r);
                    break;
                case 2:
                    p = new Vector3d(cutPoint.x, cutPoint.y, cutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y + 0.5, p.z);
                    pl = new Plane3d(p, q, r);
                    break;
                default:
                    p = new Vector3d(cutPoint.x, cutPoint.y, cutPoint.z);
                    q = new Vector3d(p.x, p.y + 0.5, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    pl = new Plane3d(p, q, r);
                    break;
            }

        }

        /// <summary>
        /// COntralatérale
        /// </summary>
        public void GetCutterPlanes(ref Plane3d upl, ref Plane3d lpl, Vector3d lcutPoint, Vector3d ucutPoint, double thickness = 0.8)
        {

            Vector3d p;
            Vector3d q;
            Vector3d r;

            // Same orientation rule as the single-point overload: each plane passes through its
            // own cut point, the upper one through ucutPoint and the lower one through lcutPoint.
            switch (this.axis)
            {
                case 1:
                    p = new Vector3d(ucutPoint.x, ucutPoint.y, ucutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    upl = new Plane3d(p, q, r);
                    p = new Vector3d(lcutPoint.x, lcutPoint.y, lcutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    lpl = new Plane3d(p, q, r);
                    break;
                case 2:
                    p = new Vector3d(ucutPoint.x, ucutPoint.y, ucutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y + 0.5, p.z);
                    upl = new Plane3d(p, q, r);
                    p = new Vector3d(lcutPoint.x, lcutPoint.y, lcutPoint.z);
                    q = new Vector3d(p.x + 0.5, p.y, p.z);
                    r = new Vector3d(p.x, p.y + 0.5, p.z);
                    lpl = new Plane3d(p, q, r);
                    break;
                default:
                    p = new Vector3d(ucutPoint.x, ucutPoint.y, ucutPoint.z);
                    q = new Vector3d(p.x, p.y + 0.5, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    upl = new Plane3d(p, q, r);
                    p = new Vector3d(lcutPoint.x, lcutPoint.y, lcutPoint.z);
                    q = new Vector3d(p.x, p.y + 0.5, p.z);
                    r = new Vector3d(p.x, p.y, p.z + 0.5);
                    lpl = new Plane3d(p, q, r);
                    break;
            }

        }

        /// <summary>
        /// Trims every mesh in BaseAligners once, using the cutting planes, and keeps the side
        /// chosen by the tooth positions. After the first success it returns true at once. Returns
        /// false when the position can't be found.
        /// </summary>
        public bool CutAligners()
        {
            if (!this.CuttedAlignersComputed)
            {
                if (!this.PositionFounded)
                    PositionFounded = GetMeshPosition();
                if (PositionFounded)
                {
                    Plane3d up_pl = new Plane3d();       /* Avec cette thickness on s'assure que les base ne vont pas couper la mesh1*/
                    Plane3d lp_pl = new Plane3d();

                    // The thicknesses 2.5 and −1 give an upper offset of 2.5 and a lower offset of
                    // 3.0. The return value isn't checked, since PositionFounded is already true
                    // here.
                    GetCutterPlanes(ref up_pl, ref lp_pl, 2.5, -1.0d);
                    for (int j = 0; j < this.BaseAligners.Count; j++)
                    {
                        // Even slots are lower aligners and odd slots are upper aligners, matching
                        // the index rule in PrepareImpression.
                        if (j % 2 == 0)
                        {
                            this.BaseAligners[j].CutByPlane(lp_pl, this.axis, true, false);
                            // ExtractMesh returns a new mesh that replaces the list entry, so
                            // PrepareImpression later reads the trimmed mesh.
                            this.BaseAligners[j] = this.BaseAligners[j].ExtractMesh(LowerToothPosition); 
                        }
                        else
                        {
                            this.BaseAligners[j].CutByPlane(up_pl, this.axis, true, false);
                            this.BaseAligners[j] = this.BaseAligners[j].ExtractMesh(UpperToothPosition); 
                        }
                    }
                    // The flag stops a second call from cutting meshes that were already trimmed.
                    this.CuttedAlignersComputed = true;
                    return true;
                }
                else
                {
                    this.CuttedAlignersComputed = false;
                    return false;
                }
            }
            else return true;
        }

        /// <summary>
        /// Computes both cutting planes and stores their points in LowerCuttedPoint and
        /// UpperCuttedPoint. It doesn't set CuttedBasesComputed itself.
        /// </summary>
        public bool ComputeCutterPlanes(ref Plane3d upperPlane, ref Plane3d lowerPlane, double upperThickness = 1, double lowerThickness = -1)
        {
            // Once CuttedBasesComputed is set, this returns true without writing the ref planes,
            // so callers keep whatever values they passed in.
            if (!this.CuttedBasesComputed)
            {
                if (!this.PositionFounded)
                    PositionFounded = GetMeshPosition();
                if (PositionFounded || axis != -1)
                {
                    bool computed = GetCutterPlanes(ref upperPlane, ref lowerPlane, upperThickness, lowerThickness);
                    if (computed)
                    {
                        // The stored points are the ones given to Plane3d, so they lie on the
                        // planes and keep the thickness offsets.
                        LowerCuttedPoint = lowerPlane.Point;
                        UpperCuttedPoint = upperPlane.Point;
                        return true;
                    }
                }
                // Reached when the position is unknown and axis is −1. The planes and stored
                // points are left unchanged.
                return false;
            }
            else
            {
                return true;
            }
        }

        #endregion
    }
}

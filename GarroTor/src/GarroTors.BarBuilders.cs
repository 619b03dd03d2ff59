using GarroLix.Modeling;
using GarroLix.Tools;
using geometry3Sharp.math;
using g3;
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Text3D;

namespace GarroTor
{
    /// <summary>
    /// Tag texts, fixture bars with their labels and bar placements that the application calls;
    /// each follows the sibling method named in its summary.
    /// </summary>
    public static partial class GarroTors
    {
        /// <summary>
        /// The tag text with the patient's name in front, as the view model builds it: with no name
        /// the plain tag; one word cut to maxNameLength; two or more words give the first initial
        /// plus the rest, as "john smith" gives "J.smith", cut the same way. "J.smith-U 12345-3".
        /// </summary>
        public static string GetTagText(string pretag, string patientName, int maxNameLength = 12)
        {
            if (string.IsNullOrWhiteSpace(patientName))
                return pretag;
            var name = patientName.Split(new[] { ' ' }, 2);
            var nameOfPatient = name.Length == 1 ? patientName : name[0].ToUpper().Substring(0, 1) + "." + name[1];
            if (nameOfPatient.Length > maxNameLength)
                nameOfPatient = nameOfPatient.Substring(0, maxNameLength);
            return nameOfPatient + "-" + pretag;
        }

        /// <summary>
        /// The gebiss bar with its label, built as MainModel builds GebissRequirement.
        /// </summary>
        public static DMesh3 ComputeGebissRequirementBaseForAligners(string text, int textType, bool centered = false)
        {
            return BarWithLabel(a => a.LoadDraraFenBar(), text, textType, centered);
        }

        /// <summary>
        /// The standard bar (the star variant when isStar) stretched along X to length when length
        /// is above 0, with its label.
        /// </summary>
        public static DMesh3 ComputeBarRequirementBaseForAligners(string text, int textType, bool centered, double length = 0, bool isStar = false)
        {
            return BarWithLabel(a => a.LoadStandardBar(isStar), text, textType, centered, length);
        }

        public static DMesh3 ComputeParaSolidAsArcadBaseForAligners(string text, int textType, bool centered, double length = 0)
        {
            return BarWithLabel(a => a.LoadParaSolidAsStandardBar(), text, textType, centered, length);
        }

        public static DMesh3 ComputeParaSolidBarForAligners(string text, int textType, bool centered = false)
        {
            return BarWithLabel(a => a.LoadParaSolidBar(), text, textType, centered);
        }

        public static DMesh3 ComputeIxsaVanBarForAligners(string text, int textType, bool centered = false)
        {
            return BarWithLabel(a => a.Load5XMBar(), text, textType, centered);
        }

        public static DMesh3 ComputeOrthoAutomationForAligners(string text, int textType)
        {
            return BarWithLabel(a => a.LoadOrthoAutomationBar(), text, textType, true);
        }

        /// <summary>
        /// The JalvoLor interface carries no label.
        /// </summary>
        public static DMesh3 ComputeJalvoLorBaseBarForAligners(Arches arch, bool centered = true)
        {
            return BarWithLabel(a => a.LoadJalvoLorBar(), null, 0, centered);
        }

        /// <summary>
        /// The MaxFlex base with three lines, laid out as addTextToSlotSelsaNo lays them.
        /// </summary>
        public static DMesh3 ComputeMaxFlexForAligners(string text1, string text2, string text3, double sizeText, double spacing, int textType)
        {
            return addTextToSlotSelsaNo(BarWithLabel(a => a.LoadMaxFlexBar(), null, 0, true), text1, text2, text3, spacing, sizeText, textType);
        }

        /// <summary>
        /// The LanreNor locator with one line, laid out as addTextToSlotMelrevia lays it.
        /// </summary>
        public static DMesh3 ComputeLanreNorAlignersBaseForAligners(string text, int textType, double textSize, double spacing, bool centered = false)
        {
            return addTextToSlotMelrevia(BarWithLabel(a => a.LoadLanreNorAlignersBar(), null, 0, centered), text, textSize, spacing, textType);
        }

        /// <summary>
        /// The Candid bar as addTextToSlotCandid labels it: the order id on the upper line, the arch
        /// letter (U for the upper arch, L for any other) and "00" on the lower row.
        /// </summary>
        public static DMesh3 ComputeCandidAlignersBaseForAligners(Arches arch, int caseid, int textType, double textSize, double spacing, bool centered = false)
        {
            return addTextToSlotCandid(BarWithLabel(a => a.LoadCandidBar(), null, 0, centered), TorviLio.Utils.GetOrderPublicId(caseid).ToString(),
                arch == Arches.Upper ? "U" : "L", "00", textSize, spacing, textType);
        }

        /// <summary>
        /// The Aliwell fixture set is the NewPridedor one.
        /// </summary>
        public static DMesh3 ComputeNewAliwellAlignersBaseForAligners(List<DMesh3> auxAlignersBar)
        {
            return ComputeNewPridedorAlignersBaseForAligners(auxAlignersBar);
        }

        public static DMesh3 addTextToSlotAliwell(DMesh3 slot, string text0, string text1, double sizeText, double spacing, int textType = 0)
        {
            return addTextToSlotPridedor(slot, text0, text1, sizeText, spacing, textType);
        }

        /// <summary>
        /// A copy of the loaded fixture (AutomationBar loaders read Library\*.stl; a missing file
        /// leaves no model and this throws) with the label appended as MainModel's gebiss bar has
        /// it: two lines of OCR-B lettering 8 high (textType 0) or a QR code 8.4 high (any other
        /// value), turned half a turn about Y and set against the bar's back face (its lowest z),
        /// its bottom 0.2 above the bar's middle in Y, centred on the bar in X or, when not
        /// centered, starting at its left end. No label for an empty text.
        /// </summary>
        private static DMesh3 BarWithLabel(Action<AutomationBar> load, string text, int textType, bool centered, double length = 0)
        {
            var auto = new AutomationBar();
            load(auto);
            var bar = new DMesh3(auto.Model, false, true, true, true);
            var box = BoundsUtil.Bounds(bar);
            if (length > 0)
                MeshTransforms.Scale(bar, new Vector3d(length / box.Width, 1, 1), box.Center);
            box = BoundsUtil.Bounds(bar);
            if (string.IsNullOrEmpty(text))
                return bar;

            DMesh3 label;
            if (textType == 0)
            {
                // The first line takes the extra character of an odd length: "ABCDE" gives "ABC"
                // over "DE".
                int half = (text.Length + 1) / 2;
                var gen = new SolidTextGenerator { Depth = 0.8, Size = 128 };
                gen.UseOCRBFontFamily();
                label = new DMesh3(true, false, false, false);
                var editor = new MeshEditor(label);
                foreach (var line in new[] { text.Substring(0, half), text.Substring(half) })
                {
                    if (line.Length == 0) continue;
                    gen.Text = line;
                    var lineMesh = gen.GetMesh();
                    var lb = BoundsUtil.Bounds(lineMesh);
                    // The first line goes its own height plus 0.8 above the second.
                    MeshTransforms.Translate(lineMesh, new Vector3d(-lb.Center.x, (label.VertexCount == 0 ? lb.Height + 0.8 : 0) - lb.Center.y, 0));
                    editor.AppendMesh(lineMesh, -1);
                }
                var b = BoundsUtil.Bounds(label);
                MeshTransforms.Scale(label, new Vector3d(8.0 / b.Height, 8.0 / b.Height, 1), b.Center);
            }
            else
            {
                var qr = new Qr3DBar(text, 2.0);
                qr.Generate3DQrCode();
                label = new DMesh3(qr.QrMesh, false, true, true, true);
                MeshTransforms.Scale(label, 8.4 / BoundsUtil.Bounds(label).Height);
            }
            var lbox = BoundsUtil.Bounds(label);
            MeshTransforms.Rotate(label, lbox.Center, new Quaterniond(Vector3d.AxisY, 180));
            lbox = BoundsUtil.Bounds(label);
            double x = centered ? box.Center.x : box.Min.x + lbox.Width / 2;
            MeshTransforms.Translate(label, new Vector3d(x - lbox.Center.x, box.Center.y + lbox.Height / 2 + 0.2 - lbox.Center.y, box.Min.z - lbox.Max.z));
            new MeshEditor(bar).AppendMesh(label, -1);
            return bar;
        }

        /// <summary>
        /// OrthoAutomation mount: placed as the NewPridedor bar, on the slot found on the jaw.
        /// </summary>
        public static bool moveOrthoAutomationToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            Vector3d center;
            double slanted_angle;
            bool slot = GetSTLSlotPosition(new GarroLix.Common.JawModel(model), 0.25, out center, out slanted_angle);
            transform = BarTransform(arch, new Vector3d(center.x + off_x, cut_point_y, center.z + off_z));
            return slot;
        }

        /// <summary>
        /// MaxFlex base: placed as the SelsaNo bar, on the jaw's centre with its top at the jaw's
        /// top. transform is replaced, whatever it held.
        /// </summary>
        public static bool moveMaxFlexBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, ref Matrix4f transform)
        {
            double extra_h = BoundsUtil.Bounds(model).Max.z - BoundsUtil.Bounds(bar).Max.y;
            transform = BarTransform(arch, new Vector3d(model.Center.x + off_x, cut_point_y, off_z + extra_h));
            return true;
        }

        /// <summary>
        /// ALSDental bar: placed as the LanreNor bar, its top y on the slot centre's z.
        /// </summary>
        public static bool moveALSDentalBarToAlignerPosition(DMesh3 model, DMesh3 bar, Arches arch, double off_x, double cut_point_y, double off_z, out Matrix4f transform)
        {
            Vector3d center;
            double slanted_angle;
            bool slot = GetSTLSlotPosition(new GarroLix.Common.JawModel(model), 0.25, out center, out slanted_angle);
            transform = BarTransform(arch, new Vector3d(center.x + off_x, cut_point_y, center.z + off_z - BoundsUtil.Bounds(bar).Max.y));
            return slot;
        }

        /// <summary>
        /// The bar placements' matrix: a quarter turn about X (-90° upper, +90° lower), the upper
        /// arch also half a turn about Y, then the move to pos.
        /// </summary>
        private static Matrix4f BarTransform(Arches arch, Vector3d pos)
        {
            bool upper = arch == Arches.Upper;
            return MatrixTransform.rotate((float)(upper ? -Math.PI / 2 : Math.PI / 2), Vector3f.AxisX)
                   * MatrixTransform.rotate((float)(upper ? Math.PI : 0), Vector3f.AxisY)
                   * MatrixTransform.translate(Matrix4f.Identity, (Vector3f)pos);
        }

        /// <summary>
        /// The first point where the ray from origin along direction (up to 1000 units) meets the
        /// tooth's model, as ComputeWidthInModel casts its rays; without a hit, point is origin and
        /// the result false.
        /// </summary>
        public static bool ComputeReferencePoint(GarroLix.MainModel data, string toothObjectId, Vector3d origin, Vector3d direction, out Vector3d point)
        {
            var hits = new List<Vector3d>();
            MeshUtil.FindAllIntersections(data.Teeth[toothObjectId].Model, origin, origin + direction.Normalized * 1000, ref hits);
            point = hits.Count > 0 ? hits[0] : origin;
            return hits.Count > 0;
        }

        /// <summary>
        /// Adds the edge i0-i1 to edges, or takes it out when it is already there, so after all
        /// triangles only the edges used once (the open boundary) remain.
        /// </summary>
        private static void AddPoint(int i0, int i1, Dictionary<long, Edge> edges, MeshGeometry3D mesh)
        {
            var edge = new Edge(i0, i1);
            long key = ((long)edge.PointID0 << 32) + edge.PointID1;
            if (!edges.Remove(key))
                edges.Add(key, edge);
        }

        /// <summary>
        /// Whether MeshPlaneCut caps with Triangle.NET (true) or with HelixToolkit's polygon fill.
        /// </summary>
        public static bool UseTriangleNetCap { get; set; } = true;

        private static bool UseTriangleDotNet()
        {
            return UseTriangleNetCap;
        }
    }
}

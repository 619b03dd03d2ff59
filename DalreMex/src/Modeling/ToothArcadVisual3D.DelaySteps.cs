/*
 * Places an aligner-number tag on a tooth's surface, keeps the tooth's DelaySteps list in step
 * with a WPF grid of text boxes and check boxes, and builds a pontic from the tooth's geometry.
 * AddTag casts a ray from the tooth centre along an inward or outward axis and takes the farthest
 * hit as the anchor. It then averages the triangle normals at the nearest mesh vertex and rotates
 * the tag to face along them. The delay-step methods find grid fields by names of the form Kind_N
 * and treat N as a 1-based index into DelaySteps. They therefore need the list and the grid rows
 * to stay the same length, with the grid's first row being a header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroLix.Models.DataStorage;
using TorviLio.App;
using TorviLio.Wpf;
using HelixToolkit.Wpf;
using DigitalRune.Geometry.Meshes;
using System.Xml.Serialization;
using DalreMex.Aligners;
using System.Xml.Linq;
using DalreMex.Extensions;
using DalreMex.Windows;
using GarroLix.Tools;
using DalreMex.Mathematics;
using g3;
using geometry3Sharp.math;

namespace DalreMex.Modeling
{
    #region Tooth part
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Builds and shows this tooth's tag only when it has none yet. The position flag picks
        /// between the Out and In axis directions, and the choice is swapped for right-quadrant
        /// teeth so both sides use the same facing.
        /// </summary>
        internal void AddTag(bool position)
        {

            if (TagVisual == null)
            {
                var box = CalculateBox(null, position);
                // Finds other teeth on the same arch that already carry a placed tag (TagTransform
                // neither null nor identity). The loop below strips those tags, so at most one
                // such tag stays on an arch.
                var tag = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch
                                                                                            && p.TagTransform != null
                                                                                            && p.TagTransform != Transform3D.Identity
                                                                                            && p.ObjectId != ObjectId);

                if (TagVisual == null && tag.Any())
                {
                    foreach (var item in tag)
                    {
                        // The manipulator and the visual are removed from the container and all
                        // three references are cleared, so the other tooth then counts as
                        // untagged.
                        if (item.MyContainer.Children.Contains(item.TagManipulator))
                            item.MyContainer.Children.Remove(item.TagManipulator);

                        if (item.MyContainer.Children.Contains(item.TagVisual))
                            item.MyContainer.Children.Remove(item.TagVisual);

                        item.TagVisual = null;
                        item.TagTransform = null;
                        item.TagManipulator = null;
                    }
                }

            string alignerNumber = GetAlignerNumber(MainViewModel.ModelStatus.GetSection(this, null), false).ToString();

            // With no aligner number for the current section there is nothing to show, and the
            // method stops before any tag visual is created.
            if(string.IsNullOrEmpty(alignerNumber))
                return;

            TagVisual =  MainViewModel.GetTag(alignerNumber);
            // Finds the model-manager entry whose ObjectId matches this visual. Its mesh is used
            // for the ray cast and the vertex-normal estimate below.
            var tooth = MainViewModel.MainModelManager.Teeth.FirstOrDefault(p=>p.Value.ObjectId == ObjectId);
            Point3D Center = box.GetCenter();
            g3.Vector3d position_p = new Vector3d(Center.X, Center.Y, Center.Z);
            Vector3D normal = new Vector3D();
            g3.Matrix4f rotate2 = g3.Matrix4f.Identity;
            MatrixTransform3D transform = new MatrixTransform3D();
            if (position)
            {
                normal = AxisToothVisual.GetOut();
                if (ToothQuadrant == Quadrant.Right)
                    normal = AxisToothVisual.GetIn();
            }
            else
            {
                normal = AxisToothVisual.GetIn();
                if (ToothQuadrant == Quadrant.Right)
                    normal = AxisToothVisual.GetOut();
            }

            transform = new MatrixTransform3D(new Matrix3D(GetAxisTransform3D().Value.M11, GetAxisTransform3D().Value.M12, GetAxisTransform3D().Value.M13, GetAxisTransform3D().Value.M14,
                                                           GetAxisTransform3D().Value.M21, GetAxisTransform3D().Value.M22, GetAxisTransform3D().Value.M23, GetAxisTransform3D().Value.M24,
                                                           GetAxisTransform3D().Value.M31, GetAxisTransform3D().Value.M32, GetAxisTransform3D().Value.M33, GetAxisTransform3D().Value.M34,
                                                           0, 0, 0, 1));

            // source is 20 units along the chosen axis from the centre and marks the end of the
            // ray. Inside is only 2 units along and is the reference point for choosing the
            // farthest hit.
            Vector3d source = position_p + 20 * new Vector3d(normal.X, normal.Y, normal.Z);
            Vector3d Inside = position_p + 2 * new Vector3d(normal.X, normal.Y, normal.Z);
            List<g3.Vector3d> intersections = new List<Vector3d>();
            int count = ((GarroLix.Modeling.ModelCommon)tooth.Value).Model.FindAllIntersections(position_p, source, ref intersections);
            // An even number of crossings means the ray start lies outside the closed mesh, by the
            // usual ray-parity rule. When that happens the ray is cast again from OriginalCenter
            // instead of the current box centre.
            if (count % 2 == 0)
            {
                position_p = new Vector3d(OriginalCenter.X, OriginalCenter.Y, OriginalCenter.Z);
                source = position_p + 20 * new Vector3d(normal.X, normal.Y, normal.Z);
                Inside = position_p + 2 * new Vector3d(normal.X, normal.Y, normal.Z);
                ((GarroLix.Modeling.ModelCommon)tooth.Value).Model.FindAllIntersections(position_p, source, ref intersections);
            }
            //point from original position direction is out from tooth
            g3.Vector3d far_point = new Vector3d();
            double max = double.MinValue;
            // Keeps the hit farthest from Inside, which is the exit point on the tooth surface in
            // the chosen direction. For example, hits at 3 and 7 units from Inside give the one at
            // 7. With no hits, far_point stays the zero vector.
            foreach (var i in intersections)
            {
                double disst = i.Distance(Inside);
                if (disst > max)
                {
                    max = disst;
                    far_point = i;
                }
            }
            // Builds an AABB tree over the tooth mesh so the vertex nearest to far_point can be
            // found. The search radius is unbounded, so a vertex is found whenever the mesh has
            // one.
            var tree = new DMeshAABBTree3(((GarroLix.Modeling.ModelCommon)tooth.Value).Model, true);
            var vertex_index = tree.FindNearestVertex(far_point, double.MaxValue);
            var inV = ((GarroLix.Modeling.ModelCommon)tooth.Value).Model.GetVertex((int)vertex_index);
            Vector3d n_sum = Vector3d.Zero;
            Vector3d vIndx_1 = new Vector3d();
            Vector3d vIndx_2 = new Vector3d();
            Vector3d vIndx_3 = new Vector3d();
            // Adds up the normals of every triangle that has the nearest vertex as a corner. The
            // match compares vertex positions, not indices. The sum serves as the surface
            // direction at the anchor.
            for (int i = 0; i < ((GarroLix.Modeling.ModelCommon)tooth.Value).Model.TriangleCount; i++)
            {
                ((GarroLix.Modeling.ModelCommon)tooth.Value).Model.GetTriVertices(i, ref vIndx_1, ref vIndx_2, ref vIndx_3);
                if (vIndx_1 == inV || vIndx_2 == inV || vIndx_3 == inV)
                    n_sum = n_sum + MathUtil.Normal(vIndx_1, vIndx_2, vIndx_3);
            }
            var iin1 = ParentTheModel.Arch == Arches.Upper?new Vector3D(0, 0, 1):new Vector3D(0, 0, 1);
            var soos_iin1 = new Vector3d(iin1.X, iin1.Y, iin1.Z);
            // dir is the angle between the summed normal and +Z, and cross_v is the axis
            // perpendicular to both. Rotating by -dir about that axis turns between the tag's +Z
            // and the surface normal.
            var dir = Math.Acos(n_sum.Normalized.Dot(soos_iin1.Normalized));
            var cross_v = n_sum.Normalized.Cross(soos_iin1.Normalized);
            cross_v.Normalize();
            var rotate = rotate2 = geometry3Sharp.math.MatrixTransform.rotate((float)(-dir), new Vector3f(cross_v.x, cross_v.y, cross_v.z));
            // Copies the g3 4x4 matrix element by element into a WPF Matrix3D, row for row, with
            // the fourth row included.
            transform = new MatrixTransform3D(new Matrix3D(rotate[0, 0], rotate[0, 1], rotate[0, 2], rotate[0, 3],
                                                           rotate[1, 0], rotate[1, 1], rotate[1, 2], rotate[1, 3],
                                                           rotate[2, 0], rotate[2, 1], rotate[2, 2], rotate[2, 3],
                                                           rotate[3, 0], rotate[3, 1], rotate[3, 2], rotate[3, 3]));

            TagVisual.Transform = TagVisual.Transform.CombineTransform(transform);

            // After the rotation, the tag is moved to the surface anchor. TagTransform then holds
            // this tooth-local placement, before the tooth's own final transform is added.
            TagVisual.Transform = TagVisual.Transform.CombineTransform(new TranslateTransform3D(new Vector3D(far_point.x, far_point.y, far_point.z)));
            TagTransform = TagVisual.Transform;

            // The tag goes into the container of the ToothArcadVisual3D whose ToothId matches the
            // tooth entry. First throws if no such visual exists.
            MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == tooth.Value.ToothId).First().MyContainer.Children.Add(TagVisual);

            // The shown transform is the stored local placement combined with the tooth's current
            // final transform, so the tag moves with the tooth.
            TagVisual.Transform = TagTransform.CombineTransform(GetFinalTransform3D());
            // A manipulator is added only in section 0, in edit mode, and only when the selected
            // tooth is this one.
            if (TagVisual != null && MainViewModel.ModelStatus.Section == 0 && MainWindow.edit_mode)
            {
                var selected = MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.IsSelected).FirstOrDefault();
                if (selected != null && selected.ToothId == ToothId)
                {
                    TagManipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1.15);
                    // Position and pivot are both set to the centre of the tag's bounds, so
                    // dragging and rotating act about the tag itself.
                    TagManipulator.Position = TagVisual.Content.Bounds.GetCenter();
                    TagManipulator.Pivot = TagVisual.Content.Bounds.GetCenter();
                    TagManipulator.TargetTransform = TagVisual.Transform;
                    TagManipulator.Bind(TagVisual);
                    // Once the tag has been dragged, the handler copies the tag's transform into
                    // TagTransform.
                    TagManipulator.Transform3DTransformed += TagManipulator_Transform3DTransformed;
                    MainViewModel.AllVisuals.OfType<ToothArcadVisual3D>().Where(p => p.ToothId == tooth.Value.ToothId).First().MyContainer.Children.Add(TagManipulator);
                }
            }
        }
        }
        /// <summary>
        /// Stores a clone of the visual's whole current transform, including what the manipulator
        /// applied. Later changes to the visual's transform object therefore do not change the
        /// stored value.
        /// </summary>
        public void TagManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {

            TagTransform = TagVisual.Transform.Clone();
        }
        /// <summary>
        /// Null, or identity, means this tooth has no placed tag. AddTag relies on this when it
        /// clears tags from other teeth.
        /// </summary>
        public Transform3D TagTransform { get; set; }
        public CombinedManipulator TagManipulator { get; set; }
        public List<Point> ToothNormalTexture { get; private set; }
        public Matrix3D CurrentTransformation { get; set; }

        public bool AttachmentOptionApplied { get; private set; }

        public List<Point3D> EdgePointsFirstHalf { get; private set; }
        public List<Point3D> EdgePointsSecondHalf { get; private set; }
        public double? OverridenIpr { get; set; }
        public string OverridenIprStartAt { get; set; }
        public string OverridenIprOriginalValue { get; set; }
        public List<CBCTRootRevision> MyRootRevisions { get; set; }

        internal RotationCenterOptions RotationCenter { get; set; }

        public Rect3D? BoxRect { get; set; }
        public Matrix3D? BoxRectTransform { get; private set; }
        public OBOJMeasurementData OBOJMeasurementData { get; set; }

        public string RealMaxPenetration { get; set; }

        public string RealPenetrationStartAt { get; set; }
        /// <summary>
        /// Rebuilds DelaySteps from the grid. Fields are named Kind_N with N starting at 1, and
        /// every row after the header is one step. Empty integer fields read as 0, and empty or
        /// "-" speeds read as 0.
        /// </summary>
        public void UpdateDelaySteps(System.Windows.Controls.Grid grid, bool status = true)
        {
            // The list is rebuilt from scratch. Steps that were not in the grid are dropped, and
            // every step gets new DelayStep objects.
            DelaySteps.Clear();

            var d = grid.Children.OfType<TextBox>();
            // For example, 3 step rows produce 3 steps, indexed 1 to 3 by field name.
            for (int i = 0; i < grid.RowDefinitions.Count - 1; i++)
                DelaySteps.Add(new DelayStep(this));


            // Each text box name is split on '_'. The prefix selects the field, and the suffix
            // minus one gives the list index. For example, DelaySpeedBL_2 writes SpeedBLValue of
            // DelaySteps[1].
            if (grid.RowDefinitions.Count > 1)
            {
                foreach (var result in grid.Children.OfType<TextBox>())
                {
                    var split = result.Name.Split('_');
                    if (split.Length == 0)
                        continue;
                    int delay_index = (int.Parse(split[1]));
                    switch (split[0])
                    {
                        case "DelayAligner":
                            DelaySteps[(int.Parse(split[1])) - 1].AlignerStart = int.Parse(result.Text != "" ? result.Text : "0");
                            break;
                        case "DelayValue":
                            DelaySteps[(int.Parse(split[1])) - 1].AlignerEnd = int.Parse(result.Text != "" ? result.Text : "0");
                            break;
                        case "DelaySpeedMD":
                            var txt = result.Text;
                            // Adds the missing digit to half-typed decimals before parsing. For
                            // example, ".5" becomes "0.5" and "3." becomes "3.0". A lone "-" is
                            // read as 0.
                            if (result.Text.StartsWith("."))
                                txt = "0" + txt;
                            else if (result.Text.EndsWith("."))
                                txt = txt + "0";
                            DelaySteps[(int.Parse(split[1])) - 1].SpeedMDValue = float.Parse(txt != "" && txt != "-" ? txt : "0");

                            break;
                        case "DelaySpeedBL":
                            var txt1 = result.Text;
                            if (result.Text.StartsWith("."))
                                txt1 = "0" + txt1;
                            else if (result.Text.EndsWith("."))
                                txt1 = txt1 + "0";
                            DelaySteps[(int.Parse(split[1])) - 1].SpeedBLValue = float.Parse(txt1 != "" && txt1 != "-" ? txt1 : "0");
                            break;
                    }
                }
            }
            if (grid.RowDefinitions.Count > 1)
            {
                var d1 = grid.Children.OfType<System.Windows.Controls.CheckBox>();
                if (grid.RowDefinitions.Count > 1)
                {
                    // Check boxes are read after the text boxes, and DelayStatus_N sets the active
                    // flag of step N.
                    foreach (var result in grid.Children.OfType<System.Windows.Controls.CheckBox>())
                    {
                        var split = result.Name.Split('_');
                        if (split.Length == 0)
                            continue;
                        int delay_index = (int.Parse(split[1]));
                        switch (split[0])
                        {
                            case "DelayStatus":
                                DelaySteps[(int.Parse(split[1])) - 1].isActive = result.IsChecked.Value;
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Appends one step and fills it only from the fields of the last grid row (N =
        /// RowDefinitions.Count - 1). Empty aligner fields default to 1 here rather than 0.
        /// </summary>
        public void AddDelayStep(System.Windows.Controls.Grid grid, bool status = true)
        {
            var d = grid.Children.OfType<TextBox>();
            // count is the number of step rows, which is the grid's rows minus the header. It is
            // also the 1-based index of the newly added step, so the list needs count - 1 entries
            // before the call.
            var count = grid.RowDefinitions.Count - 1;
            DelaySteps.Add(new DelayStep(this));

            if (grid.RowDefinitions.Count > 1)
            {
                foreach (var result in grid.Children.OfType<TextBox>())
                {
                    var split = result.Name.Split('_');
                    if (split.Length == 0)
                        continue;
                    int delay_index = (int.Parse(split[1]));
                    // For example, three step rows give count 3, so only the _3 fields are read
                    // into DelaySteps[2].
                    if (delay_index != count)
                        continue;
                    switch (split[0])
                    {
                        case "DelayAligner":
                            DelaySteps[(int.Parse(split[1])) - 1].AlignerStart = int.Parse(result.Text != "" ? result.Text : "1");
                            break;
                        case "DelayValue":
                            // The fallback text here has a trailing space; int.Parse accepts
                            // surrounding white space, so an empty field still reads as 1.
                            DelaySteps[(int.Parse(split[1])) - 1].AlignerEnd = int.Parse(result.Text != "" ? result.Text : "1 ");
                            break;
                        case "DelaySpeedMD":

                            var txt = result.Text;
                            if (result.Text.StartsWith("."))
                                txt = "0" + txt;
                            else if (result.Text.EndsWith("."))
                                txt = txt + "0";
                            DelaySteps[(int.Parse(split[1])) - 1].SpeedMDValue = float.Parse(txt != "" && txt != "-" ? txt : "0");

                            break;
                        case "DelaySpeedBL":
                            var txt1 = result.Text;
                            if (result.Text.StartsWith("."))
                                txt1 = "0" + txt1;
                            else if (result.Text.EndsWith("."))
                                txt1 = txt1 + "0";
                            DelaySteps[(int.Parse(split[1])) - 1].SpeedBLValue = float.Parse(txt1 != "" && txt1 != "-" ? txt1 : "0");
                            break;
                    }
                }
            }
            if (grid.RowDefinitions.Count > 1)
            {
                var d1 = grid.Children.OfType<System.Windows.Controls.CheckBox>();
                if (grid.RowDefinitions.Count > 1)
                {
                    // Unlike the text boxes, check boxes are not limited to the last row. Every
                    // DelayStatus_N refreshes the active flag of its step.
                    foreach (var result in grid.Children.OfType<System.Windows.Controls.CheckBox>())
                    {
                        var split = result.Name.Split('_');
                        if (split.Length == 0)
                            continue;
                        int delay_index = (int.Parse(split[1]));
                        switch (split[0])
                        {
                            case "DelayStatus":
                                DelaySteps[(int.Parse(split[1])) - 1].isActive = result.IsChecked.Value;
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Drops the last step and returns whether it was active. It returns false when the list is
        /// already empty.
        /// </summary>
        public bool removeDelayStep()
        {
            bool status = false;
            if (DelaySteps.Count > 0)
            {
                status = DelaySteps[DelaySteps.Count - 1].isActive;
                DelaySteps.RemoveAt(DelaySteps.Count - 1);
            }
            return status;
        }

        /// <summary>
        /// Refreshes one step, index being 1-based, from its aligner, delay-value and MD-speed
        /// fields. SpeedBLValue is not among the names matched here and keeps its value.
        /// </summary>
        public bool UpdateDelayStep(System.Windows.Controls.Grid grid, int index, bool update_status = false)
        {
            bool status = false;
            var d = grid.Children.OfType<TextBox>();
            if (grid.RowDefinitions.Count > 1)
            {
                var alignerStart = "DelayAligner_" + index.ToString();
                var delayValue = "DelayValue_" + index.ToString();
                var speedMD = "DelaySpeedMD_" + index.ToString();
                foreach (var result in grid.Children.OfType<TextBox>())
                {
                    var name = result.Name;
                    if (alignerStart == name)
                    {
                        DelaySteps[index - 1].AlignerStart = int.Parse(result.Text != "" ? result.Text : "0");
                    }
                    if (delayValue == name)
                    {
                        DelaySteps[index - 1].AlignerEnd = int.Parse(result.Text != "" ? result.Text : "0");
                    }
                    if (speedMD == name)
                    {
                        var txt = result.Text;
                        if (result.Text.StartsWith("."))
                            txt = "0" + txt;
                        else if (result.Text.EndsWith("."))
                            txt = txt + "0";
                        DelaySteps[index - 1].SpeedMDValue = float.Parse(txt != "" && txt != "-" ? txt : "0");
                    }
                }
                // When update_status is set, the step's earlier active flag is returned and both
                // the step and its check box are set to inactive. Otherwise the method returns
                // false.
                if (update_status)
                {
                    var d1 = grid.Children.OfType<System.Windows.Controls.CheckBox>();
                    var delayStatus = "DelayStatus_" + index.ToString();
                    if (grid.RowDefinitions.Count > 1)
                    {
                        foreach (var result in grid.Children.OfType<System.Windows.Controls.CheckBox>())
                        {
                            var name = result.Name;
                            if (delayStatus == name)
                            {
                                status = DelaySteps[index - 1].isActive;
                                DelaySteps[index - 1].isActive = false;
                                result.IsChecked = false;
                            }
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Copies the checked state of DelayStatus_index into step index - 1, so index must be
        /// between 1 and DelaySteps.Count.
        /// </summary>
        public void UpdateStatusDelayStep(System.Windows.Controls.Grid grid, int index)
        {
            var d = grid.Children.OfType<TextBox>();
            if (grid.RowDefinitions.Count > 1)
            {
                var d1 = grid.Children.OfType<System.Windows.Controls.CheckBox>();
                var delayStatus = "DelayStatus_" + index.ToString();
                if (grid.RowDefinitions.Count > 1)
                {
                    foreach (var result in grid.Children.OfType<System.Windows.Controls.CheckBox>())
                    {
                        var name = result.Name;
                        if (delayStatus == name)
                        {
                            DelaySteps[index - 1].isActive = result.IsChecked.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps this tooth's mesh geometry in a new model that uses the tooth material on both
        /// faces, and builds a pontic visual in the same container from it. Content must be a
        /// GeometryModel3D, or the cast throws.
        /// </summary>
        public PonticVsiVisual CreatePontic(bool mirror = true, bool showOptions = true)
        {
            var pontic = new Model3DGroup();
            var geometry = new GeometryModel3D
            {
                Geometry = ((GeometryModel3D)Content).Geometry,
                Material = MainViewModel.ToothMaterial,
                BackMaterial = MainViewModel.ToothMaterial,

            };
            pontic.Children.Add(geometry);
            var parent = new PonticVsiVisual(null, this, MainWindow.ViewPort1, MyContainer, pontic);
            if (mirror)
                parent.Mirror();
            // Selection moves from the tooth to the new pontic before it is shown.
            // UpdateManipulator runs afterwards, so the tooth's manipulator matches its new
            // unselected state.
            IsSelected = false;
            parent.IsSelected = true;
            parent.Show();
            if (showOptions)
                parent.ShowOptions();
            UpdateManipulator();
            return parent;
        }

    }
    #endregion
}

/*
 * Manages the per-tooth editing aids: grading planned movements against threshold bands, building
 * a distance-based texture, refreshing the selected-tooth status panel, looking up a cached
 * occlusogram, showing and removing the tooth-axis visual, and building the move and rotate
 * handles. UpdateManipulator is the entry point for the handles; it checks
 * ShouldManipulatorBeOnScreen and then builds three translate and two rotate handles. Each handle
 * is created once, then re-sized, re-placed and re-targeted on every call. The handles share
 * MyContainer.Children with AxisToothVisual and read its transforms, so ShowToothAxis must have
 * set AxisToothVisual before any handle is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using GarroLix;
using GarroLix.Tools;

using DalreMex.Tools.Moves;
using DalreMex.Extensions;
using TorviLio;
using DalreMex.Aligners;
using System.Windows;
using HelixToolkit.Wpf;
using GarroTor.Portals;
using Newtonsoft.Json;

namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D, IWireScrollable, ISuperImposable, ICloudSaveable
    {
        public Point3D? IncisalPoint { get; set; }
        /// <summary>
        /// Set by ShowToothAxis and cleared by RemoveToothAxis. The manipulator builders read its
        /// OriginalTransform3D and GetFinalTransform3D, so it must be non-null while they run.
        /// </summary>
        public AxisToothGalronexVisual3D AxisToothVisual { get; set; }

        #region Thresholding
        /// <summary>
        /// Gets the thresholdvalue and action from action and tooth movements
        /// </summary>
        /// <param name="action"></param>
        /// <param name="toothMovements"></param>
        /// <returns></returns>
        private Tuple<ThreholdValue, ThresholdAction> GetThresholdForAction(ThresholdAction action, ToothMovementData toothMovements)
        {
            // Each action name pairs one movement axis with one direction. When the movement's
            // direction suffix is the opposite one, the action does not apply and the result is
            // Normal with a null action. Otherwise the movement magnitude is graded against the
            // action's three bounds. For example, "Extrude" with an IntrudeExtrude ending in "I"
            // yields Normal and null. Unknown names go to the default case and also yield Normal
            // and null.
            switch (action.Name)
            {
                case "Extrude":
                    // Extrude and Intrude both grade IntrudeExtrudeValue. Only the direction
                    // suffix decides which of the two applies.
                    if (toothMovements.IntrudeExtrude.EndsWith("I"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.IntrudeExtrudeValue, action.Value1, action.Value2, action.Value3), action);
                case "Intrude":
                    if (toothMovements.IntrudeExtrude.EndsWith("E"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.IntrudeExtrudeValue, action.Value1, action.Value2, action.Value3), action);
                case "AngulationMesial":
                    // Mesial and distal angulation share AngulationValue. A "D" suffix rules out
                    // the mesial action, and an "M" suffix rules out the distal one.
                    if (toothMovements.Angulation.EndsWith("D"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.AngulationValue, action.Value1, action.Value2, action.Value3), action);
                case "AngulationDistal":
                    if (toothMovements.Angulation.EndsWith("M"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.AngulationValue, action.Value1, action.Value2, action.Value3), action);
                case "RotateMesial":
                    if (toothMovements.Rotation.EndsWith("D"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.RotationValue, action.Value1, action.Value2, action.Value3), action);
                case "RotateDistal":
                    if (toothMovements.Rotation.EndsWith("M"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.RotationValue, action.Value1, action.Value2, action.Value3), action);
                case "InclinationBuccal":
                    // Torque uses "L" and "B" suffixes to tell the lingual and buccal inclination
                    // actions apart. Both grade TorqueValue.
                    if (toothMovements.Torque.EndsWith("L"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TorqueValue, action.Value1, action.Value2, action.Value3), action);
                case "InclinationLingual":
                    if (toothMovements.Torque.EndsWith("B"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TorqueValue, action.Value1, action.Value2, action.Value3), action);
                case "TranslationBuccal":
                    // In/out translation marks outward with "O" and inward with "I". The "I"
                    // suffix is also the intrusion marker in the IntrudeExtrude string.
                    if (toothMovements.TranslationInOut.EndsWith("O"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TranslationInOutValue, action.Value1, action.Value2, action.Value3), action);
                case "TranslationLingual":
                    if (toothMovements.TranslationInOut.EndsWith("I"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TranslationInOutValue, action.Value1, action.Value2, action.Value3), action);
                case "TranslationMesial":
                    if (toothMovements.TranslationMesialDistal.EndsWith("D"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TranslationMesialDistalValue, action.Value1, action.Value2, action.Value3), action);
                case "TranslationDistal":
                    if (toothMovements.TranslationMesialDistal.EndsWith("M"))
                        return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
                    return new Tuple<ThreholdValue, ThresholdAction>(GetThreshold(toothMovements.TranslationMesialDistalValue, action.Value1, action.Value2, action.Value3), action);
                default:
                    return new Tuple<ThreholdValue, ThresholdAction>(ThreholdValue.Normal, null);
            }
        }

        /// <summary>
        /// Gets threshold value from value ranges
        /// </summary>
        /// <param name="thresholdValue"></param>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <param name="value3"></param>
        /// <returns></returns>
        private ThreholdValue GetThreshold(double thresholdValue, double value1, double value2, double value3)
        {
            // Bounds are tested from highest to lowest, so the first bound exceeded decides the
            // band; this assumes value1 <= value2 <= value3. With bounds 1, 2 and 3, a value of
            // 2.5 is Medium. A value of exactly 2.0 is only Low, because the comparisons are
            // strict.
            if (thresholdValue > value3)
                return ThreholdValue.High;
            if (thresholdValue > value2)
                return ThreholdValue.Medium;
            if (thresholdValue > value1)
                return ThreholdValue.Low;
            // Values at or below value1, including zero and negatives, are Normal.
            return ThreholdValue.Normal;
        }


        #endregion
        public void DrawTexture()
        {
            // Generation needs a tooth id and edge points. It also needs a texture-coordinate
            // collection that exists and is still empty, so a geometry is textured at most once
            // until its coordinates are cleared.
            if (ToothId == null || EdgePoints == null) return;
            if (Geometry == null || Geometry.TextureCoordinates == null || Geometry.TextureCoordinates.Count > 0) return;
            // A global switch can turn off all texture generation.
            if (!MainWindow.GenerateTextures) return;
            GalronexLog.Instance.Log($"Generating Texture for Tooth ID: {ToothId}", LoggingLevel.DEBUG);
            var trasnform = GetFinalTransform3D().Clone();
            if (Geometry.TextureCoordinates.Count == 0)
            {
                PointCollection textureCoordinates = new PointCollection();
                for (int i = 0; i < Geometry.Positions.Count; i++)
                {
                    // The distance starts capped at 100. A vertex farther than 100 from every edge
                    // point, or any vertex when EdgePoints is empty, gets 100.
                    var distanceToClosestEdgePoint = 100.0000;
                    var point = Geometry.Positions[i];
                    // This is a linear scan, so the cost is the vertex count times the edge-point
                    // count.
                    foreach (var ePoint in EdgePoints)
                    {
                        var distance = point.DistanceTo(ePoint);
                        if (distance < distanceToClosestEdgePoint)
                        {
                            distanceToClosestEdgePoint = distance;
                        }
                    }
                    
                    // The nearest-edge distance becomes the U coordinate through
                    // GetToothTextureColor, with V fixed at 0, so the colour is looked up along a
                    // one-dimensional strip. Coordinates are added in position order, so entry i
                    // belongs to vertex i.
                    textureCoordinates.Add(new System.Windows.Point(distanceToClosestEdgePoint.GetToothTextureColor(), 0));
                }

                Geometry.TextureCoordinates = textureCoordinates;
            }
        }

        public void UpdateStatus()
        {            
            // Only the selected tooth writes to the panel. Nothing is hidden here when the tooth
            // is not selected.
            if (IsSelected)
            {
                MainWindow.SelectedToothTb.Visibility = System.Windows.Visibility.Visible;
                MainWindow.SelectedToothTextTb.Visibility = System.Windows.Visibility.Visible;
                MainWindow.SelectedToothTb.Text = ToothId;
                if (CurrentAligner != null)
                {
                    MainWindow.SelectedToothSpeedTb.Visibility = System.Windows.Visibility.Visible;
                    // The three speeds come from the aligner of the current section and are
                    // formatted to two decimals.
                    MainWindow.SelectedToothSpeedTb.Text = $"Selected Tooth Speed: {CurrentAligner.Speed.ToString("0.00")}";
                    MainWindow.SelectedToothTranslationSpeedTb.Text = $"Translation Speed: {CurrentAligner.TranslationSpeed.ToString("0.00")}";
                    MainWindow.SelectedToothRotationSpeedTb.Text = $"Rotation/Angulation/Torque Speed: {CurrentAligner.AngulationRotationSpeed.ToString("0.00")}";
                    // The last aligner is keyed by the highest slider tick, cast to int. The
                    // last-speed line is shown only when this tooth has an aligner at that
                    // section.
                    if (Aligners.ContainsKey((int)MainWindow.SectionsSlider.Ticks.Max()))
                    {
                        MainWindow.SelectedToothLastAlignerSpeedTb.Visibility = System.Windows.Visibility.Visible;
                        MainWindow.SelectedToothLastAlignerSpeedTb.Text = $"Selected Tooth Last Speed: {Aligners[(int)MainWindow.SectionsSlider.Ticks.Max()].Speed.ToString("0.00")}";
                    }
                }
                MainViewModel.UpdateAlignerStatus(true);
            }
        }
        public PointCollection GetExistingOcclussogram(IEnumerable<ToothGalronexVisual3D> intersections)
        {
            // Stored intersections are matched by exact matrix equality, so any difference in
            // container or tooth transform, however small, misses the cache and returns an empty
            // collection.
            var transform = MyContainer.Transform.CombineTransform(Transform);
            //Find exact intersection
            foreach (var intersection in Intersections.Where(p => p.Transform3D.Value == transform.Value))
            {
                // A cached entry is used only when every opposing visual it recorded is present in
                // the given set at the same combined transform. Extra visuals in the argument do
                // not disqualify it, and the first entry that matches wins.
                if (CompareIntersectionsGroup(intersection.OpositVisualTransformation, intersections))
                {
                    return intersection.TextureCoordinates;
                }
            }

            return new PointCollection();
        }

        private static bool CompareIntersectionsGroup(IEnumerable<VisualTransformation> opositVisualTransformation, IEnumerable<GalronexVisual3D> intersections)
        {
            // Each recorded opposing visual must be found as the same object with an identical
            // container-plus-own transform matrix. The first miss returns false, and an empty
            // recorded list returns true.
            foreach (var opo in opositVisualTransformation)
            {
                var intersection = intersections.FirstOrDefault(p => Equals(p, opo.GalronexVisual3D) && p.MyContainer.Transform.CombineTransform(p.Transform).Value == opo.Transform3D.Value);
                if (intersection == null) return false;
            }
            return true;
        }
        public void ShowToothAxis()
        {
            // An existing axis visual is torn down first, so repeated calls replace it rather than
            // stack a second one.
            if (AxisToothVisual != null) RemoveToothAxis();
            var mb = new MeshBuilder();
            var direction = new Vector3D(0, -1, 0);
            // The axis visual is built against a clone of the parent model, and that clone's Arch
            // picks the direction.
            var parentModel = (TheModel)ParentTheModel.Clone();
            if (parentModel.Arch == Arches.Upper) { direction = new Vector3D(0, 1, 0); }
            // The axis visual receives this tooth and its Center, which tie it to this tooth's
            // position.
            AxisToothVisual = new AxisToothGalronexVisual3D(Index, parentModel, GalronexViewPort, mb.ToModelVisual3D(HelixToolkit.Wpf.Materials.ToothNormal).Content, this, Center);
            parentModel.Models.Childrens.Add(new Model { Visual3D = AxisToothVisual });
            // The container add is skipped when the viewport already lists the visual, which
            // avoids adding it twice.
            if (!GalronexViewPort.GalronexScreenVisuals().Contains(AxisToothVisual))
            {
                MyContainer.Children.Add(AxisToothVisual);
            }
            // The final transform is applied after the visual joins the container.
            AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();
        }

        public void RemoveToothAxis()
        {
            // The handle and the axis visual are taken off screen before the model entry is
            // removed. AxisToothVisual must be non-null here, because its ParentTheModel is read
            // directly.
            HideToothAxis();
            HideToothAxisManipulator();
            // Disposal happens only when the visual is registered in its parent model's children.
            // The field is cleared in either case.
            if (AxisToothVisual.ParentTheModel.Models.Childrens.Any(p => Equals(p.Visual3D, AxisToothVisual)))
            {
                var model = AxisToothVisual.ParentTheModel.Models.Childrens.First(p => Equals(p.Visual3D, AxisToothVisual));
                AxisToothVisual.ParentTheModel.Models.Childrens.Remove(model);
                if (MyContainer.Children.Contains(AxisToothVisual))
                {
                    MyContainer.Children.Remove(AxisToothVisual);
                }
                AxisToothVisual.Dispose();
            }
            AxisToothVisual = null;
        }

        public void HideToothAxisManipulator()
        {
            // Nothing happens when there is no axis visual or its manipulator is not in the
            // container. AxisVisualBox is shown again only when a manipulator was actually
            // removed.
            if (AxisToothVisual != null && MyContainer.Children.Contains(AxisToothVisual.Manipulator))
            {
                MyContainer.Children.Remove(AxisToothVisual.Manipulator);
                if (AxisVisualBox != null) AxisVisualBox.Show();
            }
        }

        public void HideToothAxis()
        {
            // The manipulator is removed before the axis visual, matching the order used in
            // RemoveToothAxis.
            HideToothAxisManipulator();
            if (AxisToothVisual != null && MyContainer.Children.Contains(AxisToothVisual))
            {
                MyContainer.Children.Remove(AxisToothVisual);
            }
        }

        public override void galronexViewPort_AllDeselected(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The base handler runs first. The steps after it restore the box and symmetry,
            // re-check the handle gate, refresh the movement tables, and collapse the three-view
            // grid and the objectives table.
            base.galronexViewPort_AllDeselected(sender, e);
            HideToothAxisManipulator();

            if (AxisVisualBox != null) AxisVisualBox.Show();
            ShowSymetry();
            UpdateManipulator();
            UpdateTableOfMovements();
            UpdateBarTableOfMovementsSelectedStatus();
            Hide3Views();
            MainWindow.ToothObjectivesTableBorder.Visibility = System.Windows.Visibility.Collapsed;
        }

        public void Hide3Views()
        {
            MainWindow.ThreeViewsGrid.Visibility = System.Windows.Visibility.Collapsed;
        }

        public bool ShouldManipulatorBeOnScreen
        {
            get
            {
                // Every condition must hold: the axis view is off, a section after zero is active,
                // aligner editing and movements are allowed, and the tooth is on screen and
                // selected. The tooth also needs an aligner for that section that is either set up
                // or has an objective. The && chain stops early, so ContainsKey protects the
                // dictionary reads that follow it.
                return !GalronexViewPort.ShowToothAxis &&
                        MainViewModel.ModelStatus.Section > 0 &&
                        MainWindow.Aligner &&
                        MainWindow.CanMakeMovements &&
                        OnScreen &&
                        IsSelected &&
                        Aligners.ContainsKey(MainViewModel.ModelStatus.Section) &&
                        (Aligners[MainViewModel.ModelStatus.Section].IsSetup ||
                        Aligners[MainViewModel.ModelStatus.Section].Objective != null);
            }
        }
        public void UpdateManipulator()
        {
            // When the gate fails, all handles are removed, so the same call both shows and hides
            // them.
            if (!ShouldManipulatorBeOnScreen)
            {
                RemoveManipulator();
                return;
            }

            // The builders run only when BoxRect already exists. The AddBox fallback inside the
            // rotate builders is therefore not reached through this path.
            if (BoxRect != null)
            {
                BuildTranslateXManipulator();
                BuildTranslateYManipulator();
                BuildTranslateZManipulator();
                BuildRotateXManipulator();
                BuildRotateYManipulator();
                BuildRotateZManipulator();
            }
        }
        private void Manipulator_Transform3DFinished(object sender, Transform3DTransformedEventArgs e)
        {
            // An Add undo entry is recorded each time a drag finishes.
            MainViewModel.AddUndoAction(AddUndoActionTypesEnum.Add);
        }

        private void BuildTranslateXManipulator()
        {
            // The handle is created once, with only translate-X enabled. Event handlers are
            // attached only here, so later calls do not subscribe them twice.
            if (TranslateXManipulator == null)
            {
                TranslateXManipulator = new CombinedManipulator(Content, true, false, false, false, false, false, 1.25)
                {
                    TargetTransform = Transform
                };
                TranslateXManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                TranslateXManipulator.translateXManipulator.MouseEnter += Manipulator_MouseEnter;
                TranslateXManipulator.translateXManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            // The arrow's length and thickness are reset on every call.
            TranslateXManipulator.translateXManipulator.Length = 5;
            TranslateXManipulator.translateXManipulator.Diameter = 0.5;
            // Right-quadrant teeth get an arrow pointing along negative X.
            if (ToothQuadrant == Quadrant.Right) TranslateXManipulator.translateXManipulator.Direction = new Vector3D(-1, 0, 0);
            var box = CalculateBox();
            // The handle sits one unit past half the box width and is mirrored for the right
            // quadrant. For example, SizeX 8 gives an offsetX of 5, or -5 on the right.
            var offsetX = (box.SizeX / 2) + 1;
            if (ToothQuadrant == Quadrant.Right) offsetX *= -1;

            // The vertical offset is one unit past half the box height, downward for the upper
            // arch and upward for the lower arch. For example, SizeY 10 gives -6 for upper and 6
            // for lower.
            var offsetY = (-1 * (box.SizeY / 2)) - 1;
            if (ParentTheModel.Arch == Arches.Lower)
            {
                offsetY *= -1;
            }  
            var po = this.Content.Bounds.GetCenter();
            var poi = AxisToothVisual.OriginalTransform3D.Transform(po);
            // This offset is the vertical gap between the bounds centre and that centre moved by
            // the axis visual's original transform. Adding it makes the handle follow the axis
            // visual's height.
            var offset = po.Y - poi.Y;
            var pof = po.Y;
            var pofi = poi.Y;

            offsetY += offset;
            TranslateXManipulator.Position = new Point3D(po.X + offsetX, po.Y + offsetY, po.Z);
            TranslateXManipulator.Pivot = po;
            // The target is rebuilt from the axis visual's current final matrix on every call. It
            // replaces the Transform assigned when the handle was created.
            TranslateXManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);



            TranslateXManipulator.translateXManipulator.Material.ChangeOpacity(0.3);
            // The handle is added to the container only once.
            if (!MyContainer.Children.Contains(TranslateXManipulator))
                MyContainer.Children.Add(TranslateXManipulator);
        }
        private void BuildTranslateYManipulator()
        {
            if (TranslateYManipulator == null)
            {
                TranslateYManipulator = new CombinedManipulator(Content, false, true, false, false, false, false, 1.25)
                {
                    TargetTransform = Transform
                };
                TranslateYManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                TranslateYManipulator.translateYManipulator.MouseEnter += Manipulator_MouseEnter;
                TranslateYManipulator.translateYManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            TranslateYManipulator.translateYManipulator.Length = 5;
            TranslateYManipulator.translateYManipulator.Diameter = 0.5;
            // The Y arrow is flipped to point along negative Y for the upper arch, which is the
            // reverse of the X arrow's quadrant-based flip.
            if (ParentTheModel.Arch == Arches.Upper) TranslateYManipulator.translateYManipulator.Direction = new Vector3D(0, -1, 0);
            var box = CalculateBox();
            var offsetX = (box.SizeX / 2) + 1;
            if (ToothQuadrant == Quadrant.Right) offsetX *= -1;

            var offsetY = (-1 * (box.SizeY / 2)) - 1;
            if (ParentTheModel.Arch == Arches.Lower)
            {
                offsetY *= -1;
            }
            var po = this.Content.Bounds.GetCenter();
            var poi = AxisToothVisual.OriginalTransform3D.Transform(po);
            var offset = po.Y - poi.Y;
            var pof = po.Y;
            var pofi = poi.Y;

            offsetY += offset;
            TranslateYManipulator.Position = new Point3D(po.X + offsetX, po.Y + offsetY, po.Z);
            TranslateYManipulator.Pivot = po;
            // As with X, the target is a fresh matrix transform copied from the axis visual.
            TranslateYManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);



            TranslateYManipulator.translateYManipulator.Material.ChangeOpacity(0.3);
            if (!MyContainer.Children.Contains(TranslateYManipulator))
                MyContainer.Children.Add(TranslateYManipulator);
        }
        private void BuildRotateYManipulator()
        {
            if (RotateYManipulator == null)
            {
                RotateYManipulator = new CombinedManipulator(Content, false, false, false, false, true, false, 1.25)
                {
                    TargetTransform = Transform
                };
                RotateYManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                RotateYManipulator.rotateYManipulator.MouseEnter += Manipulator_MouseEnter;
                RotateYManipulator.rotateYManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            // BoxRect is created first if it is missing, because its Value is read next.
            if (BoxRect == null) AddBox(false, false, false, false, false, true);
            var x = this.BoxRect.Value.SizeX;
            var y = this.BoxRect.Value.SizeY;
            var z = this.BoxRect.Value.SizeZ;
            // The ring is sized from the largest box dimension. For example, a largest size of 9
            // gives a diameter of 12 and an inner diameter of 10.
            var size = Math.Max(Math.Max(x, y), z);
            RotateYManipulator.rotateYManipulator.Diameter = size + 3;
            RotateYManipulator.rotateYManipulator.InnerDiameter = size + 1;
            var box = CalculateBox();
            RotateYManipulator.Position = box.GetCenter();
            // The ring sits at the box centre, but it turns about the point picked by
            // RotationCenter.
            var pivot = GetRotationCenterPoint(RotationCenter);
            RotateYManipulator.Pivot = pivot;

            RotateYManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);
            RotateYManipulator.rotateYManipulator.Material.ChangeOpacity(0.3);
            if (!MyContainer.Children.Contains(RotateYManipulator))
                MyContainer.Children.Add(RotateYManipulator);
        }
        private Point3D GetRotationCenterPoint(RotationCenterOptions option)
        {
            var box = CalculateBox();
            switch (option)
            {
                case RotationCenterOptions.Crown:
                    // Crown uses the box centre.
                    return box.GetCenter();
                case RotationCenterOptions.Root:
                    if (ParentTheModel.Arch == Arches.Upper)
                    {
                        // For the upper arch, when the box top lies above Center.Y, the pivot is
                        // placed one full box height above the top. For example, Y 0 and SizeY 10
                        // give y 20. Otherwise the tooth Center is used.
                        if (box.Y + box.SizeY > Center.Y)
                        {
                            return new Point3D(box.X + box.SizeX / 2, box.Y + box.SizeY * 2, box.Z + box.SizeZ / 2);
                        }
                        return Center;
                    }
                    // For the lower arch, when the box bottom lies below Center.Y, the pivot is
                    // placed half a box height below the bottom. For example, Y 0 and SizeY 10
                    // give y -5.
                    if (box.Y < Center.Y)
                    {
                        return new Point3D(box.X + box.SizeX / 2, box.Y - box.SizeY / 2, box.Z + box.SizeZ / 2);
                    }
                    return Center;
                case RotationCenterOptions.Incisal:
                    // The incisal pivot uses the bottom face for the upper arch and the top face
                    // for the lower arch. It takes the minimum-X edge for the right quadrant and
                    // the maximum-X edge otherwise, at mid Z.
                    if (ParentTheModel.Arch == Arches.Upper) {
                        if (ToothQuadrant == Quadrant.Right)
                        {
                            return new Point3D(box.X, box.Y, box.Z + box.SizeZ / 2);

                        }
                        else
                        {
                            return new Point3D(box.X + box.SizeX, box.Y, box.Z + box.SizeZ / 2);
                        }
                    }
                    if (ToothQuadrant == Quadrant.Right)
                    {
                        return new Point3D(box.X, box.Y + box.SizeY, box.Z + box.SizeZ / 2);

                    }
                    else
                    {
                        return new Point3D(box.X + box.SizeX, box.Y + box.SizeY, box.Z + box.SizeZ / 2);
                    }
                    
                case RotationCenterOptions.Mesial:
                    {
                        // The mesial pivot is the centre of the maximum-Z face, and the distal
                        // pivot is the centre of the minimum-Z face.
                        return new Point3D(box.X + box.SizeX / 2, box.Y + box.SizeY / 2, box.Z + box.SizeZ);
                    }
                case RotationCenterOptions.Distal:
                    {
                        return new Point3D(box.X + box.SizeX / 2, box.Y + box.SizeY / 2, box.Z);
                    }
            }
            // Any other option falls back to the box centre.
            return box.GetCenter();
        }

        private void BuildTranslateZManipulator()
        {
            if (TranslateZManipulator == null)
            {
                TranslateZManipulator = new CombinedManipulator(Content, false, false, true, false, false, false, 1.25)
                {
                    TargetTransform = Transform
                };
                TranslateZManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                TranslateZManipulator.translateZManipulator.MouseEnter += Manipulator_MouseEnter;
                TranslateZManipulator.translateZManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            TranslateZManipulator.translateZManipulator.Length = 5;
            TranslateZManipulator.translateZManipulator.Diameter = 0.5;
            // The position and pivot are set to the bounds centre here and then replaced by the
            // offset placement below.
            TranslateZManipulator.Position = this.Content.Bounds.GetCenter();
            TranslateZManipulator.Pivot = this.Content.Bounds.GetCenter();
            var box = CalculateBox();
            var offsetX = (box.SizeX / 2) + 1;
            // This uses the same side and height placement as the X and Y handles, but the Z
            // arrow's direction is never flipped.
            if (ToothQuadrant == Quadrant.Right) offsetX *= -1;

            var offsetY = (-1 * (box.SizeY / 2)) - 1;
            if (ParentTheModel.Arch == Arches.Lower)
            {
                offsetY *= -1;
            }
            var po = this.Content.Bounds.GetCenter();
            var poi = AxisToothVisual.OriginalTransform3D.Transform(po);
            var offset = po.Y - poi.Y;
            var pof = po.Y;
            var pofi = poi.Y;

            offsetY += offset;
            TranslateZManipulator.Position = new Point3D(po.X + offsetX,po.Y + offsetY, po.Z);
            TranslateZManipulator.Pivot = po;
            TranslateZManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);

            TranslateZManipulator.translateZManipulator.Material.ChangeOpacity(0.3);
            if (!MyContainer.Children.Contains(TranslateZManipulator))
                MyContainer.Children.Add(TranslateZManipulator);
        }
        /// <summary>
        /// This matches BuildRotateYManipulator except that only rotate-X is enabled. The ring
        /// size, position and pivot are computed the same way.
        /// </summary>
        private void BuildRotateXManipulator()
        {
            if (RotateXManipulator == null)
            {
                RotateXManipulator = new CombinedManipulator(Content, false, false, false, true, false, false, 1.25)
                {
                    TargetTransform = Transform
                };
                RotateXManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                RotateXManipulator.rotateXManipulator.MouseEnter += Manipulator_MouseEnter;
                RotateXManipulator.rotateXManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            // BoxRect is created if it is missing, because its Value is read next.
            if (BoxRect == null) AddBox(false, false, false, false, false, true);
            var x = this.BoxRect.Value.SizeX;
            var y = this.BoxRect.Value.SizeY;
            var z = this.BoxRect.Value.SizeZ;
            var size = Math.Max(Math.Max(x, y), z);
            RotateXManipulator.rotateXManipulator.Diameter = size + 3;
            RotateXManipulator.rotateXManipulator.InnerDiameter = size + 1;
            var box = CalculateBox();
            RotateXManipulator.Position = box.GetCenter();
            // The rotation pivot follows the same RotationCenter option, so both rings share one
            // pivot.
            var pivot = GetRotationCenterPoint(RotationCenter);
            RotateXManipulator.Pivot = pivot;
            RotateXManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);
            RotateXManipulator.rotateXManipulator.Material.ChangeOpacity(0.3);
            if (!MyContainer.Children.Contains(RotateXManipulator))
                MyContainer.Children.Add(RotateXManipulator);
        }
    }
}

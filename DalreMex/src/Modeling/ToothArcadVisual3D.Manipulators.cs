/*
 * Connects Helix manipulators to a tooth visual and applies what they do. Each drag is written
 * into the current section's aligner transformation. The same movement is copied to the other
 * selected teeth, and every dependent panel, table and attachment is refreshed. The class also
 * handles toggling a tooth's extraction and rebuilding the arch's base meshes, and picks the
 * bracket's quadrant from the tooth id and the bracket's invert flags. It computes a cached
 * bounding box in the tooth-axis frame, which sizes and places the Z rotation ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix;
using HelixToolkit.Wpf;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using DalreMex.Aligners;
using System.Collections.Concurrent;
using g3;
using System.Windows.Input;
using System.Windows.Media;
using DalreMex.Extensions;
using System.Windows.Controls;
using TorviLio;
using GarroLix.Tools;
using GarroLix.Modeling;
using DigitalRune.Geometry.Collections;
using DigitalRune.Geometry;
using System.Media;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace DalreMex.Modeling
{
    public partial class ToothGalronexVisual3D : GalronexVisual3D,IWireScrollable, ISuperImposable, ICloudSaveable
    {
        /// <summary>
        /// Creates the Z rotation ring only once and hooks its events, with only the sixth flag
        /// (rotate Z) enabled. Every call then resizes and repositions it from the current box and
        /// axis transform.
        /// </summary>
        private void BuildRotateZManipulator()
        {
            if (RotateZManipulator == null)
            {
                RotateZManipulator = new CombinedManipulator(Content, false, false, false, false, false, true, 1.25) { TargetTransform = Transform };
                RotateZManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                RotateZManipulator.rotateZManipulator.MouseEnter += Manipulator_MouseEnter;
                RotateZManipulator.rotateZManipulator.MouseLeave += Manipulator_MouseLeave;
            }
            // The box is built on demand because the next line reads BoxRect.Value, which would
            // throw while it is null.
            if (BoxRect == null)
                AddBox(false, false, false, false, false, true);
            double l = BoxRect.Value.SizeX, w = BoxRect.Value.SizeY, h = BoxRect.Value.SizeZ;
            // The ring is sized from the largest box side: for a box of 8 x 10 x 12 the max is 12,
            // giving Diameter 15 and InnerDiameter 13.
            double max = Math.Max(Math.Max(l, w), h);
            RotateZManipulator.rotateZManipulator.Diameter = max + 3;
            RotateZManipulator.rotateZManipulator.InnerDiameter = max + 1;
            Rect3D r = CalculateBox();
            RotateZManipulator.Position = r.GetCenter();
            RotateZManipulator.Pivot = GetRotationCenterPoint(RotationCenter);
            RotateZManipulator.TargetTransform = new MatrixTransform3D(AxisToothVisual.GetFinalTransform3D().Value);
            // Starts the ring at 0.3 opacity. After the first hover the enter and leave handlers
            // switch it between 1 and 0.15, so it never returns to 0.3 until rebuilt.
            MaterialHelper.ChangeOpacity(RotateZManipulator.rotateZManipulator.Material, 0.3);
            // Adding is guarded so repeated rebuilds do not insert the same visual into the
            // container twice.
            if (!MyContainer.Children.Contains(RotateZManipulator))
                MyContainer.Children.Add(RotateZManipulator);
        }
        /// <summary>
        /// Six manipulator slots; RemoveManipulator uses TranslateXManipulator as the marker for
        /// whether the set is shown.
        /// </summary>
        public HelixToolkit.Wpf.CombinedManipulator TranslateXManipulator { get; set; }
        public HelixToolkit.Wpf.CombinedManipulator TranslateYManipulator { get; set; }
        public HelixToolkit.Wpf.CombinedManipulator TranslateZManipulator { get; set; }

        public HelixToolkit.Wpf.CombinedManipulator RotateXManipulator { get; set; }
        public HelixToolkit.Wpf.CombinedManipulator RotateYManipulator { get; set; }
        public HelixToolkit.Wpf.CombinedManipulator RotateZManipulator { get; set; }

        /// <summary>
        /// Removes all six manipulators from the container only when the X translate one is a
        /// child. Only TranslateXManipulator is set to null; the other five properties keep their
        /// instances.
        /// </summary>
        public void RemoveManipulator()
        {
            if (TranslateXManipulator != null)
            {
                if (MyContainer.Children.Contains(TranslateXManipulator))
                {
                    MyContainer.Children.Remove(TranslateXManipulator);
                    MyContainer.Children.Remove(TranslateYManipulator);
                    MyContainer.Children.Remove(TranslateZManipulator);
                    MyContainer.Children.Remove(RotateXManipulator);
                    MyContainer.Children.Remove(RotateYManipulator);
                    MyContainer.Children.Remove(RotateZManipulator);
                }
                TranslateXManipulator = null;
            }
        }
        /// <summary>
        /// Dims a manipulator's material to 0.15 opacity once the pointer leaves it.
        /// </summary>
        private void Manipulator_MouseLeave(object sender, MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 0.15);
        }

        /// <summary>
        /// Makes a manipulator's material fully opaque while hovered.
        /// </summary>
        private void Manipulator_MouseEnter(object sender, MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 1);
        }

        /// <summary>
        /// Runs after every manipulator step. It stores the new transform for the current section,
        /// mirrors the step's deltas onto other selected teeth, and moves attachments. It then
        /// realigns the manipulators and refreshes every dependent view before raising
        /// OnRevisionTransformed.
        /// </summary>
        private void Manipulator_Transform3DTransformed(object sender, HelixToolkit.Wpf.Transform3DTransformedEventArgs e)
        {
            MainViewModel.RestartTimers();
            // A null cast result means the step was a translation, which decides later which
            // manipulators are resynced.
            RotateTransform3D r = e.Delta as RotateTransform3D;
            if (r != null)
            {
                // The rotation is assumed to be axis-angle; a different Rotation type would make
                // this cast throw.
                AxisAngleRotation3D ax = (AxisAngleRotation3D)r.Rotation;
                // Axes are matched exactly: Y goes to Rotate, X to CrownTip and Z to TorqueUp.
                // Angles accumulate, so 3 plus a 1.5 step shows "Rotation: 4.50°".
                if (ax.Axis == new Vector3D(0, 1, 0))
                {
                    CurrentAligner.Rotate += ax.Angle;
                    MainWindow.SelectedToothRotationTb.Text = "Rotation: " + CurrentAligner.Rotate.ToString("0.00") + "°";
                }
                if (ax.Axis == new Vector3D(1, 0, 0))
                {
                    CurrentAligner.CrownTip += ax.Angle;
                    MainWindow.SelectedToothAngulationTb.Text = "Angulation: " + CurrentAligner.CrownTip.ToString("0.00") + "°";
                }
                if (ax.Axis == new Vector3D(0, 0, 1))
                {
                    CurrentAligner.TorqueUp += ax.Angle;
                    MainWindow.SelectedToothTorqqueTb.Text = "Torque: " + CurrentAligner.TorqueUp.ToString("0.00") + "°";
                }
            }
            var mmanipulator = (CombinedManipulator)sender;
            // A snapshot of this tooth's movements is taken before the transform changes, so the
            // per-step difference can be applied to the other selected teeth.
            ToothMovementData movementDataBefore = null;
            if (ArcadViewPort.SelectedTeeth.Any(p => p != this))
            {
                movementDataBefore = this.GetToothMovements();
            }

            //Get rotation transform
            Transform3D rootTransform = Transform3DHelper.CombineTransform((Transform3D)AxisVisualBox.OriginalTransform3D.Inverse, (Transform3D)mmanipulator.TargetTransform);

            // The stored transformation is the manipulator target with the axis box's original
            // transform removed, for the current section only.
            Aligners[MainViewModel.ModelStatus.Section].Transformation = rootTransform;
            // Same condition as the snapshot above, so movementDataBefore is always set inside
            // this block.
            if (ArcadViewPort.SelectedTeeth.Any(p => p != this))
            {
                ToothMovementData movementData = this.GetToothMovements();
                // Each value is the change made by this step alone: a value going from 0.4 to 0.9
                // moves every other selected tooth by 0.5.
                double translationInOut = movementData.TranslationInOutValue - movementDataBefore.TranslationInOutValue; ;
                double translationMesialDistal = movementData.TranslationMesialDistalValue - movementDataBefore.TranslationMesialDistalValue;
                double intrudeExtrud = movementData.IntrudeExtrudeValue - movementDataBefore.IntrudeExtrudeValue;
                double torque = movementData.TorqueValue - movementDataBefore.TorqueValue;
                foreach (var item in ArcadViewPort.SelectedTeeth.Where(p => p != this))
                {
                    if (translationInOut != 0)
                    {
                        TransformationOption transformationOption = TransformationOption.In;
                        // The direction comes from the suffix of this tooth's movement label: "B"
                        // gives Out, anything else gives In. The signed delta is passed unchanged.
                        if (movementData.TranslationInOut.EndsWith("B"))
                            transformationOption = TransformationOption.Out;
                        MoveToothByMovement(item, transformationOption, translationInOut);
                    }
                    if (translationMesialDistal != 0)
                    {
                        TransformationOption transformationOption = TransformationOption.Mesial;
                        if (movementData.TranslationMesialDistal.EndsWith("D"))
                            transformationOption = TransformationOption.Distal;
                        MoveToothByMovement(item, transformationOption, translationMesialDistal);
                    }
                    if (intrudeExtrud != 0)
                    {
                        TransformationOption transformationOption = TransformationOption.Intrude;
                        if (movementData.IntrudeExtrude.EndsWith("E"))
                            transformationOption = TransformationOption.Extrude;
                        MoveToothByMovement(item, transformationOption, intrudeExtrud);
                    }
                    if (torque != 0)
                    {
                        TransformationOption transformationOption = TransformationOption.TorqueUp;
                        if (movementData.Torque.EndsWith("L"))
                            transformationOption = TransformationOption.TorqueDown;
                        // The torque delta is divided by 10 before being applied, so a difference
                        // of 5 moves the other teeth by 0.5.
                        MoveToothByMovement(item, transformationOption, torque / 10);
                    }
                }
            }
            // Attachments are rebuilt from their pre-treatment transform plus the new root
            // transform, not stacked on their current transform.
            foreach (var att in MyAttachments)
            {
                att.Transform = Transform3DHelper.CombineTransform(att.PreTreatmentTransform3D, rootTransform);
            }

            this.Show();

            // After a translation all three rotate manipulators follow the new axis. After a
            // rotation the dragged one keeps its target and only the other two are resynced.
            if (r == null)
            {
                RotateXManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                RotateYManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                RotateZManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
            }
            else
            {
                // CanRotateX is tested first, then CanRotateY; anything else is treated as the Z
                // ring.
                if (sender is CombinedManipulator c)
                {
                    if (c.CanRotateX)
                    {
                        RotateYManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                        RotateZManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                    }
                    else if (c.CanRotateY)
                    {
                        RotateXManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                        RotateZManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                    }
                    else
                    {
                        RotateXManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                        RotateYManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
                    }
                }
            }
            // The split button's click handler is invoked directly, with null sender and args.
            MainWindow.SplitBn_Click(null, null);
            ShowSymetry();

            // Translate manipulators are resynced after every step, whether it was a rotation or a
            // translation.
            TranslateXManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
            TranslateYManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);
            TranslateZManipulator.TargetTransform = new MatrixTransform3D(AxisVisualBox.GetFinalTransform3D().Value);

            AxisToothVisual.Show();

            // CBCT root visuals are matched to this tooth by MyTooth and follow its new transform.
            foreach (CbctRootVsiVisual item in this.MainViewModel.AllVisuals2.OfType<CbctRootVsiVisual>().Where(p => object.Equals(p.MyTooth, this)))
            {
                item.UpdateTransform();
            }
            UpdateTableOfMovements();
            UpdateObjectivesTable();
            // Both flags are set so the view model knows the model changed and needs updating.
            MainViewModel.something_change = true;
            MainViewModel.something2update = true;
            // The bar table is refreshed only while visible; the arch is Upper when the upper
            // button is the default one.
            if (MainWindow.BarTableOfMovementsBorder.Visibility == Visibility.Visible)
            {
                Arches arch = MainWindow.BarTableOfMovementsUpperBn.IsDefault ? Arches.Upper : Arches.Lower;
                MainWindow.update_bar_tableofmovements(arch);
            }
            // The sequencing protocol refreshes from the active teeth when the toggle is checked,
            // and from its own data otherwise.
            if (MainWindow.SequencingProtocolBorder.Visibility == Visibility.Visible)
            {
                if (MainWindow.SequencingProtocolToggle.IsChecked)
                {
                    MainWindow.fillDataFromActiveTeeth(true);
                }
                else
                {
                    MainWindow.update_protocol_data();
                }
            }

            // OnRevisionTransformed is raised last, after all state and views reflect the new
            // transform.
            MainViewModel.UncheckCheckPoint();
            OnRevisionTransformed(e);
        }


        /// <summary>
        /// Applies one movement to another tooth by appending the delta from GetAlignerTransform to
        /// its current-section transformation. It then refreshes that tooth's table, manipulator
        /// and paint.
        /// </summary>
        private void MoveToothByMovement(ToothArcadVisual3D tooth, TransformationOption option, double value)
        {
            // The aligner transformation for the section is updated first. The tooth transform is
            // then taken from that updated value, so the order of these two
            // lines matters.
            var trans = tooth.GetAlignerTransform(option, value, tooth.Aligners[MainViewModel.ModelStatus.Section].Transformation);
            tooth.Aligners[MainViewModel.ModelStatus.Section].Transformation = Transform3DHelper.CombineTransform(tooth.Aligners[MainViewModel.ModelStatus.Section].Transformation, trans);
            tooth.Transform = tooth.Aligners[MainViewModel.ModelStatus.Section].Transformation;
            tooth.UpdateTableOfMovements();
            tooth.UpdateManipulator();
            tooth.Paint();
        }

        public Vector3D ToothAxis { get; set; }

        public void PostToPre()
        {
        }

        /// <summary>
        /// Only the selected tooth responds to the reset-transformations event.
        /// </summary>
        public override void ReviseSetupControl_ResetTransformations(object sender, EventArgs e)
        {
            if (IsSelected)
            {
                ToothResetTransformation();
            }
        }
        /// <summary>
        /// Resets transformations and records the previous transform as a new revision entry. It
        /// then refreshes the axis and tooth transforms, clears the specified bracket height and
        /// mesial-distal values, rebuilds the box and realigns any bracket to the wire.
        /// </summary>
        public void ToothResetTransformation()
        {
            ResetTransformations();
            // Matrix3D is a struct, so the entry holds a copy of PrevoiusTransform's matrix that
            // later changes to it do not alter.
            this.RevisedTransformationList.Add(new Transform3DGroup() { Children = new Transform3DCollection() { new MatrixTransform3D(PrevoiusTransform.Value) } });

            if (AxisToothVisual != null)
                AxisToothVisual.Transform = AxisToothVisual.GetFinalTransform3D();
            Transform = GetFinalTransform3D();
            SpecifiedBracketHeight = null;
            SpecifiedBracketMesialDistal = null;
            AddBox(false, true, false, false, false, true);
            if (MyBracket != null)
            {
                MyBracket.AlignToWire();
            }
        }



        /// <summary>
        /// The new transform is appended after the existing content transform; repeated calls nest
        /// groups one inside another.
        /// </summary>
        private void ApplyTransform(Transform3D transform3D)
        {
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(Content.Transform);
            transform.Children.Add(transform3D);
            Content.Transform = transform;
        }

        public void AddTransformationToPostTreatment(Transform3D transform)
        {
            // Both operands are cloned so the stored post-treatment transform shares no Freezable
            // instance with the caller's or the previous value.
            PostTreatmentTransform = Transform3DHelper.CombineTransform(PostTreatmentTransform.Clone(), transform.Clone());
        }

        /// <summary>
        /// Scrolling is delegated to the bracket; with no bracket it does nothing.
        /// </summary>
        public void Scroll(int delta, bool isShiftDown, bool bracketOnly = false)
        {
            if (MyBracket is object)
            {
                MyBracket.Scroll(delta, isShiftDown, bracketOnly);
            }
        }

        public Quadrant? ForcedBracketQuadrant { get; private set; }
        /// <summary>
        /// Without a bracket the result is Right. Otherwise the tooth's quadrant is kept unless the
        /// bracket's invert flag for that side is true, in which case it is mirrored. A null
        /// BracketPointsFromApi counts as not inverted, since null != true.
        /// </summary>
        public Quadrant BracketQuadrant
        {
            get
            {
                if (MyBracket == null)
                    return Quadrant.Right;
                if (ToothQuadrant == Quadrant.Left && MyBracket.BracketPointsFromApi?.InvertOnLeftQuadrant != true)
                    return Quadrant.Left;
                if (ToothQuadrant == Quadrant.Right && MyBracket.BracketPointsFromApi?.InvertOnRightQuadrant != true)
                    return Quadrant.Right;
                if (ToothQuadrant == Quadrant.Left)
                    return Quadrant.Right;
                if (ToothQuadrant == Quadrant.Right)
                    return Quadrant.Left;

                return ForcedBracketQuadrant ?? ToothQuadrant;
            }
        }
        /// <summary>
        /// Reads the second character of ToothId: 'L' means Left, any other character means Right.
        /// A null or empty id also gives Right.
        /// </summary>
        public Quadrant ToothQuadrant
        {
            get
            {
                if (!string.IsNullOrEmpty(ToothId))
                    return ToothId[1] == 'L' ? Quadrant.Left : Quadrant.Right;
                return Quadrant.Right;
            }
        }


        public List<int> GumPoints { get; set; }

        public IDictionary<String, Setup> PreviousSetups { get; set; }

        public bool Extracted { get; set; }
        /// <summary>
        /// Toggles extraction, so calling it twice restores the tooth. Either way, every setup
        /// aligner is reset to identity, its sequence data and the delay steps are cleared, and the
        /// arch's gum and base data are rebuilt.
        /// </summary>
        public void Extract()
        {
            MainViewModel.ExtractionChanged = true;
            Extracted = !Extracted;
            foreach (var item in Aligners.Where(p => p.IsSetup))
            {
                item.Transformation = System.Windows.Media.Media3D.Transform3D.Identity;
                item.SequenceData = null;
            }
            if (Extracted)
            {
                // Attachments are disposed only when the tooth becomes extracted. A snapshot list
                // is iterated so the loop is unaffected if disposing alters MyAttachments.
                foreach (var attachment in MyAttachments.ToList())
                {
                    attachment.Dispose();
                }
            }

            DelaySteps.Clear();

            MainViewModel.SplitAligners(this, true, false, true);
            MainViewModel.RestartTimers();
            // Tag teeth are hidden, rebuilt for this arch, and then shown again according to the
            // portal's ExportTagTooth setting.
            if (TagTransform != null)
            {
                MainWindow.tag_visibility = false;
                MainWindow.ShowTagTooth(MainWindow.tag_visibility);
                MainWindow.AddTagTooth(ParentTheModel.Arch);
                MainWindow.tag_visibility = MainWindow._portalConfig.ExportTagTooth;
                MainWindow.ShowTagTooth(MainWindow.tag_visibility);
            }
            MainViewModel.MainModelManager.ExtractTooth(ObjectId);

            if (MainViewModel.MainModelManager.CuttedBasesComputed)
            {
                var archSmileBar = ArcadViewPort.MainWindow.MainViewModel.AllVisuals2.OfType<SmileBarVsiVisual>().FirstOrDefault(p => p.Arch == this.ParentTheModel.Arch);
                // Lower arch depth is the thickness minus the smile bar's Y offset, and upper is
                // the thickness plus it. For a thickness of 3 and an offset of 0.5, lower gives
                // 2.5 and upper 3.5.
                var depth = ParentTheModel.Arch != Arches.Upper ? ArcadViewPort.MainWindow._portalConfig.CutLowerBaseThickness - archSmileBar.OffSetBarTransform.Y :
                    ArcadViewPort.MainWindow._portalConfig.CutUpperBaseThickness + archSmileBar.OffSetBarTransform.Y;

                ArcadViewPort.MainWindow.MainViewModel.MainModelManager.CutBase(ParentTheModel.Arch, depth);
                MainViewModel.MainModelManager.ReComputeGumPoints(ParentTheModel.Arch, false);
                MainViewModel.MainModelManager.CalcTexturesCoords(ParentTheModel.Arch, false);

                // Base meshes and texture coordinates are rebuilt from the cut model, because cut
                // bases were already computed.
                foreach (var bvisual in MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
                {
                    bvisual.Content.ToGeometryModel3D().Geometry = ((DMesh3)MainViewModel.MainModelManager.GetBase(bvisual.ParentTheModel.Arch).CuttedModel).DMesh3ToGeometry3D();
                    var textures = new PointCollection();
                    MainViewModel.MainModelManager.getTextures(bvisual.ParentTheModel.Arch).ForEach(p => textures.Add(new Point(p.x, p.y)));
                    bvisual.ToMeshGeometry3D().TextureCoordinates = textures;
                }
            }
            else
            {
                MainViewModel.MainModelManager.ReComputeGumPoints(ParentTheModel.Arch, false);
                MainViewModel.MainModelManager.CalcTexturesCoords(ParentTheModel.Arch, false);
                // Without cut bases, the meshes are rebuilt from the modified model instead.
                foreach (var bvisual in MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
                {
                    bvisual.Content.ToGeometryModel3D().Geometry = ((DMesh3)MainViewModel.MainModelManager.GetBase(bvisual.ParentTheModel.Arch).ModifiedModel).DMesh3ToGeometry3D();
                    var textures = new PointCollection();
                    MainViewModel.MainModelManager.getTextures(bvisual.ParentTheModel.Arch).ForEach(p => textures.Add(new Point(p.x, p.y)));
                    bvisual.ToMeshGeometry3D().TextureCoordinates = textures;
                }
            }

            foreach (var baseVisual in MainViewModel.AllVisuals.OfType<BaseArcadVisual3D>().Where(p => p.ParentTheModel.Arch == ParentTheModel.Arch))
            {

                // Setting -1 and clearing the gum caches forces the next gum refresh to recompute,
                // rather than reuse data from before the extraction.
                baseVisual.LastGumSectionRefreshed = -1;
                baseVisual.UpdateCurrentPositions();
                baseVisual.UpdateGumData(baseVisual.ParentTheModel.Arch);
                baseVisual.GumLastRefreshDatas.Clear();
                baseVisual.GumDataTransformations.Clear();
            }
            MainViewModel.MainModelManager.RemoveContourfromGumPoints(ParentTheModel.Arch);
            MainViewModel.something_change = true;
            MainViewModel.Update(false);
            MainViewModel.UncheckCheckPoint();
        }
       

        /// <summary>
        /// Only clears the flag and shows the tooth and bracket; it does not redo the aligner,
        /// attachment or base rebuilding that Extract performs.
        /// </summary>
        public void UnExtract()
        {
            Extracted = false;
            Show();
            if (MyBracket != null)
                MyBracket.Show();
        }

        /// <summary>
        /// An extracted tooth is drawn at 0.2 opacity only in section 0; in other sections the base
        /// opacity applies.
        /// </summary>
        public override double Opacity
        {
            get
            {
                if (Extracted && MainViewModel.ModelStatus.Section == 0)
                    return 0.2;
                return base.Opacity;
            }
        }

        /// <summary>
        /// Records the mirrored quadrant when the bracket is flagged as inverted on this tooth's
        /// side. ForcedBracketQuadrant is only ever set here, never cleared.
        /// </summary>
        public void IdentifyIfBracketIsInverted()
        {
            if (MyBracket == null || MyBracket.BracketPointsFromApi is null)
                return;
            if (ToothQuadrant == Quadrant.Right && MyBracket.BracketPointsFromApi.InvertOnRightQuadrant)
            {
                ForcedBracketQuadrant = Quadrant.Left;
            }
            if (ToothQuadrant == Quadrant.Left && MyBracket.BracketPointsFromApi.InvertOnLeftQuadrant)
            {
                ForcedBracketQuadrant = Quadrant.Right;
            }
        }

        /// <summary>
        /// Returns the axis transform relative to the tooth: the axis final transform followed by
        /// the inverse of the tooth's own. With a section, the simulated pre-treatment transforms
        /// for that section are used. Returns null when there is no axis visual.
        /// </summary>
        public Transform3D GetAxisTransform3D(int? section = null)
        {
            if (AxisToothVisual != null)
            {
                if (section == null)
                {
                    return Transform3DHelper.CombineTransform(AxisToothVisual.GetFinalTransform3D().Clone(), (Transform3D)GetFinalTransform3D().Inverse);
                }
                else
                {
                    return Transform3DHelper.CombineTransform(AxisToothVisual.SimulatedPreTreatmenTransform3D(section.Value).Clone(), (Transform3D)SimulatedPreTreatmenTransform3D(section.Value).Inverse);
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the cached BoxRect unless a recalculation is requested or the axis box moved.
        /// Otherwise the geometry is bounded in the axis frame, or in the given transform, and the
        /// Y extent is clipped to one half of the edge points.
        /// </summary>
        private Rect3D CalculateBox(GeneralTransform3D transform = null, bool front = true, bool recalculate = false, int? section = null)
        {
            Transform3D axisTransform = this.GetAxisTransform3D(section);
            // The cache is invalidated when the axis box's original transform differs from the one
            // saved with the box.
            if (BoxRectTransform.HasValue && BoxRectTransform != AxisVisualBox.OriginalTransform3D.Value)
                recalculate = true;
            if ((BoxRect != null) && (!recalculate))
            {
                //Get Cache
                return BoxRect.Value;
            }
            // A supplied transform replaces the inverse axis transform for bounding the geometry
            // and splitting the edge points. The half's own bounds below still use the axis
            // inverse.
            var manipInverse = axisTransform.Inverse;
            if (transform is object)
                manipInverse = transform;
            Rect3D bounds = Visual3DHelper.TransformGeometry(Geometry.Positions.ToList(), (Transform3D)manipInverse).Bounds;

            if (EdgePoints == null)
            {
                BoxRect = bounds;
                BoxRectTransform = AxisVisualBox?.OriginalTransform3D.Value;
                return bounds;
            }
            var manipCenter = manipInverse.Transform(AxisToothVisual.Manipulator.Position);
            // The two halves are split by X around the manipulator center and cached on the first
            // call. Later calls reuse them even with another transform; the second half holds
            // points whose raw X matches no first-half point.
            var firstHalf = EdgePointsFirstHalf ?? (EdgePointsFirstHalf = EdgePoints.Where(p => manipInverse.Transform(p).X < manipCenter.X).ToList());
            var secondHalf = EdgePointsSecondHalf ?? (EdgePointsSecondHalf = EdgePoints.Where(p => firstHalf.All(p2 => p2.X != p.X)).ToList());
            var newPoints = firstHalf;
            // Front picks the first half for a Right tooth and the second for a Left one; back
            // does the reverse.
            if (front)
            {
                if (ToothQuadrant == Quadrant.Right)
                    newPoints = firstHalf;
                else
                    newPoints = secondHalf;
            }
            else
            {
                if (ToothQuadrant == Quadrant.Right)
                    newPoints = secondHalf;
                else
                    newPoints = firstHalf;
            }
            var newBounds = Visual3DHelper.TransformGeometry(newPoints, (Transform3D)axisTransform.Inverse);
            // An empty half yields Rect3D.Empty, whose coordinates are infinite, so the Y
            // adjustment is skipped then.
            if (!double.IsInfinity(newBounds.Bounds.Y))
            {
                if (ParentTheModel.Arch == Arches.Upper)
                {
                    // Upper arch extends the box to the half's far edge: with bounds Y 0, half Y 2
                    // and half size 3, SizeY becomes 5.
                    bounds.SizeY = Math.Abs(newBounds.Bounds.Y - bounds.Y) + newBounds.Bounds.SizeY;

                }
                else
                {
                    // Lower arch moves the box bottom to the half's Y and shrinks it by the gap: Y
                    // 0 with size 10 and half Y 2 gives Y 2 and size 8.
                    var dif = Math.Abs(newBounds.Bounds.Y - bounds.Y);
                    bounds.Y = newBounds.Bounds.Y;
                    try
                    {
                        bounds.SizeY -= dif;
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
            // The result is cached together with the axis box transform it was computed for, which
            // is what the invalidation check above compares.
            BoxRect = bounds;
            BoxRectTransform = AxisVisualBox?.OriginalTransform3D.Value;
            return bounds;
        }
    }
}

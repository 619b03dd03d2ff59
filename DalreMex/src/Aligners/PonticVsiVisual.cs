/*
 * Shows a pontic attached to a tooth in the 3D view, keeps one transform for it per aligner stage,
 * and lets the user move, rotate and scale it with Helix manipulators. Each manipulator event
 * changes Transform, writes it into the PonticData list of every set-up aligner (static pontic) or
 * of the current section only, and then calls UpdateTransform, which rebuilds Transform from the
 * saved matrices of the set-up aligners around the current section. Show uses the hidden flag,
 * opacity and stage range to add or remove the visual and its manipulators, restoring manipulator
 * state from the current section's saved data. ChangeShape swaps the geometry, either the tooth's
 * own mesh or an STL from the Library folder, then rebuilds all manipulators from the new Content.
 * The ScaleX/Y/Z/XYZ numbers and the Original* handle values are shared state: the first hold
 * accumulated scale, the second the handle value at the previous event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarroTor;
using GarroLix.Tools;
using DalreMex.Aligners.InteractiveItems;
using DalreMex.Extensions;
using DalreMex.Modeling;
using DalreMex.Modifications;
using HelixToolkit.Wpf;
using Control = System.Windows.Controls.Control;

namespace DalreMex.Aligners
{
    /// <summary>
    /// An addon for STLs and such.
    /// </summary>
    public sealed class PonticVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IHaveTooth, IMirrorable,
        ITransformable, IPaintable, IShowable, ICloudSaveable
    {
        /// <summary>
        /// Simulate POST mode or PRE mode.
        /// </summary>
        public bool SimulatePostMode;

        /// <summary>
        /// Id of the Pontic
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string ObjectId { get; set; }
        public string ObjectName { get; set; }

        /// <summary>
        /// Indicates if the Pontic is static or moves over all the stages.
        /// </summary>
        public bool IsStatic { get; set; } = true;

        /// <summary>
        /// When the sections slider is shown and the trimline button is not checked, a print-only
        /// pontic is kept off screen by ShouldBeOnScreen.
        /// </summary>
        public bool IsPrintOnly { get; set; } = true;

        /// <summary>
        /// Gates manipulator display and blocks SingleObject_Checked from hiding this pontic; the
        /// all-deselected handler clears it.
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// Drives the sign of the Y offsets of every manipulator handle: upper-arch handles sit
        /// below the centre, lower-arch ones above.
        /// </summary>
        public override Arches Arch => MyTooth.ParentTheModel.Arch;

        /// <summary>
        /// ToothGalronexVisual3D to witch the element is attached to.
        /// 
        /// </summary>
        public ToothGalronexVisual3D MyTooth { get; set; }

        /// <summary>
        /// True only when this pontic is selected, the main window allows movements, and the
        /// current section has an aligner entry marked as set up. ContainsKey runs before the
        /// indexer, so a missing section gives false instead of a lookup on an absent key.
        /// </summary>
        private bool ManipulatorShouldBeOnScreen
        {
            get
            {
                return IsSelected &&
                    GalronexViewPort.MainWindow.CanMakeMovements &&
                    MyTooth.Aligners.ContainsKey(MyTooth.MainViewModel.ModelStatus.Section) &&
                    MyTooth.Aligners[MyTooth.MainViewModel.ModelStatus.Section].IsSetup;
            }
        }

        /// <summary>
        /// Hides this pontic so another object can be viewed alone, unless this pontic or its tooth
        /// is the selected one; Show then takes it off screen.
        /// </summary>
        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
            if (MyTooth.IsSelected || IsSelected) return;
            IsHidden = true;
            Show();
        }

        /// <summary>
        /// Clears the hidden flag and lets Show decide again from opacity and stage range.
        /// </summary>
        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
            IsHidden = false;
            Show();
        }

        /// <summary>
        /// Remove all manipulators from screen.
        /// </summary>
        public void RemoveManipulatorFromScreen()
        {
            // The rotate/translate set and the scale set are added in different modes, so checking
            // for either the move manipulator or the X-scale manipulator covers both; then all
            // five are removed. Once DisposeManipulators has nulled the move manipulator, this
            // does nothing.
            if (RotateTranslateManipulator != null && (ParentVisual.Children.Contains(RotateTranslateManipulator) ||
                ParentVisual.Children.Contains(ScaleXManipulator)))
            {
                ParentVisual.Children.Remove(RotateTranslateManipulator);
                ParentVisual.Children.Remove(ScaleXManipulator);
                ParentVisual.Children.Remove(ScaleYManipulator);
                ParentVisual.Children.Remove(ScaleZManipulator);
                ParentVisual.Children.Remove(ScaleXYZManipulator);
            }
        }
        /// <summary>
        /// Visual3D selected event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            // Only reacts as the selected object when the selected visual is this instance; any
            // other selection takes the else branch.
            if (Equals(e.SelectedVisual, this))
            {
                AddVisualToScreen();

                // The visual is added even when editing is not allowed; only the manipulators wait
                // for ManipulatorShouldBeOnScreen.
                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }

                ShowOptions();
                MyTooth.Show3Views();

                // Refreshes the per-axis scale handles to the transform of the current section
                // after the view has changed.
                UpdateScaleManipulatos();


            }
            else
            {
                RemoveManipulatorFromScreen();
                // Selecting an attachment keeps the delete button visible; any other selection
                // hides it.
                if (!(e.SelectedVisual is AttachmentVsiVisual)) HideOptions();
            }
            // Repaints in both branches so the colour and opacity follow the new selection.
            Paint();
        }

        /// <summary>
        /// Each per-axis scale manipulator gets its own MatrixTransform3D built from a separate
        /// GetFinalTransform call, so the three targets share no instance. The uniform-scale
        /// manipulator is not updated here.
        /// </summary>
        public void UpdateScaleManipulatos()
        {

            ScaleXManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            ScaleYManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            ScaleZManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);

        }

        /// <summary>
        /// All viewports are deselected event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void GalronexViewPort_AllDeselected(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Clears selection, hides the delete button and the revise-setup panel, then reruns
            // Show, which removes the manipulators because the pontic is no longer selected.
            IsSelected = false;
            HideOptions();
            GalronexViewPort.MainWindow.ReviseSetupControl.Visibility = Visibility.Collapsed;
            Show();
        }


        /// <summary>
        /// Collapses only the delete button of the revise-setup control.
        /// </summary>
        public void HideOptions()
        {
            GalronexViewPort.MainWindow.ReviseSetupControl.DeleteAttachmentBn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Add the visual manipulator to the screen.
        /// </summary>
        public void AddManipulatorToScreen()
        {
            // In move mode the rotate/translate manipulator is added once; the Contains check
            // keeps it from being added twice. The uniform-scale handle joins it only while no
            // per-axis scale has been applied, so all three axis numbers are zero.
            if (!ScaleMode)
            {
                if (RotateTranslateManipulator != null && !ParentVisual.Children.Contains(RotateTranslateManipulator))
                {
                    ParentVisual.Children.Add(RotateTranslateManipulator);

                    if (ScaleXNumber == 0 && ScaleYNumber == 0 && ScaleZNumber == 0)
                    {
                        ParentVisual.Children.Add(ScaleXYZManipulator);
                    }
                }

            }
            // In scale mode the three axis handles are added together, using the X handle's
            // presence as the test for all three.
            if (ScaleMode)
            {
                if (ScaleXManipulator != null && !ParentVisual.Children.Contains(ScaleXManipulator))
                {
                    ParentVisual.Children.Add(ScaleXManipulator);
                    ParentVisual.Children.Add(ScaleYManipulator);
                    ParentVisual.Children.Add(ScaleZManipulator);
                }
            }
        }

        /// <summary>
        /// Starts at 4 because the bridge branch of GetManipulatorTransform scales by
        /// ScaleXYZNumber / 4, so 4 gives a factor of 1. ChangeShape resets it to 4 as well.
        /// </summary>
        private double _scaleXYZNumber = 4;
        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="file"> Graphic file.</param>
        /// <param name="myTooth"> Associated Tooth.</param>
        /// <param name="galronexViewPort"> Associated GalronexViewPort. </param>
        /// <param name="parentVisual3D"> Parent visual3D which will handle the graphic.</param>
        /// <param name="content"> Associated graphic content.</param>
        public PonticVsiVisual(string file, ToothGalronexVisual3D myTooth, GalronexViewPort galronexViewPort,
            ModelVisual3D parentVisual3D, Model3D content) : base(galronexViewPort, parentVisual3D, content)
        {
            // File and MyTooth must be set before BuildManipulator, which reads the tooth's
            // centre, axis visual and aligners.
            File = file;
            MyTooth = myTooth;

            // The scale builders call GetFinalTransform, so at least one set-up aligner at or
            // before the current section must exist by now.
            BuildManipulator();
            StartStage = galronexViewPort.MainWindow.DefaultStartStage;
        }

        public GalronexContextMenu GalronexContextMenu { get; set; }
        /// <summary>
        /// Builds the move manipulator first, then the X, Y, Z and uniform scale manipulators. Call
        /// it only after Content and MyShape are final, because every builder takes its centre from
        /// them.
        /// </summary>
        public void BuildManipulator()
        {
            BuildRotateTranslateManipulator();

            BuildScaleXManipulator();
            BuildScaleYManipulator();
            BuildScaleZManipulator();
            BuildScaleXYZManipulator();
        }

        private void BuildRotateTranslateManipulator()
        {
            // All six flags are on for the combined move and rotate manipulator, unlike the scale
            // builders, which turn on one.
            RotateTranslateManipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1.25);


            // A bridge manipulator is bound to itself and placed in the tooth axis visual's frame,
            // so dragging it does not move this visual directly; the move handler turns its
            // transform into the pontic's. Other shapes bind to this visual and share its
            // Transform object.
            if (MyShape == PonticShape.Bridge)
            {
                RotateTranslateManipulator.Bind(RotateTranslateManipulator);
                RotateTranslateManipulator.TargetTransform =
                    new MatrixTransform3D(MyTooth.AxisToothVisual.GetFinalTransform3D().Value);
                RotateTranslateManipulator.Transform =
                    new MatrixTransform3D(MyTooth.AxisToothVisual.GetFinalTransform3D().Value);
            }
            else
            {
                RotateTranslateManipulator.Bind(this);
                RotateTranslateManipulator.TargetTransform = Transform;
                RotateTranslateManipulator.Transform = Transform;
            }


            // Every drag ends in Manipulator_Transform3DTransformed, which saves the result to the
            // aligners.
            RotateTranslateManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            // One less than the outer diameter; half of it is the handle offset used in
            // UpdateRotateTranslateManipulatorCenter.
            RotateTranslateManipulator.InnerDiameter = RotateTranslateManipulator.Diameter - 1;

            RotateTranslateManipulator.translateXManipulator.Length = 5;
            RotateTranslateManipulator.translateYManipulator.Length = 5;
            RotateTranslateManipulator.translateZManipulator.Length = 5;

            // Must run after InnerDiameter is set, since the handle positions are offsets of half
            // of it.
            UpdateRotateTranslateManipulatorCenter();


            // Handles start at 0.3 opacity; the shared hover handlers raise the hovered one to 1
            // and lower it back on leave.
            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.rotateXManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.rotateYManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.rotateZManipulator.Material, 0.3);

            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.translateXManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.translateYManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(RotateTranslateManipulator.translateZManipulator.Material, 0.3);



            // All rotate and translate handles use the TranslateYManipulator hover handlers,
            // whatever their axis.
            RotateTranslateManipulator.rotateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.rotateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            RotateTranslateManipulator.rotateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.rotateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            RotateTranslateManipulator.rotateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.rotateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            RotateTranslateManipulator.translateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.translateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            RotateTranslateManipulator.translateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.translateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            RotateTranslateManipulator.translateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateTranslateManipulator.translateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;


            // On the upper arch the Y handle points down, matching the negative Y offset given to
            // its position.
            if (MyTooth.ParentTheModel.Arch == Arches.Upper)
            {
                RotateTranslateManipulator.translateYManipulator.Direction
                    = new System.Windows.Media.Media3D.Vector3D(0, -1, 0);
            }
        }

        /// <summary>
        /// Centre comes from the content bounds. For an unscaled bridge, the centre is mapped
        /// through the tooth axis transform and the 3D distance to the mapped point is made
        /// negative when the centre lies lower in Y. The pivot then goes to the tooth centre
        /// shifted by that signed distance along Y only. Example: centre Y 2, mapped point Y 5
        /// straight above, distance 3, sign flips it to -3, pivot at tooth centre Y - 3.
        /// </summary>
        private void UpdateRotateTranslateManipulatorCenter()
        {
            var center = Content.Bounds.GetCenter();

            if (MyShape == PonticShape.Bridge && ScaleXNumber == 0 && ScaleYNumber == 0 && ScaleZNumber == 0)
            {
                var manipulatorCenter = MyTooth.GetAxisTransform3D().Transform(center);

                var distance = center.DistanceTo(manipulatorCenter);

                if (center.Y < manipulatorCenter.Y)
                {
                    distance *= -1;
                }


                center = new Point3D(MyTooth.Center.X, MyTooth.Center.Y + distance, MyTooth.Center.Z);
            }

            // Pivot and position share the centre, so rotations turn about the point where the
            // manipulator is drawn.
            RotateTranslateManipulator.Pivot = center;
            RotateTranslateManipulator.Position = center;
            // With r = InnerDiameter / 2, the X handle sits at +r in X and ±r in Y, the Y handle
            // at ±r in Y, and the Z handle at ±r in Y and +r in Z, with the minus sign on the
            // upper arch. Example: InnerDiameter 4, lower arch, centre at the origin: X at
            // (2,2,0), Y at (0,2,0), Z at (0,2,2).
            RotateTranslateManipulator.translateXManipulator.Position =
                 new Point3D(
                     center.X + RotateTranslateManipulator.InnerDiameter / 2,
                     center.Y + RotateTranslateManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                     center.Z);
            RotateTranslateManipulator.translateYManipulator.Position =
                new Point3D(
                    center.X,
                    center.Y + RotateTranslateManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                    center.Z);
            RotateTranslateManipulator.translateZManipulator.Position =
                new Point3D(
                    center.X,
                    center.Y + RotateTranslateManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                    center.Z + RotateTranslateManipulator.InnerDiameter / 2);
        }


        /// <summary>
        /// The Z scale handle targets a fresh matrix copy of the current final transform, so
        /// dragging it does not move the pontic itself; the event handler turns the drag into a Z
        /// scale.
        /// </summary>
        private void BuildScaleZManipulator()
        {
            ScaleZManipulator = new CombinedManipulator(Content, false, false, true, false, false, false, 1.25) { TargetTransform = new MatrixTransform3D(GetFinalTransform().Value) };
            ScaleZManipulator.Transform3DTransformed += ScaleZManipulator_Transform3DTransformed;

            ScaleZManipulator.translateZManipulator.Length = 5;

            // Bridges scale about the tooth centre, other shapes about the centre of their own
            // content bounds; the Z handler uses the same rule.
            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            ScaleZManipulator.Pivot = center;
            ScaleZManipulator.Position = center;

            ScaleZManipulator.translateZManipulator.Position =
                          new Point3D(
                              center.X,
                              center.Y + ScaleZManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                              center.Z + ScaleZManipulator.InnerDiameter / 2);

            // Same 0.3 idle opacity and hover handlers as the move handles.
            MaterialHelper.ChangeOpacity(ScaleZManipulator.translateZManipulator.Material, 0.3);

            ScaleZManipulator.translateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleZManipulator.translateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
        }

        /// <summary>
        /// Each event applies only the handle movement since the previous event: the delta from
        /// OriginalScaleZ becomes a Z factor of 1 + delta / 4 about the centre, combined ahead of a
        /// clone of the current Transform. Example: handle from 0 to 0.4 gives 1.1, then to 0.6
        /// gives a further 1.05. ScaleZNumber keeps the running total of deltas.
        /// </summary>
        private void ScaleZManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            var newScaleval = ScaleZManipulator.translateZManipulator.Value - OriginalScaleZ;

            var transform = Transform3DHelper.CombineTransform(
                new ScaleTransform3D(new Vector3D(1, 1, 1 + (newScaleval / 4)), center), Transform.Clone());

            ScaleZNumber = newScaleval + ScaleZNumber;
            Transform = transform;

            // A static pontic writes the new transform to every set-up aligner; a moving one
            // writes only the current section, so the other stages keep their own saved pose.
            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            else
            {
                UpdateAlignersTransform(MyTooth.MainViewModel.ModelStatus.Section);
            }

            // Storing must come before this call, because UpdateTransform replaces Transform with
            // the value read back from the aligners; reversed, the edit would be lost.
            UpdateTransform();
            // Resets the baseline so the next event scales only by the new movement.
            OriginalScaleZ = ScaleZManipulator.translateZManipulator.Value;

            OnRevisionTransformed(EventArgs.Empty);
            GalronexViewPort.MainViewModel.UncheckCheckPoint();

            // Rebinds the move manipulator to the scaled transform and recentres it, so its
            // handles follow the new bounds and its nonzero ScaleZNumber now keeps a bridge out of
            // the unscaled branch.
            RotateTranslateManipulator.TargetTransform = Transform;

            RotateTranslateManipulator.Bind(this);

            UpdateRotateTranslateManipulatorCenter();
        }

        public double OriginalScaleZ { get; set; }
        public CombinedManipulator ScaleZManipulator { get; set; }

        /// <summary>
        /// Same pattern as the Z scale builder, using the Y translate handle and its Y offset.
        /// </summary>
        private void BuildScaleYManipulator()
        {
            ScaleYManipulator = new CombinedManipulator(Content, false, true, false, false, false, false, 1.25)
            { TargetTransform = new MatrixTransform3D(GetFinalTransform().Value) };
            ScaleYManipulator.Transform3DTransformed += ScaleYManipulator_Transform3DTransformed;

            ScaleYManipulator.translateYManipulator.Length = 5;

            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            ScaleYManipulator.Pivot = center;
            ScaleYManipulator.Position = center;

            ScaleYManipulator.translateYManipulator.Position =
                          new Point3D(
                              center.X,
                              center.Y + ScaleYManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                              center.Z);

            // On the upper arch the Y scale handle points down, like the Y move handle.
            if (MyTooth.ParentTheModel.Arch == Arches.Upper)
            {
                ScaleYManipulator.translateYManipulator.Direction = new System.Windows.Media.Media3D.Vector3D(0, -1, 0);
            }


            MaterialHelper.ChangeOpacity(ScaleYManipulator.translateYManipulator.Material, 0.3);

            ScaleYManipulator.translateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleYManipulator.translateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
        }

        /// <summary>
        /// Same incremental scheme as the Z handler on the Y axis: delta 0.8 from OriginalScaleY
        /// gives a Y factor of 1.2 about the bridge or bounds centre.
        /// </summary>
        private void ScaleYManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            var newScaleval = ScaleYManipulator.translateYManipulator.Value - OriginalScaleY;

            var transform = Transform3DHelper.CombineTransform(
                new ScaleTransform3D(new Vector3D(1, 1 + (newScaleval / 4), 1), center), Transform.Clone());

            ScaleYNumber = newScaleval + ScaleYNumber;
            Transform = transform;

            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            else
            {
                UpdateAlignersTransform(MyTooth.MainViewModel.ModelStatus.Section);
            }

            UpdateTransform();
            // New baseline for the next Y delta.
            OriginalScaleY = ScaleYManipulator.translateYManipulator.Value;


            OnRevisionTransformed(EventArgs.Empty);
            GalronexViewPort.MainViewModel.UncheckCheckPoint();
            // Rebinds and recentres the move manipulator to match the scaled pontic.
            RotateTranslateManipulator.TargetTransform = Transform;
            RotateTranslateManipulator.Bind(this);

            UpdateRotateTranslateManipulatorCenter();
        }

        public double OriginalScaleY { get; set; }
        public CombinedManipulator ScaleYManipulator { get; set; }

        /// <summary>
        /// Same pattern as the Y and Z scale builders, using the X translate handle offset by r in
        /// X and ±r in Y.
        /// </summary>
        private void BuildScaleXManipulator()
        {

            ScaleXManipulator = new CombinedManipulator(Content, true, false, false, false, false, false, 1.25) { TargetTransform = new MatrixTransform3D(GetFinalTransform().Value) };
            ScaleXManipulator.Transform3DTransformed += ScaleXManipulator_Transform3DTransformed;

            ScaleXManipulator.translateXManipulator.Length = 5;

            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            ScaleXManipulator.Pivot = center;
            ScaleXManipulator.Position = center;

            ScaleXManipulator.translateXManipulator.Position =
               new Point3D(
                   center.X + ScaleXManipulator.InnerDiameter / 2,
                   center.Y + ScaleXManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                   center.Z);

            MaterialHelper.ChangeOpacity(ScaleXManipulator.translateXManipulator.Material, 0.3);

            ScaleXManipulator.translateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleXManipulator.translateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

        }

        /// <summary>
        /// Uses the X translate handle as a uniform-scale grip, coloured purple and pushed 2
        /// further in Z so it does not overlap the X handle of the move manipulator.
        /// </summary>
        private void BuildScaleXYZManipulator()
        {
            ScaleXYZManipulator = new CombinedManipulator(Content, true, false, false, false, false, false, 1.25);
            ScaleXYZManipulator.Transform3DTransformed += ScaleXYZManipulator_Transform3DTransformed;

            ScaleXYZManipulator.translateXManipulator.Length = 5;
            var center = Content.Bounds.GetCenter();


            // Same signed-distance placement as UpdateRotateTranslateManipulatorCenter for
            // bridges, here regardless of per-axis scale.
            if (MyShape == PonticShape.Bridge)
            {

                var manipulatorCenter = MyTooth.GetAxisTransform3D().Transform(center);

                var distance = center.DistanceTo(manipulatorCenter);

                if (center.Y < manipulatorCenter.Y)
                {
                    distance *= -1;
                }


                center = new Point3D(MyTooth.Center.X, MyTooth.Center.Y + distance, MyTooth.Center.Z);
            }


            ScaleXYZManipulator.Pivot = center;
            ScaleXYZManipulator.Position = center;

            ScaleXYZManipulator.translateXManipulator.Position =
                new Point3D(
                    center.X + ScaleXYZManipulator.InnerDiameter / 2,
                    center.Y + ScaleXYZManipulator.InnerDiameter / 2 * (Arch == Arches.Upper ? -1 : 1),
                    center.Z + 2);

            ScaleXYZManipulator.translateXManipulator.Color = Colors.Purple;

            MaterialHelper.ChangeOpacity(ScaleXYZManipulator.translateXManipulator.Material, 0.3);

            ScaleXYZManipulator.translateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleXYZManipulator.translateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            // Like the move manipulator, a bridge's uniform handle binds to itself in the tooth
            // axis frame, while other shapes bind to this visual and target its Transform.
            if (MyShape == PonticShape.Bridge)
            {
                ScaleXYZManipulator.Bind(ScaleXYZManipulator);
                ScaleXYZManipulator.TargetTransform =
                    new MatrixTransform3D(MyTooth.AxisToothVisual.GetFinalTransform3D().Value);
                ScaleXYZManipulator.Transform =
                    new MatrixTransform3D(MyTooth.AxisToothVisual.GetFinalTransform3D().Value);
            }
            else
            {
                ScaleXYZManipulator.TargetTransform = Transform;
                ScaleXYZManipulator.Bind(this);
            }
        }

        /// <summary>
        /// Shared by every handle: back to 0.3 when the mouse leaves.
        /// </summary>
        private void TranslateYManipulator_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 0.3);
        }

        /// <summary>
        /// Full opacity while hovered, so the active handle stands out.
        /// </summary>
        private void TranslateYManipulator_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 1);
        }

        /// <summary>
        /// Same incremental scheme as the Y and Z handlers on the X axis: delta 0.2 gives an X
        /// factor of 1.05, and ScaleXNumber gains 0.2.
        /// </summary>
        private void ScaleXManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var center = MyTooth.Center;
            if (MyShape != PonticShape.Bridge)
            {
                center = Content.Bounds.GetCenter();
            }

            var newScaleval = ScaleXManipulator.translateXManipulator.Value - OriginalScaleX;

            var transform = Transform3DHelper.CombineTransform(
               new ScaleTransform3D(new Vector3D(1 + (newScaleval / 4), 1, 1), center), Transform.Clone());

            ScaleXNumber = newScaleval + ScaleXNumber;
            Transform = transform;

            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            else
            {
                UpdateAlignersTransform(MyTooth.MainViewModel.ModelStatus.Section);
            }

            UpdateTransform();
            // New baseline for the next X delta.
            OriginalScaleX = ScaleXManipulator.translateXManipulator.Value;

            OnRevisionTransformed(EventArgs.Empty);
            GalronexViewPort.MainViewModel.UncheckCheckPoint();
            // Rebinds and recentres the move manipulator to match the scaled pontic.
            RotateTranslateManipulator.TargetTransform = Transform;
            RotateTranslateManipulator.Bind(this);

            UpdateRotateTranslateManipulatorCenter();
        }

        /// <summary>
        /// Adds the handle increment to ScaleXYZNumber, then GetManipulatorTransform builds the new
        /// Transform from the current state. For a bridge the factor is the absolute ScaleXYZNumber
        /// / 4: a move of +2 from the default 4 gives 6, so 1.5.
        /// </summary>
        private void ScaleXYZManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var newScaleval = ScaleXYZManipulator.translateXManipulator.Value - OriginalScaleXYZ;

            ScaleXYZNumber = newScaleval + ScaleXYZNumber;

            var finalTransform = GetManipulatorTransform();
            Transform = finalTransform.Clone();

            // Same static/moving split as the other handlers, followed by reading the interpolated
            // transform back.
            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            else
            {
                UpdateAlignersTransform(MyTooth.MainViewModel.ModelStatus.Section);
            }

            UpdateTransform();
            // New baseline for the next uniform delta.
            OriginalScaleXYZ = ScaleXYZManipulator.translateXManipulator.Value;
            OnRevisionTransformed(EventArgs.Empty);
            GalronexViewPort.MainViewModel.UncheckCheckPoint();
        }

        public double OriginalScaleX { get; set; }
        public double OriginalScaleXYZ { get; set; }

        public CombinedManipulator ScaleXManipulator { get; set; }
        public CombinedManipulator ScaleXYZManipulator { get; set; }


        /// <summary>
        /// Transform3DTransformed event for the manipulator. It will recalculate the new pontic position on the aligners.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            // For non-bridges, and for bridges that already have a per-axis scale, the manipulator
            // is bound to this visual and moves it directly. An unscaled bridge instead rebuilds
            // Transform from the manipulator's transform through GetManipulatorTransform.
            if (MyShape != PonticShape.Bridge)
            {
                RotateTranslateManipulator.Bind(this);
            }
            else
            {
                if (ScaleXNumber != 0 || ScaleYNumber != 0 || ScaleZNumber != 0)
                {
                    RotateTranslateManipulator.Bind(this);
                }
                else
                {
                    var finalTransform = GetManipulatorTransform();
                    Transform = finalTransform.Clone();
                }
            }
            // Keeps the uniform-scale handle attached to the move manipulator so both are drawn in
            // the same place.
            ScaleXYZManipulator.Transform = RotateTranslateManipulator.Transform;

            // Saves to all set-up aligners when static, otherwise to the current section only;
            // UpdateAlignersTransform raises the revision event for each saved section.
            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            else
            {
                UpdateAlignersTransform(MyTooth.MainViewModel.ModelStatus.Section);
            }

            UpdateTransform();

            GalronexViewPort.MainViewModel.UncheckCheckPoint();
        }


        /// <summary>
        /// Bridge path: an optional mirror in X about the tooth centre, then a uniform scale of
        /// ScaleXYZNumber / 4 about the tooth centre, then the inverse of the tooth axis visual's
        /// original transform, then the manipulator's transform. The result is the pontic moved by
        /// how far the manipulator has moved from the tooth's starting pose.
        /// </summary>
        private Transform3D GetManipulatorTransform()
        {
            if (MyShape == PonticShape.Bridge)
            {
                Transform3D finalTransform = Transform3D.Identity;
                if (IsMirror)
                {
                    finalTransform = new ScaleTransform3D(new Vector3D(-1, 1, 1), MyTooth.Center);
                }

                var translate = Transform3DHelper.CombineTransform(
                               MyTooth.AxisToothVisual.OriginalTransform3D.Inverse,
                               RotateTranslateManipulator.Transform);

                var scale = new ScaleTransform3D(new Vector3D(ScaleXYZNumber / 4,
                   ScaleXYZNumber / 4, ScaleXYZNumber / 4), MyTooth.Center);

                return Transform3DHelper.CombineTransform(Transform3DHelper.CombineTransform(finalTransform, scale), translate);
            }
            else
            {
                // Non-bridge path: an incremental uniform scale of 1 + delta / 4 about the bounds
                // centre, ahead of the current Transform. It also adds the delta to
                // ScaleXYZNumber, so this call changes state.
                var bounds = Content.Bounds;
                var center = bounds.GetCenter();

                var newScaleval = ScaleXYZManipulator.translateXManipulator.Value - OriginalScaleXYZ;

                var transform = Transform3DHelper.CombineTransform(
                    new ScaleTransform3D(new Vector3D(1 + (newScaleval / 4), 1 + (newScaleval / 4), 1 + (newScaleval / 4)), center), Transform.Clone());

                ScaleXYZNumber = newScaleval + ScaleXYZNumber;
                return transform;
            }

        }

        /// <summary>
        /// Finds or creates this pontic's PonticData entry in the given section's list, matched by
        /// Id, and copies in the current matrices, mirror flag and scale numbers. The section must
        /// exist in the tooth's aligners, and the list is created on first use.
        /// </summary>
        private void UpdateAlignersTransform(int section)
        {
            if (MyTooth.Aligners[section].Pontics == null)
            {
                MyTooth.Aligners[section].Pontics = new List<PonticData>();
            }

            // Entries are keyed by Id, so each section holds at most one entry per pontic added
            // through this method.
            if (!MyTooth.Aligners[section].Pontics.Any(p => p.Id == Id))
            {
                MyTooth.Aligners[section].Pontics.Add(new PonticData
                {
                    Id = Id,
                    Transformation = Transform.Clone().Value,
                    RotateTranslateManipulatorTransform = RotateTranslateManipulator.Transform.Clone().Value,
                    ScaleXYZManipulatorTransform = ScaleXYZManipulator.Transform.Clone().Value,
                    IsMirror = IsMirror,
                    ScaleXYZNumber = ScaleXYZNumber,
                    ScaleXNumber = ScaleXNumber,
                    ScaleYNumber = ScaleYNumber,
                    ScaleZNumber = ScaleZNumber
                });
            }
            else
            {
                var ponticData = MyTooth.Aligners[section].Pontics.First(p => p.Id == Id);
                ponticData.Transformation = Transform.Clone().Value;
                ponticData.RotateTranslateManipulatorTransform = RotateTranslateManipulator.Transform.Clone().Value;
                ponticData.ScaleXYZManipulatorTransform = ScaleXYZManipulator.Transform.Clone().Value;
                ponticData.IsMirror = IsMirror;
                ponticData.ScaleXYZNumber = ScaleXYZNumber;
                ponticData.ScaleXNumber = ScaleXNumber;
                ponticData.ScaleYNumber = ScaleYNumber;
                ponticData.ScaleZNumber = ScaleZNumber;
            }
            // Raised once per section written, so a static pontic raises it once for each set-up
            // aligner.
            OnRevisionTransformed(EventArgs.Empty);
        }

        public Transform3D PreTreatmentTransform3D { get; set; }


        /// <summary>
        /// Get the apropiate final transformation based on the interpolation from the first to the last aligner
        /// </summary>
        /// <returns></returns>
        public Transform3D GetFinalTransform()
        {
            // The start is the set-up aligner with the highest key at or below the section; at
            // least one must exist. The end is the first set-up aligner, in collection order,
            // whose key is above it, or the start when none is. Missing PonticData counts as the
            // identity matrix.
            var section = MyTooth.MainViewModel.ModelStatus.GetSection(null, this);

            var start = MyTooth.Aligners.Where(p => p.IsSetup && p.Key <= section).OrderByDescending(p => p.Key).First();
            var end = MyTooth.Aligners.Where(p => p.IsSetup && p.Key > section).FirstOrDefault();

            if (end == null) end = start;


            var startMatrix = Transform3D.Identity.Value;
            if (MyTooth.Aligners[start].Value.Pontics != null && MyTooth.Aligners[start].Value.Pontics.FirstOrDefault(p => p.Id == Id) != null)
            {
                startMatrix = MyTooth.Aligners[start].Value.Pontics.First(p => p.Id == Id).Transformation;
            }

            // With no saved pose at the end stage, the start matrix is used for both ends.
            var endMatrix = startMatrix;
            if (end != null && MyTooth.Aligners[end].Value.Pontics != null && MyTooth.Aligners[end].Value.Pontics.FirstOrDefault(p => p.Id == Id) != null)
            {
                endMatrix = MyTooth.Aligners[end].Value.Pontics.First(p => p.Id == Id).Transformation;
            }

            // Passes both matrices with the span end - start and the offset section - start, each
            // divided by 100. Example: start 3, end 8, section 5 passes (8-3)/100 and (5-3)/100.
            // The result is cloned so callers get their own instance.
            return
                 GarroTors.GetDividedTransform3DGroup(new MatrixTransform3D(startMatrix),
                    new MatrixTransform3D(endMatrix),
               (end.Key - start.Key) / 100, (section - start.Key) / 100).Clone();
        }


        /// <summary>
        /// Restores the manipulator state saved for the current section; if the section has no
        /// aligner entry, no saved data for this Id, or an identity move matrix, the manipulators
        /// are left as they are.
        /// </summary>
        public void UpdateManipulatorTransform()
        {
            var section = MyTooth.MainViewModel.ModelStatus.GetSection(null, this);
            if (!MyTooth.Aligners.ContainsKey(section)) return;

            if (MyTooth.Aligners[section].Value.Pontics != null && MyTooth.Aligners[section].Value.Pontics.FirstOrDefault(p => p.Id == Id) != null)
            {
                var ponticData = MyTooth.Aligners[section].Value.Pontics.First(p => p.Id == Id);


                if (!ponticData.RotateTranslateManipulatorTransform.IsIdentity)
                {
                    // A bridge manipulator takes the saved matrix as a fresh transform, with a
                    // clone as its target so the two are separate instances. Other shapes share
                    // this visual's Transform, and their pivot goes back to the bounds centre.
                    if (MyShape == PonticShape.Bridge)
                    {
                        RotateTranslateManipulator.Transform = new MatrixTransform3D(ponticData.RotateTranslateManipulatorTransform);
                        RotateTranslateManipulator.TargetTransform = new MatrixTransform3D(ponticData.RotateTranslateManipulatorTransform).Clone();
                    }
                    else
                    {
                        RotateTranslateManipulator.Transform = Transform;
                        RotateTranslateManipulator.TargetTransform = Transform;

                        RotateTranslateManipulator.Pivot = Content.Bounds.GetCenter();
                    }



                    // The uniform handle follows the move manipulator, and the mirror flag and
                    // scale totals come back from the saved data so later drags build on them.
                    ScaleXYZManipulator.Transform = RotateTranslateManipulator.Transform;
                    IsMirror = ponticData.IsMirror;
                    ScaleXNumber = ponticData.ScaleXNumber;
                    ScaleYNumber = ponticData.ScaleYNumber;
                    ScaleZNumber = ponticData.ScaleZNumber;
                    ScaleXYZNumber = ponticData.ScaleXYZNumber;
                }
            }
        }

        /// <summary>
        /// Replaces Transform with the value derived from the saved aligner matrices for the
        /// current section.
        /// </summary>
        public void UpdateTransform()
        {
            Transform = GetFinalTransform().Clone();
        }


        /// <summary>
        /// Color of the visual.
        /// </summary>
        public Color Color
        {
            // Beige in the sections-slider view, gray for a static pontic, orchid for one that
            // moves across stages.
            get
            {
                if (GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    return Colors.Beige;
                }
                if (IsStatic)
                {
                    return Colors.Gray;
                }

                return Colors.MediumOrchid;
            }

        }

        /// <summary>
        /// Starts from the arch opacity, subtracts 0.2 when ShouldPrint holds or 0.8 when not, then
        /// subtracts 0.8 - AttachmentsOpacity / 100, with a floor at 0. Example: arch 1, printed,
        /// attachments 50 gives 1 - 0.2 - 0.3 = 0.5. Not printed, the same gives -0.1, clamped to
        /// 0, which keeps it off screen.
        /// </summary>
        public double Opacity
        {
            get
            {


                var opacity = MyTooth.ParentTheModel.Arch == Arches.Upper ? MyTooth.MainViewModel.UpperOpacity : MyTooth.MainViewModel.LowerOpacity;
                var finalOpacity = ShouldPrint ? opacity - 0.2 : opacity - 0.8;


                finalOpacity -= 0.8 - (GalronexViewPort.MainViewModel.AttachmentsOpacity / 100);

                return finalOpacity < 0 ? 0 : finalOpacity;
            }
        }

        /// <summary>
        /// Builds a new material from the current Color on every read, so colour changes show at
        /// the next Paint; the setter ignores its value.
        /// </summary>
        public System.Windows.Media.Media3D.Material Material
        {
            get { return MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); }
            set { }
        }

        public bool IsHover { get; set; }

        /// <summary>
        /// In the sections-slider view the slider value is the stage. Otherwise the tooth's aligner
        /// number for the current section is parsed, with 0 if it is not an integer. StartStage is
        /// inclusive and a null EndStage means no upper limit. Example: StartStage 3, EndStage
        /// null, aligner "5" gives true.
        /// </summary>
        public bool ShouldPrint
        {
            get
            {
                if (GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    return GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Value >= StartStage &&
                                        (EndStage == null || GalronexViewPort.MainWindow.ViewOnlySectionsSlider.Value <= EndStage);
                }



                var alignerNumber = MyTooth.GetAlignerNumber(GalronexViewPort.MainViewModel.ModelStatus.Section, true);
                var alignerNumberInt = 0;
                int.TryParse(alignerNumber, out alignerNumberInt);
                return alignerNumberInt >= StartStage && (EndStage == null || alignerNumberInt <= EndStage);

            }
        }

        /// <summary>
        /// On screen only when not hidden and opacity is above 0. In the sections-slider view it
        /// also needs to be not print-only or the trimline button to be checked.
        /// </summary>
        public bool ShouldBeOnScreen
        {
            get
            {
                return !IsHidden &&
                       Opacity > 0 &&
                       (MyTooth.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Collapsed || !IsPrintOnly ||
                        MyTooth.MainWindow.ShowTrimlineBn.IsChecked == true);
            }
        }

        public string File { get; set; }

        /// <summary>
        /// Adds the visual, refreshes the scale handles and restores manipulator state for the
        /// current section before deciding on manipulators. Transform and paint come last so they
        /// reflect the restored state.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();

                UpdateScaleManipulatos();
                UpdateManipulatorTransform();
                if (ManipulatorShouldBeOnScreen)
                {

                    AddManipulatorToScreen();
                }
                else
                {
                    RemoveManipulatorFromScreen();
                }
                UpdateTransform();
                Paint();

            }
            else
            {
                // Off screen, the manipulators go too, so no handle is left without its pontic.
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        public bool IsHidden { get; set; }
        public ModelVisual3D Model => this;
        public int StartStage { get; set; }
        public int? EndStage { get; set; }
        public CombinedManipulator RotateTranslateManipulator { get; set; }
        /// <summary>
        /// Chooses which manipulator set AddManipulatorToScreen adds: the three axis scale handles
        /// when true, the move manipulator and uniform handle when false.
        /// </summary>
        public bool ScaleMode { get; set; }
        /// <summary>
        /// Set only by ChangeShape, which rebuilds the manipulators afterwards because their
        /// centres and binding depend on it.
        /// </summary>
        public PonticShape MyShape { get; private set; }

        public double ScaleXNumber { get; set; }
        public double ScaleYNumber { get; set; }
        public double ScaleZNumber { get; set; }
        /// <summary>
        /// 4 means unit scale for a bridge (4 / 4 = 1); per-axis numbers are running deltas
        /// starting at 0.
        /// </summary>
        public double ScaleXYZNumber
        {
            get => _scaleXYZNumber; set
            {
                _scaleXYZNumber = value;
            }
        }
        public bool IsMirror { get; set; }

        /// <summary>
        /// Sets the shared section to the requested one so GetFinalTransform evaluates there, then
        /// puts the old section back. Anything else that reads the section in between sees the
        /// temporary value.
        /// </summary>
        public Transform3D SimulatedPreTreatmenTransform3D(int section)
        {
            var oldSection = GalronexViewPort.MainViewModel.ModelStatus.Section;
            GalronexViewPort.MainViewModel.ModelStatus.Section = section;

            var transform = GetFinalTransform();
            GalronexViewPort.MainViewModel.ModelStatus.Section = oldSection;

            return transform;
        }

        /// <summary>
        /// Manipulators are taken off screen before DisposeManipulators nulls them, since
        /// RemoveManipulatorFromScreen does nothing once the move manipulator is null.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            RemoveManipulatorFromScreen();

            DisposeManipulators();
            RemoveFromScreen();
            GalronexViewPort.MainViewModel.UncheckCheckPoint();
        }

        /// <summary>
        /// Unhooks the move and per-axis scale event handlers and drops those four references; call
        /// RemoveManipulatorFromScreen first.
        /// </summary>
        private void DisposeManipulators()
        {


            RotateTranslateManipulator.Transform3DTransformed -= Manipulator_Transform3DTransformed;

            ScaleXManipulator.Transform3DTransformed -= ScaleXManipulator_Transform3DTransformed;
            ScaleYManipulator.Transform3DTransformed -= ScaleYManipulator_Transform3DTransformed;
            ScaleZManipulator.Transform3DTransformed -= ScaleZManipulator_Transform3DTransformed;


            RotateTranslateManipulator = null;
            ScaleXManipulator = null;
            ScaleYManipulator = null;
            ScaleZManipulator = null;
        }

        /// <summary>
        /// The tooth's mode and transform are updated first so the tooth and pontic are shown in
        /// the same mode.
        /// </summary>
        public void SimulatePost()
        {
            MyTooth.SimulatePostMode = true;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            SimulatePostMode = true;
            Transform = GetFinalTransform();
        }

        /// <summary>
        /// Same order as SimulatePost, with both flags cleared.
        /// </summary>
        public void SimulatePre()
        {
            MyTooth.SimulatePostMode = false;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            SimulatePostMode = false;
            Transform = GetFinalTransform();
        }

        /// <summary>
        /// A translate event becomes a translation by the event vector. A rotate event uses that
        /// vector as the axis and the angle times 10, in degrees, about Center: angle 1.5 gives 15
        /// degrees. Any other type returns an identity MatrixTransform3D.
        /// </summary>
        public Transform3D GetNewTransform3D(TransformEventArgs e)
        {
            Transform3D newTransform3D = new MatrixTransform3D();
            if (e.TransformType == TransformType.Translate)
            {
                newTransform3D = new TranslateTransform3D(e.TranslateVector3D);
            }
            else if (e.TransformType == TransformType.Rotate)
            {
                newTransform3D = new RotateTransform3D(new AxisAngleRotation3D(e.TranslateVector3D, e.RotationAngle * (10)), Center);
            }

            return newTransform3D;
        }

        /// <summary>
        /// Adds this visual to the viewport's cutting-plane children if it is not already there; it
        /// removes nothing.
        /// </summary>
        private void RemoveAddVisual()
        {
            if (!GalronexViewPort.CuttingPlaneChildrens.Contains(this))
            {
                GalronexViewPort.CuttingPlaneChildrens.Add(this);
            }
        }

        /// <summary>
        /// Flips the pontic in X about the tooth centre. Existing aligner entries have their saved
        /// matrix mirrored in place, and sections without an entry get one built from the mirrored
        /// current final transform. Since the mirror is applied ahead of the saved matrix each
        /// time, two calls cancel out.
        /// </summary>
        public void Mirror()
        {
            IsMirror = !IsMirror;

            var transform = Transform3DHelper.CombineTransform(
               new ScaleTransform3D(new Vector3D(-1, 1, 1), MyTooth.Center), GetFinalTransform());

            foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
            {

                if (aligner.Pontics == null)
                {
                    aligner.Pontics = new List<PonticData>();
                }

                if (aligner.Pontics.Any(p => p.Id == Id))
                {
                    aligner.Pontics.First(p => p.Id == Id).Transformation =
                        Transform3DHelper.CombineTransform(new ScaleTransform3D(new Vector3D(-1, 1, 1), MyTooth.Center),
                            new MatrixTransform3D(aligner.Pontics.First(p => p.Id == Id).Transformation)).Value;
                    aligner.Pontics.First(p => p.Id == Id).IsMirror = IsMirror;
                }

                else
                {
                    // A new entry gets only Id and the matrix; its other fields keep their
                    // defaults.
                    aligner.Pontics.Add(new PonticData
                    {
                        Id = Id,
                        Transformation = transform.Value
                    });
                }
            }
            // Reads the mirrored pose back, then redraws with the manipulators removed first so
            // Show adds them again if needed.
            UpdateTransform();
            RemoveManipulatorFromScreen();
            Show();
        }

        internal void ChangeShape(PonticShape shape, bool transformAligners = true)
        {
            // A new shape starts with no scale: uniform back to 4, per-axis totals and all handle
            // baselines to 0.
            ScaleXYZNumber = 4;
            ScaleXNumber = 0;
            ScaleYNumber = 0;
            ScaleZNumber = 0;
            OriginalScaleXYZ = 0;
            OriginalScaleX = 0;
            OriginalScaleY = 0;
            OriginalScaleZ = 0;

            // The anchor is the tooth centre when switching to a bridge, otherwise the centre of
            // the current geometry before it is replaced.
            var oldCenter = MyTooth.Center;
            if (shape != PonticShape.Bridge)
            {
                oldCenter = Content.Bounds.GetCenter();
            }


            MyShape = shape;
            var center = oldCenter;
            IsMirror = false;
            if (shape == PonticShape.Bridge || shape == PonticShape.Tooth)
            {
                // Wrapped in a group like the STL shapes, so Content always holds a Model3DGroup
                // after this method.
                var modelGroup = new Model3DGroup();
                // A bridge and the tooth shape reuse the tooth's own geometry and material;
                // MyTooth.Content must be a GeometryModel3D.
                var model3D = new GeometryModel3D
                {
                    Geometry = ((GeometryModel3D)MyTooth.Content).Geometry,
                    Material = MyTooth.MainViewModel.ToothMaterial,
                    BackMaterial = MyTooth.MainViewModel.ToothMaterial
                };
                modelGroup.Children.Add(model3D);
                Content = modelGroup;





            }
            else
            {
                string file = null;
                switch (shape)
                {
                    case PonticShape.Bar:
                        // Shape meshes come from the Library folder under the assembly location.
                        file = Path.Combine(MyTooth.MainWindow.AssemblyLocation, "Library", "PonticBar.stl");
                        break;
                    case PonticShape.Bridge:
                        break;
                    case PonticShape.Cylinder:
                        file = Path.Combine(MyTooth.MainWindow.AssemblyLocation, "Library", "PonticCylinder.stl");
                        break;
                    case PonticShape.RetainerWire:
                        file = Path.Combine(MyTooth.MainWindow.AssemblyLocation, "Library", "RetainerWire.stl");

                        break;
                }


                // Only Bar, Cylinder and RetainerWire come here, each from its file.
                var model = new StLReader(null).Read(file);
                // Children with empty bounds are dropped so they do not affect the bounds-centre
                // calculations.
                var group = new Model3DGroup();
                foreach (var child in model.Children)
                {
                    if (child.Bounds != Rect3D.Empty)
                    {
                        group.Children.Add(child);
                    }
                }

                Content = group;


            }

            // Centre of the new geometry, compared against the old anchor below.
            center = Content.Bounds.GetCenter();
            if (transformAligners)
            {
                // Shifts the new geometry so its centre lands on the old anchor. Example: old
                // anchor (10,0,5), new centre (2,1,5) gives an offset of (8,-1,0).
                var offset = new TranslateTransform3D(
                 oldCenter.X - center.X,
                 oldCenter.Y - center.Y,
                   oldCenter.Z - center.Z);

                Transform = Transform3DHelper.CombineTransform(offset, Transform.Clone());

                // A bridge uses the tooth's own mesh in place, so its transform and the move
                // manipulator's are reset to identity.
                if (shape == PonticShape.Bridge)
                {
                    Transform = Transform3D.Identity;
                    RotateTranslateManipulator.Transform = Transform3D.Identity;
                }

                // The new pose is written to every set-up aligner, whether or not the pontic is
                // static.
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }




            // The old manipulators were built for the old Content and shape, so they are removed
            // and unhooked before new ones are built from the current state.
            RemoveManipulatorFromScreen();
            DisposeManipulators();


            BuildManipulator();
            UpdateTransform();
            Show();
        }



        /// <summary>
        /// A static pontic pushes its current Transform to every set-up aligner, so all stages
        /// match after the flag changes; a moving one keeps its per-stage data. Repaints in both
        /// cases.
        /// </summary>
        internal void UpdateStatic()
        {
            if (IsStatic)
            {
                foreach (var aligner in MyTooth.Aligners.Where(p => p.IsSetup))
                {
                    UpdateAlignersTransform(aligner.Key);
                }
            }
            Paint();
        }

        /// <summary>
        /// Stores shape, static and print-only flags, stage range and the tooth's ObjectId under a
        /// fixed type name. UniqueId comes from GetGeometryId, so it equals the pontic's Id. No
        /// matrices are included.
        /// </summary>
        public CloudItemRevision GetCloudRevision()
        {
            var parameters = new CloudItemRevision
            {
                ObjectID = "Pontic",
                UniqueId = GetGeometryId(),
                Revision = new CloudPonticRevisionData
                {
                    Shape = MyShape,
                    IsStatic = IsStatic,
                    MyTooth = MyTooth.ObjectId,
                    StartStage = StartStage,
                    EndStage = EndStage,
                    PrintOnly = IsPrintOnly
                }
            };

            return parameters;
        }

        public void LoadCloudRevision(object revision, string objectId = null)
        {
        }

        public void RemoveCloudRevision()
        {
        }
        /// <summary>
        /// Returns the Guid's default string form, the same value used as UniqueId.
        /// </summary>
        public string GetGeometryId()
        {
            return Id.ToString();
        }

    }
}

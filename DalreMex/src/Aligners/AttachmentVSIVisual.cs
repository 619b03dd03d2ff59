/*
 * Represents one attachment shape placed on a tooth in a 3D scene, holding its pose relative to
 * the tooth in PreTreatmentTransform3D and deriving the displayed Transform by applying that pose
 * and then the tooth's final transform (GetFinalTransform, UpdateTransform). Manipulators built in
 * the constructor let the user rotate it, move it freely or scale it along one axis, and their
 * change handlers fold the new world pose back into the tooth-relative pose and raise a revision
 * event. Selection, the stage range and the computed opacity decide whether the visual and its
 * manipulators are children of the parent visual. Marker points come from a stored record, a
 * shared dictionary keyed by file name, or an HTTP lookup by mesh measures. Once loaded, they
 * enable bracket-based alignment: rotating the attachment to match the tooth's axes and snapping
 * it onto the tooth surface at a set penetration depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalreMex.CustomUIs;
using DalreMex.Extensions;
using DalreMex.Modeling;
using System.Windows.Input;
using Material = System.Windows.Media.Media3D.Material;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using System.Windows.Media;
using DalreMex.Modifications;
using DalreMex.Properties;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Threading;
using GarroTor;
using GarroLix.Tools;
using PropertyChanged;

namespace DalreMex.Aligners
{
    /// <summary>
    /// Most state is public and mutable, so callers and the manipulator handlers change it
    /// directly; after changing PreTreatmentTransform3D, UpdateTransform must run before the visual
    /// shows the new pose.
    /// </summary>
    public sealed class AttachmentVsiVisual : VsiVisual, ISelectable, IClickable, IListable, IHaveTooth, IMirrorable, ITransformable, IPaintable, IShowable, ISurface
    {
        /// <summary>
        /// Set to true by SimulatePost and to false by SimulatePre, together with the tooth's own
        /// flag; nothing in this class reads it.
        /// </summary>
        public bool SimulatePostMode = false;
        /// <summary>
        /// Becomes true after the first RotateBracketAngulation call in ApplyTransformToVisual, so
        /// the angulation correction runs only once per attachment, however many times it is
        /// placed.
        /// </summary>
        public bool changedDirection = false;
        public bool IsSelected { get; set; }

        /// <summary>
        /// Computed from the tooth's model, so it is excluded from the generated change
        /// notifications.
        /// </summary>
        [DoNotNotify]
        public override Arches Arch => MyTooth.ParentTheModel.Arch;

        public ToothArcadVisual3D MyTooth { get; set; }

        public CombinedManipulator RotateManipulator { get; set; }

        public CombinedManipulator FreeManipulator { get; set; }

        public bool Inverted { get; set; }
        public bool IsShifted { get; set; }
        public bool Lingual { get; set; }
        public bool PrecisionCut { get; set; }
        public bool CenterWhenPossible { get; set; }

        public AttachmentOptions Option { get; set; }

        public Point3D CenterPoint { get; set; }
        public bool FreeMode { get; set; }

        /// <summary>
        /// Manipulators appear only for the selected attachment and only while the main window
        /// allows movements; Show, AddManipulatorToScreen and the selection handler all check this.
        /// </summary>
        [DoNotNotify]
        private bool ManipulatorShouldBeOnScreen => IsSelected && ArcadViewPort.MainWindow.CanMakeMovements;

        /// <summary>
        /// Turning on the single-object view hides this attachment unless it or its tooth is
        /// selected; Show then removes it because IsHidden makes ShouldBeOnScreen false.
        /// </summary>
        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
            if (MyTooth.IsSelected || IsSelected)
                return;

            IsHidden = true;
            Show();
        }

        /// <summary>
        /// Clearing the flag does not force the attachment back; Show re-adds it only if the other
        /// ShouldBeOnScreen conditions hold.
        /// </summary>
        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
            IsHidden = false;
            Show();
        }

        /// <summary>
        /// The whole removal runs only when RotateManipulator exists. The three scale handles are
        /// removed together with the rotate ring because AddManipulatorToScreen adds them as one
        /// set.
        /// </summary>
        public void RemoveManipulatorFromScreen()
        {

            if (RotateManipulator != null)
            {
                if (ParentVisual.Children.Contains(RotateManipulator))
                {
                    ParentVisual.Children.Remove(RotateManipulator);
                    ParentVisual.Children.Remove(ScaleXManipulator);
                    ParentVisual.Children.Remove(ScaleYManipulator);
                    ParentVisual.Children.Remove(ScaleZManipulator);
                }

                if (ParentVisual.Children.Contains(FreeManipulator))
                {
                       ParentVisual.Children.Remove(FreeManipulator);
                }
            }
        }

        /// <summary>
        /// IsSelected is not changed here, so the manipulator check depends on whatever set the
        /// flag before this event. Paint runs in both branches so the colour follows the new
        /// selection.
        /// </summary>
        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (Equals(e.SelectedVisual, this))
            {
                AddVisualToScreen();

                if (ManipulatorShouldBeOnScreen)
                {
                    AddManipulatorToScreen();
                }

                ShowOptions();
                MyTooth.Show3Views();
                // The scale handles are re-targeted at the current final pose so they draw around
                // the attachment where it is now.
                UpdateScaleManipulatos();
            }
            else
            {
                RemoveManipulatorFromScreen();
                // The delete button is shared, so it stays visible when another attachment takes
                // the selection and is hidden for any other kind of visual.
                if (!(e.SelectedVisual is AttachmentVsiVisual))
                {
                    HideOptions();
                }
            }
            Paint();
        }

        /// <summary>
        /// Each scale handle gets its own MatrixTransform3D built from a fresh GetFinalTransform
        /// call; call this after any pose change or the handles stay at the old place.
        /// </summary>
        public void UpdateScaleManipulatos()
        {
            ScaleXManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            ScaleYManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            ScaleZManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
        }

        /// <summary>
        /// After IsSelected is cleared, Show removes the manipulators, because
        /// ManipulatorShouldBeOnScreen is now false, and keeps the visual only if ShouldBeOnScreen
        /// still holds.
        /// </summary>
        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            HideOptions();
            ArcadViewPort.MainWindow.ReviseSetupControl.Visibility = Visibility.Hidden;
            Show();
        }

        public void HideOptions()
        {
            ArcadViewPort.MainWindow.ReviseSetupControl.DeleteAttachmentBn.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// FreeMode picks one of two sets: when false, the rotate ring plus the three scale
        /// handles; when true, the six-handle free manipulator. The Contains checks stop the same
        /// set from being added twice.
        /// </summary>
        public void AddManipulatorToScreen()
        {
            if (RotateManipulator != null && !FreeMode)
            {
                if (!ParentVisual.Children.Contains(RotateManipulator))
                {
                    ParentVisual.Children.Add(RotateManipulator);
                    ParentVisual.Children.Add(ScaleXManipulator);
                    ParentVisual.Children.Add(ScaleYManipulator);
                    ParentVisual.Children.Add(ScaleZManipulator);
                }
            }

            if (FreeManipulator != null && FreeMode)
            {
                if (!ParentVisual.Children.Contains(FreeManipulator))
                {
                    ParentVisual.Children.Add(FreeManipulator);
                }
            }
        }

        /// <summary>
        /// File and MyTooth must be set before BuildManipulator, because the builders read Arch and
        /// GetFinalTransform through the tooth. GetFinalTransform treats the still-null
        /// PreTreatmentTransform3D as identity during the build.
        /// </summary>
        public AttachmentVsiVisual(string file, ToothArcadVisual3D myTooth, ArcadViewPort arcadViewPort, ModelVisual3D parentVisual3D, Model3D content) :
            base(arcadViewPort, parentVisual3D, content)
        {
            File = file;
            MyTooth = myTooth;

            BuildManipulator();

            // New attachments cover the main window's default stage range; ShouldPrint compares
            // the current stage with StartStage and EndStage.
            StartStage = arcadViewPort.MainWindow.DefaultStartStage;
            EndStage = arcadViewPort.MainWindow.DefaultEndStage;
            // Penetration is the depth ApplySurface passes to the tooth's MoveToBracket.
            Penetration = 0.2;
            PreTreatmentTransform3D = Transform3D.Identity;
        }

        public DalreMex.Modifications.GalronexContextMenu ArcadContextMenu { get; set; }

        /// <summary>
        /// The rotate and scale builders add their manipulators to the parent right away; the free
        /// manipulator is only added later, by AddManipulatorToScreen in FreeMode.
        /// </summary>
        public void BuildManipulator()
        {
            BuildRotateManipulator();

            BuildFreeManipulator();

            BuildScaleXManipulator();
            BuildScaleYManipulator();
            BuildScaleZManipulator();
        }

        private void BuildScaleZManipulator()
        {
            // Only the third axis flag is set; its translateZManipulator handle is the one styled
            // and read below.
            ScaleZManipulator = new CombinedManipulator(Content, false, false, true, false, false, false, 1.25)
            {
                TargetTransform = Transform,

            };
            ScaleZManipulator.Transform3DTransformed += ScaleZManipulator_Transform3DTransformed;
            ScaleZManipulator.Position = Content.Bounds.GetCenter();
            ScaleZManipulator.Pivot = Content.Bounds.GetCenter();

            // The first Position assignment is overwritten: the handle sits 2 units along +Z from
            // the bounds centre, so for a centre of (1, 2, 3) it is drawn at (1, 2, 5), while the
            // pivot stays at the centre.
            ScaleZManipulator.Position = new Point3D(Content.Bounds.GetCenter().X, Content.Bounds.GetCenter().Y,
                Content.Bounds.GetCenter().Z + 2);
            ScaleZManipulator.Pivot = Content.Bounds.GetCenter();

            ScaleZManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            // Handles start at opacity 0.3; the shared enter and leave handlers raise it to 1
            // while hovered and set it back.
            MaterialHelper.ChangeOpacity(ScaleZManipulator.translateZManipulator.Material, 0.3);
            ScaleZManipulator.translateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleZManipulator.translateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
            ParentVisual.Children.Add(ScaleZManipulator);
        }

        /// <summary>
        /// Turns a drag into a relative scale step of 1 + change/4, where change is the handle
        /// movement since the last event. For example, a handle moving from 0 to 0.4 scales by 1.1
        /// along Z; OriginalScaleZ then becomes 0.4, so the next event applies only the further
        /// movement.
        /// </summary>
        private void ScaleZManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var zDifference = ScaleZManipulator.translateZManipulator.Value - OriginalScaleZ;
            ArcadViewPort.MainWindow.ScaleAttachment(this, 1+(zDifference/4), "Z");
            OriginalScaleZ = ScaleZManipulator.translateZManipulator.Value;
            OnRevisionTransformed(new EventArgs());
        }

        /// <summary>
        /// Last handle value seen by the Z handler; it starts at 0 and is the baseline for the next
        /// increment.
        /// </summary>
        public double OriginalScaleZ { get; set; }

        public CombinedManipulator ScaleZManipulator { get; set; }

        /// <summary>
        /// Same layout as the Z handle, using the second axis flag and placed 2 units along +Y from
        /// the bounds centre.
        /// </summary>
        private void BuildScaleYManipulator()
        {
            ScaleYManipulator = new CombinedManipulator(Content, false, true, false, false, false, false, 1.25)
            {
                TargetTransform = Transform
            };
            ScaleYManipulator.Transform3DTransformed += ScaleYManipulator_Transform3DTransformed;
            ScaleYManipulator.Position = Content.Bounds.GetCenter();
            ScaleYManipulator.Pivot = Content.Bounds.GetCenter();

            ScaleYManipulator.Position = new Point3D(Content.Bounds.GetCenter().X,
                Content.Bounds.GetCenter().Y + 2, Content.Bounds.GetCenter().Z);
            ScaleYManipulator.Pivot = Content.Bounds.GetCenter();

            ScaleYManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            MaterialHelper.ChangeOpacity(ScaleYManipulator.translateYManipulator.Material, 0.3);
            ScaleYManipulator.translateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleYManipulator.translateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
            ParentVisual.Children.Add(ScaleYManipulator);
        }

        /// <summary>
        /// Same increment rule as for Z: a step of 0.2 on the Y handle scales by 1.05 along Y.
        /// </summary>
        private void ScaleYManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var yDifference = ScaleYManipulator.translateYManipulator.Value - OriginalScaleY;
            ArcadViewPort.MainWindow.ScaleAttachment(this, 1+(yDifference/4), "Y");
            OriginalScaleY = ScaleYManipulator.translateYManipulator.Value;
            OnRevisionTransformed(new EventArgs());
        }

        public double OriginalScaleY { get; set; }

        public CombinedManipulator ScaleYManipulator { get; set; }
        

        /// <summary>
        /// Same layout again, using the first axis flag and placed 2 units along +X from the bounds
        /// centre.
        /// </summary>
        private void BuildScaleXManipulator()
        {
            ScaleXManipulator = new CombinedManipulator(Content, true, false, false, false, false, false, 1.25)
            {
                TargetTransform = Transform
            };
            ScaleXManipulator.Transform3DTransformed += ScaleXManipulator_Transform3DTransformed;
            ScaleXManipulator.Position = Content.Bounds.GetCenter();
            ScaleXManipulator.Pivot = Content.Bounds.GetCenter();

            ScaleXManipulator.Position = new Point3D(Content.Bounds.GetCenter().X + 2, Content.Bounds.GetCenter().Y,
                Content.Bounds.GetCenter().Z);
            ScaleXManipulator.Pivot = Content.Bounds.GetCenter();

            ScaleXManipulator.TargetTransform = new MatrixTransform3D(GetFinalTransform().Value);
            MaterialHelper.ChangeOpacity(ScaleXManipulator.translateXManipulator.Material, 0.3);
            ScaleXManipulator.translateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            ScaleXManipulator.translateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
            ParentVisual.Children.Add(ScaleXManipulator);
        }

        /// <summary>
        /// Shared by every manipulator handle in this class despite its name; the sender is cast to
        /// Manipulator, so it may be attached only to manipulator handles.
        /// </summary>
        private void TranslateYManipulator_MouseLeave(object sender, MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 0.3);
        }

        private void TranslateYManipulator_MouseEnter(object sender, MouseEventArgs e)
        {
            MaterialHelper.ChangeOpacity(((Manipulator)sender).Material, 1);
        }

        /// <summary>
        /// Same increment rule for X; each axis keeps its own baseline, so dragging one handle does
        /// not change the steps of the others.
        /// </summary>
        private void ScaleXManipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            var xDifference = ScaleXManipulator.translateXManipulator.Value - OriginalScaleX;
            ArcadViewPort.MainWindow.ScaleAttachment(this, 1+(xDifference/4), "X");
            OriginalScaleX = ScaleXManipulator.translateXManipulator.Value;
            OnRevisionTransformed(new EventArgs());
        }

        public double OriginalScaleX { get; set; }

        public CombinedManipulator ScaleXManipulator { get; set; }

        /// <summary>
        /// All six flags are set, with a ring diameter of 7, an inner diameter of 6.2 and arrow
        /// length 5. This manipulator is not added to the parent here.
        /// </summary>
        private void BuildFreeManipulator()
        {
            FreeManipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1.25)
            {
                TargetTransform = Transform,
                Diameter = 7,
                InnerDiameter = 6.2
            }; 
            FreeManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            FreeManipulator.translateXManipulator.Length = 5;
            FreeManipulator.translateYManipulator.Length = 5;
            FreeManipulator.translateZManipulator.Length = 5;
            Point3D center = Content.Bounds.GetCenter();
            FreeManipulator.Position = center;
            // Each arrow sits half the inner diameter (3.1) from the centre along Y, on the
            // negative side for the upper arch. For a lower-arch centre at the origin, the X arrow
            // sits at (3.1, 3.1, 0), the Y arrow at (0, 3.1, 0) and the Z arrow at (0, 3.1, 3.1).
            FreeManipulator.translateXManipulator.Position = new Point3D(center.X + FreeManipulator.InnerDiameter / 2, center.Y + ((FreeManipulator.InnerDiameter / 2) * (Arch == Arches.Upper ? -1 : 1)), center.Z);
            FreeManipulator.translateYManipulator.Position = new Point3D(center.X, center.Y + ((FreeManipulator.InnerDiameter / 2) * (Arch == Arches.Upper ? -1 : 1)), center.Z);
            FreeManipulator.translateZManipulator.Position = new Point3D(center.X, center.Y + ((FreeManipulator.InnerDiameter / 2) * (Arch == Arches.Upper ? -1 : 1)), center.Z + (FreeManipulator.InnerDiameter / 2));
            FreeManipulator.Bind(this);
            FreeManipulator.Pivot = Content.Bounds.GetCenter();

            MaterialHelper.ChangeOpacity(FreeManipulator.rotateXManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(FreeManipulator.rotateYManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(FreeManipulator.rotateZManipulator.Material, 0.3);

            MaterialHelper.ChangeOpacity(FreeManipulator.translateXManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(FreeManipulator.translateYManipulator.Material, 0.3);
            MaterialHelper.ChangeOpacity(FreeManipulator.translateZManipulator.Material, 0.3);

            FreeManipulator.rotateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.rotateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            FreeManipulator.rotateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.rotateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            FreeManipulator.rotateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.rotateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;


            FreeManipulator.translateXManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.translateXManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            FreeManipulator.translateYManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.translateYManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            FreeManipulator.translateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            FreeManipulator.translateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;

            // On the upper arch the Y arrow sits below the centre, so its direction is flipped to
            // -Y to point away from the attachment.
            if (MyTooth.ParentTheModel.Arch == Arches.Upper)
            {
                FreeManipulator.translateYManipulator.Direction = new Vector3D(0, -1, 0);
            }
        }

        /// <summary>
        /// Only the last axis flag is set, so only the rotateZManipulator ring is styled and
        /// hooked; it is added to the parent at once.
        /// </summary>
        private void BuildRotateManipulator()
        {
            RotateManipulator = new CombinedManipulator(Content, false, false, false, false, false, true, 1.25)
            {
                TargetTransform = Transform,
                Diameter = 7, InnerDiameter = 6.2
            };

            RotateManipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            RotateManipulator.Position = Content.Bounds.GetCenter();
            RotateManipulator.Bind(this);
            RotateManipulator.Pivot = Content.Bounds.GetCenter();
            MaterialHelper.ChangeOpacity(RotateManipulator.rotateZManipulator.Material, 0.3);
            RotateManipulator.rotateZManipulator.MouseEnter += TranslateYManipulator_MouseEnter;
            RotateManipulator.rotateZManipulator.MouseLeave += TranslateYManipulator_MouseLeave;
            
            ParentVisual.Children.Add(RotateManipulator);
        }

        /// <summary>
        /// Shared by the rotate and free manipulators. The dragged world pose in Transform is
        /// turned back into a tooth-relative pose by applying the inverse of the tooth's final
        /// transform after it. The relative pose has to be stored before UpdateTransform, because
        /// UpdateTransform rebuilds Transform from that pose and would otherwise undo the drag.
        /// </summary>
        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(Transform.Clone(), MyTooth.GetFinalTransform3D(null).Inverse);
            OnRevisionTransformed(new EventArgs());
            
            
            UpdateTransform();
            UpdateScaleManipulatos();
        }

        /// <summary>
        /// May be null; GetFinalTransform reads null as identity, and AddBracketRevision replaces
        /// null with identity.
        /// </summary>
        public Transform3D PreTreatmentTransform3D { get; set; }

        /// <summary>
        /// Applies the relative pose first and the tooth's final transform second. Both parts are
        /// cloned, so the returned group shares no instances with the stored transforms.
        /// </summary>
        public Transform3D GetFinalTransform()
        {
            return
                Transform3DHelper.CombineTransform(
                    PreTreatmentTransform3D != null ? PreTreatmentTransform3D.Clone() : Transform3D.Identity,
                    MyTooth.GetFinalTransform3D(null).Clone());
        }

        /// <summary>
        /// Must follow every change to PreTreatmentTransform3D or to the tooth's pose, since
        /// Transform is only rebuilt here and in a few direct assignments.
        /// </summary>
        public void UpdateTransform()
        {
            Transform = GetFinalTransform().Clone(); 
        }

        /// <summary>
        /// Checks run in a fixed order. Test mode without marker points gives grey; selection and
        /// hover colours come next; then a palette chosen by the window title; finally precision
        /// cut, lingual or the default red.
        /// </summary>
        [DoNotNotify]
        public Color Color
        {
            get
            {
                if(ArcadViewPort.MainWindow.Test && BracketPoints == null)
                {
                    return Colors.Gray;
                }

                if (IsSelected)
                {
                    if (!IsHover)
                        return ToothSelected;
                    return ToothSelectedHover;
                }

                if (IsHover && MyTooth.MainWindow.edit_mode)
                    return ToothHover;

                // The title checks run in order and each matching branch always returns, so the
                // PrecisionCut and Lingual checks below apply only when none of the three titles
                // matches.
                if(ArcadViewPort.MainWindow.Title.Contains("EvdaNo Smile Studio")) {
                    // In this palette the first file-name check wins over the PrecisionCut and
                    // Inverted flags checked next.
                    if(File == "A30.stl") {
                        return Color.FromRgb(194, 195, 198);
                    }

                    if(PrecisionCut || File == "A29.stl" || File == "A33.stl" || File == "A23.stl" || Inverted) {
                        return Color.FromRgb(94, 114, 228);
                    }

                    return Color.FromRgb(19, 209, 220);
                }

                if(ArcadViewPort.MainWindow.Title.Contains("Weltera Smile Studio")) {
                    
                    // In this palette PrecisionCut wins over the file-name list below it.
                    if(PrecisionCut) {
                        return Colors.IndianRed;
                    }

                    if(File == "A23.stl" || File == "A33.stl" || File == "A34.stl" || File == "A36.stl" || File == "A37.stl" || File == "A29.stl") {
                        return Color.FromRgb(206, 150, 56);
                    }

                    return Color.FromRgb(20, 210, 208);
                
                }
                if(ArcadViewPort.MainWindow.Title.Contains("Ixnenex by Pridedor")) {
                    return Color.FromRgb(13, 86, 94);
                }

                if (PrecisionCut)
                {
                    return Colors.BlueViolet;
                }

                if (Lingual)
                {
                    return Colors.DodgerBlue;
                }

                return Colors.IndianRed;
            }
        }


        /// <summary>
        /// Starts from the tooth's opacity minus 0.2 when the current stage is in range, or minus
        /// 0.8 when it is not, then subtracts 0.8 minus the slider percentage / 100. For a tooth at
        /// 1.0 and a slider at 80: in range gives 0.8, out of range gives 0.2, and out of range at
        /// slider 50 gives -0.1, which is raised to 0. Only the lower bound is clamped.
        /// </summary>
        [DoNotNotify]
        public double Opacity
        {
            get
            {
                double newValue = ShouldPrint ? MyTooth.Opacity -  0.2: MyTooth.Opacity -  0.8;

                newValue -= 0.8 - (this.ArcadViewPort.MainViewModel.AttachmentsOpacity / 100.0);

                if (newValue < 0)
                    return 0;

                return newValue;
            }
        }
        

        /// <summary>
        /// Rebuilt from Color on every read, so it always reflects the current selection, hover and
        /// flags; the setter does nothing with the assigned value.
        /// </summary>
        [DoNotNotify]
        public Material Material
        {
            get
            {
                return MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0);
            }
            set { }
        }

        public bool IsHover { get; set; }

        /// <summary>
        /// True when the stage lies in StartStage..EndStage, with a null EndStage meaning no upper
        /// limit. The view-only slider's value is used while that slider is visible; otherwise the
        /// aligner number of the current section is parsed, and a failed parse counts as 0.
        /// </summary>
        [DoNotNotify]
        public bool ShouldPrint
        {
            get
            {
                if (ArcadViewPort.MainWindow.ViewOnlySectionsSlider.Visibility == Visibility.Visible)
                {
                    return ArcadViewPort.MainWindow.ViewOnlySectionsSlider.Value >= StartStage && (!EndStage.HasValue || ArcadViewPort.MainWindow.ViewOnlySectionsSlider.Value <= EndStage.Value);
                }
                string serie = MyTooth.GetAlignerNumber(ArcadViewPort.MainViewModel.ModelStatus.Section, true);
                int integerSerie = 0;
                int.TryParse(serie, out integerSerie);

                // For example, with StartStage 3 and EndStage null, an aligner number of "5" is in
                // range, while "x" parses to 0 and is out of range.
                return integerSerie >= StartStage && (!EndStage.HasValue || integerSerie <= EndStage.Value);
            }
        }

        /// <summary>
        /// All four must hold; in edit mode the stage range is ignored, but the opacity must still
        /// be above zero.
        /// </summary>
        [DoNotNotify]
        public bool ShouldBeOnScreen =>
            !IsHidden &&
                MyTooth.ShouldBeOnScreen &&
                Opacity > 0 &&
                (MyTooth.MainWindow.edit_mode || ShouldPrint);

        public string File { get; set; }

        /// <summary>
        /// The central refresh after selection, hidden or mode changes. A visible attachment gets
        /// its visual, re-targeted scale handles, the manipulator set its selection calls for, a
        /// rebuilt transform and fresh paint; otherwise the visual and its manipulators are
        /// removed.
        /// </summary>
        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                UpdateScaleManipulatos();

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
                RemoveFromScreen();
                RemoveManipulatorFromScreen();
            }
        }

        public bool IsHidden { get; set; }

        public ModelVisual3D Model => this;


        public int StartStage { get; set; }

        public int? EndStage { get; set; }

        /// <summary>
        /// Temporarily sets the model's current section, reads GetFinalTransform, then restores the
        /// previous section. The result is whatever the tooth's final transform gives while Section
        /// holds the requested value.
        /// </summary>
        public Transform3D SimulatedPreTreatmenTransform3D(int section)
        {
            int curSection = this.ArcadViewPort.MainViewModel.ModelStatus.Section;
            this.ArcadViewPort.MainViewModel.ModelStatus.Section = section;
            
            Transform3D t = GetFinalTransform();
            
            this.ArcadViewPort.MainViewModel.ModelStatus.Section = curSection;
            return t;
        }

        /// <summary>
        /// Needs marker points, a tooth axis and a relative pose, and returns unchanged if any is
        /// missing. Because Vector3D.AngleBetween gives an unsigned angle from 0 to 180, the method
        /// tries rotating by +angle and by -angle about the tooth's intrude axis, measures what is
        /// left after each trial, and keeps the better sign.
        /// </summary>
        public void RotateBracketAngulation()
        {
            if (BracketPoints == null || MyTooth.AxisToothVisual == null || PreTreatmentTransform3D == null)
            {
                return;
            }

            //Rotate to be perpendicular

            Vector3D oldDirection = MyTooth.AxisToothVisual.GetIn();

            // Reference direction: In for a non-lingual attachment, Out for a lingual one; the
            // left quadrant swaps these, giving Out for non-lingual and In for lingual.
            if(Lingual) {
                oldDirection = MyTooth.AxisToothVisual.GetOut();
            }

            if(MyTooth.ToothQuadrant == Quadrant.Left) {
                oldDirection = MyTooth.AxisToothVisual.GetOut();
                if(Lingual) {
                    oldDirection = MyTooth.AxisToothVisual.GetIn();
                }
            }
            
            // Both marker points are transformed as points into world space before subtracting, so
            // the angle is measured between world directions.
            double angle = Vector3D.AngleBetween(oldDirection, GetFinalTransform().Transform(BracketPoints.BasePoint1) - GetFinalTransform().Transform(BracketPoints.AxisPoint));
            RotateTransform3D rotate = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIntrude(), angle  +0), Transform.Transform(BracketPoints.BasePointCenter));

            Transform3D transformToCheck = Transform3DHelper.CombineTransform(SimulatedPreTreatmenTransform3D(100), MyTooth.AxisToothVisual.OriginalTransform3D);

            //Up of the tooth
            
            Vector3D myToothUpWithRotation = MyTooth.AxisToothVisual.SimulatedPreTreatmenTransform3D(100).Transform(new Vector3D(0, 1, 0));
            if (Arch == Arches.Lower)
            {
                myToothUpWithRotation = MyTooth.AxisToothVisual.SimulatedPreTreatmenTransform3D(100).Transform(new Vector3D(0, -1, 0));
            }

            myToothUpWithRotation.Normalize();
            
            RotateTransform3D rotate2 = new RotateTransform3D(new AxisAngleRotation3D(myToothUpWithRotation, angle + 0), SimulatedPreTreatmenTransform3D(100).Transform(BracketPoints.BasePointCenter));

            // The pose is saved, the trial rotation applied and measured, then the pose restored,
            // so the trial leaves no change behind.
            Transform3D extraValue = PreTreatmentTransform3D.Clone();
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate);

            UpdateTransform();
            // The trial applies the rotation to the marker difference vector; Transform on a
            // Vector3D ignores translation.
            double firstCheck = Vector3D.AngleBetween(oldDirection, Transform.Transform(BracketPoints.BasePoint1 - BracketPoints.AxisPoint));
            //Back Normal Transfrom
            PreTreatmentTransform3D = extraValue;
            UpdateTransform();

            //Back

            RotateTransform3D rotate3 = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIntrude(), angle * -1), Transform.Transform(BracketPoints.BasePointCenter));
            RotateTransform3D rotate4 = new RotateTransform3D(new AxisAngleRotation3D(myToothUpWithRotation, angle * -1 + 0), SimulatedPreTreatmenTransform3D(100).Transform(BracketPoints.BasePointCenter));

            extraValue = PreTreatmentTransform3D.Clone();
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate3);
            

            UpdateTransform();
            double secondCheck = Vector3D.AngleBetween(oldDirection, Transform.Transform(BracketPoints.BasePoint1 - BracketPoints.AxisPoint));
            //Back Normal Transfrom
            PreTreatmentTransform3D = extraValue;
            UpdateTransform();

            // The sign leaving the smaller remaining angle is kept; on a tie the positive rotation
            // is used. In this branch the direct Transform assignment is replaced by
            // UpdateTransform straight after.
            if (secondCheck < firstCheck)
            {
                Transform = Transform3DHelper.CombineTransform(GetFinalTransform(), rotate3);
                PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate3);
                UpdateTransform();
            }
            else
            { 
                    PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate);
                UpdateTransform();
            }
        }

        /// <summary>
        /// Degrees added about the tooth's In axis at the end of RotateBracketRotation when
        /// nonzero; ShiftPressed switches it between 0 and 90.
        /// </summary>
        public int ExtraAngulation { get; set; }

        /// <summary>
        /// This method rotates the attachment to follow the direction of the anatomy of the bracket
        /// </summary>
        public void RotateBracketRotation()
        {
            // Aligns the marker vector from BasePoint23 to BasePoint14 with the tooth's intrude
            // axis by rotating about the In axis through the base centre, trying both signs as
            // RotateBracketAngulation does.
            if (BracketPoints == null || MyTooth.AxisToothVisual == null)
            {
                return;
            }
            double angle = Vector3D.AngleBetween(MyTooth.AxisToothVisual.GetIntrude(), GetFinalTransform().Transform(BracketPoints.BasePoint14) - GetFinalTransform().Transform(BracketPoints.BasePoint23));
            RotateTransform3D rotate = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIn(), angle + 0), Transform.Transform(BracketPoints.BasePointCenter));
            RotateTransform3D rotate2;


            Vector3D myToothRight = MyTooth.GetFinalTransform3D().Transform(new Vector3D(1, 0, 0));
            myToothRight.Normalize();
            rotate2 = new RotateTransform3D(new AxisAngleRotation3D(myToothRight, angle + 0), GetFinalTransform().Transform(BracketPoints.BasePointCenter));

            Transform3D extraValue = PreTreatmentTransform3D.Clone();
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate);

            UpdateTransform();
            double firstCheck = Vector3D.AngleBetween(MyTooth.AxisToothVisual.GetIntrude(), Transform.Transform(BracketPoints.BasePoint14 - BracketPoints.BasePoint23));
            //Back Normal Transfrom
            PreTreatmentTransform3D = extraValue;
            UpdateTransform();

            RotateTransform3D rotate3, rotate4;

            rotate3 = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIn(), angle * -1), Transform.Transform(BracketPoints.BasePointCenter));
            rotate4 = new RotateTransform3D(new AxisAngleRotation3D(myToothRight, angle * -1 + 0), SimulatedPreTreatmenTransform3D(100).Transform(BracketPoints.BasePointCenter));

            extraValue = PreTreatmentTransform3D.Clone();
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate3);

            UpdateTransform();
            double secondCheck = Vector3D.AngleBetween(MyTooth.AxisToothVisual.GetIntrude(), Transform.Transform(BracketPoints.BasePoint14 - BracketPoints.BasePoint23));
            //Back Normal Transfrom
            PreTreatmentTransform3D = extraValue;
            UpdateTransform();

            // If the starting misalignment is already smaller than both trial results, nothing is
            // changed; this return also skips the ExtraAngulation step below.
            if (angle < firstCheck && angle < secondCheck)
            {
                return;
            }

            if (secondCheck < firstCheck)
            {
                PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate3);
            }
            else
            { 
                PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, rotate);
            }
            UpdateTransform();

            // Applied after the alignment, so it is measured from the aligned pose; for example,
            // 90 turns the attachment a quarter turn about the In axis.
            if(ExtraAngulation != 0)
            {
                RotateTransform3D angulation = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIn(), ExtraAngulation), Transform.Transform(BracketPoints.BasePointCenter));
                PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, angulation);
                UpdateTransform();
            }
        }

        /// <summary>
        /// Writes the pose left by MoveToBracket back into the relative pose, filling a null pose
        /// with identity first. With P the pose on entry and T the tooth's final transform, the
        /// first pass sets the pose to P followed by T⁻¹, so UpdateTransform makes Transform equal
        /// P; P is then restored, and the second pass stores P, P⁻¹, P, T⁻¹, which is P followed by
        /// T⁻¹. This assumes T does not change during the call.
        /// </summary>
        public void AddBracketRevision()
        {
            if (PreTreatmentTransform3D == null)
            {
                PreTreatmentTransform3D = Transform3D.Identity;
            }
            Transform3DGroup myAttachmenTransform3DGroup = new Transform3DGroup();

            Transform3D inverseR = Transform3DHelper.CombineTransform(Transform.Inverse, PreTreatmentTransform3D);
            myAttachmenTransform3DGroup.Children.Add(Transform3DHelper.CombineTransform(inverseR, MyTooth.GetFinalTransform3D(null).Inverse));

            Transform3D extraValue = PreTreatmentTransform3D.Clone();
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(Transform.Clone(), myAttachmenTransform3DGroup);
            UpdateTransform();

            //Back Normal Transfrom
            PreTreatmentTransform3D = extraValue;

            myAttachmenTransform3DGroup = new Transform3DGroup();
            inverseR = Transform3DHelper.CombineTransform(Transform.Inverse, PreTreatmentTransform3D);


            myAttachmenTransform3DGroup.Children.Add(Transform3DHelper.CombineTransform(inverseR, MyTooth.GetFinalTransform3D(null).Inverse));

            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, myAttachmenTransform3DGroup);
        }

        /// <summary>
        /// Unhooks the change handlers of the rotate and scale manipulators after taking them off
        /// screen, then clears the view model's checkpoint.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            RemoveManipulatorFromScreen();
            RotateManipulator.Transform3DTransformed -= Manipulator_Transform3DTransformed;
            ScaleXManipulator.Transform3DTransformed -= ScaleXManipulator_Transform3DTransformed;
            ScaleYManipulator.Transform3DTransformed -= ScaleYManipulator_Transform3DTransformed;
            ScaleZManipulator.Transform3DTransformed -= ScaleZManipulator_Transform3DTransformed;
            this.ArcadViewPort.MainViewModel.UncheckCheckPoint();
        }
        
        /// <summary>
        /// The tooth is switched and refreshed before this attachment, because GetFinalTransform
        /// reads the tooth's final transform. ApplySurface wraps its snap in SimulatePost and
        /// SimulatePre.
        /// </summary>
        public void SimulatePost()
        {
            MyTooth.SimulatePostMode = true;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            SimulatePostMode = true;
            Transform = GetFinalTransform();
        }

        public void SimulatePre()
        {
            MyTooth.SimulatePostMode = false;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            SimulatePostMode = false;
            Transform = GetFinalTransform();
        }
        
        /// <summary>
        /// Unrecognised transform types give an identity matrix. A rotate event uses
        /// TranslateVector3D as its axis and RotationAngle × 10 degrees about Center, so 1.5 gives
        /// a 15-degree turn.
        /// </summary>
        public Transform3D GetNewTransform3D(TransformEventArgs e)
        {
            Transform3D transform = new MatrixTransform3D();
            if (e.TransformType == TransformType.Translate)
            {
                transform = new TranslateTransform3D(e.TranslateVector3D);
            }

            if (e.TransformType == TransformType.Rotate)
            {
                transform = new RotateTransform3D(
                    new AxisAngleRotation3D(e.TranslateVector3D, e.RotationAngle * 10)
                    , Center);
            }

            return transform;
        }

        /// <summary>
        /// The following direction vectors are built from marker points in the attachment's model
        /// space, so they may be read only when BracketPoints is set, as TransformBracket checks.
        /// </summary>
        [DoNotNotify]
        public Vector3D Mesial
        {
            get
            {
                Vector3D direction = BracketPoints.WingPoint2 - BracketPoints.WingPoint1;
                direction.Normalize();
                return direction;
            }
        }

        [DoNotNotify]
        public Vector3D Distal
        {
            get
            {
                Vector3D direction = BracketPoints.WingPoint1 - BracketPoints.WingPoint2;
                direction.Normalize();
                return direction;
            }
        }

        [DoNotNotify]
        public Vector3D Intrude
        {
            get
            {
                Vector3D direction = BracketPoints.BasePoint23 - BracketPoints.BasePoint14;
                direction.Normalize();
                return direction;
            }
        }

        [DoNotNotify]
        public Vector3D Extrude
        {
            get
            {
                Vector3D direction = BracketPoints.BasePoint14 - BracketPoints.BasePoint23;
                direction.Normalize();
                return direction;
            }
        }

        /// <summary>
        /// Used as a rotation axis; its length does not matter to AxisAngleRotation3D, so the 0.1
        /// factor in TransformBracket leaves the turn at 1 degree.
        /// </summary>
        [DoNotNotify]
        public Vector3D RotateRight
        {
            get
            {
                Vector3D direction = BracketPoints.AxisVector;
                direction.Normalize();

                return direction;
            }
        }

        /// <summary>
        /// The generic transform from the event can be replaced by a 0.1-unit step along a marker
        /// direction, or by a 1-degree turn about the marker axis through Center; when options
        /// overlap, later checks override earlier ones. The result is applied after the final pose,
        /// turned back into a tooth-relative pose, and snapped with ApplySurface, which does
        /// nothing in FreeMode.
        /// </summary>
        public void TransformBracket(TransformEventArgs e)
        {
            Transform3D transform = GetNewTransform3D(e);

            if (BracketPoints != null)
            {
                if (e.TransformationOption == TransformationOption.Mesial)
                {
                    // Transforming a Vector3D uses only the rotation and scale of the final pose,
                    // so the step follows the attachment's orientation; a unit mesial direction
                    // moves it 0.1 units.
                    transform = new TranslateTransform3D(GetFinalTransform().Transform(Mesial) * 0.1); 
                }

                if (e.TransformationOption == TransformationOption.Distal)
                {
                    transform = new TranslateTransform3D(GetFinalTransform().Transform(Distal) * 0.1); 
                }

                if (e.TransformationOption == TransformationOption.Intrude)
                {
                    transform = new TranslateTransform3D(GetFinalTransform().Transform(Intrude) * 0.1);  
                }

                if (e.TransformationOption == TransformationOption.Extrude)
                {
                    transform = new TranslateTransform3D(GetFinalTransform().Transform(Extrude) * 0.1); 
                }

                if (e.TransformationOption == TransformationOption.RotateRight)
                {
                    transform = new RotateTransform3D(new AxisAngleRotation3D(GetFinalTransform().Transform(RotateRight) * 0.1, 1), Center);
                }

                if (e.TransformationOption == TransformationOption.RotateLeft)
                {
                    transform = new RotateTransform3D(new AxisAngleRotation3D(GetFinalTransform().Transform(RotateRight) * 0.1, -1), Center);
                }
            }

            Transform = Transform3DHelper.CombineTransform(GetFinalTransform(), transform);
            PreTreatmentTransform3D = Transform3DHelper.CombineTransform(Transform.Clone(), MyTooth.GetFinalTransform3D(null).Inverse);
            OnRevisionTransformed(new EventArgs());
            UpdateTransform();
            
            ApplySurface();
        }

        /// <summary>
        /// Built in LoadBracketPoints and null until then; the alignment methods and
        /// TransformBracket's directional options need it.
        /// </summary>
        [DoNotNotify]
        public BracketPoints BracketPoints { get; set; }
        /// <summary>
        /// The raw record; when set, DownloadMarkerPoints loads from it and sends no request.
        /// </summary>
        public Bracket BracketPointsFromApi { get; set; }

        /// <summary>
        /// Acts only when the target is this attachment's own tooth and returns whether it did. The
        /// point is taken from world space into the parent's space and compared with the current
        /// world position of the mesh centre. For example, a centre at (1, 0, 0) and a point at (3,
        /// 1, 0) with an identity parent give a move of (2, 1, 0).
        /// </summary>
        public bool ApplyTransformToVisual(DependencyObject _visual, Point3D _point)
        {
            var toothVisual = _visual as ToothArcadVisual3D;

            if (toothVisual != null && Equals(toothVisual, MyTooth))
            {
                if (BracketPoints != null && !changedDirection)
                {
                    RotateBracketAngulation();
                    changedDirection = true;
                }
                
                Transform3D treatmentTransformDifference = new TranslateTransform3D(ParentVisual.Transform.Inverse.Transform(_point) - Transform.Transform(Content.Bounds.GetCenter()));
                // Taking Value turns the group into a single matrix, so later changes to Transform
                // do not change this difference.
                treatmentTransformDifference = new MatrixTransform3D(Transform3DHelper.CombineTransform(Transform, treatmentTransformDifference).Value);
                
                // Removing the tooth's final transform turns the moved world pose into the stored
                // relative pose, so the attachment follows the tooth in later stages.
                Transform3D fromPreTreatmentCoordsToPostTreatmentCoords = Transform3DHelper.CombineTransform(treatmentTransformDifference, MyTooth.GetFinalTransform3D().Inverse);
                PreTreatmentTransform3D = fromPreTreatmentCoordsToPostTreatmentCoords;
                Transform = GetFinalTransform();

                RemoveAddVisual();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds the visual back only if it is missing, so repeated placements do not add it twice.
        /// </summary>
        private void RemoveAddVisual()
        {
            if (!ParentVisual.Children.Contains(this))
            {
                ParentVisual.Children.Add(this);
            }
        }

        /// <summary>
        /// Opens the Editor on the first child mesh, and only when the model is a Model3DGroup;
        /// otherwise nothing happens.
        /// </summary>
        public void EditAttachmentPoints()
        {
            Model3DGroup model3dGroup = Visual3DModel as Model3DGroup;
            if (model3dGroup != null)
            {
                MeshGeometry3D meshGeometry3D1 = model3dGroup.Children.First().ToGeometryModel3D().Geometry as MeshGeometry3D;
                var attachmentPositionsEditorWPF = new Editor(meshGeometry3D1);
                attachmentPositionsEditorWPF.Show();
            }
        }

        /// <summary>
        /// Snaps the attachment onto the tooth surface, skipped entirely in FreeMode. When the
        /// current section is not 0, the tooth is moved to section 0 first and back to the original
        /// section at the end, so the snap is computed there.
        /// </summary>
        public void ApplySurface()
        {
            if (FreeMode)
                return;

            int section = ArcadViewPort.MainWindow.MainViewModel.ModelStatus.Section;
            if(section != 0)
            {
                ArcadViewPort.MainViewModel.MoveToothAndSectionTo(MyTooth, 0, false);
                UpdateTransform();
            }

            // The aligner transformation is saved before the snap and written back afterwards, so
            // any change MoveToBracket makes to that entry is undone and only the attachment's
            // relative pose keeps the result.
            Transform3D myAligner =
                MyTooth.Aligners[ArcadViewPort.MainWindow.MainViewModel.ModelStatus.Section].Transformation.Clone();
            SimulatePost();
            MyTooth.MoveToBracket(this, Penetration);
            // Must run while post simulation is active, because it captures the pose MoveToBracket
            // left in Transform.
            AddBracketRevision();
            SimulatePre();

            MyTooth.Aligners[ArcadViewPort.MainWindow.MainViewModel.ModelStatus.Section].Transformation = myAligner;
            MyTooth.Transform = MyTooth.GetFinalTransform3D();
            UpdateTransform();

            if (section != 0)
            {
                ArcadViewPort.MainViewModel.MoveToothAndSectionTo(MyTooth, section, false);
                UpdateTransform();
                
            }
            UpdateScaleManipulatos();
            this.ArcadViewPort.MainViewModel.UncheckCheckPoint();
        }

        public double Penetration { get; set; }

        public double TotalDistance { get; set; } 

        public int TotalPositions { get; set; }

        public int DistinctPositions { get; set; }

        /// <summary>
        /// Looks for marker points in order: the stored record, then the shared dictionary keyed by
        /// File, then an HTTP request. The request is sent and the method returns without waiting,
        /// so BracketPoints is set later, when the response is handled.
        /// </summary>
        public void DownloadMarkerPoints()
        {
            if (BracketPointsFromApi != null)
            {
                LoadBracketPoints(BracketPointsFromApi);
                return;
            }

            if (MyTooth.MainViewModel.AttachmentPoints.ContainsKey(File))
            {
                LoadBracketPoints(MyTooth.MainViewModel.AttachmentPoints[File]);
                return;
            }

            // The record is found by the measures of the attachment's mesh, computed as the Attachment Editor
            // stores them with its marker points (the last segment is left out of the distance).
            var positions = Positions;
            TotalPositions = positions.Count;
            DistinctPositions = positions.Distinct().Count();
            // For positions p0 to p3 the range is 0..1, summing the two distances p0–p1 and p1–p2,
            // each rounded to 4 decimals, and the cast to int drops the fraction: 1.23456 + 2.5
            // gives 3.7346, stored as 3. Fewer than three positions give 0.
            TotalDistance = (int)Enumerable.Range(0, Math.Max(0, positions.Count - 2)).Sum(i => Math.Round(positions[i + 1].DistanceTo(positions[i]), 4));

            var client = new ArcadApiHttpClient(Settings.Default.ArcadApiBaseAddress);
            var request = $"/api/BigData/BigData?totalPositions={TotalPositions}&distinctPositions={DistinctPositions}&totalDistance={TotalDistance}";
            // The continuation is not marshalled to the UI thread, so dictionary and visual
            // updates go through the application dispatcher.
            client.GetAsync(request).ContinueWith((postTask) =>
            {
                try
                {
                    // Reading Result rethrows a failed request, and EnsureSuccessStatusCode throws
                    // on a non-success status; the catch below handles both.
                    postTask.Result.EnsureSuccessStatusCode();
                    postTask.Result.Content.ReadAsStringAsync().ContinueWith((readTask) =>
                    {
                        string receivedFAR = readTask.Result;  //FAR = Full Arcad Response
                        var deserializer = new DataContractJsonSerializer(typeof(Bracket));

                        var ms = new MemoryStream(Encoding.UTF8.GetBytes(receivedFAR));
                        var b = (Bracket)deserializer.ReadObject(ms);
                        // A response without marker points is ignored, with no message and no
                        // caching.
                        if (b.MarkerPoints != null)
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                            {
                                // The first record stored for a file name stays in the dictionary;
                                // later downloads for the same file still load their own record
                                // into this attachment.
                                if (!MyTooth.MainViewModel.AttachmentPoints.ContainsKey(File))
                                {
                                    MyTooth.MainViewModel.AttachmentPoints.Add(File, b);
                                }
                                LoadBracketPoints(b);
                            }));
                        }
                    }).Wait();
                }
                catch (Exception ex)
                {
                    // On any failure the tooth is reselected on the UI thread before the error
                    // text is shown.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        MyTooth.SelectVisual();
                    }));
                    MessageBox.Show(ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs on this visual's dispatcher. BracketPoints is built from the marker points, the
        /// current mesh positions and the geometry, and the record is kept so later downloads can
        /// skip the request.
        /// </summary>
        private void LoadBracketPoints(Bracket b)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    BracketPoints = new BracketPoints(b.MarkerPoints, Positions, Geometry.ToMeshGeometry3D());
                    BracketPointsFromApi = b;
                    // One-shot: the flag is cleared before centring so later loads do not move the
                    // attachment again.
                    if (CenterWhenPossible)
                    {
                        CenterWhenPossible = false;
                        CenterAttachment();

                        foreach(var item in MyTooth.MyAttachments.ToList()) {
                            // Attachments on the same tooth with the same file and exactly equal
                            // relative pose matrices count as duplicates; all but the first one
                            // found are disposed.
                            var same = MyTooth.MyAttachments.Where(p => p.File == item.File && p.PreTreatmentTransform3D.Value == item.PreTreatmentTransform3D.Value);
                            if (same.Count() > 1)
                            {
                                foreach(var s in same.Skip(1).ToList())
                                {
                                    s.Dispose();
                                }
                            }
                        }
                       
                    }

                    // An attachment with an option is moved out of the main scene into the
                    // matching option preview viewport.
                    if (Option != AttachmentOptions.None)
                    {
                        MoveToOptionsViewport();
                    }

                    Paint();
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Removes the attachment from the main scene, adds it to the first cutting plane group of
        /// the viewport chosen by Option, disposes the main-scene wiring, and shows that viewport
        /// and its accept button.
        /// </summary>
        private void MoveToOptionsViewport()
        {
            RemoveManipulatorFromScreen();
            RemoveFromScreen();

            HelixViewport3D optionArcadView = null;
            ArcadToolBarCanvasButton acceptOptionBn = null;

            switch (Option)
            {
                case AttachmentOptions.A:
                    optionArcadView = this.ArcadViewPort.MainWindow.AttachmentOptionsAViewport;
                    acceptOptionBn = this.ArcadViewPort.MainWindow.AcceptOptionABn;
                    break;
                case AttachmentOptions.B:
                    optionArcadView = this.ArcadViewPort.MainWindow.AttachmentOptionsBViewport;
                    acceptOptionBn = this.ArcadViewPort.MainWindow.AcceptOptionBBn;
                    break;
                case AttachmentOptions.C:
                    optionArcadView = this.ArcadViewPort.MainWindow.AttachmentOptionsCViewport;
                    acceptOptionBn = this.ArcadViewPort.MainWindow.AcceptOptionCBn;
                    break;
                default:
                    break;
            }

            optionArcadView.Children.OfType<CuttingPlaneGroup>().First().Children.Add(this);

            Dispose();

            optionArcadView.Visibility = Visibility.Visible;
            acceptOptionBn.Visibility = Visibility.Visible;

            // The camera looks along the tooth axis's X direction, negated for the left quadrant,
            // with +Y as up and the tooth centre as target.
            if(MyTooth.ToothQuadrant == Quadrant.Left)
            {
                CameraHelper.ChangeDirection(optionArcadView.Camera, MyTooth.AxisToothVisual.Transform.Transform(new Vector3D(-1, 0, 0)), new Vector3D(0, 1, 0), 0, 0, optionArcadView.Viewport, MyTooth.Center, 190);
            }

            if (MyTooth.ToothQuadrant == Quadrant.Right)
            {
                
                CameraHelper.ChangeDirection(optionArcadView.Camera, MyTooth.AxisToothVisual.Transform.Transform(new Vector3D(1, 0, 0)), new Vector3D(0, 1, 0), 0, 0, optionArcadView.Viewport, MyTooth.Center, 190);
            }
        }

        /// <summary>
        /// Moves the attachment to CenterPoint on its own tooth; holding Left Shift at that moment
        /// skips the surface snap.
        /// </summary>
        private void CenterAttachment()
        {
            if (ApplyTransformToVisual(this.MyTooth, CenterPoint))
            {
                if (!Keyboard.IsKeyDown(Key.LeftShift))
                {
                    ApplySurface(); 
                }
            }
        }

        /// <summary>
        /// Both directions of the toggle add +90 degrees about the In axis through the current mesh
        /// centre; the flag only sets the ExtraAngulation that RotateBracketRotation adds later.
        /// The change is then snapped with ApplySurface.
        /// </summary>
        public void ShiftPressed()
        {
            if (MyTooth.AxisToothVisual != null)
            {
                IsShifted = !IsShifted;

                if(IsShifted)
                {
                    ExtraAngulation = 90;
                }
                else
                {
                    ExtraAngulation = 0;
                }

                RotateTransform3D angulation = new RotateTransform3D(new AxisAngleRotation3D(MyTooth.AxisToothVisual.GetIn(), 90), Transform.Transform(Content.Bounds.GetCenter()));
                PreTreatmentTransform3D = Transform3DHelper.CombineTransform(PreTreatmentTransform3D, angulation);
                UpdateTransform();
                ApplySurface();
            }
        }

        /// <summary>
        /// Both manipulator sets are taken off first so the old set does not stay on screen; Show
        /// then adds the set for the new mode if the attachment is selected and visible.
        /// </summary>
        internal void ChangeMode(bool freeMode)
        {
            FreeMode = freeMode;
            RemoveManipulatorFromScreen();
            Show();
        }

        /// <summary>
        /// Lets the surface interface read and write this visual's own Transform directly, without
        /// going through the relative pose.
        /// </summary>
        Transform3D ISurface.Transform { get => Transform; set => Transform = value; }
    }
}

/*
 * A 3D visual for a tooth's axis that users rotate and translate with a combined manipulator. Its
 * pose is stored in OriginalTransform3D relative to the owning tooth. GetFinalTransform3D composes
 * that pose with the tooth's current, simulated or caller-supplied transform, and the direction
 * getters transform fixed unit vectors through the result. Whenever the manipulator moves or is
 * released, the pose is rebased against the tooth. On release, the tooth's tag is rebuilt and the
 * penetration lists of the tooth and its neighbours are reset.
 */
using GarroTor;
using GarroLix.Tools;
using HelixToolkit.Wpf;
using System;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace DalreMex.Modeling
{
    public sealed class AxisToothGalronexVisual3D : GalronexVisual3D
    {
        public AxisToothGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content, ToothGalronexVisual3D tooth, Point3D centerPoint3D)
            : base(index, parentTheModel, galronexViewPort, content)
        {
            // Must be assigned before UpdateManipulator, which reads MyTooth.NotTransformedCenter.
            MyTooth = tooth;
            UpdateManipulator();
            // All six rotate and translate handles share one release handler, so every drag ends
            // with the same rebasing.
            Manipulator.rotateXManipulator.MouseUp += rotateXManipulator_MouseUp;
            Manipulator.rotateYManipulator.MouseUp += rotateXManipulator_MouseUp;
            Manipulator.rotateZManipulator.MouseUp += rotateXManipulator_MouseUp;
            Manipulator.translateXManipulator.MouseUp += rotateXManipulator_MouseUp;
            Manipulator.translateYManipulator.MouseUp += rotateXManipulator_MouseUp;
            Manipulator.translateZManipulator.MouseUp += rotateXManipulator_MouseUp;
            CenterPoint = centerPoint3D;
            Paint();
        }

        public Point3D CenterPoint { get; set; }

        /// <summary>
        /// Transforms +Y for an upper arch and -Y for a lower arch, so the returned direction flips
        /// with the arch. The result is normalized, so any scale in the transform does not change
        /// its length of 1.
        /// </summary>
        public Vector3D GetIntrude(Transform3D toothTransform = null)
        {
            var intrude = GetFinalTransform3D(toothTransform).Transform(new Vector3D(0, 1, 0));

            if (MyTooth.ParentTheModel.Arch == Arches.Lower)
                intrude = GetFinalTransform3D(toothTransform).Transform(new Vector3D(0, -1, 0));
            intrude.Normalize();

            return intrude;
        }
        /// <summary>
        /// Mirror of GetIntrude: -Y for an upper arch and +Y for a lower arch, so this always
        /// returns the exact opposite of GetIntrude.
        /// </summary>
        public Vector3D GetExtrude(Transform3D toothTransform = null)
        {
            var extrude = GetFinalTransform3D(toothTransform).Transform(new Vector3D(0, -1, 0));
            if (MyTooth.ParentTheModel.Arch == Arches.Lower)
                extrude = GetFinalTransform3D(toothTransform).Transform(new Vector3D(0, 1, 0));
            extrude.Normalize();
            return extrude;
        }

        public override void ReviseSetupControl_ResetTransformations(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Mesial is the transformed +Z axis and distal the transformed -Z axis.
        /// </summary>
        public Vector3D GetMesial(Transform3D transform = null)
        {
            var mesial = GetFinalTransform3D(transform).Transform(new Vector3D(0, 0, 1));
            mesial.Normalize();
            return mesial;
        }
        public Vector3D GetDistal(Transform3D transform = null)
        {
            var distal = GetFinalTransform3D(transform).Transform(new Vector3D(0, 0, -1));
            distal.Normalize();
            return distal;
        }

        /// <summary>
        /// Uses +X, the same axis as GetIn, so both return the same vector for the same transform.
        /// </summary>
        public Vector3D GetCrownTip(Transform3D transform = null)
        {
            var crownTip = GetFinalTransform3D(transform).Transform(new Vector3D(1, 0, 0));
            crownTip.Normalize();
            return crownTip;
        }

        public Vector3D GetIn(Transform3D transform = null)
        {
            var In = GetFinalTransform3D(transform).Transform(new Vector3D(1, 0, 0));
            In.Normalize();
            return In;
        }
        public Vector3D GetOut(Transform3D transform = null)
        {
            var Out = GetFinalTransform3D(transform).Transform(new Vector3D(-1, 0, 0));
            Out.Normalize();
            return Out;
        }

        public void rotateXManipulator_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Multiplying by the inverse of the tooth's final transform stores the axis pose
            // relative to the tooth. GetFinalTransform3D later re-applies the tooth transform,
            // which reproduces the current world pose.
            OriginalTransform3D = Transform.Clone().CombineTransform(MyTooth.GetFinalTransform3D().Inverse);

            // The tag is rebuilt only when one exists. Its new placement depends on whether the
            // tooth reports a free position.
            if (MyTooth.TagTransform != null)
            {
                MyTooth.CleanVisualTag();
                if (MyTooth.HasFreePositionForTag(true))
                {
                    MyTooth.AddTag(true);
                }
                else
                {
                    MyTooth.AddTag(false);
                }
                MyTooth.ShowTag(MainWindow.tag_visibility);
            }

            // The penetration data of this tooth and of its mesial and distal neighbours, when
            // present, is replaced with empty lists after the axis moves.
            MyTooth.PenetrationData = new System.Collections.Generic.List<ToothPenetrationData>();

            if (MyTooth.MesialTooth != null)
            {
                MyTooth.MesialTooth.PenetrationData = new System.Collections.Generic.List<ToothPenetrationData>();
            }

            if (MyTooth.DistalTooth != null)
            {
                MyTooth.DistalTooth.PenetrationData = new System.Collections.Generic.List<ToothPenetrationData>();
            }
        }

        /// <summary>
        /// The axis shows only while its tooth is on screen, and then only if axes are globally
        /// enabled or this axis is marked mandatory.
        /// </summary>
        public override bool ShouldBeOnScreen => MyTooth.ShouldBeOnScreen && (GalronexViewPort.ShowToothAxis || MandatoryOnScreen);

        public bool MandatoryOnScreen { get; set; }

        public override void Show()
        {
            base.Show();

            // If the axis ends up off screen while its manipulator is still in the container, the
            // tooth hides the manipulator.
            if (!OnScreen && MyContainer.Children.Contains(Manipulator))
            {
                MyTooth.HideToothAxisManipulator();
            }
        }

        /// <summary>
        /// Creates the manipulator and adds it to the container on the first call only. Later calls
        /// just re-target it and reset its fixed sizes, and place its position and pivot at the
        /// tooth's untransformed center.
        /// </summary>
        public void UpdateManipulator()
        {
            if (Manipulator == null)
            {
                Manipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1);
                Manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
                MyContainer.Children.Add(Manipulator);
            }
            Manipulator.TargetTransform = Transform;
            Manipulator.Diameter = 12;
            Manipulator.InnerDiameter = 10;
            Manipulator.translateXManipulator.Length = 10;
            Manipulator.translateYManipulator.Length = 10;
            Manipulator.translateZManipulator.Length = 10;
            Manipulator.translateXManipulator.Diameter = 0.5;
            Manipulator.translateYManipulator.Diameter = 0.5;
            Manipulator.translateZManipulator.Diameter = 0.5;
            Manipulator.rotateYManipulator.InnerDiameter = 4;
            Manipulator.Position = MyTooth.NotTransformedCenter;
            Manipulator.Bind(this);

            Manipulator.Pivot = MyTooth.NotTransformedCenter;
        }

        /// <summary>
        /// Runs while the manipulator moves. It marks this manipulator as the one being dragged and
        /// rebases the pose the same way as on release. It then refreshes the tooth's box, passing
        /// whether Left Shift is held, and updates the three camera views.
        /// </summary>
        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            GalronexViewPort.DownManipulator = Manipulator;
            OriginalTransform3D = Transform.Clone().CombineTransform(MyTooth.GetFinalTransform3D().Inverse);

            if (MyTooth != null)
            {
                MyTooth.AddBox(true, false, Keyboard.IsKeyDown(Key.LeftShift), false, false, true, false);
                MyTooth.ChangeCamera3Views();
            }
        }

        public CombinedManipulator Manipulator { get; set; }
        public ToothGalronexVisual3D MyTooth { get; set; }

        /// <summary>
        /// Checks run in order. An explicit tooth transform wins. In section 0, or when there is no
        /// tooth, the bare axis pose is returned. Otherwise the pose is combined with either the
        /// simulated pre-treatment transform for the current section or the tooth's final
        /// transform.
        /// </summary>
        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            if (toothTransform != null)
            {
                return OriginalTransform3D.CombineTransform(toothTransform);
            }
            if (MainViewModel.ModelStatus.GetSection(this) == 0)
            {
                return OriginalTransform3D;
            }

            if (MyTooth == null)
            {
                return OriginalTransform3D;
            }

            if (SectionSimulationMode)
            {
                return OriginalTransform3D.CombineTransform(MyTooth.SimulatedPreTreatmenTransform3D(MainViewModel.ModelStatus.Section));
            }
            else
            {
                return OriginalTransform3D.CombineTransform(MyTooth.GetFinalTransform3D());
            }
        }
    }
}

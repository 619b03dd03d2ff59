/*
 * A jig visual attached to a bracket that the user moves with an on-screen manipulator. Selecting
 * the jig builds a CombinedManipulator bound to it on first use and adds it to the container;
 * deselecting everything removes it but keeps it for reuse. When the manipulator moves the jig,
 * OriginalTransform3D is recomputed relative to the bracket, so GetFinalTransform3D, which stacks
 * the jig's transform on the bracket's final transform, reproduces the dragged position. The jig
 * is shown only when "Show Jigs" is checked and the model is at section 0.
 */
using DalreMex.GumScrew;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using static DalreMex.Extensions.Extensions;

namespace DalreMex.Modeling
{
    public sealed class CustomJigGalronexVisual3D : GalronexVisual3D, IJig
    {
        public CustomJigGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, System.Windows.Media.Media3D.Model3D content)
            : base(index, parentTheModel, galronexViewPort, content)
        {
            Paint();
        }
        public override bool ShouldBeOnScreen => GalronexViewPort.GalronexContextMenu.GetMenuItem("Show Jigs").IsChecked 
                                                && MainViewModel.ModelStatus.Section == 0 
                                                && base.ShouldBeOnScreen;
        public override void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            if (IsSelected)
            {
                UpdateManipulator();
            }
        }
        private void UpdateManipulator()
        {
            // Built only once; later selections reuse this manipulator, so the transform handler
            // is subscribed a single time.
            if (Manipulator == null)
            {
                Manipulator = new CombinedManipulator(Content, true, true, true, true, true, true, 1)
                {
                    TargetTransform = this.Transform,

                    Diameter = 12,
                    InnerDiameter = 10,
                };
                Manipulator.translateXManipulator.Length = 10;
                Manipulator.translateYManipulator.Length = 10;
                Manipulator.translateZManipulator.Length = 10;
                Manipulator.translateXManipulator.Diameter = 0.5;
                Manipulator.translateYManipulator.Diameter = 0.5;
                Manipulator.translateZManipulator.Diameter = 0.5;
                Manipulator.rotateYManipulator.InnerDiameter = 4;
                // Position and pivot use the untransformed center, so rotations turn the jig about
                // its own center.
                Manipulator.Position = NotTransformedCenter;
                Manipulator.Bind(this);
                Manipulator.Pivot = NotTransformedCenter;
                Manipulator.Transform3DTransformed += Manipulator_Transform3DTransformed;
            }
            // The manipulator may still be in the container from an earlier selection, so it is
            // added only when absent.
            if (!MyContainer.Children.Contains(Manipulator))
            {
                MyContainer.Children.Add(Manipulator);
            }
        }
        public override void galronexViewPort_AllDeselected(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (MyContainer.Children.Contains(Manipulator))
            {
                MyContainer.Children.Remove(Manipulator);
            }
        }
        private void Manipulator_Transform3DTransformed(object sender, Transform3DTransformedEventArgs e)
        {
            // Rebuilds the bracket's transform including its last revision; combining the new jig
            // transform with its inverse strips the bracket part and leaves the jig's own offset.
            var preTransform = Transform3DHelper.CombineTransform(MyBracket.OriginalTransform3D, MyBracket.LastRevision.Clone());
            OriginalTransform3D = Transform3DHelper.CombineTransform(Transform.Clone(), preTransform.Inverse);
        }

        public CombinedManipulator Manipulator { get; set; }
        public BracketGalronexVisual3D MyBracket { get; set; }

        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            // With the doctor's transformation view on, the jig's last revision is applied after
            // its original transform, and the bracket's final transform comes last.
            return
                Transform3DHelper.CombineTransform(
                    GalronexViewPort.ShowDoctorsTransformation ? Transform3DHelper.CombineTransform(OriginalTransform3D, LastRevision) : OriginalTransform3D,
                    MyBracket.GetFinalTransform3D());
        }
    }
}

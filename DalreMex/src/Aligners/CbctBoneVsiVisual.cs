/*
 * Shows the CBCT jaw bone mesh of one arch in the viewport. Show checks ShouldBeOnScreen and then
 * either adds, re-transforms and paints the bone, or takes it off screen. Whether it shows depends
 * on the bone's own hidden flag, its arch's bone opacity in the view model and the bone checkbox.
 * Selection events set IsSelected, which stops the single-object check from hiding the bone.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Modeling;
using GarroLix.Tools;

namespace DalreMex.Aligners
{
    /// <summary>
    /// A CBCT jaw bone of one arch: placed by its own pre-treatment transform only (the bone does not follow the teeth),
    /// shown while the bone toggle is on and its arch's bone opacity is above zero.
    /// </summary>
    public class CbctBoneVsiVisual : VsiVisual, IShowable, IListable, IPaintable, ITransformable, ISelectable, IClickable
    {
        private readonly Arches _arch;

        public CbctBoneVsiVisual(GalronexViewPort galronexViewPort, ModelVisual3D parentVisual, Model3D content, Arches arch)
            : base(galronexViewPort, parentVisual, content)
        {
            // PreTreatmentTransform3D starts as the identity transform, so an UpdateTransform
            // before anything assigns it leaves the mesh where its content places it.
            _arch = arch;
            PreTreatmentTransform3D = Transform3D.Identity;
        }

        public override Arches Arch => _arch;

        /// <summary>
        /// An opacity at or below 0.0001 counts as hidden. The `== true` test also treats an
        /// indeterminate (null) checkbox as off.
        /// </summary>
        public bool ShouldBeOnScreen =>
            !IsHidden && Opacity > 0.0001 && GalronexViewPort.MainWindow.control.ShowCbctBone.IsChecked == true;

        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                // The transform is copied again on each Show, so a newly assigned
                // PreTreatmentTransform3D only takes effect at the next Show.
                UpdateTransform();
                Paint();
            }
            else
                RemoveFromScreen();
        }

        public bool IsHidden { get; set; }
        public bool IsSelected { get; set; }
        public bool IsHover { get; set; }

        public void SingleObject_Checked(object sender, RoutedEventArgs e)
        {
            // A selected bone ignores the check and keeps its IsHidden value, while unchecking
            // always clears it.
            if (IsSelected) return;
            IsHidden = true;
            Show();
        }

        public void SingleObject_Unchecked(object sender, RoutedEventArgs e)
        {
            IsHidden = false;
            Show();
        }

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            // Selecting any other visual clears this bone's selection.
            IsSelected = Equals(e.SelectedVisual, this);
        }

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
        }

        public Color Color => IsHover ? Colors.MistyRose : Colors.Pink;

        /// <summary>
        /// Every arch other than Upper reads the lower bone opacity.
        /// </summary>
        public double Opacity => Arch == Arches.Upper
            ? GalronexViewPort.MainViewModel.UpperBoneCbctOpacity
            : GalronexViewPort.MainViewModel.LowerBoneCbctOpacity;

        public Material Material { get; set; }

        public Transform3D PreTreatmentTransform3D { get; set; }

        public Transform3D GetFinalTransform() => PreTreatmentTransform3D;

        public void UpdateTransform()
        {
            // Clone gives the visual its own Transform object, so later changes to it do not alter
            // PreTreatmentTransform3D.
            Transform = GetFinalTransform().Clone();
        }
    }
}

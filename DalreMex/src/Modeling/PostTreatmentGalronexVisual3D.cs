/*
 * A visual whose final transform is just its own Transform, shown whenever it is not hidden.
 */
using DalreMex.Extensions;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using static DalreMex.Extensions.Extensions;

namespace DalreMex.Modeling
{
    public class PostTreatmentGalronexVisual3D : GalronexVisual3D
    {
        public override System.Windows.Media.Media3D.Transform3D GetFinalTransform3D(System.Windows.Media.Media3D.Transform3D toothTransform = null)
        {
            return Transform;
        }

        public override bool ShouldBeOnScreen => !IsHidden;
        public PostTreatmentGalronexVisual3D(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, System.Windows.Media.Media3D.Model3D content)
            : base(index, parentTheModel, galronexViewPort, content)
        {
        }

        /// <summary>
        /// Toggles rather than always hiding: a second call restores the earlier state, and Show
        /// then applies the new state.
        /// </summary>
        public void Hide()
        {
            IsHidden = !IsHidden;
            Show();
        }
    }
}

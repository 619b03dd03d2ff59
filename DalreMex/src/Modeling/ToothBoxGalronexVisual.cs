/*
 * Displays a tooth's corner-marker box as a gold child visual that moves with the tooth. The
 * constructor creates a ToothBox, then calls Paint and UpdateBox. UpdateBox rebuilds the markers
 * from the tooth's BoxRect and makes that container the only child. ShouldBeOnScreen limits
 * display to when the tooth or its bracket is selected and bracket precision is shown.
 */
using HelixToolkit.Wpf;

namespace DalreMex.Modeling
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using Extensions;

    public class ToothBoxGalronexVisual : GalronexVisual3D
    {
        public ToothBoxGalronexVisual(int index, TheModel parentTheModel, GalronexViewPort galronexViewPort, Model3D content, ToothGalronexVisual3D tooth, Rect3D box, ModelVisual3D boxVisual)
            : base(index, parentTheModel, galronexViewPort, content)
        {
            MyTooth = tooth;
            BoxVisual = boxVisual;
            this.ToothBox = new ToothBox();
            Paint();
            UpdateBox();
        }

        public override Color Color => Colors.Gold;

        /// <summary>
        /// Returns true only when the base check passes, the tooth has a bracket, the tooth or that
        /// bracket is selected, the tooth's axis visual exists and has a manipulator, and the
        /// viewport's ShowBracketPrecision is on. Any missing link gives false.
        /// </summary>
        public override bool ShouldBeOnScreen
        {
            get
            {
                var shouldBeOnScreen = base.ShouldBeOnScreen;

                if (!shouldBeOnScreen)
                {
                    return false;
                }

                if (MyTooth.MyBracket != null)
                {
                    if (MyTooth.IsSelected || MyTooth.MyBracket.IsSelected)
                    {
                        if (this.MyTooth.AxisToothVisual != null && this.MyTooth.AxisToothVisual.Manipulator != null)
                        {
                            if (this.GalronexViewPort.ShowBracketPrecision)
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }
        
        public ToothGalronexVisual3D MyTooth { get; set; }

        /// <summary>
        /// In the PlannedTreatment section the box uses only its own OriginalTransform3D.
        /// Otherwise, when a tooth is set, that transform is combined with the tooth's final
        /// transform so the markers follow the tooth.
        /// </summary>
        public override Transform3D GetFinalTransform3D(Transform3D toothTransform = null)
        {
            if (this.MainViewModel.ModelStatus.Section == ModelSections.PlannedTreatment)
            {
                return OriginalTransform3D;
            }

            if (MyTooth == null)
            {
                return OriginalTransform3D;
            }

            return Transform3DHelper.CombineTransform(OriginalTransform3D, MyTooth.GetFinalTransform3D());
        }

        public ModelVisual3D BoxVisual { get; set; }
        public ToothBox ToothBox { get; set; }

        public event EventHandler<EventArgs> BoxUpdated;

        /// <summary>
        /// Children are cleared before the fresh container is added, which drops the previous
        /// update's spheres. Without the clear, old and new markers would both show.
        /// </summary>
        public void UpdateBox()
        {
            this.ToothBox.UpdateBox(MyTooth, (Rect3D)this.MyTooth.BoxRect, GetFinalTransform3D());
            this.Children.Clear();
            this.Children.Add(this.ToothBox.ModelVisual3Ds);
        }
        
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        public virtual void OnBoxUpdated()
        {
            var handler = BoxUpdated;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}

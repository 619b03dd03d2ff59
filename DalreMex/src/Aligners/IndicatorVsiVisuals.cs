using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DalreMex.Modeling;
using GarroLix.Tools;
using HelixToolkit.Wpf;

namespace DalreMex.Aligners
{
    /// <summary>
    /// The strip (IPR) box between two teeth, shown at the stage it was placed in; UndoStrip disposes the selected one.
    /// </summary>
    public sealed class StripperIndicatorVsiVisual : VsiVisual, ISelectable, IListable, IPaintable, IShowable
    {
        public StripperIndicatorVsiVisual(ToothGalronexVisual3D tooth1, ToothGalronexVisual3D tooth2, Stripper stripper,
            GalronexViewPort galronexViewPort, ModelVisual3D parentVisual3D, Model3D content)
            : base(galronexViewPort, parentVisual3D, content)
        {
            Tooth1 = tooth1;
            Tooth2 = tooth2;
            Stripper = stripper;
            Transform = stripper.Visual3D?.Transform ?? Transform3D.Identity;
            Show();
        }

        public ToothGalronexVisual3D Tooth1 { get; }
        public ToothGalronexVisual3D Tooth2 { get; }
        public Stripper Stripper { get; }

        public override Arches Arch => Tooth1.ParentTheModel.Arch;

        public bool IsSelected { get; set; }
        public bool IsHover { get; set; }
        public Color Color => IsSelected ? Colors.OrangeRed : Colors.Orange;
        public double Opacity => 0.8;

        public Material Material
        {
            get { return MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); }
            set { }
        }

        public bool ShouldBeOnScreen =>
            GalronexViewPort.MainViewModel.ModelStatus.Section >= Stripper.Section && Tooth1.OnScreen && Tooth2.OnScreen;

        public void Show()
        {
            if (ShouldBeOnScreen)
            {
                AddVisualToScreen();
                Paint();
            }
            else
                RemoveFromScreen();
        }

        public override void Dispose()
        {
            Tooth1.Strippers?.Remove(Stripper);
            base.Dispose();
        }

        public void SingleObject_Checked(object sender, RoutedEventArgs e) => Show();
        public void SingleObject_Unchecked(object sender, RoutedEventArgs e) => Show();

        public void GalronexViewPort_VisualSelected(object sender, VisualSelectedEventArgs e)
        {
            IsSelected = Equals(e.SelectedVisual, this);
            Show();
        }

        public void GalronexViewPort_AllDeselected(object sender, MouseEventArgs e)
        {
            IsSelected = false;
            Show();
        }
    }

    /// <summary>
    /// Marks the contact between a tooth and the next one in the arch while penetration is being shown: an arrow between
    /// the two, red with the IPR written from the aligner it starts at, green where there is none.
    /// </summary>
    public sealed class PenetrationIndicatorVsiVisual : VsiVisual, IListable, IPaintable, IShowable
    {
        public PenetrationIndicatorVsiVisual(ToothGalronexVisual3D tooth, GalronexViewPort galronexViewPort, ModelVisual3D parentVisual3D)
            : base(galronexViewPort, parentVisual3D, null)
        {
            Tooth = tooth;
        }

        public ToothGalronexVisual3D Tooth { get; }

        public override Arches Arch => Tooth.ParentTheModel.Arch;

        /// <summary>The amount set in ModifyIPR holds while it was made against the penetration computed now (as the revision keeps it).</summary>
        private bool Overridden =>
            Tooth.OverridenIpr != null && (Tooth.OverridenIprOriginalValue == null || Tooth.OverridenIprOriginalValue == Tooth.RealMaxPenetration);

        /// <summary>
        /// The IPR of the contact in mm: the amount set in ModifyIPR, else the deepest penetration computed over the
        /// aligners; 0 before the aligner it starts at (the one set with it, else the first that penetrates).
        /// </summary>
        public double Penetration
        {
            get
            {
                var start = Overridden && !string.IsNullOrEmpty(Tooth.OverridenIprStartAt) ? Tooth.OverridenIprStartAt : Tooth.RealPenetrationStartAt;
                if (!string.IsNullOrEmpty(start) && GalronexViewPort.MainViewModel.ModelStatus.Section < Tooth.GetAlignerKey(start))
                    return 0;
                return Overridden ? Tooth.OverridenIpr.Value
                    : Tooth.PenetrationData?.Where(p => p.Mesial).Select(p => p.Penetration).DefaultIfEmpty(0).Max() ?? 0;
            }
        }

        public bool IsHover { get; set; }
        public Color Color => Penetration > 0 ? Colors.Red : Colors.LimeGreen;
        public double Opacity => 1;

        public Material Material
        {
            get { return MaterialHelper.CreateMaterial(new SolidColorBrush(Color), 0); }
            set { }
        }

        public bool ShouldBeOnScreen =>
            GalronexViewPort.MainViewModel.IsPenetrationActive && Tooth.NextTooth != null && Tooth.OnScreen && Tooth.NextTooth.OnScreen;

        /// <summary>The penetration in mm, above the contact.</summary>
        public BillboardTextVisual3D Text { get; set; }

        /// <summary>From this tooth's centre to the next tooth's.</summary>
        public ArrowVisual3D Arrow { get; set; }

        public void Show()
        {
            if (!ShouldBeOnScreen)
            {
                RemoveFromScreen();
                return;
            }
            var a = Tooth.Center;
            var b = Tooth.NextTooth.Center;
            var middle = new Point3D((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
            if (Arrow == null)
            {
                Arrow = new ArrowVisual3D { Diameter = 0.3 };
                Children.Add(Arrow);
            }
            if (Text == null)
            {
                Text = new BillboardTextVisual3D { FontSize = 11 };
                Children.Add(Text);
            }
            Arrow.Point1 = a;
            Arrow.Point2 = b;
            Arrow.Fill = new SolidColorBrush(Color);
            Text.Position = middle;
            Text.Text = Penetration > 0 ? Penetration.ToString("0.00") : null;
            Text.Foreground = new SolidColorBrush(Color);
            AddVisualToScreen();
        }
    }
}

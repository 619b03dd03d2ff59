// Stand-in for FontAwesome.WPF, written from the project's calls. Plain stand-in: the icons the project shows are
// drawn as simple vector shapes, not as the icon font's glyphs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]
[assembly: XmlnsPrefix("http://schemas.fontawesome.io/icons/", "fa")]

namespace FontAwesome.WPF
{
    /// <summary>The icons the project uses.</summary>
    public enum FontAwesomeIcon
    {
        None,
        Play,
        Pause,
        ChevronCircleUp,
        ChevronCircleDown,
        ChevronDown,
        FastBackward,
        StepBackward,
        StepForward,
        FastForward,
    }

    /// <summary>An image showing one icon, painted with <see cref="Foreground"/>.</summary>
    public class ImageAwesome : Image
    {
        /// <summary>
        /// Only Icon and Foreground exist on this stub; the real ImageAwesome also offers spin,
        /// rotation and flip properties, which are not here.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((ImageAwesome)d).Redraw()));

        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
            nameof(Foreground), typeof(Brush), typeof(ImageAwesome),
            new PropertyMetadata(Brushes.Black, (d, e) => ((ImageAwesome)d).Redraw()));

        public ImageAwesome()
        {
            Redraw();
        }

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        private void Redraw()
        {
            var drawing = new DrawingGroup();
            // A clear unit square keeps every icon at the same size and centred.
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 1, 1))));
            var shape = IconGeometry(Icon);
            if (shape != null)
                drawing.Children.Add(new GeometryDrawing(Foreground, null, shape));
            Source = new DrawingImage(drawing);
        }

        /// <summary>The icon's outline in the unit square (y grows downwards).</summary>
        private static Geometry IconGeometry(FontAwesomeIcon icon)
        {
            switch (icon)
            {
                case FontAwesomeIcon.Play:
                    return Geometry.Parse("M 0.2,0.1 L 0.9,0.5 L 0.2,0.9 Z");
                case FontAwesomeIcon.Pause:
                    return Geometry.Parse("M 0.15,0.1 H 0.4 V 0.9 H 0.15 Z M 0.6,0.1 H 0.85 V 0.9 H 0.6 Z");
                case FontAwesomeIcon.ChevronCircleUp:
                    return ChevronInCircle("M 0.25,0.6 L 0.5,0.35 L 0.75,0.6 L 0.65,0.7 L 0.5,0.55 L 0.35,0.7 Z");
                case FontAwesomeIcon.ChevronCircleDown:
                    return ChevronInCircle("M 0.25,0.4 L 0.5,0.65 L 0.75,0.4 L 0.65,0.3 L 0.5,0.45 L 0.35,0.3 Z");
                case FontAwesomeIcon.ChevronDown:
                    return Geometry.Parse("M 0.1,0.35 L 0.5,0.75 L 0.9,0.35 L 0.78,0.23 L 0.5,0.51 L 0.22,0.23 Z");
                case FontAwesomeIcon.FastBackward:
                    return Geometry.Parse("M 0.1,0.1 H 0.2 V 0.9 H 0.1 Z M 0.2,0.5 L 0.55,0.1 V 0.9 Z M 0.55,0.5 L 0.9,0.1 V 0.9 Z");
                case FontAwesomeIcon.StepBackward:
                    return Geometry.Parse("M 0.15,0.1 H 0.3 V 0.9 H 0.15 Z M 0.3,0.5 L 0.85,0.1 V 0.9 Z");
                case FontAwesomeIcon.StepForward:
                    return Geometry.Parse("M 0.7,0.1 H 0.85 V 0.9 H 0.7 Z M 0.7,0.5 L 0.15,0.1 V 0.9 Z");
                case FontAwesomeIcon.FastForward:
                    return Geometry.Parse("M 0.8,0.1 H 0.9 V 0.9 H 0.8 Z M 0.8,0.5 L 0.45,0.1 V 0.9 Z M 0.45,0.5 L 0.1,0.1 V 0.9 Z");
                default:
                    return null;
            }
        }

        /// <summary>A filled disc with the chevron cut out of it.</summary>
        private static Geometry ChevronInCircle(string chevron)
        {
            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            group.Children.Add(new EllipseGeometry(new Point(0.5, 0.5), 0.5, 0.5));
            group.Children.Add(Geometry.Parse(chevron));
            return group;
        }
    }
}

// Part of a stand-in for the outside library HelixToolkit.Wpf, written from the project's calls.
// Plain stand-in for the billboards: a flat, two-sided quad in the XY plane at Position (it is not turned
// toward the camera nor re-laid out on camera changes). Text is drawn onto the quad with WPF text.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>A quad centred at Position (1 x 1 world unit unless a derived class sizes it).</summary>
    public class BillboardVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty PositionProperty = Register(nameof(Position), typeof(Point3D), new Point3D());
        public static readonly DependencyProperty MaterialProperty = Register(nameof(Material), typeof(Material), null);
        public static readonly DependencyProperty DepthOffsetProperty = Register(nameof(DepthOffset), typeof(double), 0.0);

        private readonly GeometryModel3D model = new GeometryModel3D();

        public BillboardVisual3D()
        {
            Content = model;
            Update();
        }

        public Point3D Position { get => (Point3D)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public Material Material { get => (Material)GetValue(MaterialProperty); set => SetValue(MaterialProperty, value); }
        /// <summary>Moves the quad toward +Z by this amount, so it is drawn in front of a surface it sits on.</summary>
        public double DepthOffset { get => (double)GetValue(DepthOffsetProperty); set => SetValue(DepthOffsetProperty, value); }

        protected static DependencyProperty Register(string name, System.Type type, object defaultValue, System.Type owner = null)
        {
            return DependencyProperty.Register(name, type, owner ?? typeof(BillboardVisual3D), new UIPropertyMetadata(defaultValue, (d, e) => ((BillboardVisual3D)d).Update()));
        }

        /// <summary>The material shown on the quad.</summary>
        protected virtual Material GetQuadMaterial() => Material;

        protected virtual Size GetQuadSize() => new Size(1, 1);

        protected void Update()
        {
            var size = GetQuadSize();
            double w = size.Width / 2, h = size.Height / 2;
            // The offset is added along world +Z, so it brings the quad toward the viewer only for
            // a camera looking down -Z; in HelixToolkit.Wpf the depth offset moves the billboard
            // toward the camera whatever the view direction.
            var c = Position + new Vector3D(0, 0, DepthOffset);
            model.Geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection { c + new Vector3D(-w, -h, 0), c + new Vector3D(w, -h, 0), c + new Vector3D(w, h, 0), c + new Vector3D(-w, h, 0) },
                TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }
            };
            var material = GetQuadMaterial();
            model.Material = material;
            model.BackMaterial = material;
        }
    }

    /// <summary>A billboard showing a text; its size follows the text (0.1 world unit per font pixel).</summary>
    public class BillboardTextVisual3D : BillboardVisual3D
    {
        public const double WorldUnitsPerPixel = 0.1;

        public static readonly DependencyProperty TextProperty = Register(nameof(Text), typeof(string), null, typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty FontFamilyProperty = Register(nameof(FontFamily), typeof(FontFamily), new FontFamily("Arial"), typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty FontSizeProperty = Register(nameof(FontSize), typeof(double), 12.0, typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty ForegroundProperty = Register(nameof(Foreground), typeof(Brush), null, typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty BackgroundProperty = Register(nameof(Background), typeof(Brush), null, typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty BorderBrushProperty = Register(nameof(BorderBrush), typeof(Brush), null, typeof(BillboardTextVisual3D));
        public static readonly DependencyProperty PaddingProperty = Register(nameof(Padding), typeof(Thickness), new Thickness(0), typeof(BillboardTextVisual3D));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        /// <summary>Text colour; when null the colour of a solid-colour Material is used (black otherwise).</summary>
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public Brush BorderBrush { get => (Brush)GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        private FormattedText Format()
        {
            var foreground = Foreground ?? MaterialColorBrush(Material) ?? Brushes.Black;
            var typeface = new Typeface(FontFamily ?? new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(Text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize > 0 ? FontSize : 12, foreground, 1.0);
        }

        protected override Size GetQuadSize()
        {
            if (string.IsNullOrEmpty(Text)) return new Size(0, 0);
            var text = Format();
            var p = Padding;
            return new Size((text.Width + p.Left + p.Right) * WorldUnitsPerPixel, (text.Height + p.Top + p.Bottom) * WorldUnitsPerPixel);
        }

        protected override Material GetQuadMaterial()
        {
            if (string.IsNullOrEmpty(Text)) return null;
            var text = Format();
            var p = Padding;
            var rect = new Rect(0, 0, text.Width + p.Left + p.Right, text.Height + p.Top + p.Bottom);
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Background ?? Brushes.Transparent, BorderBrush != null ? new Pen(BorderBrush, 1) : null, new RectangleGeometry(rect)));
            drawing.Children.Add(new GeometryDrawing(Foreground ?? MaterialColorBrush(Material) ?? Brushes.Black, null, text.BuildGeometry(new Point(p.Left, p.Top))));
            var brush = new DrawingBrush(drawing) { Stretch = Stretch.Fill, Viewbox = rect, ViewboxUnits = BrushMappingMode.Absolute };
            return new DiffuseMaterial(brush) { AmbientColor = Colors.White };
        }

        private static Brush MaterialColorBrush(Material material)
        {
            switch (material)
            {
                case DiffuseMaterial d when d.Brush is SolidColorBrush s: return s;
                case MaterialGroup g:
                    foreach (var child in g.Children)
                    {
                        var b = MaterialColorBrush(child);
                        if (b != null) return b;
                    }
                    break;
            }
            return null;
        }
    }
}

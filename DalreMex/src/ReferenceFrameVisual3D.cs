using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace DalreMex
{
    /// <summary>
    /// Edges of the working box drawn around the arches in the main viewport (MainWindow's ReferenceFrame1);
    /// Material is the brush of the edges (the loading screenshot turns it white for the capture).
    /// </summary>
    public class ReferenceFrameVisual3D : ModelVisual3D
    {
        public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register(
            nameof(Material), typeof(Brush), typeof(ReferenceFrameVisual3D),
            new PropertyMetadata(Brushes.LightGray, (d, e) => ((ReferenceFrameVisual3D)d).Build()));

        public ReferenceFrameVisual3D()
        {
            Build();
        }

        public Brush Material
        {
            get { return (Brush)GetValue(MaterialProperty); }
            set { SetValue(MaterialProperty, value); }
        }

        private void Build()
        {
            var builder = new MeshBuilder();
            builder.AddBoundingBox(new Rect3D(-50, -50, -30, 100, 100, 60), 0.2);
            Content = new GeometryModel3D(builder.ToMesh(), new DiffuseMaterial(Material));
        }
    }
}
